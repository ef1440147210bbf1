using System.Text;
using UnityEngine;

namespace UniversalCartHitch.Hanging
{
    /// <summary>
    /// Where the rope runs on a head, worked out from that head's own shell mesh.
    ///
    /// The loop is a ring around the shell, placed and sized in the shell's own
    /// space from its mesh bounds, so it follows the head as it moves. When no
    /// shell mesh is found, the loop is placed from the head's renderer outline
    /// instead.
    /// </summary>
    internal readonly struct HeadGeometry
    {
        /// <summary>
        /// The loop is placed in this transform: the shell's own, or the head's root when the
        /// outline is used.
        /// </summary>
        internal readonly Transform Shell;
        internal readonly Vector3 LoopCentre;
        internal readonly float LoopRadius;
        internal readonly Vector3 RingStart;
        internal readonly Vector3 Knot;
        internal readonly string Source;

        /// <summary>
        /// Where the rope comes down onto the loop: the straight of the rope and
        /// the turn around the shell meet there, so both have to start at this
        /// same point.
        /// </summary>
        internal Vector3 KnotWorld => Shell.TransformPoint(Knot);

        internal Vector3 AttachWorld => _root.TransformPoint(_attach);

        /// <summary>
        /// The angle is in radians in the shell's XZ plane: 0 is RingStart on the local back side,
        /// and π/2 is +x. The ring moves and scales with the shell.
        /// </summary>
        internal Vector3 RingPointWorld(float angle)
        {
            var local = LoopCentre + new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle)) * LoopRadius;
            return Shell.TransformPoint(local);
        }

        private readonly Transform _root;
        private readonly Vector3 _attach;

        private HeadGeometry(Transform shell, Vector3 centre, float radius, Transform root, Vector3 attach, string source)
        {
            Shell = shell;
            LoopCentre = centre;
            LoopRadius = radius;
            RingStart = centre + Vector3.back * radius;
            // KnotRise and KnotOut are in shell units, so the knot scales with the shell.
            Knot = RingStart + Vector3.up * KnotRise + Vector3.back * KnotOut;
            Source = source;
            _root = root;
            _attach = attach;
        }

        internal const float RopeRadius = 0.013f;
        private const float LoopAboveBottom = 0.064f;
        private const float WallRadius = 0.256f;
        private const float Gap = 0.002f;

        /// <summary>
        /// Where the knot sits relative to the start of the ring: a little above
        /// it and a little further back, in the shell's own space.
        /// </summary>
        private const float KnotRise = 0.07f;
        private const float KnotOut = 0.012f;

        internal static HeadGeometry For(PlayerDeathHead head, bool log = false)
        {
            var root = head.transform;
            var attach = OutlineAttach(head);
            var shell = FindShell(head, log);
            if (shell != null && shell.sharedMesh != null)
            {
                var bounds = shell.sharedMesh.bounds;
                var shellTransform = shell.transform;
                // Measures this shell against a half-width of 0.253. Loop height and wall radius
                // scale with it, but rope radius and gap do not. At 0.253 the centre sits 0.064
                // above the bottom, and the radius is 0.256 + 0.013 + 0.002 = 0.271.
                var scale = bounds.extents.x / 0.253f;
                var centre = new Vector3(
                    bounds.center.x,
                    bounds.min.y + LoopAboveBottom * scale,
                    bounds.center.z);
                var radius = WallRadius * scale + RopeRadius + Gap;
                var geometry = new HeadGeometry(shellTransform, centre, radius, root, attach,
                    $"shell mesh '{shell.sharedMesh.name}' on '{shell.name}'");
                if (log)
                {
                    UniversalCartHitch.Logger.LogInfo($"Hanging head: loop fitted to {geometry.Source}: centre {centre} radius " +
                        $"{radius:F3} (its own units), shell scale {shell.transform.lossyScale.x:F2}.");
                }
                return geometry;
            }

            // No usable mesh: place the loop from the head's renderer outline instead.
            Bounds? joined = null;
            // Starting from the first renderer's bounds, not a default box, keeps the union from
            // stretching to the world origin.
            foreach (var renderer in head.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer)
                    continue;
                if (joined == null)
                {
                    joined = renderer.bounds;
                    continue;
                }
                var value = joined.Value;
                value.Encapsulate(renderer.bounds);
                joined = value;
            }
            // The centre is moved into the head's space, and so is the radius, which comes from world
            // extents clamped to 0.12..0.30. With no renderer, the loop sits on the root at radius 0.25.
            var local = joined.HasValue ? root.InverseTransformPoint(joined.Value.center) : Vector3.zero;
            var fallback = joined.HasValue
                ? (Mathf.Clamp(Mathf.Min(joined.Value.extents.x, joined.Value.extents.z), 0.12f, 0.30f) + RopeRadius) / Mathf.Max(0.01f, root.lossyScale.x)
                : 0.25f;
            if (log)
            {
                UniversalCartHitch.Logger.LogWarning("Hanging head: the head's shell mesh was not found (see the mesh list above); the loop is placed from the head's outline instead.");
            }
            return new HeadGeometry(root, local, fallback, root, attach, "head outline (fallback)");
        }

        /// <summary>
        /// A point on top of the head, set back from its centre, worked out in
        /// the head's own space from the bounds of its solid colliders.
        /// </summary>
        private static Vector3 OutlineAttach(PlayerDeathHead head)
        {
            var root = head.transform;
            // With no solid colliders, this 0.4 box about the origin is used.
            var bounds = new Bounds(Vector3.zero, Vector3.one * 0.4f);
            var seen = false;
            foreach (var collider in head.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger)
                    continue;
                var world = collider.bounds;
                var centre = root.InverseTransformPoint(world.center);
                if (!seen)
                {
                    bounds = new Bounds(centre, Vector3.zero);
                    seen = true;
                }
                // Divides by the x scale to bring extents into head space; the 0.01 floor avoids
                // dividing by zero.
                bounds.Encapsulate(centre + world.extents / Mathf.Max(0.01f, root.lossyScale.x));
                bounds.Encapsulate(centre - world.extents / Mathf.Max(0.01f, root.lossyScale.x));
            }
            // Set back along -z by three quarters of the smaller half-width plus the rope radius.
            // The default box gives 0.2 * 0.75 + 0.013 = 0.163.
            var offset = Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.75f + RopeRadius;
            var centred = new Vector3(bounds.center.x, bounds.min.y + bounds.size.y * 0.12f, bounds.center.z);
            return new Vector3(centred.x, bounds.max.y, centred.z - offset);
        }

        private static MeshFilter FindShell(PlayerDeathHead head, bool log)
        {
            MeshFilter fallback = null;
            MeshFilter shown = null;
            StringBuilder all = log ? new StringBuilder() : null;
            // Inactive children are searched too, so a hidden shell is used when no shown one
            // exists. The first of each kind wins.
            foreach (var filter in head.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null)
                    continue;
                var name = filter.sharedMesh != null ? filter.sharedMesh.name : "(none)";
                var renderer = filter.GetComponent<Renderer>();
                var active = filter.gameObject.activeInHierarchy;
                var visible = active && renderer != null && renderer.enabled;
                all?.Append($"\n    '{filter.name}' mesh '{name}' {(visible ? "shown" : active ? "active, renderer off" : "inactive")}");

                // The top half of the head's shell; a shown one is preferred.
                if (name.ToLowerInvariant() != "player_head_top")
                    continue;
                if (visible && shown == null)
                    shown = filter;
                fallback ??= filter;
            }
            if (all != null)
            {
                UniversalCartHitch.Logger.LogInfo($"Hanging head: meshes on the head:{all}");
            }
            return shown ?? fallback;
        }
    }
}
