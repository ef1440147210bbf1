namespace UniversalCartHitch.Hitching
{
    /// <summary>
    /// Which end of a cart or vehicle a hitch, rope or dashcam uses. The value travels over the
    /// network as a byte or an int, so Front must stay 0 and Rear 1.
    /// </summary>
    internal enum HitchEnd
    {
        Front = 0,
        Rear = 1
    }
}
