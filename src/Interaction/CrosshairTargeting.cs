using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Interaction
{
    internal static class CrosshairTargeting
    {
        /// <summary>
        /// RaycastNonAlloc stops filling at 48 hits. Its results are not ordered, which is why
        /// FindObject sorts them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[48];

        /// <summary>
        /// Cached, so sorting each frame does not allocate a new comparer.
        /// </summary>
        private static readonly IComparer<RaycastHit> ByDistance = Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance));

        /// <summary>
        /// 0 means the mask has not been looked up yet.
        /// </summary>
        private static int _mask;

        /// <summary>How close the crosshair has to be to a hitch link to aim at it.</summary>
        private const float LinkAimRadius = 0.18f;

        /// <summary>How much further behind an object the crosshair may be and still pick its link.</summary>
        private const float LinkBehindObjectAllowance = 0.6f;

        /// <summary>The currently aimed at thing, or nothing.</summary>
        internal static HitchTarget Find()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return HitchTarget.None;
            }

            Transform cameraTransform = camera.transform;
            var ray = new Ray(cameraTransform.position, cameraTransform.forward);
            float range = PluginConfig.InteractionRange.Value;

            FindObject(ray, range, out HitchableObject item, out float itemDistance, out float blockedAt);

            // A link is preferred to an object, unless something blocks the view in front of it.
            float objectDistance = Mathf.Min(range, blockedAt);
            HitchLink link = FindLink(ray, objectDistance, itemDistance, out float linkAlong);
            if (link != null)
            {
                return HitchTarget.ForLink(link, linkAlong);
            }

            if (item == null)
            {
                return HitchTarget.None;
            }

            return HitchTarget.ForObject(item, itemDistance);
        }

        /// <summary>
        /// What the crosshair is aimed at: the first collider along the ray that belongs to a
        /// registered cart or item vehicle. Triggers are ignored.
        ///
        /// Also reports where the first thing that blocks the view stopped the ray, so that a link
        /// is not picked for something standing between the camera and it.
        /// </summary>
        internal static void FindObject(Ray ray, float range, out HitchableObject found,
            out float foundDistance, out float blockedAt)
        {
            found = null;
            foundDistance = float.MaxValue;
            blockedAt = float.MaxValue;

            if (_mask == 0)
            {
                // The layer names are looked up once. The mask is reused after that.
                _mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "CartWheels");
            }

            int count = Physics.RaycastNonAlloc(ray, Hits, range, _mask, QueryTriggerInteraction.Ignore);
            if (count <= 0)
            {
                return;
            }

            // Only the first count entries are sorted. Entries past them hold stale hits from
            // earlier calls.
            System.Array.Sort(Hits, 0, count, ByDistance);

            for (int i = 0; i < count; i++)
            {
                Collider collider = Hits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                // The first registered object along the ray wins. A moving body that is not
                // registered and does not block lets the ray carry on past it.
                HitchableObject hitchable = Resolve(collider);
                if (hitchable != null)
                {
                    found = hitchable;
                    foundDistance = Hits[i].distance;
                    break;
                }

                if (BlocksView(collider))
                {
                    blockedAt = Hits[i].distance;
                    break;
                }
            }
        }

        /// <summary>
        /// The hitch link the crosshair is nearest to, and the closest distance along the ray to it.
        /// A link further away than anything the player could be aiming at is ignored, as is one that
        /// is well behind the closest object, so the far end of a chain can never be hit through the
        /// car it is hitched to.
        /// </summary>
        private static HitchLink FindLink(Ray ray, float range, float objectDistance, out float bestAlong)
        {
            HitchLink best = null;
            // Starting at the aim radius means a link missed by 0.18 m or more is never picked.
            float bestMiss = LinkAimRadius;
            bestAlong = 0f;

            IReadOnlyList<HitchLink> links = HitchManager.Links;
            for (int i = 0; i < links.Count; i++)
            {
                HitchLink link = links[i];
                if (!link.A.IsAlive || !link.B.IsAlive)
                {
                    continue;
                }

                HitchVisualManager.GetSegment(link, out Vector3 start, out Vector3 end);

                float along;
                float miss;
                ClosestApproach(ray, start, end, out along, out miss);

                // A link within 0.05 m of the camera along the ray is ignored, as is one past the
                // search distance.
                if (along <= 0.05f || along > range)
                {
                    continue;
                }
                // For example, an object hit at 3 m allows links up to 3.6 m along the ray.
                if (along > objectDistance + LinkBehindObjectAllowance)
                {
                    continue;
                }

                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    bestAlong = along;
                    best = link;
                }
            }

            return best;
        }

        /// <summary>
        /// The registered object a collider belongs to. A cart is found through its PhysGrabCart,
        /// anything else through its ItemVehicle.
        /// </summary>
        private static HitchableObject Resolve(Collider collider)
        {
            var cart = collider.GetComponentInParent<PhysGrabCart>();
            if (cart != null && HitchableRegistry.TryGet(cart, out HitchableObject cartHitchable))
            {
                return cartHitchable;
            }

            var vehicle = collider.GetComponentInParent<ItemVehicle>();
            if (vehicle != null && HitchableRegistry.TryGet(vehicle, out HitchableObject carriage))
            {
                return carriage;
            }

            return null;
        }

        /// <summary>
        /// Whether a collider stops the ray, for the purposes of not picking a link behind it. Static
        /// and kinematic colliders block, as does a moving body on the PhysGrabObjectHinge layer; any
        /// other moving body does not.
        /// </summary>
        private static bool BlocksView(Collider collider)
        {
            Rigidbody body = collider.attachedRigidbody;
            // A collider with no rigidbody is static scenery.
            if (body == null || body.isKinematic)
            {
                return true;
            }

            return collider.gameObject.layer == LayerMask.NameToLayer("PhysGrabObjectHinge");
        }

        /// <summary>
        /// The closest approach of the ray to a segment, along the ray and as a distance between the
        /// two lines. Standard closest points between two lines, with the segment clamped to its own
        /// ends and the ray to its forward half.
        /// </summary>
        internal static void ClosestApproach(Ray ray, Vector3 start, Vector3 end, out float along, out float miss)
        {
            Vector3 segment = end - start;
            Vector3 offset = ray.origin - start;
            Vector3 direction = ray.direction;

            float a = Vector3.Dot(segment, segment);
            float c = Vector3.Dot(direction, segment);
            float d = Vector3.Dot(direction, offset);
            float f = Vector3.Dot(segment, offset);

            // Unity normalises a Ray's direction, so this is |segment|² × (1 − cos²). It
            // approaches 0 when the ray and segment are parallel, and the segment start (s = 0) is
            // used then.
            float denominator = a - c * c;

            float sNew = a > 1e-8f && denominator > 1e-8f
                ? Mathf.Clamp01((f - c * d) / denominator)
                : 0f;
            // Clamping happens in two passes: s is clamped to the segment, t to the forward ray,
            // then s is clamped again for that t. For example, a ray from the origin along +z
            // against a segment from (1,0,5) to (−1,0,5) gives s = 0.5, along = 5 and miss = 0.
            float tNew = Mathf.Max(0f, c * sNew - d);
            if (a > 1e-8f)
            {
                sNew = Mathf.Clamp01((f + c * tNew) / a);
            }
            tNew = Mathf.Max(0f, c * sNew - d);

            along = tNew;
            miss = Vector3.Distance(ray.origin + direction * tNew, start + segment * sNew);
        }
    }
}
