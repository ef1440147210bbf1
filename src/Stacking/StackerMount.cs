/*
 * Holds the state of one stacker fitted to one end of a cart. Id, cart, side and item view id are
 * fixed at construction. Phase, the stacked object, the joint and the saved body settings are
 * settable properties that other code reads and updates. Involves tells whether an object takes
 * part in the mount, either as the cart or as the load.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UniversalCartHitch.Detection;

namespace UniversalCartHitch.Stacking
{
    internal sealed class StackerMount
    {
        internal StackerMount(int id, HitchableObject cart, int side, int itemViewId, PhysGrabObject item, bool replica)
        {
            Id = id;
            Cart = cart;
            // Any non-negative side, zero included, becomes +1; only negative values become -1.
            Side = side >= 0 ? 1 : -1;
            ItemViewId = itemViewId;
            Item = item;
            IsReplica = replica;
        }

        internal int Id { get; }
        internal HitchableObject Cart { get; }

        /// <summary>+1 for the right-hand end, -1 for the left-hand end.</summary>
        internal int Side { get; }

        internal int ItemViewId { get; }
        internal PhysGrabObject Item { get; set; }

        internal bool IsReplica { get; }

        internal StackPhase Phase { get; set; }

        /// <summary>The object stacked on top of the cart.</summary>
        internal HitchableObject Upper { get; set; }

        internal Vector3 LastCartPosition { get; set; }

        internal ConfigurableJoint Joint { get; set; }

        /// <summary>
        /// Starts true, so a mount with nothing recorded assumes the upper object had gravity.
        /// </summary>
        internal bool UpperHadGravity { get; set; } = true;

        internal readonly List<(Collider, Collider)> IgnoredPairs = new List<(Collider, Collider)>();
        internal readonly HashSet<(Collider, Collider)> IgnoredSet = new HashSet<(Collider, Collider)>();

        internal float PhaseStarted { get; set; }
        internal int Waypoint { get; set; }

        internal int UnloadSide { get; set; }

        internal bool? Reversed { get; set; }

        internal bool BodySettingsSaved { get; set; }
        internal RigidbodyConstraints SavedConstraints { get; set; }
        internal float SavedDepenetration { get; set; }

        internal Quaternion TurnTarget { get; set; } = Quaternion.identity;
        internal Vector3 LastLowerVelocity { get; set; }

        internal float OffSeatTime { get; set; }
        internal float OccupiedTime { get; set; }

        internal readonly List<PhysGrabber> ReleaseRequested = new List<PhysGrabber>();

        internal bool Involves(HitchableObject obj)
        {
            // Matches either role. Involves(null) is true while no Upper is set.
            return Cart == obj || Upper == obj;
        }
    }
}
