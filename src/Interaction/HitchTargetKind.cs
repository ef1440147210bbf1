namespace UniversalCartHitch.Interaction
{
    /// <summary>
    /// What the crosshair is on: nothing, a hitch-able object, or the coupling of a hitch.
    /// </summary>
    internal enum HitchTargetKind
    {
        None,
        Object,
        Link
    }
}
