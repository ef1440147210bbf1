namespace UniversalCartHitch.Detection
{
    /// <summary>
    /// What <see cref="HitchableClassifier"/> made of a cart or vehicle.
    /// </summary>
    internal enum HitchableKind
    {
        /// <summary>The full-size C.A.R.T.</summary>
        LargeCart,
        /// <summary>The small pocket C.A.R.T.</summary>
        PocketCart,
        /// <summary>The small Semiscooter.</summary>
        Scout,
        /// <summary>The large Semiscooter.</summary>
        Hauler,
        /// <summary>A vehicle whose names match none of the known ones.</summary>
        UnknownVehicle
    }
}
