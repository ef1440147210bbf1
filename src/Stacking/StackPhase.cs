namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// Where a stacker is with its load. Sent over the network as a byte; Empty must stay 0.
    /// </summary>
    internal enum StackPhase : byte
    {
        /// <summary>Nothing is stacked.</summary>
        Empty = 0,
        /// <summary>A cart is being lifted onto the seat.</summary>
        Loading,
        /// <summary>The cart sits locked on the seat.</summary>
        Locked,
        /// <summary>The cart is being set down beside the lower cart.</summary>
        Unloading
    }
}
