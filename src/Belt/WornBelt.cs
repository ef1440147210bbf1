using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// One worn Belt Connector: who wears it, its hidden item, the harness drawn on the wearer
    /// and the rope hooked from it, if any. The host owns these records; clients keep mirrored
    /// copies.
    /// </summary>
    internal sealed class WornBelt
    {
        internal WornBelt(PlayerAvatar owner, string ownerKey)
        {
            Owner = owner;
            OwnerKey = ownerKey;
        }

        // ----- the wearer -----

        /// <summary>Null while the wearer's avatar is not found (between levels, or not spawned yet).</summary>
        internal PlayerAvatar Owner;

        /// <summary>The wearer's Steam ID, which outlives avatars and levels.</summary>
        internal readonly string OwnerKey;

        /// <summary>The wearer's Photon actor number, 0 when unknown.</summary>
        internal int OwnerActor;

        /// <summary>The wearer's name for log lines; the key while no avatar is known.</summary>
        internal string OwnerName => Owner != null && !string.IsNullOrEmpty(Owner.playerName) ? Owner.playerName : OwnerKey;

        internal Vector3 LastOwnerPosition;

        // ----- the item -----

        /// <summary>The hidden belt item; null between a level's end and the reclaim in the next.</summary>
        internal PhysGrabObject Item;
        internal int ItemView;

        /// <summary>The item's instance name, used to find the same belt again next level.</summary>
        internal string InstanceName;

        /// <summary>When the item went missing; the reclaim fallback waits from here.</summary>
        internal float MissingSince;
        internal bool AwaitingReclaim;

        /// <summary>Set on clients: a copy of the host's record.</summary>
        internal bool Mirrored;

        /// <summary>Grabbers already asked to let go of the item.</summary>
        internal readonly List<PhysGrabber> ReleaseRequested = new List<PhysGrabber>();

        // ----- the harness -----

        internal GameObject Harness;

        /// <summary>The D-ring the rope leaves from, inside <see cref="Harness"/>.</summary>
        internal Transform DRing;

        // ----- the rope -----

        /// <summary>What the rope is hooked to; null when it hangs free.</summary>
        internal HitchableObject Target;
        internal HitchEnd TargetEnd;

        /// <summary>Where on the target the clamp sits.</summary>
        internal HookMount Mount;

        /// <summary>Tells one hooking from the next, so a disconnect is reported once; 0 is none.</summary>
        internal int ConnectionId;

        /// <summary>The rope's current length; it eases down to <see cref="TargetLength"/>.</summary>
        internal float Length;
        internal float TargetLength;

        internal bool Taut;
        internal bool Towing;

        internal GameObject Clamp;
        internal RopeVisual Rope;

        /// <summary>A target the host named that has not spawned here yet; 0 for none.</summary>
        internal int PendingTargetView;
        internal HitchEnd PendingTargetEnd;

        /// <summary>Until this unscaled time, the host's echoes of the length are ignored.</summary>
        internal float LocalLengthUntil;
    }
}
