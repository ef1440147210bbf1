/*
 * Builds the procedural meshes of a tow-ball coupling and hands them out as hook and bar
 * GameObjects. CouplingGeometry returns unbuilt MeshBuilder shapes made from lathe profiles, boxes
 * and a sphere. CouplingVisualProvider turns those shapes into meshes and three painted materials
 * on first use and caches them in static fields that every hook and bar shares. It then assembles
 * named child objects. The names BarAttach, StartCap, EndCap and Middle are the handles a rig uses
 * to place and stretch the parts, and MinimumBarLength sets the rig's resting length.
 */
using UniversalCartHitch.Detection;

using UnityEngine;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// Procedural shapes for the two-part coupling: a mounting plate with a tow ball, and a
    /// coupler head at each end of the bar.
    /// </summary>
    internal static class CouplingGeometry
    {
        /// <summary>
        /// Segment count for the round lathe and sphere shapes. The bolt studs use 6 instead.
        /// </summary>
        private const int Round = 24;

        /// <summary>Local position of the ball centre on a coupling hook.</summary>
        internal const float BallCenterZ = 0.085f;

        private const float BallRadius = 0.04f;
        private const float TubeRadius = 0.022f;

        private static readonly Vector3 PlateSize = new(0.2f, 0.14f, 0.014f);

        /// <summary>Mounting plate and the ball's neck.</summary>
        internal static MeshBuilder HookBracket()
        {
            MeshBuilder builder = new();
            // The box centre is offset by half the plate's thickness, so its back face lies on the
            // hook's origin plane.
            builder.Box(new Vector3(0f, 0f, PlateSize.z * 0.5f), PlateSize);
            // The last profile point equals the first point of HookSteel's collar profile, so the
            // two meshes meet without a step even though they use different materials.
            builder.Lathe(
                [new(0.014f, 0.045f), new(BallRadius, 0.026f)],
                Round, smooth: false);
            return builder;
        }

        /// <summary>Four bolt studs, the collar and the tow ball itself.</summary>
        internal static MeshBuilder HookSteel()
        {
            MeshBuilder builder = new();

            Vector2[] bolt =
            [
                new(0.014f, 0.012f),
                new(0.023f, 0.012f),
                new(0.023f, 0f),
            ];
            // Two columns by two rows give four studs. At ±0.075 and ±0.045 they sit inside the
            // plate's half-sizes of 0.1 and 0.07.
            float[] corners = [-0.075f, 0.075f];
            float[] heights = [-0.045f, 0.045f];
            foreach (float cornerX in corners)
            {
                foreach (float cornerY in heights)
                {
                    builder.Lathe(bolt, 6, smooth: false, offset: new(cornerX, cornerY, 0f));
                }
            }

            builder.Lathe(
                [
                    new(BallRadius, 0.026f),
                    new(BallRadius, 0.033f),
                    new(0.048f, 0.033f),
                    new(0.048f, 0.018f),
                    new(0.062f, 0.018f),
                ],
                Round, smooth: false);
            // The ball sits at BallCenterZ, the same offset CreateHook gives BarAttach, so a bar
            // attached there ends at the ball's centre.
            builder.Sphere(BallCenterZ, BallRadius, Round, 14);
            return builder;
        }

        /// <summary>The bar-end coupler housing.</summary>
        internal static MeshBuilder CouplerHead()
        {
            MeshBuilder builder = new();
            // The last point uses TubeRadius to match the tube, and it equals the first point of
            // CouplerAccent's ring, so the head, ring and tube join up.
            builder.Lathe(
                [
                    new(-0.012f, 0.036f),
                    new(-0.012f, 0.046f),
                    new(0.000f, 0.052f),
                    new(0.035f, 0.052f),
                    new(0.060f, 0.028f),
                    new(0.060f, TubeRadius),
                ],
                Round, smooth: false);
            return builder;
        }

        /// <summary>Latch blocks on top and the accent ring around the collar.</summary>
        internal static MeshBuilder CouplerAccent()
        {
            MeshBuilder builder = new();
            builder.Box(new Vector3(0f, 0.056f, 0.016f), new Vector3(0.032f, 0.014f, 0.046f));
            builder.Box(new Vector3(0f, 0.071f, 0.030f), new Vector3(0.020f, 0.016f, 0.066f));
            builder.Lathe(
                [
                    new(0.060f, TubeRadius),
                    new(0.060f, 0.033f),
                    new(0.072f, 0.033f),
                    new(0.072f, TubeRadius),
                ],
                Round, smooth: false);
            return builder;
        }

        /// <summary>Bar tube, built along local Z (1 unit long) so a scale stretches it.</summary>
        internal static MeshBuilder Tube()
        {
            MeshBuilder builder = new();
            // The radius stays TubeRadius over the whole unit length. HitchRig scales only the
            // Middle child's Z to the current bar length.
            builder.Lathe([new(0f, TubeRadius), new(1f, TubeRadius)], Round, smooth: false);
            return builder;
        }
    }

    /// <summary>
    /// Hitch visual provider whose hooks and bars all share one set of static meshes and materials,
    /// created on first use.
    /// </summary>
    internal sealed class CouplingVisualProvider : IHitchVisualProvider
    {
        private static readonly Color DarkColor = new(0.1f, 0.1f, 0.12f);
        private static readonly Color SteelColor = new(0.72f, 0.74f, 0.78f);
        private static readonly Color AccentColor = new(1f, 0.45f, 0.04f);

        private static Mesh _hookBracket;
        private static Mesh _hookSteel;
        private static Mesh _couplerHead;
        private static Mesh _couplerAccent;
        private static Mesh _tube;
        private static Material _dark;
        private static Material _steel;
        private static Material _accent;

        /// <summary>
        /// Added to both attach offsets to give the rig's natural length. With BarAttach at 0.085
        /// on each hook, that is 0.085 + 0.085 + 0.16 = 0.33.
        /// </summary>
        public float MinimumBarLength => 0.16f;

        public GameObject CreateHook(HitchableObject owner)
        {
            // The owner is passed as both objects, so the material shader comes from this owner or
            // falls back to Standard.
            EnsureAssets(owner, owner);

            GameObject root = new("Hook");
            AddPart(root.transform, "Bracket", _hookBracket, _dark);
            AddPart(root.transform, "Tow Ball", _hookSteel, _steel);

            // Empty marker that the rig finds by name. Its world position, read after the hook is
            // scaled, is where the bar is anchored.
            GameObject attach = new("BarAttach");
            attach.transform.SetParent(root.transform, false);
            attach.transform.localPosition = new(0f, 0f, CouplingGeometry.BallCenterZ);
            return root;
        }

        public GameObject CreateBar(HitchableObject a, HitchableObject b)
        {
            EnsureAssets(a, b);

            GameObject root = new("Bar");
            // Both caps get the same meshes. The rig later moves EndCap to the far end and turns
            // it to face back along the bar.
            AddCouplerHead(root.transform, "StartCap");
            AddCouplerHead(root.transform, "EndCap");
            AddPart(root.transform, "Middle", _tube, _dark);
            return root;
        }

        private static void AddCouplerHead(Transform parent, string name)
        {
            GameObject head = new(name);
            head.transform.SetParent(parent, false);
            AddPart(head.transform, "Head", _couplerHead, _dark);
            AddPart(head.transform, "Latch", _couplerAccent, _accent);
        }

        private static void AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            // A null material, which CreateMaterial returns when it finds no shader, leaves the
            // renderer's default material in place.
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        private static void EnsureAssets(HitchableObject a, HitchableObject b)
        {
            // Each asset is checked on its own, and Unity's null test is also true for destroyed
            // objects. So a missing or destroyed mesh or material is rebuilt on the next hook or
            // bar, and a material left null for lack of a shader is retried then too.
            if (_hookBracket == null)
            {
                _hookBracket = CouplingGeometry.HookBracket().ToMesh("UCH Hook Bracket");
            }
            if (_hookSteel == null)
            {
                _hookSteel = CouplingGeometry.HookSteel().ToMesh("UCH Hook Steel");
            }
            if (_couplerHead == null)
            {
                _couplerHead = CouplingGeometry.CouplerHead().ToMesh("UCH Coupler Head");
            }
            if (_couplerAccent == null)
            {
                _couplerAccent = CouplingGeometry.CouplerAccent().ToMesh("UCH Coupler Accent");
            }
            if (_tube == null)
            {
                _tube = CouplingGeometry.Tube().ToMesh("UCH Tube");
            }

            if (_dark == null)
            {
                _dark = CreateMaterial(a, b, "UCH Dark Paint", DarkColor, metallic: 0.30f, smoothness: 0.45f);
            }
            if (_steel == null)
            {
                _steel = CreateMaterial(a, b, "UCH Steel", SteelColor, metallic: 0.90f, smoothness: 0.75f);
            }
            if (_accent == null)
            {
                _accent = CreateMaterial(a, b, "UCH Accent", AccentColor, metallic: 0.00f, smoothness: 0.50f);
            }
        }

        private static Material CreateMaterial(HitchableObject a, HitchableObject b,
                                               string name, Color color, float metallic, float smoothness)
        {
            // Shader order: a's renderer, then b's, then Standard. If all of them fail, no
            // material is created.
            Shader shader = FindShader(a) ?? FindShader(b) ?? Shader.Find("Standard");
            if (shader == null)
            {
                return null;
            }

            // HideAndDontSave keeps the shared material out of the hierarchy and out of scene
            // saving.
            Material material = new(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The property names are the Standard shader's. Each is set only if the chosen shader
            // has it, so a borrowed shader without one keeps its own value.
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

            // Emission is forced to black so a borrowed shader adds no glow.
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            return material;
        }

        // Reuse the shader the target mesh already renders with.
        private static Shader FindShader(HitchableObject obj)
        {
            MeshRenderer source = null;
            // A cart's cartMesh renderer is preferred over the first MeshRenderer found under
            // Source.
            PhysGrabCart cart = obj.Cart;
            if (cart != null)
            {
                source = cart.cartMesh;
            }
            if (source == null)
            {
                source = obj.Source.GetComponentInChildren<MeshRenderer>();
            }
            if (source == null || source.sharedMaterial == null)
            {
                return null;
            }
            return source.sharedMaterial.shader;
        }
    }
}
