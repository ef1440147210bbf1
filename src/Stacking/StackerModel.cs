/*
 * Builds the stacker latch geometry from boxes at runtime in two forms: a per-mount model and a
 * shop item model. The per-mount model has a fixed plate, a hinged lever and two alternative bail
 * poses. Geometry is written in model units and multiplied by a scale. The position helpers reuse
 * the same constants, so the points they return line up with the built meshes. Materials are
 * created lazily and shared by every model. The item meshes are cached, while each installed latch
 * gets new meshes because its shape depends on reach and scale.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// Procedural meshes for the cart stacker: the cart-mounted latch and the shop item.
    /// </summary>
    internal static class StackerModel
    {
        // Object names are fixed so the parts can be found again with Transform.Find.
        internal const string FixedName = "Fixed";
        internal const string LeverName = "Lever";
        internal const string EngagedName = "Engaged";
        internal const string StowedName = "Stowed";

        internal const float LeverOpenAngle = 62f;

        private static readonly Color SteelColor = new Color(0.72f, 0.74f, 0.78f);
        private static readonly Color DarkColor = new Color(0.10f, 0.10f, 0.12f);
        private static readonly Color SleeveColor = new Color(0.85f, 0.08f, 0.06f);

        /// <summary>
        /// Shared across every model and built with the shader from the first call that needs them;
        /// later calls with a different shader still reuse these.
        /// </summary>
        private static Material _steel;
        private static Material _dark;
        private static Material _sleeve;
        /// <summary>
        /// Built on the first BuildItem call and shared by all item instances.
        /// </summary>
        private static Mesh _itemSteel;
        private static Mesh _itemDark;
        private static Mesh _itemSleeve;

        // Overall scale of the cart-mounted latch.
        private const float InstalledSize = 1.25f;

        // Scale of the shop item model.
        private const float ItemSize = 1.1f;

        // Lever hinge and release sleeve offsets, in model units.
        private static readonly Vector3 PivotLocal = new Vector3(0.026f, -0.015f, 0f);
        /// <summary>
        /// Sleeve centre relative to the hinge. The lever child is placed at PivotLocal, so the
        /// sleeve ends up at PivotLocal + SleeveFromPivot in model space, which is exactly what
        /// ReleaseLocal returns.
        /// </summary>
        private static readonly Vector3 SleeveFromPivot = new Vector3(0.012f, -0.115f, 0f);

        /// <summary>Model scale for a cart kind; pocket carts get a smaller latch.</summary>
        internal static float ScaleFor(Detection.HitchableKind kind)
        {
            // Example: a pocket cart gets 1.25 × 0.75 = 0.9375, and every other kind gets 1.25.
            return InstalledSize * (kind == Detection.HitchableKind.PocketCart ? 0.75f : 1f);
        }

        /// <summary>Release sleeve position in model space.</summary>
        internal static Vector3 ReleaseLocal(float scale)
        {
            // At scale 1.25: (0.038, -0.130, 0) × 1.25 = (0.0475, -0.1625, 0). This is the lever's
            // unrotated pose, and the point does not follow the lever when it swings.
            return (PivotLocal + SleeveFromPivot) * scale;
        }

        /// <summary>Latch plate position in model space.</summary>
        internal static Vector3 PlateLocal(float scale)
        {
            return new Vector3(0.02f, 0.045f, 0f) * scale;
        }

        /// <summary>
        /// Adds four children under parent: Fixed, Lever, Engaged and Stowed. Both bail poses are
        /// always built, and StackerVisuals binds an animator to Lever, Engaged and Stowed to
        /// switch between them. reach sets how high the engaged bail and the catch extend.
        /// </summary>
        internal static void BuildInstalled(Transform parent, float reach, float scale, Shader shader)
        {
            EnsureMaterials(shader);

            // The hook always reaches out at least a bolt length.
            reach = Mathf.Max(reach, 0.12f * scale);

            // Plate, sleeve barrel, pivot and mounting bolts.
            MeshBuilder plate = new MeshBuilder();
            // The plate, two side cheeks at z ±0.032 and a cross pin at (0.026, -0.015, 0), which
            // is PivotLocal, so the pin sits on the lever hinge.
            plate.Box(S(0.005f, 0.010f, 0f, scale), S(0.010f, 0.150f, 0.100f, scale));
            plate.Box(S(0.022f, -0.015f, 0.032f, scale), S(0.034f, 0.045f, 0.006f, scale));
            plate.Box(S(0.022f, -0.015f, -0.032f, scale), S(0.034f, 0.045f, 0.006f, scale));
            plate.Box(S(0.026f, -0.015f, 0f, scale), S(0.012f, 0.012f, 0.074f, scale));

            MeshBuilder dark = new MeshBuilder();
            dark.Box(S(0.013f, 0.070f, 0.036f, scale), S(0.008f, 0.016f, 0.016f, scale));
            dark.Box(S(0.013f, 0.070f, -0.036f, scale), S(0.008f, 0.016f, 0.016f, scale));
            dark.Box(S(0.013f, -0.050f, 0.036f, scale), S(0.008f, 0.016f, 0.016f, scale));
            dark.Box(S(0.013f, -0.050f, -0.036f, scale), S(0.008f, 0.016f, 0.016f, scale));

            Transform fixedPart = Child(parent, FixedName, Vector3.zero);
            AddPart(fixedPart, "Plate", plate.ToMesh("UCH Latch Plate"), _steel);
            AddPart(fixedPart, "Bolts", dark.ToMesh("UCH Latch Bolts"), _dark);

            // Lever: the strip and the red release sleeve, hinged at the pivot.
            MeshBuilder strip = new MeshBuilder();
            // These positions are relative to the hinge because the meshes go under the Lever
            // child placed at the pivot; rotating Lever swings the strip and sleeve about the
            // hinge.
            strip.Box(S(0.010f, -0.045f, 0f, scale), S(0.010f, 0.090f, 0.026f, scale));

            MeshBuilder sleeve = new MeshBuilder();
            sleeve.Box(SleeveFromPivot * scale, S(0.020f, 0.085f, 0.036f, scale));
            sleeve.Box(S(0.012f, -0.160f, 0f, scale), S(0.014f, 0.012f, 0.028f, scale));

            Transform leverPart = Child(parent, LeverName, PivotLocal * scale);
            AddPart(leverPart, "Strip", strip.ToMesh("UCH Latch Lever"), _steel);
            AddPart(leverPart, "Sleeve", sleeve.ToMesh("UCH Latch Sleeve"), _sleeve);

            // Locked: the bail reaches up to the hook and the catch sits on top.
            float hook = reach + 0.035f * scale;
            // hook is 0.035 above reach and drop is 0.035 below the origin, so bail = reach + 0.07
            // at scale 1. Example with scale 1 and reach 0.2: hook 0.235, drop -0.035, bail 0.27.
            float drop = -0.035f * scale;
            float bail = hook - drop;

            MeshBuilder engaged = new MeshBuilder();
            float t = 0.007f * scale;
            // Each side bar is bail long and centred at drop + bail/2, so it spans from drop to
            // hook (centre 0.1 in the example above); the two cross bars close the loop at hook
            // and at drop.
            engaged.Box(new Vector3(0.030f * scale, drop + bail * 0.5f, 0.026f * scale), new Vector3(t, bail, t));
            engaged.Box(new Vector3(0.030f * scale, drop + bail * 0.5f, -0.026f * scale), new Vector3(t, bail, t));
            engaged.Box(new Vector3(0.030f * scale, hook, 0f), new Vector3(t, t, 0.059f * scale));
            engaged.Box(new Vector3(0.030f * scale, drop, 0f), new Vector3(t, t, 0.059f * scale));

            MeshBuilder catchParts = new MeshBuilder();
            // The catch boxes are placed relative to hook, so they move up with the bail as reach
            // grows.
            catchParts.Box(new Vector3(0.005f * scale, hook - 0.012f * scale, 0f), S(0.010f, 0.070f, 0.085f, scale));
            catchParts.Box(new Vector3(0.022f * scale, hook - 0.010f * scale, 0f), S(0.034f, 0.010f, 0.050f, scale));
            catchParts.Box(new Vector3(0.041f * scale, hook + 0.002f * scale, 0f), S(0.006f, 0.030f, 0.050f, scale));

            Transform engagedPart = Child(parent, EngagedName, Vector3.zero);
            AddPart(engagedPart, "Bail", engaged.ToMesh("UCH Latch Bail"), _steel);
            AddPart(engagedPart, "Catch", catchParts.ToMesh("UCH Latch Catch"), _dark);

            // Unlocked: a short slack bail.
            float slack = 0.075f * scale;
            MeshBuilder stowed = new MeshBuilder();
            // Same loop shape, but only slack - drop = 0.11 tall at scale 1, centred at 0.02, and
            // 0.004 further out in x than the engaged bail.
            stowed.Box(new Vector3(0.034f * scale, (slack + drop) * 0.5f, 0.026f * scale), new Vector3(t, slack - drop, t));
            stowed.Box(new Vector3(0.034f * scale, (slack + drop) * 0.5f, -0.026f * scale), new Vector3(t, slack - drop, t));
            stowed.Box(new Vector3(0.034f * scale, slack, 0f), new Vector3(t, t, 0.059f * scale));
            stowed.Box(new Vector3(0.034f * scale, drop, 0f), new Vector3(t, t, 0.059f * scale));

            Transform stowedPart = Child(parent, StowedName, Vector3.zero);
            AddPart(stowedPart, "Bail", stowed.ToMesh("UCH Latch Bail Slack"), _steel);
        }

        /// <summary>Builds the shop item model under the given parent.</summary>
        internal static void BuildItem(Transform parent, Shader shader)
        {
            // The item meshes are built at a fixed size, and the whole model is scaled through
            // parent.localScale instead.
            EnsureMaterials(shader);
            // The three item meshes are created together in this block, so checking one of them
            // decides whether the whole block runs.
            if (_itemSteel == null)
            {
                // A flat plate with a pin pair, a lever and the release sleeve.
                MeshBuilder steel = new MeshBuilder();
                steel.Box(new Vector3(0f, 0.008f, 0f), new Vector3(0.240f, 0.016f, 0.140f));
                steel.Box(new Vector3(-0.020f, 0.040f, 0.045f), new Vector3(0.060f, 0.050f, 0.008f));
                steel.Box(new Vector3(-0.020f, 0.040f, -0.045f), new Vector3(0.060f, 0.050f, 0.008f));
                steel.Box(new Vector3(-0.020f, 0.048f, 0f), new Vector3(0.016f, 0.016f, 0.100f));
                steel.Box(new Vector3(0.025f, 0.062f, 0f), new Vector3(0.090f, 0.014f, 0.036f));
                steel.Box(new Vector3(-0.075f, 0.030f, 0.036f), new Vector3(0.100f, 0.009f, 0.009f));
                steel.Box(new Vector3(-0.075f, 0.030f, -0.036f), new Vector3(0.100f, 0.009f, 0.009f));
                steel.Box(new Vector3(-0.125f, 0.030f, 0f), new Vector3(0.009f, 0.009f, 0.081f));
                _itemSteel = steel.ToMesh("UCH Latch Item Steel");

                MeshBuilder dark = new MeshBuilder();
                dark.Box(new Vector3(0.100f, 0.022f, 0.050f), new Vector3(0.022f, 0.012f, 0.022f));
                dark.Box(new Vector3(0.100f, 0.022f, -0.050f), new Vector3(0.022f, 0.012f, 0.022f));
                dark.Box(new Vector3(-0.100f, 0.022f, 0.055f), new Vector3(0.022f, 0.012f, 0.022f));
                dark.Box(new Vector3(-0.100f, 0.022f, -0.055f), new Vector3(0.022f, 0.012f, 0.022f));
                _itemDark = dark.ToMesh("UCH Latch Item Dark");

                MeshBuilder sleeve = new MeshBuilder();
                sleeve.Box(new Vector3(0.085f, 0.066f, 0f), new Vector3(0.075f, 0.030f, 0.050f));
                _itemSleeve = sleeve.ToMesh("UCH Latch Item Sleeve");
            }

            // Overwrites any scale the caller had set on parent.
            parent.localScale = Vector3.one * ItemSize;
            AddPart(parent, "Steel", _itemSteel, _steel);
            AddPart(parent, "Dark", _itemDark, _dark);
            AddPart(parent, "Sleeve", _itemSleeve, _sleeve);
        }

        /// <summary>
        /// Multiplies a model-unit vector by scale, so every box keeps its proportions when the
        /// latch is resized.
        /// </summary>
        private static Vector3 S(float x, float y, float z, float scale)
        {
            return new Vector3(x, y, z) * scale;
        }

        /// <summary>
        /// Copies the parent's layer, so layer-based camera culling treats the new parts like the
        /// object they are attached to.
        /// </summary>
        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.layer = parent.gameObject.layer;
            return go.transform;
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial, so no per-renderer copies are made; with a null
        /// material the renderer is left without an assigned material.
        /// </summary>
        private static void AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Only the materials that are still null are created, using whichever shader this call
        /// passes.
        /// </summary>
        private static void EnsureMaterials(Shader shader)
        {
            if (_steel == null)
            {
                _steel = Create(shader, "UCH Latch Steel", SteelColor, 0.9f, 0.75f);
            }
            if (_dark == null)
            {
                _dark = Create(shader, "UCH Latch Dark", DarkColor, 0.3f, 0.45f);
            }
            if (_sleeve == null)
            {
                _sleeve = Create(shader, "UCH Latch Sleeve", SleeveColor, 0f, 0.35f);
            }
        }

        private static Material Create(Shader shader, string name, Color color, float metallic, float smoothness)
        {
            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes, and
            // stops it from being unloaded as an unused asset.
            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            // Each property is set only if the shader declares it, so a shader that lacks, for
            // example, _Glossiness still gives a usable material.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", smoothness);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            return material;
        }
    }
}
