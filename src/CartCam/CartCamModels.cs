/*
 * Builds, once per process, the shared meshes and materials for a security camera and a handheld
 * tablet, and assembles them into GameObject hierarchies on demand. Each public builder first
 * calls EnsureMaterials, which fixes the shader for every later call, and then fills the mesh
 * caches. Every instance shares these cached meshes and materials rather than getting copies. The
 * camera is split into a fixed bracket on the root and a rotatable body placed at the ball joint.
 * The placement preview reuses the same meshes with swappable preview materials, and it can only
 * be built after some other builder has created the materials.
 */
using System.Collections.Generic;
using UnityEngine;
using Visual = UniversalCartHitch.Visuals;

namespace UniversalCartHitch.CartCam;

/// <summary>
/// The CartCam's body meshes: a chunky commercial security camera (boxy
/// housing, glass lens, mounting bracket) and the camera tablet (a yellow
/// rugged handheld).
/// </summary>
internal static class CartCamModels
{
    /// <summary>
    /// Matches the base plate in EnsureCameraMeshes, a box centred at y -0.069 with height 0.008,
    /// which gives -0.069 - 0.004 = -0.073.
    /// </summary>
    internal const float BaseBottom = -0.073f;    // bracket bottom
    /// <summary>
    /// Worked from BaseBottom: -0.073 + 0.033 = -0.04, which is KnuckleLocal.y, the centre of the
    /// bracket's ball joint.
    /// </summary>
    internal const float BaseToKnuckle = 0.033f;  // base bottom up to knuckle
    /// <summary>
    /// The pivot for the body: BuildCamera places the body here and the bracket sphere is centred
    /// here, so turning the body swings it about the ball.
    /// </summary>
    internal static readonly Vector3 KnuckleLocal = new(0f, -0.04f, 0f);
    /// <summary>
    /// Housing centre relative to the body pivot. Every camera body mesh is built around it, and
    /// CartCamMounting.Find uses it to locate the clearance box.
    /// </summary>
    internal static readonly Vector3 HousingOffset = new(0f, 0.05f, 0.05f);
    /// <summary>
    /// EnsureCameraMeshes builds the first housing box at this size.
    /// </summary>
    internal static readonly Vector3 HousingSize = new(0.1f, 0.085f, 0.15f);
    // Collider boxes for the camera and the tablet.
    internal static readonly Vector3 CameraColliderCenter = new(0f, -0.012f, 0.05f);
    /// <summary>
    /// Relative to CameraColliderCenter, the box spans y -0.0745 to 0.0505, reaching just below
    /// BaseBottom.
    /// </summary>
    internal static readonly Vector3 CameraColliderSize = new(0.11f, 0.125f, 0.21f);
    internal static readonly Vector3 TabletColliderCenter = Vector3.zero;
    /// <summary>
    /// Encloses the shell and corner bumpers: the bumpers reach x ±(0.118 + 0.016) = ±0.134, within
    /// the half-width of 0.135. The height of 0.034 covers the 0.032 bumper cubes.
    /// </summary>
    internal static readonly Vector3 TabletColliderSize = new(0.27f, 0.034f, 0.185f);

    /// <summary>
    /// Created once by EnsureMaterials and then shared by every camera, display, tablet and preview
    /// part.
    /// </summary>
    private static Material _housing, _dark, _lensBlack, _glass, _steel, _yellow, _rubber, _redButton;
    /// <summary>
    /// Records the first shader passed to EnsureMaterials. BuildCameraPreview treats null as
    /// "materials not made yet".
    /// </summary>
    private static Shader _shader;
    /// <summary>
    /// Assigned to the body's power light by BuildCamera, so a caller can toggle the light by
    /// swapping it for LedOn.
    /// </summary>
    internal static Material LedOff { get; private set; }
    internal static Material LedOn { get; private set; }

    /// <summary>The camera body on its knuckle, with lens point and bracket.</summary>
    internal static CameraParts BuildCamera(Transform root, Shader shader)
    {
        // Only the first call creates materials, so a different shader passed later is ignored.
        EnsureMaterials(shader);
        EnsureCameraMeshes();
        var p = new CameraParts();
        var body = new GameObject("CartCam Body");
        body.transform.SetParent(root, false);
        // Putting the body at the knuckle makes rotations of CameraParts.Body pivot about the ball
        // joint.
        body.transform.localPosition = KnuckleLocal;
        // AddPart copies each parent's layer, so setting it here carries the root's layer down to
        // every body part.
        body.layer = root.gameObject.layer;
        p.Body = body.transform;
        p.Renderers.Add(AddPart(body.transform, "Housing", _camHousing, _housing));
        p.Renderers.Add(AddPart(body.transform, "Trim", _camDark, _dark));
        p.Renderers.Add(AddPart(body.transform, "Lens Barrel", _camLens, _lensBlack));
        p.Renderers.Add(AddPart(body.transform, "Lens Glass", _camGlass, _glass));
        p.Renderers.Add(AddPart(body.transform, "Lens Ring", _camSteel, _steel));
        p.Renderers.Add(AddPart(body.transform, "Labels", _camYellow, _yellow));
        // Kept apart from the other renderers so its material can be switched between LedOff and
        // LedOn. It is still added to Renderers so that list covers every part.
        p.Led = AddPart(body.transform, "Power Light", _camLed, LedOff);
        p.Renderers.Add(p.Led);
        var point = new GameObject("CartCam Lens Point");
        point.transform.SetParent(body.transform, false);
        // Parented to the body, so it follows the body's aim. It sits 0.126 beyond the housing
        // centre along the body's +z, the axis the lens faces.
        point.transform.localPosition = HousingOffset + new Vector3(0f, 0f, 0.126f);
        p.LensPoint = point.transform;
        // Parented to root rather than body, so the bracket stays fixed while the body turns.
        p.Renderers.Add(AddPart(root, "Bracket", _camBracket, _steel));
        return p;
    }

    /// <summary>Display model: same casing and bracket, light on.</summary>
    internal static void BuildCameraDisplay(Transform root, Shader shader)
    {
        // Same parts as BuildCamera but with nothing kept: no CameraParts, no lens point, and the
        // light is fixed at LedOn.
        EnsureMaterials(shader);
        EnsureCameraMeshes();
        var body = new GameObject("Display Housing");
        body.transform.SetParent(root, false);
        body.transform.localPosition = KnuckleLocal;
        body.layer = root.gameObject.layer;
        AddPart(body.transform, "Housing", _camHousing, _housing);
        AddPart(body.transform, "Trim", _camDark, _dark);
        AddPart(body.transform, "Lens Barrel", _camLens, _lensBlack);
        AddPart(body.transform, "Lens Glass", _camGlass, _glass);
        AddPart(body.transform, "Lens Ring", _camSteel, _steel);
        AddPart(body.transform, "Labels", _camYellow, _yellow);
        AddPart(body.transform, "Display Light", _camLed, LedOn);
        AddPart(root, "Display Bracket", _camBracket, _steel);
    }

    /// <summary>
    /// Built once and shared through sharedMesh, so editing one of these meshes changes every
    /// instance.
    /// </summary>
    private static Mesh _camHousing, _camDark, _camLens, _camGlass, _camSteel,
                        _camYellow, _camLed, _camBracket;

    private static Mesh _tabShell, _tabRubber, _tabBezel, _tabScreen,
                        _tabButtons, _tabRed, _tabDark;

    private static void EnsureCameraMeshes()
    {
        // All camera meshes are built together in this method, so one sentinel stands for the
        // whole set.
        if (_camHousing != null) return;
        var o = HousingOffset;
        // Shell.
        var housing = new Visual.MeshBuilder();
        // Main box; the clearance check in CartCamMounting.Find uses HousingSize scaled by 0.5 ×
        // 0.92 as its half extents.
        housing.Box(o, HousingSize);
        // Top visor: y 0.047 sits just above the housing's half-height of 0.0425, and 0.19 exceeds
        // the 0.15 depth, so it overhangs front and back.
        housing.Box(o + new Vector3(0f, 0.047f, 0.02f), new Vector3(0.108f, 0.009f, 0.19f));
        // Side fins at x ±0.052, just outside the housing's half-width of 0.05.
        housing.Box(o + new Vector3(0.052f, 0.034f, 0.075f), new Vector3(0.006f, 0.026f, 0.08f));
        housing.Box(o + new Vector3(-0.052f, 0.034f, 0.075f), new Vector3(0.006f, 0.026f, 0.08f));
        _camHousing = housing.ToMesh("UCA CartCam Housing");
        // Dark mechanical trim.
        var dark = new Visual.MeshBuilder();
        // Front plate spanning z 0.073 to 0.081, proud of the housing's front face at 0.075. The
        // back plate spans -0.083 to -0.075.
        dark.Box(o + new Vector3(0f, 0f, 0.077f), new Vector3(0.092f, 0.077f, 0.008f));
        dark.Box(o + new Vector3(0f, 0f, -0.079f), new Vector3(0.09f, 0.075f, 0.008f));
        // Four rows of side ribs at x ±0.0515, each 0.095 long.
        foreach (var y in new[] { -0.026f, -0.012f, 0.002f, 0.016f })
        {
            dark.Box(o + new Vector3(0.0515f, y, -0.020f), new Vector3(0.005f, 0.006f, 0.095f));
            dark.Box(o + new Vector3(-0.0515f, y, -0.020f), new Vector3(0.005f, 0.006f, 0.095f));
        }
        // Rear hub.
        dark.Lathe(new List<Vector2>
        {
            new(-0.083f, 0f), new(-0.083f, 0.009f),
            new(-0.102f, 0.007f), new(-0.102f, 0f),
        }, 12, smooth: false, offset: o);
        // Four small squares on the front plate's corners, at z 0.082 just ahead of its face at
        // 0.081.
        foreach (var sx in new[] { -0.036f, 0.036f })
            foreach (var sy in new[] { -0.029f, 0.029f })
                dark.Box(o + new Vector3(sx, sy, 0.082f), new Vector3(0.006f, 0.006f, 0.003f));
        _camDark = dark.ToMesh("UCA CartCam Trim");
        // Lens: a short barrel, the glass bulge, a steel bezel ring.
        var lens = new Visual.MeshBuilder();
        lens.Lathe(new List<Vector2>
        {
            new(0.080f, 0f), new(0.080f, 0.035f),
            new(0.093f, 0.035f), new(0.093f, 0.030f),
            new(0.101f, 0.030f), new(0.101f, 0f),
        }, 24, smooth: false, offset: o);
        _camLens = lens.ToMesh("UCA CartCam Lens Barrel");
        var glass = new Visual.MeshBuilder();
        glass.Sphere(0.099f, 0.025f, 24, 12, o);
        _camGlass = glass.ToMesh("UCA CartCam Lens Glass");
        var ring = new Visual.MeshBuilder();
        // Torus of centre radius 0.0285 and tube 0.003, so its outer edge is at 0.0315. It sits at
        // z 0.100 relative to the housing centre.
        AddRing(ring, o + new Vector3(0f, 0f, 0.100f), Quaternion.identity, 0.0285f, 0.003f);
        _camSteel = ring.ToMesh("UCA CartCam Lens Ring");
        // Labels beside the lens.
        var yellow = new Visual.MeshBuilder();
        yellow.Box(o + new Vector3(0.0505f, -0.004f, 0.045f), new Vector3(0.003f, 0.022f, 0.040f));
        yellow.Box(o + new Vector3(-0.0505f, -0.004f, 0.045f), new Vector3(0.003f, 0.022f, 0.040f));
        _camYellow = yellow.ToMesh("UCA CartCam Labels");
        var led = new Visual.MeshBuilder();
        // Small box on the front plate, up and to the right of centre.
        led.Box(o + new Vector3(0.033f, 0.028f, 0.0825f), new Vector3(0.009f, 0.009f, 0.004f));
        _camLed = led.ToMesh("UCA CartCam Power Light");
        // Mounting: steel ball joint, stem and base plate with four screws.
        var bracket = new Visual.MeshBuilder();
        bracket.Sphere(0f, 0.013f, 14, 8, KnuckleLocal);
        // Stem spanning y -0.066 to -0.044, overlapping the plate below and reaching up towards
        // the ball.
        bracket.Box(new Vector3(0f, -0.055f, 0f), new Vector3(0.016f, 0.022f, 0.016f));
        // Base plate spanning y -0.073 to -0.065; its bottom is BaseBottom.
        bracket.Box(new Vector3(0f, -0.069f, 0f), new Vector3(0.075f, 0.008f, 0.075f));
        foreach (var bx in new[] { -0.027f, 0.027f })
            foreach (var bz in new[] { -0.027f, 0.027f })
                bracket.Box(new Vector3(bx, -0.0645f, bz), new Vector3(0.008f, 0.003f, 0.008f));
        _camBracket = bracket.ToMesh("UCA CartCam Bracket");
    }

    /// <summary>The body meshes as throwaway placement-preview parts, each
    /// named after its mesh and remembering its original material so the
    /// preview material can be swapped when the spot turns valid or invalid.</summary>
    internal static GameObject BuildCameraPreview(bool invalid, out Transform body)
    {
        // The out parameter must be set before the early null return.
        body = null;
        // Returns null until BuildCamera, BuildCameraDisplay or BuildTablet has run, because only
        // EnsureMaterials creates the materials the preview copies.
        if (_shader == null) return null;
        EnsureCameraMeshes();
        // Has no collider, and no layer is set. It has five parts, without the ring, labels or
        // light.
        var root = new GameObject("UCA CartCam Placement Preview");
        var knuckle = new GameObject("Body");
        knuckle.transform.SetParent(root.transform, false);
        knuckle.transform.localPosition = KnuckleLocal;
        body = knuckle.transform;
        AddPreviewPart(body, _camHousing, _housing, invalid);
        AddPreviewPart(body, _camDark, _dark, invalid);
        AddPreviewPart(body, _camLens, _lensBlack, invalid);
        AddPreviewPart(body, _camGlass, _glass, invalid);
        AddPreviewPart(root.transform, _camBracket, _steel, invalid);
        return root;
    }

    /// <summary>
    /// Changes only renderers that carry a PreviewSource with a material, so other renderers under
    /// the preview keep their material.
    /// </summary>
    internal static void SetPreviewInvalid(GameObject preview, bool invalid)
    {
        foreach (var r in preview.GetComponentsInChildren<MeshRenderer>())
        {
            if (!r.TryGetComponent<PreviewSource>(out var source) || source.Original == null) continue;
            // Takes the preview material for this original and state. If the lookup returns null,
            // the current material stays.
            var mat = Visuals.PreviewMaterials.Get(source.Original, invalid);
            if (mat != null) r.sharedMaterial = mat;
        }
    }

    private static void AddPreviewPart(Transform parent, Mesh mesh,
                                       Material original, bool invalid)
    {
        // Skips the part entirely when its source material was never created.
        if (original == null) return;
        // Named after the mesh, e.g. "UCA CartCam Housing".
        var part = new GameObject(mesh.name);
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = part.AddComponent<MeshRenderer>();
        // A ghost preview should neither cast nor receive shadows.
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        part.AddComponent<PreviewSource>().Original = original;
        var mat = Visuals.PreviewMaterials.Get(original, invalid);
        if (mat != null) r.sharedMaterial = mat;
    }

    internal static MeshRenderer BuildTablet(Transform root, Shader shader)
    {
        EnsureMaterials(shader);
        // _tabShell is the sentinel for the whole set of tablet meshes, built together in this
        // block.
        if (_tabShell == null)
        {
            var shell = new Visual.MeshBuilder();
            shell.Box(Vector3.zero, new Vector3(0.25f, 0.024f, 0.17f));
            _tabShell = shell.ToMesh("UCA Tablet Shell");
            // Corner bumpers and the side grip.
            var rubber = new Visual.MeshBuilder();
            // One cube on each corner at x ±0.118, z ±0.078; each cube extends 0.016 past its
            // centre.
            foreach (var cx in new[] { -0.118f, 0.118f })
                foreach (var cz in new[] { -0.078f, 0.078f })
                    rubber.Box(new Vector3(cx, 0f, cz), new Vector3(0.032f, 0.032f, 0.032f));
            rubber.Lathe(new List<Vector2>
            {
                new(-0.084f, 0f), new(-0.084f, 0.008f),
                new(-0.125f, 0.0055f), new(-0.142f, 0.0065f),
                new(-0.148f, 0f),
            }, 12, smooth: true, offset: new Vector3(-0.085f, 0.004f, 0f));
            _tabRubber = rubber.ToMesh("UCA Tablet Rubber");
            var bezel = new Visual.MeshBuilder();
            // Bezel spanning y 0.011 to 0.014 over the shell top at 0.012. It is shifted to x
            // -0.025 to leave room for the buttons at x 0.095.
            bezel.Box(new Vector3(-0.025f, 0.0125f, -0.002f), new Vector3(0.185f, 0.003f, 0.132f));
            bezel.Box(new Vector3(0f, 0.0125f, 0.079f), new Vector3(0.12f, 0.002f, 0.009f));
            _tabBezel = bezel.ToMesh("UCA Tablet Bezel");
            var screenMesh = new Visual.MeshBuilder();
            // Screen spanning y 0.0137 to 0.0149, just above the bezel top. It is 0.02 smaller in
            // x and z, leaving a 0.01 border on each side.
            screenMesh.Box(new Vector3(-0.025f, 0.0143f, -0.002f), new Vector3(0.165f, 0.0012f, 0.112f));
            _tabScreen = screenMesh.ToMesh("UCA Tablet Screen");
            var buttons = new Visual.MeshBuilder();
            buttons.Box(new Vector3(0.095f, 0.0135f, 0.005f), new Vector3(0.022f, 0.005f, 0.016f));
            buttons.Box(new Vector3(0.095f, 0.0135f, 0.04f), new Vector3(0.022f, 0.005f, 0.016f));
            buttons.Box(new Vector3(0.095f, 0.0125f, -0.012f), new Vector3(0.03f, 0.002f, 0.002f));
            _tabButtons = buttons.ToMesh("UCA Tablet Buttons");
            var red = new Visual.MeshBuilder();
            red.Box(new Vector3(0.095f, 0.0135f, -0.04f), new Vector3(0.022f, 0.006f, 0.016f));
            _tabRed = red.ToMesh("UCA Tablet Power Button");
            // Ribs underneath and indicator slots above the screen.
            var details = new Visual.MeshBuilder();
            foreach (var z in new[] { -0.05f, -0.02f, 0.02f, 0.05f })
                details.Box(new Vector3(0f, -0.0135f, z), new Vector3(0.18f, 0.003f, 0.008f));
            // Five slots at x -0.048, -0.024, 0, 0.024 and 0.048.
            for (var i = 0; i < 5; i++)
                details.Box(new Vector3(-0.048f + i * 0.024f, 0.0137f, 0.079f), new Vector3(0.01f, 0.0012f, 0.009f));
            _tabDark = details.ToMesh("UCA Tablet Details");
        }
        AddPart(root, "Shell", _tabShell, _yellow);
        AddPart(root, "Bumpers", _tabRubber, _rubber);
        AddPart(root, "Bezel", _tabBezel, _rubber);
        AddPart(root, "Buttons", _tabButtons, _dark);
        AddPart(root, "Power Button", _tabRed, _redButton);
        AddPart(root, "Details", _tabDark, _dark);
        // Returned so the caller can restyle the screen. It starts with the lens-black material
        // and casts no shadow.
        var screen = AddPart(root, "Screen", _tabScreen, _lensBlack);
        screen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return screen;
    }

    // A torus lying in the XY plane: the camera's lens barrel points +z.
    private static void AddRing(Visual.MeshBuilder builder, Vector3 centre,
                                Quaternion rotation, float radius, float wire)
    {
        // Eleven points for i = 0..10: the last repeats the first (a = 2π), which closes the
        // tube's cross-section.
        var points = new List<Vector2>(11);
        for (var i = 0; i <= 10; i++)
        {
            var a = Mathf.PI * 2f * i / 10;
            points.Add(new Vector2(
                wire * Mathf.Sin(a), radius + wire * Mathf.Cos(a)));
        }
        // Remembers where this ring's vertices begin, so only they are moved and earlier geometry
        // in the builder is untouched.
        int before = builder.Vertices.Count;
        // Lathed about the origin with no offset; the loop below places the result.
        builder.Lathe(points, 22, smooth: true);
        for (int i = before; i < builder.Vertices.Count; i++)
        {
            // Rotates then translates each vertex. Normals only rotate, since translation does not
            // change a direction.
            builder.Vertices[i] = centre + rotation * builder.Vertices[i];
            builder.Normals[i] = rotation * builder.Normals[i];
        }
    }

    private static MeshRenderer AddPart(Transform parent, string name,
                                        Mesh mesh, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        // Each part inherits its parent's layer, so anything filtering by layer treats the parts
        // like their root.
        part.layer = parent.gameObject.layer;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = part.AddComponent<MeshRenderer>();
        // With a null material the renderer keeps its default material.
        if (material != null) r.sharedMaterial = material;
        return r;
    }

    private static void EnsureMaterials(Shader shader)
    {
        // ??= keeps the first shader and creates each material only once, so later calls cost only
        // null checks.
        _shader ??= shader;
        _housing ??= Create(shader, "UCA CartCam Housing",
            new Color(0.82f, 0.81f, 0.76f), 0.1f, 0.35f);
        _dark ??= Create(shader, "UCA CartCam Dark", new Color(0.13f, 0.13f, 0.14f), 0.3f, 0.35f);
        _lensBlack ??= Create(shader, "UCA CartCam Lens", new Color(0.035f, 0.035f, 0.04f), 0.2f, 0.85f);
        _glass ??= Create(shader, "UCA CartCam Glass", new Color(0.06f, 0.08f, 0.12f), 0.4f, 0.97f);
        _steel ??= Create(shader, "UCA CartCam Steel", new Color(0.62f, 0.64f, 0.68f), 0.85f, 0.6f);
        _yellow ??= Create(shader, "UCA CartCam Yellow", new Color(0.96f, 0.72f, 0.07f), 0f, 0.35f);
        _rubber ??= Create(shader, "UCA CartCam Rubber", new Color(0.07f, 0.07f, 0.075f), 0f, 0.15f);
        _redButton ??= Create(shader, "UCA CartCam Red Button", new Color(0.72f, 0.09f, 0.06f), 0f, 0.4f);
        LedOff ??= Create(shader, "UCA CartCam Light Off", new Color(0.22f, 0.04f, 0.04f), 0f, 0.7f);
        // Not a plain ??= because the lit light needs emission set up after creation.
        if (LedOn == null)
        {
            LedOn = Create(shader, "UCA CartCam Light On", new Color(1f, 0.12f, 0.08f), 0f, 0.7f);
            // Emission is only enabled when the shader exposes an emission colour. Otherwise the
            // light is just a bright red surface.
            if (LedOn.HasProperty("_EmissionColor"))
            {
                LedOn.EnableKeyword("_EMISSION");
                // Scaled by 2.2, so its channels exceed 1 and the light glows brighter than a
                // plain colour.
                LedOn.SetColor("_EmissionColor", new Color(1f, 0.08f, 0.05f) * 2.2f);
                LedOn.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
        }
    }

    /// <summary>
    /// Sets only the properties the shader exposes, covering both "_Color" and "_AlbedoColor"
    /// naming. Emission starts black so an unlit material does not glow.
    /// </summary>
    internal static Material Create(Shader shader, string name, Color color, float metallic, float smoothness)
    {
        // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes, and
        // Unity does not unload it with a scene, so the static cache stays valid.
        var m = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_AlbedoColor")) m.SetColor("_AlbedoColor", color);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        return m;
    }
}

/// <summary>Remembers the material a placement-preview part stands in for.</summary>
internal sealed class PreviewSource : MonoBehaviour
{
    /// <summary>
    /// Set by AddPreviewPart and read by SetPreviewInvalid to look up the preview material for each
    /// state.
    /// </summary>
    internal Material Original;
}
