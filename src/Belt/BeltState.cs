namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// One worn belt as the host announces it (<see cref="BeltManager.Snapshot"/>). The network
    /// code checks each field's exact type, so the types must not change.
    /// </summary>
    internal sealed class BeltState
    {
        internal string OwnerKey;
        internal int OwnerActor;
        internal int AvatarView;
        internal int ItemView;
        internal string InstanceName;

        /// <summary>0 when no rope is hooked.</summary>
        internal int TargetView;

        /// <summary>A <see cref="Hitching.HitchEnd"/> as a byte.</summary>
        internal byte TargetEnd;
        internal float RopeLength;
    }
}
