namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// One stacker as the host announces it: what <see cref="StackerManager.Snapshot"/> sends and
    /// <see cref="StackerManager.ApplyRemoteState"/> applies. View ids are 0 for "none".
    /// </summary>
    internal sealed class StackerState
    {
        internal int Id;
        internal int CartView;

        /// <summary>+1 for the right-hand end, -1 for the left-hand end.</summary>
        internal int Side;

        internal int ItemView;
        internal int UpperView;
        internal StackPhase Phase;
    }
}
