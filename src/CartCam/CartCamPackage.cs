/*
 * Builds the retail package for the CartCam kit as a tree of mesh renderers under a given parent.
 * Build first fills the static material and mesh caches. These are created on the first call and
 * shared by every later package. Build then adds one child per printed layer, two scaled-down
 * models of the contents, and the clear blisters when a transparent shader exists. All print
 * geometry lies just in front of the card's +Z face. It is made of boxes that RotatedBox turns
 * about Z and can clamp to a rectangle, and Text draws its lettering from the stroke table as such
 * boxes.
 */
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.CartCam
{
    // The blister package the CartCam kit is sold in.
    internal static class CartCamPackage
    {
        /// <summary>
        /// Stroke font: each array is a run of line segments, four numbers per segment (x1, y1, x2,
        /// y2), on a grid 4 wide and 6 high. Only these characters draw; Text leaves a blank
        /// advance for any other character, lowercase included.
        /// </summary>
        private static readonly Dictionary<char, float[]> Glyphs = new Dictionary<char, float[]>
        {
            ['A'] = new[] { 0f, 0f, 0f, 6f, 0f, 6f, 4f, 6f, 4f, 6f, 4f, 0f, 0f, 3f, 4f, 3f },
            ['B'] = new[] { 0f, 0f, 0f, 6f, 0f, 6f, 3f, 6f, 3f, 6f, 4f, 5f, 4f, 5f, 4f, 4f, 4f, 4f, 3f, 3f, 0f, 3f, 3f, 3f, 3f, 3f, 4f, 2f, 4f, 2f, 4f, 1f, 4f, 1f, 3f, 0f, 3f, 0f, 0f, 0f },
            ['C'] = new[] { 4f, 6f, 0f, 6f, 0f, 6f, 0f, 0f, 0f, 0f, 4f, 0f },
            ['E'] = new[] { 4f, 6f, 0f, 6f, 0f, 6f, 0f, 0f, 0f, 0f, 4f, 0f, 0f, 3f, 3f, 3f },
            ['I'] = new[] { 2f, 0f, 2f, 6f, 0.6f, 6f, 3.4f, 6f, 0.6f, 0f, 3.4f, 0f },
            ['K'] = new[] { 0f, 0f, 0f, 6f, 0f, 3f, 4f, 6f, 0.8f, 3.5f, 4f, 0f },
            ['L'] = new[] { 0f, 6f, 0f, 0f, 0f, 0f, 4f, 0f },
            ['M'] = new[] { 0f, 0f, 0f, 6f, 0f, 6f, 2f, 3f, 2f, 3f, 4f, 6f, 4f, 6f, 4f, 0f },
            ['R'] = new[] { 0f, 0f, 0f, 6f, 0f, 6f, 4f, 6f, 4f, 6f, 4f, 3f, 4f, 3f, 0f, 3f, 1.6f, 3f, 4f, 0f },
            ['T'] = new[] { 0f, 6f, 4f, 6f, 2f, 6f, 2f, 0f },
            ['+'] = new[] { 2f, 1f, 2f, 5f, 0f, 3f, 4f, 3f }
        };

        /// <summary>
        /// Lower edge of the card: the card box, centred at Bottom + 0.085 and 0.17 high, spans
        /// -0.073 to 0.097, and the collider's lower edge lands on the same value.
        /// </summary>
        internal const float Bottom = -0.073f;
        /// <summary>
        /// The card is centred at z -0.025 and 0.008 thick, so it spans z -0.029 to -0.021.
        /// </summary>
        private const float CardW = 0.22f, CardH = 0.17f, CardT = 0.008f, CardZ = -0.025f;
        /// <summary>
        /// The card's +Z face (-0.025 + 0.004); the print layers are placed by small offsets from
        /// it.
        /// </summary>
        private const float Front = -0.021f;

        // Packaging: a card with raised print over it, a corner badge and clear plastic blisters
        // over the contents.
        private static Material _card, _band, _ink, _rays, _red, _white, _hazardYellow, _hazardBlack, _plastic, _shine;
        /// <summary>
        /// One cached mesh per child renderer, all built together by EnsureMeshes, which takes a
        /// non-null _cardMesh to mean the whole set exists.
        /// </summary>
        private static Mesh _cardMesh, _bandMesh, _inkMesh, _raysMesh, _redMesh, _whiteMesh, _hazardYMesh, _hazardBMesh, _plasticMesh, _shineMesh;

        /// <summary>
        /// Materials come from the first shader ever passed in, since they are cached; later calls
        /// with another shader reuse them.
        /// </summary>
        internal static GameObject Build(Transform parent, Shader shader)
        {
            EnsureMaterials(shader);
            EnsureMeshes();

            var root = new GameObject("CartCam Kit Package");
            root.transform.SetParent(parent, false);
            // Each child copies its parent's layer, so the whole package ends up on the layer of
            // parent.
            root.layer = parent.gameObject.layer;

            Add(root.transform, "Card", _cardMesh, _card);
            Add(root.transform, "Title Band", _bandMesh, _band);
            Add(root.transform, "Print", _raysMesh, _rays);
            Add(root.transform, "Lettering", _inkMesh, _ink);
            Add(root.transform, "Badge", _redMesh, _red);
            Add(root.transform, "White Print", _whiteMesh, _white);
            Add(root.transform, "Hazard Yellow", _hazardYMesh, _hazardYellow);
            Add(root.transform, "Hazard Black", _hazardBMesh, _hazardBlack);

            // The contents shown through the blisters at a reduced scale: the camera and the kit tablet.
            var display = new GameObject("Mini Camera");
            display.transform.SetParent(root.transform, false);
            display.layer = root.layer;
            // Places the camera model inside the right-hand blister (centred at x 0.05) at 0.3
            // scale; the rotation turns it -90° about Y and then tips it -25° about Z.
            display.transform.localPosition = new Vector3(0.0652f, -0.0024f, -0.0035f);
            display.transform.localRotation = Quaternion.AngleAxis(-25f, Vector3.forward) * Quaternion.Euler(0f, -90f, 0f);
            display.transform.localScale = Vector3.one * 0.3f;
            CartCamModels.BuildCameraDisplay(display.transform, shader);

            var miniTablet = new GameObject("Mini Tablet");
            miniTablet.transform.SetParent(root.transform, false);
            miniTablet.layer = root.layer;
            // The tablet sits in the left blister (centred at x -0.058), laid down 90° about X at
            // 0.26 scale.
            miniTablet.transform.localPosition = new Vector3(-0.058f, -0.0026f, -0.0158f);
            miniTablet.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            miniTablet.transform.localScale = Vector3.one * 0.26f;
            CartCamModels.BuildTablet(miniTablet.transform, shader);
            // _plastic and _shine stay null when no transparent shader was found, and the package
            // is then built without these two children.
            if (_plastic != null)
            {
                var blisters = Add(root.transform, "Blisters", _plasticMesh, _plastic);
                // Shadows are off so the clear plastic does not shade the card and its contents.
                blisters.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (_shine != null)
            {
                var shine = Add(root.transform, "Blister Shine", _shineMesh, _shine);
                shine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return root;
        }

        private static void EnsureMeshes()
        {
            // All meshes are created together below, so the card mesh alone stands for the whole
            // set.
            if (_cardMesh != null)
            {
                return;
            }
            // cardY = -0.073 + 0.085 = 0.012, the card's centre height.
            float cardY = Bottom + 0.085f;

            // The card, with a hang tab above it.
            var card = new MeshBuilder();
            card.Box(new Vector3(0f, cardY, CardZ), new Vector3(CardW, CardH, CardT));
            // Hang tab: centred at 0.012 + 0.085 + 0.011 = 0.108 and 0.022 high, so it spans 0.097
            // to 0.119 and meets the card's top edge.
            card.Box(new Vector3(0f, cardY + CardH * 0.5f + 0.011f, CardZ), new Vector3(0.07f, 0.022f, CardT));
            _cardMesh = card.ToMesh("UCA Kit Card");

            // Centre height of the title band, which spans 0.047 to 0.093; the CARTCAM lettering
            // is centred on the same height.
            float top = 0.07f;
            var yellow = new MeshBuilder();
            yellow.Box(new Vector3(0f, top, Front + 0.0008f), new Vector3(CardW, 0.046f, 0.0016f));
            _bandMesh = yellow.ToMesh("UCA Kit Title Band");

            // The sunburst behind the picture: twelve rays fanned out from one centre, clipped to the
            // card edge and kept below the title band.
            var rays = new MeshBuilder();
            Vector3 sunCentre = new Vector3(0f, Bottom + 0.075f, Front + 0.0006f);
            // Clip rectangle: x -0.11 to 0.11 (the card's width) and y from -0.054 up to top -
            // 0.023 = 0.047, the lower edge of the title band.
            var sunClip = new Rect(-CardW * 0.5f, Bottom + 0.019f, CardW, top - 0.023f - (Bottom + 0.019f));
            for (int r = 0; r < 12; r++)
            {
                // Steps of 15° over twelve rays cover 0° to 165°; each 0.30-long box is centred on
                // the sun and sticks out both ways, giving 24 spokes 15° apart.
                float degrees = r * 15f;
                RotatedBox(rays, sunCentre, new Vector3(0.30f, 0.009f, 0.0012f), degrees, sunClip);
            }
            _raysMesh = rays.ToMesh("UCA Kit Rays");

            var lettering = new MeshBuilder();
            // CARTCAM is 7 × 5.6 - 1.6 = 37.6 units wide, about 0.154 at unit 0.0041, centred at x
            // 0.022; z -0.0191 puts it just in front of the band.
            Text(lettering, "CARTCAM", new Vector3(0.022f, top, -0.0191f), 0.0041f, 1f);
            // A dark bar at y 0.11, on the hang tab.
            lettering.Box(new Vector3(0f, top + 0.04f, Front + 0.0004f), new Vector3(0.026f, 0.007f, 0.001f));
            _inkMesh = lettering.ToMesh("UCA Kit Lettering");

            // The red badge in the corner: a disc made of three turned squares.
            var badge = new Vector3(-0.091f, Bottom + 0.162f, Front + 0.003f);
            var badgeDisc = new MeshBuilder();
            // Squares turned by 0°, 30° and 60° put corners every 30°, giving a twelve-pointed
            // outline close to a disc.
            for (int slice = 0; slice < 3; slice++)
            {
                RotatedBox(badgeDisc, badge, new Vector3(0.044f, 0.044f, 0.002f), slice * 30f);
            }
            _redMesh = badgeDisc.ToMesh("UCA Kit Badge");
            var badgeWords = new MeshBuilder();
            // KIT sits 0.0012 in front of the disc; 3 × 5.6 - 1.6 = 15.2 units at 0.0029 makes it
            // about 0.044 wide.
            Text(badgeWords, "KIT", badge + new Vector3(0f, 0f, 0.0012f), 0.0029f, 1.1f);
            // The contents line, low on the card above the striping.
            Text(badgeWords, "CAMERA + TABLET", new Vector3(0f, Bottom + 0.028f, Front + 0.0012f), 0.00205f, 0.9f);
            _whiteMesh = badgeWords.ToMesh("UCA Kit White Print");

            // The hazard striping along the base edge of the card.
            var hazardYellow = new MeshBuilder();
            // The yellow strip spans y -0.0715 to -0.0545 along the card's bottom edge.
            hazardYellow.Box(new Vector3(0f, Bottom + 0.010f, Front + 0.0008f), new Vector3(CardW, 0.017f, 0.0016f));
            _hazardYMesh = hazardYellow.ToMesh("UCA Kit Hazard Yellow");
            var hazardBlack = new MeshBuilder();
            // Thirteen slashes 0.018 apart, from x -0.108 to 0.108, each tilted 35°. Clipping to
            // the yellow strip's own rectangle flattens their ends onto its edges, so none spill
            // above, below or past the card sides.
            for (int slash = -6; slash <= 6; slash++)
            {
                RotatedBox(hazardBlack, new Vector3(slash * 0.018f, Bottom + 0.010f, Front + 0.0018f),
                    new Vector3(0.007f, 0.024f, 0.0012f), 35f,
                    new Rect(-CardW * 0.5f, Bottom + 0.0015f, CardW, 0.017f));
            }
            _hazardBMesh = hazardBlack.ToMesh("UCA Kit Hazard Black");

            // The bubbles: two plastic blisters over the contents.
            var plastic = new MeshBuilder();
            // Right bubble, 0.04 deep, with its +Z face at z 0.019 over the camera; the left
            // bubble below is shallower (0.015 deep, face at -0.006) over the flat tablet.
            plastic.Box(new Vector3(0.05f, Bottom + 0.082f, -0.001f), new Vector3(0.075f, 0.074f, 0.04f));
            plastic.Box(new Vector3(-0.058f, Bottom + 0.0795f, -0.0135f), new Vector3(0.08f, 0.069f, 0.015f));
            _plasticMesh = plastic.ToMesh("UCA Kit Blisters");

            // A light streak on each bubble, so the clear plastic has something to catch.
            var shine = new MeshBuilder();
            // Each streak sits 0.0005 in front of its bubble's +Z face (0.019 and -0.006) and is
            // tilted -20°.
            RotatedBox(shine, new Vector3(0.072f, Bottom + 0.088f, 0.0195f), new Vector3(0.0035f, 0.045f, 0.0005f), -20f);
            RotatedBox(shine, new Vector3(-0.034f, Bottom + 0.085f, -0.0055f), new Vector3(0.003f, 0.04f, 0.0005f), -20f);
            _shineMesh = shine.ToMesh("UCA Kit Shine");
        }

        /// <summary>
        /// Draws text centred on centre, with one box per stroke; glyph units are scaled by unit,
        /// and stroke is the line thickness in glyph units. Each glyph advances 5.6 and a space
        /// 3.2, and the final 1.6 is taken off so the width ends at the last glyph's right edge.
        /// Glyph y is shifted by -3 to centre lines vertically.
        /// </summary>
        private static void Text(MeshBuilder b, string text, Vector3 centre, float unit, float stroke)
        {
            float width = 0f; foreach (char c in text) width += c == ' ' ? 3.2f : 5.6f; width -= 1.6f;
            float cursor = -width * 0.5f;
            foreach (char c in text)
            {
                if (c == ' ') { cursor += 3.2f; continue; }
                if (!Glyphs.TryGetValue(c, out var g)) { cursor += 5.6f; continue; }
                // Only whole groups of four are read; a trailing partial group is skipped.
                for (int i = 0; i + 3 < g.Length; i += 4)
                {
                    var a = new Vector2(cursor + g[i], g[i + 1] - 3f);
                    var e = new Vector2(cursor + g[i + 2], g[i + 3] - 3f);
                    Vector2 mid = (a + e) * 0.5f * unit;
                    // Each stroke is lengthened by one stroke width, half at each end, so strokes
                    // meeting at a corner overlap instead of leaving a notch.
                    float length = Vector2.Distance(a, e) * unit + stroke * unit;
                    float degrees = Mathf.Atan2(e.y - a.y, e.x - a.x) * Mathf.Rad2Deg;
                    // x is negated, and the angle with it, so the mirrored strokes keep their
                    // shape and the text reads left to right from the +Z side, where the print
                    // faces.
                    RotatedBox(b, centre + new Vector3(-mid.x, mid.y, 0f), new Vector3(length, stroke * unit, 0.0012f), -degrees);
                }
                cursor += 5.6f;
            }
        }

        // A box in the shared print plane, turned about the printing axis and set at a place.
        private static void RotatedBox(MeshBuilder b, Vector3 centre, Vector3 size, float degrees, Rect? clip = null)
        {
            // Only the vertices appended by the Box call below are moved, so geometry already in
            // the builder stays where it is.
            int start = b.Vertices.Count;
            b.Box(Vector3.zero, size);
            float angle = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            for (int i = start; i < b.Vertices.Count; i++)
            {
                var v = b.Vertices[i];
                var n = b.Normals[i];
                // Rotates about Z by degrees, then moves the vertex to centre.
                var placed = new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z) + centre;
                if (clip.HasValue)
                {
                    var c = clip.Value;
                    // Clamping moves vertices rather than cutting faces, so any part outside clip
                    // is squashed flat onto its edge; normals are left as they are.
                    placed.x = Mathf.Clamp(placed.x, c.xMin, c.xMax);
                    placed.y = Mathf.Clamp(placed.y, c.yMin, c.yMax);
                }
                b.Vertices[i] = placed;
                // Normals turn with the box but, being directions, are not moved to centre.
                b.Normals[i] = new Vector3(n.x * cos - n.y * sin, n.x * sin + n.y * cos, n.z);
            }
        }

        /// <summary>
        /// Creates a named child on the parent's layer that draws mesh; a null material leaves the
        /// renderer's default in place. The renderer is returned so callers can change its
        /// settings.
        /// </summary>
        private static MeshRenderer Add(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            return renderer;
        }

        /// <summary>
        /// Each material is created once and kept, since ??= leaves existing ones untouched; the
        /// transparent pair is tried again on every call until a transparent shader is available.
        /// </summary>
        private static void EnsureMaterials(Shader shader)
        {
            // Matte, flat print colours that read the same from every angle.
            _card ??= Create(shader, "UCA Kit Card Blue", new Color(0.13f, 0.22f, 0.6f), 0.35f);
            _band ??= Create(shader, "UCA Kit Yellow", new Color(1f, 0.78f, 0.1f), 0.35f);
            _ink ??= Create(shader, "UCA Kit Ink", new Color(0.09f, 0.08f, 0.12f), 0.3f);
            _rays ??= Create(shader, "UCA Kit Rays", new Color(0.24f, 0.38f, 0.8f), 0.3f);
            _red ??= Create(shader, "UCA Kit Red", new Color(0.88f, 0.14f, 0.1f), 0.4f);
            _white ??= Create(shader, "UCA Kit White", new Color(0.96f, 0.95f, 0.9f), 0.3f);
            _hazardYellow ??= Create(shader, "UCA Kit Hazard Yellow", new Color(0.98f, 0.76f, 0.08f), 0.3f);
            _hazardBlack ??= Create(shader, "UCA Kit Hazard Black", new Color(0.06f, 0.06f, 0.06f), 0.3f);
            var transparent = PreviewMaterials.TransparentShader;
            if (transparent != null)
            {
                _plastic ??= new Material(transparent) { name = "UCA Kit Blister", hideFlags = HideFlags.HideAndDontSave, color = new Color(0.82f, 0.9f, 1f, 0.16f) };
                _shine ??= new Material(transparent) { name = "UCA Kit Shine", hideFlags = HideFlags.HideAndDontSave, color = new Color(1f, 1f, 1f, 0.55f) };
            }
        }

        private static Material Create(Shader shader, string name, Color color, float smoothness)
        {
            // Properties are set only where the shader declares them, so the same call works with
            // shaders using either _Color or _AlbedoColor.
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_AlbedoColor")) material.SetColor("_AlbedoColor", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }

        /// <summary>
        /// Collider box: y 0.022 ± 0.095 spans -0.073 (Bottom) to 0.117; z -0.004 ± 0.026 spans
        /// -0.030 to 0.022, from behind the card (-0.029) to past the deeper bubble's face (0.019);
        /// x ±0.115 is a little wider than the card.
        /// </summary>
        internal static readonly Vector3 ColliderCenter = new Vector3(0f, 0.022f, CardZ + 0.021f);
        internal static readonly Vector3 ColliderSize = new Vector3(0.23f, 0.19f, 0.052f);
    }
}
