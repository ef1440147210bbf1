using System.Collections.Generic;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UnityEngine;

namespace UniversalCartHitch.Hitching
{
    /// <summary>
    /// The "invisible rope" that turns a set of hitched objects into a towable train.
    /// Everything here runs only where the hitches are simulated: host and single
    /// player.
    /// </summary>
    internal static class TowingPhysics
    {
        private static readonly HashSet<HitchableObject> Towed = new HashSet<HitchableObject>();
        private static readonly HashSet<ItemVehicle> TowedVehicles = new HashSet<ItemVehicle>();

        // Scratch space for the per-tick link-chain walk.
        private static readonly HashSet<HitchableObject> Visited = new HashSet<HitchableObject>();
        private static readonly HashSet<HitchableObject> ActiveObjects = new HashSet<HitchableObject>();
        private static readonly List<HitchableObject> Chain = new List<HitchableObject>();

        /// <summary>
        /// Re-derives, every simulated physics step, which objects are currently part
        /// of a moving chain and how slippery their wheels should be for it, then
        /// keeps hitched pairs lined up.
        /// </summary>
        internal static void FixedTick(IReadOnlyList<HitchLink> links)
        {
            Visited.Clear();
            ActiveObjects.Clear();

            // A chain becomes "active" as soon as anything in it is being pulled.
            // Each chain is walked only once per tick.
            for (int i = 0; i < links.Count; i++)
            {
                // Both ends are passed, but the second call usually returns at once because the
                // first walk marked the whole chain visited.
                ProcessChainOf(links[i].A);
                ProcessChainOf(links[i].B);
            }

            float alignStrength = PluginConfig.AlignStrength.Value;
            // With strength zero or below, alignment is skipped, but the slippery-wheel pass above
            // has already run.
            if (alignStrength <= 0f)
            {
                return;
            }

            for (int i = 0; i < links.Count; i++)
            {
                HitchLink link = links[i];
                // ActiveObjects holds whole chains and A and B always share one, so testing A
                // alone decides the pair.
                if (ActiveObjects.Contains(link.A))
                {
                    ApplyAlignment(link, alignStrength);
                }
            }
        }

        /// <summary>True if this vehicle is currently being towed (as opposed
        /// to one someone is genuinely driving). <see cref="TowedVehicles"/> is the set of
        /// towed vehicles; an empty set, or a vehicle not in it, means nothing to do.</summary>
        internal static bool IsTowedVehicle(ItemVehicle vehicle)
        {
            return TowedVehicles.Count > 0 && TowedVehicles.Contains(vehicle);
        }

        /// <summary>
        /// True while a vehicle is genuinely controlled: someone is seated in it,
        /// it is being picked up, or AI is driving it. In any of these cases it
        /// must NOT be treated as a tow, so its own controller runs untouched.
        /// </summary>
        internal static bool IsDriven(HitchableObject obj)
        {
            ItemVehicle vehicle = obj.Vehicle;
            if (vehicle == null)
            {
                return false;
            }

            return vehicle.hasAnySeatedPlayerCached
                || vehicle.currentState == ItemVehicle.State.PickingUp
                || vehicle.AIControlActive;
        }

        /// <summary>Restores an object's original wheel behaviour once it is no longer towed.</summary>
        internal static void Release(HitchableObject obj)
        {
            if (!Towed.Remove(obj))
            {
                return;
            }

            ItemVehicle vehicleRef = obj.Vehicle;
            // ReferenceEquals is used so a destroyed vehicle, which Unity compares equal to null,
            // can still be removed from the set by reference.
            if (!ReferenceEquals(vehicleRef, null))
            {
                TowedVehicles.Remove(vehicleRef);
            }

            // Bookkeeping is done before this check, so even a dead object leaves both sets.
            if (!obj.IsAlive)
            {
                return;
            }

            PhysGrabCart cart = obj.Cart;
            // The normal material is restored only when the cart is Idle; in other states the
            // colliders are left as they are.
            if (cart != null && cart.currentState == PhysGrabCart.State.Idle)
            {
                SetGroundMaterial(cart, cart.physMaterialNormal);
            }
        }

        /// <summary>Removes every trace of an object (Rigidbody/ItemVehicle may be long gone).</summary>
        internal static void Forget(HitchableObject obj)
        {
            Towed.Remove(obj);
            // The Unity null comparison also purges vehicles that have been destroyed.
            TowedVehicles.RemoveWhere(vehicle => vehicle == null || ReferenceEquals(vehicle, obj.Vehicle));
        }

        /// <summary>
        /// Processes the whole hitch chain containing <paramref name="start"/>, once.
        /// A chain "becomes active" as soon as anything in it is grabbed, driven or
        /// pulled by a belt, which is what decides whether the wheels go slippery.
        /// </summary>
        private static void ProcessChainOf(HitchableObject start)
        {
            // Every member is added to Visited during a walk, so a false Add here means this chain
            // was already handled this tick.
            if (!Visited.Add(start))
            {
                return;
            }

            HitchManager.CollectChain(start, Chain);

            bool chainActive = false;
            foreach (HitchableObject obj in Chain)
            {
                Visited.Add(obj);
                if (IsGrabbed(obj) || IsDriven(obj) || Belt.BeltRope.IsPulling(obj))
                {
                    chainActive = true;
                }
            }

            foreach (HitchableObject obj in Chain)
            {
                if (chainActive)
                {
                    ActiveObjects.Add(obj);
                }

                // Grabbed or driven members keep their own handling and are released from towing
                // even inside an active chain.
                if (chainActive && !IsGrabbed(obj) && !IsDriven(obj))
                {
                    ApplyTowedBehaviour(obj);
                }
                else
                {
                    // Release does nothing for objects not in Towed, so calling it every tick is
                    // cheap.
                    Release(obj);
                }
            }
        }

        private static bool IsGrabbed(HitchableObject obj)
        {
            PhysGrabObject physGrab = obj.PhysGrabObject;
            return physGrab != null && physGrab.grabbed;
        }

        /// <summary>
        /// Makes a connected object that nobody holds or drives slippery, so it
        /// coasts rather than fighting the hitch and throwing the carts around.
        /// </summary>
        internal static void ApplyTowedBehaviour(HitchableObject obj)
        {
            Rigidbody rb = obj.Rigidbody;
            PhysGrabObject physGrab = obj.PhysGrabObject;
            // Kinematic or incomplete objects are never added to Towed.
            if (rb == null || physGrab == null || rb.isKinematic)
            {
                return;
            }

            Towed.Add(obj);

            PhysGrabCart cart = obj.Cart;
            ItemVehicle vehicle = obj.Vehicle;

            if (cart != null)
            {
                physGrab.OverrideDrag(TowedDrag, 0.1f);
                physGrab.OverrideAngularDrag(TowedDrag, 0.1f);
                SetGroundMaterial(cart, cart.physMaterialSlippery);
            }
            else if (vehicle != null)
            {
                TowedVehicles.Add(vehicle);
                physGrab.OverrideMaterial(SemiFunc.PhysicMaterialSlippery(), 0.1f);
            }

            float grip = PluginConfig.LateralGrip.Value;
            if (grip > 0f)
            {
                Vector3 rbRight = rb.transform.right;
                // For example, 2 m/s sideways with grip 3 gives −6 m/s² sideways.
                // ForceMode.Acceleration makes this independent of mass.
                float sidewaysSpeed = Vector3.Dot(rb.linearVelocity, rbRight);
                rb.AddForce(-rbRight * (sidewaysSpeed * grip), ForceMode.Acceleration);
            }
        }

        private static void SetGroundMaterial(PhysGrabCart cart, PhysicsMaterial material)
        {
            if (material == null)
            {
                return;
            }

            foreach (Collider c in cart.capsuleColliders)
            {
                // The material is written only when it differs, to avoid reassigning it every
                // physics step.
                if (c != null && c.sharedMaterial != material)
                {
                    c.sharedMaterial = material;
                }
            }
        }

        private static void ApplyAlignment(HitchLink link, float strength)
        {
            Rigidbody rbA = link.A.Rigidbody;
            Rigidbody rbB = link.B.Rigidbody;
            if (rbA == null || rbB == null || rbA.isKinematic || rbB.isKinematic)
            {
                return;
            }

            // Hitch ends differ per object, so always compare the two directions
            // that actually face away from the hitched ends.
            Vector3 outwardA = HitchGeometry.OutwardDirection(link.A, link.EndA);
            Vector3 outwardB = HitchGeometry.OutwardDirection(link.B, link.EndB);

            // This is zero when the two outward directions point straight at each other. For
            // example, a 30° offset is 0.524 rad, and strength 4 gives −2.09 rad/s² before
            // damping.
            float headingDelta = Vector3.SignedAngle(outwardA, -outwardB, Vector3.up) * Mathf.Deg2Rad;
            float relativeTurn = rbB.angularVelocity.y - rbA.angularVelocity.y;
            // The damping term opposes the difference in yaw rates so the pair settles instead of
            // oscillating. The result is clamped to ±20 rad/s².
            float acceleration = -(strength * headingDelta) - PluginConfig.AlignDamping.Value * relativeTurn;
            acceleration = Mathf.Clamp(acceleration, -MaxAlignAcceleration, MaxAlignAcceleration);

            // Equal and opposite torques are applied, and a driven object is skipped so its own
            // controller keeps steering.
            if (!IsDriven(link.B))
            {
                rbB.AddTorque(Vector3.up * acceleration, ForceMode.Acceleration);
            }

            if (!IsDriven(link.A))
            {
                rbA.AddTorque(Vector3.up * -acceleration, ForceMode.Acceleration);
            }
        }

        private const float TowedDrag = 0.5f;
        private const float MaxAlignAcceleration = 20f; // rad/s^2, clamps an instantaneous snap
    }
}
