/*
 * Builds the belt's meshes and materials in code and hangs them as child GameObjects under a
 * transform the caller supplies. Three shared materials are created lazily by EnsureMaterials,
 * which every Build method and Prepare calls first. The first shader passed in is used; later
 * shader arguments are ignored while the materials exist. Item meshes are cached in static fields
 * after the first BuildItem, but harness and clamp meshes are rebuilt on every call. AddRing
 * lathes a circular cross-section into a torus, and AddPart wraps each mesh in its own child
 * object on the parent's layer.
 */
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// Every belt model, built procedurally.
    /// </summary>
    internal static class BeltModel
    {
        private static Material _webbing;
        private static Material _steel;
        private static Material _rope;

        // Item meshes are built once and shared. Each owner makes its own
        // GameObject, mesh filter and renderer around them.
        private static Mesh _itemWebbing;
        private static Mesh _itemSteel;
        private static Mesh _itemRope;

        private static readonly Color WebbingColor = new Color(0.10f, 0.10f, 0.12f);
        private static readonly Color SteelColor = new Color(0.72f, 0.74f, 0.78f);
        private static readonly Color RopeColor = new Color(0.95f, 0.52f, 0.08f);

        /// <summary>The model of the belt as an item.</summary>
        internal static void BuildItem(Transform parent, Shader shader)
        {
            EnsureMaterials(shader);

            // Only the webbing mesh is checked, because the three item meshes are always built
            // together and so are either all set or all unset.
            if (_itemWebbing == null)
            {
                var webbing = new MeshBuilder();
                webbing.Box(new Vector3(0f, 0.006f, 0f), new Vector3(0.22f, 0.012f, 0.05f));
                webbing.Box(new Vector3(0f, 0.018f, 0f), new Vector3(0.20f, 0.010f, 0.05f));
                webbing.Box(new Vector3(0f, 0.045f, 0f), new Vector3(0.030f, 0.05f, 0.13f));
                _itemWebbing = webbing.ToMesh("UCH Belt Item Webbing");

                var steel = new MeshBuilder();
                steel.Box(new Vector3(-0.085f, 0.024f, 0f), new Vector3(0.03f, 0.012f, 0.06f));
                AddRing(steel, new Vector3(0.118f, 0.030f, 0f), Quaternion.Euler(0f, 90f, 0f), 0.024f, 0.0055f);
                _itemSteel = steel.ToMesh("UCH Belt Item Steel");

                var rope = new MeshBuilder();
                AddRing(rope, new Vector3(0.010f, 0.036f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.058f, 0.011f);
                AddRing(rope, new Vector3(0.010f, 0.056f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.052f, 0.011f);
                _itemRope = rope.ToMesh("UCH Belt Item Rope");
            }

            AddPart(parent, "Webbing", _itemWebbing, _webbing);
            AddPart(parent, "Steel", _itemSteel, _steel);
            AddPart(parent, "Rope", _itemRope, _rope);
        }

        /// <summary>
        /// The web-belt's harness: a band round the body, a buckle panel and a
        /// D-ring on its own mount. Returns the D-ring mount so the hitch can be
        /// hung off it.
        /// </summary>
        internal static Transform BuildHarness(Transform parent, float radius, Shader shader)
        {
            EnsureMaterials(shader);

            // A thin band wrapping round the body.
            var band = new MeshBuilder();
            // In a lathe profile, x runs along the axis and y is the distance from it. That makes
            // this closed rectangle a band 0.072 wide (2 × half) and 0.016 thick, starting at
            // radius. The fifth point repeats the first to close the outline.
            float half = 0.036f;
            float thick = 0.016f;
            band.Lathe(new List<Vector2>
            {
                new Vector2(-half, radius),
                new Vector2(-half, radius + thick),
                new Vector2(half, radius + thick),
                new Vector2(half, radius),
                new Vector2(-half, radius),
            }, 28, false, Vector3.zero);
            Transform bandTransform = AddPart(parent, "Belt Band", band.ToMesh("UCH Harness Band"), _webbing);
            // The buckle and D-ring below are offset along local Z, so the band is turned to bring
            // its outer surface onto ±Z where they attach.
            bandTransform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // The buckle, riding on the band.
            var buckle = new MeshBuilder();
            // The plate is centred 0.007 beyond the band and is 0.014 deep, so its inner face lies
            // exactly on the band. With radius 0.15, the band's outer surface is at 0.166 and the
            // plate spans 0.166 to 0.180.
            buckle.Box(new Vector3(0f, 0f, radius + thick + 0.007f), new Vector3(0.085f, 0.060f, 0.014f));
            buckle.Box(new Vector3(0f, 0f, radius + thick + 0.016f), new Vector3(0.012f, 0.05f, 0.006f));
            AddPart(parent, "Buckle", buckle.ToMesh("UCH Harness Buckle"), _steel);

            // The D-ring, on its own mount.
            var mountObject = new GameObject("D-Ring Mount");
            mountObject.transform.SetParent(parent, false);
            // The mount sits on the side opposite the buckle, at the same depth as the buckle's
            // tongue (radius + thick + 0.016), and 0.012 lower.
            mountObject.transform.localPosition = new Vector3(0f, -0.012f, -(radius + thick + 0.016f));
            // The layer is copied so layer-based cameras and culling treat the mount like the rest
            // of the model.
            mountObject.layer = parent.gameObject.layer;

            var dring = new MeshBuilder();
            AddRing(dring, Vector3.zero, Quaternion.identity, 0.036f, 0.008f);
            dring.Box(new Vector3(0f, 0.040f, 0.010f), new Vector3(0.065f, 0.018f, 0.020f));
            AddPart(mountObject.transform, "D-Ring", dring.ToMesh("UCH Harness D-Ring"), _steel);

            // Callers get the mount rather than the ring, so whatever they hang here follows the
            // mount's offset.
            return mountObject.transform;
        }

        /// <summary>
        /// The rope belt's clamp, worn on the arm: a body, a steel eye between
        /// two cheeks, and a knot of rope.
        /// </summary>
        internal static void BuildClamp(Transform parent, Shader shader)
        {
            EnsureMaterials(shader);

            // The body of the clamp.
            var band = new MeshBuilder();
            // The box spans z from -0.024 to 0, so the clamp's front face lies at local z = 0 and
            // the eye and knot stand out in front of it.
            band.Box(new Vector3(0f, 0f, -0.012f), new Vector3(0.07f, 0.05f, 0.024f));
            AddPart(parent, "Clamp Body", band.ToMesh("UCH Rope Clamp"), _webbing);

            // The eye and its two cheeks.
            var ring = new MeshBuilder();
            // The cheeks sit at x ±0.026 and are 0.012 wide, leaving a gap from -0.020 to 0.020
            // for the eye.
            ring.Box(new Vector3(0.026f, 0f, -0.012f), new Vector3(0.012f, 0.06f, 0.03f));
            ring.Box(new Vector3(-0.026f, 0f, -0.012f), new Vector3(0.012f, 0.06f, 0.03f));
            AddRing(ring, new Vector3(0f, 0f, 0.016f), Quaternion.Euler(0f, 90f, 0f), 0.016f, 0.005f);
            AddPart(parent, "Clamp Eye", ring.ToMesh("UCH Rope Clamp Eye"), _steel);

            // The knot of rope.
            var knot = new MeshBuilder();
            AddRing(knot, new Vector3(0f, 0f, 0.022f), Quaternion.Euler(0f, 0f, 90f), 0.012f, 0.009f);
            AddPart(parent, "Clamp Knot", knot.ToMesh("UCH Rope Clamp Knot"), _rope);
        }

        /// <summary>
        /// Creates the shared materials ahead of any model, so RopeMaterial can be read before
        /// anything is built.
        /// </summary>
        internal static void Prepare(Shader shader)
        {
            EnsureMaterials(shader);
        }

        /// <summary>
        /// The tube's cross-section is a circle of radius wire whose centre lies radius from the
        /// axis. For example, radius 0.024 and wire 0.0055 give a ring reaching from 0.0185 to
        /// 0.0295 from its centre.
        /// </summary>
        private static void AddRing(MeshBuilder builder, Vector3 centre,
            Quaternion rotation, float radius, float wire)
        {
            var profile = new List<Vector2>();
            const int seg = 10;
            // The loop runs to seg inclusive, giving 11 points; the last point equals the first,
            // which closes the cross-section.
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * 2f * i / seg;
                profile.Add(new Vector2(wire * Mathf.Sin(a), radius + wire * Mathf.Cos(a)));
            }

            // The vertex count is recorded before lathing so that only this ring's new vertices
            // are moved, leaving boxes and rings already in the builder untouched.
            int start = builder.Vertices.Count;
            builder.Lathe(profile, 18, true, Vector3.zero);
            for (int i = start; i < builder.Vertices.Count; i++)
            {
                // Vertices are rotated about the origin and then shifted to centre; normals are
                // directions, so they are only rotated.
                builder.Vertices[i] = centre + rotation * builder.Vertices[i];
                builder.Normals[i] = rotation * builder.Normals[i];
            }
        }

        private static Transform AddPart(Transform parent, string name,
            Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            // Passing false keeps the new object's local pose at identity relative to the parent,
            // whatever the parent's world transform is.
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // A null material leaves the renderer's default untouched.
            if (material != null) renderer.sharedMaterial = material;
            return go.transform;
        }

        private static void EnsureMaterials(Shader shader)
        {
            if (_webbing == null) _webbing = Create(shader, "UCH Belt Webbing", WebbingColor, 0.1f, 0.3f);
            if (_steel == null) _steel = Create(shader, "UCH Belt Steel", SteelColor, 0.9f, 0.75f);
            if (_rope == null) _rope = Create(shader, "UCH Belt Rope", RopeColor, 0f, 0.25f);
        }

        /// <summary>
        /// This is null until EnsureMaterials has run through a Build method or Prepare.
        /// </summary>
        internal static Material RopeMaterial => _rope;

        private static Material Create(Shader shader, string name,
            Color color, float metallic, float smoothness)
        {
            var mat = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Each property is set only if the shader has it, so shaders lacking any of these
            // names still work and simply skip that setting.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            return mat;
        }
    }
}
