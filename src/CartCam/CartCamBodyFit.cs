using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// Where a BodyCam sits on its wearer, measured once per wear from the drawn model.
    ///
    /// The torso is the upper-body transform; its drawn parts are boxed in that transform's
    /// orientation (in metres), and the box holding the transform's origin is the chest. The
    /// chest is then seen from the side: <see cref="MountU"/> is how far above the middle of the
    /// chest the camera goes (BodyCamChestHeight of its half height, plus BodyCamHeight),
    /// <see cref="Front"/> how far the drawn surface stands out there, and
    /// <see cref="PlatePitch"/> how much that surface leans back, so the flat base plate can lie
    /// on it.
    /// </summary>
    internal sealed class CartCamBodyFit
    {
        /// <summary>Extra room around a box when testing whether it holds the torso point.</summary>
        private const float Margin = 0.05f;
        private const float MaxPitch = 60f;

        /// <summary>The transform the fit is measured in; it follows the body, ragdoll too.</summary>
        internal Transform Torso { get; private set; }

        /// <summary>Metres from the middle of the chest out to its surface at the mount height.</summary>
        internal float Front { get; private set; }

        /// <summary>Metres from the middle of the chest up to the mount height.</summary>
        internal float MountU { get; private set; }

        /// <summary>Degrees the chest surface leans back at the mount height; positive faces up.</summary>
        internal float PlatePitch { get; private set; }

        /// <summary>What was measured, for the log.</summary>
        internal string Info { get; private set; }

        /// <summary>The middle of the chest, in the torso's orientation and metres.</summary>
        private Vector3 _centre;

        /// <summary>
        /// Null when the wearer has no upper-body transform or no drawn part around it. The
        /// camera's own parts (under <paramref name="item"/>) are never measured.
        /// </summary>
        internal static CartCamBodyFit Measure(PlayerAvatar wearer, Transform item)
        {
            PlayerAvatarVisuals visuals = wearer != null ? wearer.playerAvatarVisuals : null;
            Transform torso = visuals != null ? visuals.bodyTopUpTransform : null;
            if (torso == null)
            {
                return null;
            }

            var boxes = new List<Bounds>();
            Bounds chest = default;
            string chestName = null;
            foreach (MeshFilter filter in visuals.GetComponentsInChildren<MeshFilter>())
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled
                    || (item != null && filter.transform.IsChildOf(item)))
                {
                    continue;
                }
                Bounds box = BoxIn(torso, filter);
                boxes.Add(box);
                // Of the parts holding the torso point, the one centred nearest to it is the chest.
                if (HoldsOrigin(box) && (chestName == null || box.center.sqrMagnitude < chest.center.sqrMagnitude))
                {
                    chest = box;
                    chestName = filter.name;
                }
            }
            if (chestName == null)
            {
                return null;
            }

            float half = chest.extents.y;
            float mountU = PluginConfig.BodyCamChestHeight.Value * half + PluginConfig.BodyCamHeight.Value;
            float height = chest.center.y + mountU;
            float front = SurfaceAt(boxes, chest, height) - chest.center.z;
            // The lean comes from the surface a quarter of the half height below and above.
            float step = Mathf.Max(0.02f, half * 0.25f);
            float below = SurfaceAt(boxes, chest, height - step);
            float above = SurfaceAt(boxes, chest, height + step);
            float pitch = Mathf.Clamp(Mathf.Atan2(below - above, 2f * step) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);

            return new CartCamBodyFit
            {
                Torso = torso,
                _centre = chest.center,
                Front = front,
                MountU = mountU,
                PlatePitch = pitch,
                Info = $"chest '{chestName}' {chest.size.y:F2} m tall, {chest.size.z:F2} m deep, mount {mountU:F2} m above its middle, surface leaning {pitch:F0} degrees",
            };
        }

        /// <summary>
        /// The chest's side view in world space: its middle, the way out of the chest (the
        /// view's right) and the way up the torso. False once the torso is gone.
        /// </summary>
        internal bool Frame(out Vector3 pos, out Vector3 right, out Vector3 up)
        {
            if (Torso == null)
            {
                pos = right = up = Vector3.zero;
                return false;
            }
            pos = Torso.position + Torso.rotation * _centre;
            right = Torso.forward;
            up = Torso.up;
            return true;
        }

        private static bool HoldsOrigin(Bounds box)
        {
            return box.min.x - Margin <= 0f && box.max.x + Margin >= 0f
                && box.min.y - Margin <= 0f && box.max.y + Margin >= 0f
                && box.min.z - Margin <= 0f && box.max.z + Margin >= 0f;
        }

        /// <summary>How far forward the drawn surface reaches at a height, over the chest's middle.</summary>
        private static float SurfaceAt(List<Bounds> boxes, Bounds chest, float height)
        {
            float surface = chest.max.z;
            foreach (Bounds box in boxes)
            {
                // Only parts crossing the chest's centre line at this height count, so arms and
                // the head do not.
                if (box.min.y <= height && box.max.y >= height
                    && box.min.x <= chest.center.x && box.max.x >= chest.center.x)
                {
                    surface = Mathf.Max(surface, box.max.z);
                }
            }
            return surface;
        }

        /// <summary>A part's mesh box, in the torso's orientation and in metres from its origin.</summary>
        private static Bounds BoxIn(Transform torso, MeshFilter filter)
        {
            Bounds local = filter.sharedMesh.bounds;
            Quaternion inverse = Quaternion.Inverse(torso.rotation);
            Bounds box = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 point = inverse * (filter.transform.TransformPoint(corner) - torso.position);
                if (i == 0)
                {
                    box = new Bounds(point, Vector3.zero);
                }
                else
                {
                    box.Encapsulate(point);
                }
            }
            return box;
        }
    }
}
