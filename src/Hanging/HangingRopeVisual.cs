/*
 * Draws one hanging rope on this client. Create builds a root object holding a ceiling plate, a
 * hook and a rope mesh, then LateUpdate rebuilds that mesh every frame in a fixed order. Simulate
 * moves a pinned chain between the hook and the head's knot. BuildPath joins that chain, a curved
 * lead-in and the loop around the head into one list of points with a thickness for each.
 * BuildTube sweeps an eight-sided tube along that list. The mesh holds world positions, so it
 * relies on the root staying unmoved at the origin where a new GameObject is placed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;

namespace UniversalCartHitch.Hanging
{
    /// <summary>
    /// A rope hanging a dead player's head from the ceiling, drawn as an ordinary
    /// renderer on this client only.
    ///
    /// The rope is a simulated chain from a plate on the ceiling down to a
    /// knot above the head. From the knot it turns once around a loop that is
    /// sized from the head's own shell mesh.
    /// </summary>
    internal sealed class HangingRopeVisual : MonoBehaviour
    {
        /// <summary>
        /// 24 points give 23 spans. At 3 samples each, the straight part yields up to 69 path
        /// points; with 10 lead-in and 41 ring samples the path has at most 120 points, so at most
        /// 960 vertices.
        /// </summary>
        private const int ChainPoints = 24;
        private const int SamplesPerSpan = 3;
        private const int TransitionSamples = 10;
        private const int RingSamples = 40;
        private const int Sides = 8;
        /// <summary>
        /// Constraint passes per frame; more passes make the chain stretch less.
        /// </summary>
        private const int Iterations = 16;
        /// <summary>
        /// Share of last frame's motion each free point keeps, so the swing dies out.
        /// </summary>
        private const float Drag = 0.97f;
        /// <summary>
        /// The rope is kept 1.5% longer than the straight distance so it sags a little: a 1.2 m gap
        /// gives 1.218 m of rope.
        /// </summary>
        private const float Slack = 1.015f;
        /// <summary>
        /// Radius multiplier where the lead-in and ring end meet the knot.
        /// </summary>
        private const float KnotThickness = 1.55f;

        private static readonly Color RopeBrown = new Color(0.46f, 0.30f, 0.16f);
        private static readonly Color PlateColor = new Color(0.22f, 0.22f, 0.24f);
        /// <summary>
        /// Made lazily and reused by every rope. The null checks also rebuild them if Unity has
        /// destroyed them.
        /// </summary>
        private static Material _rope;
        private static Material _plate;
        private static Mesh _cube;

        private HangRecord _record;
        private HeadGeometry _geometry;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        /// <summary>
        /// Current rest length of the chain, eased toward the target each frame.
        /// </summary>
        private float _length;

        /// <summary>
        /// Verlet state: a point's velocity is implied by its distance from its position one step
        /// earlier.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[ChainPoints];
        private readonly Vector3[] _previous = new Vector3[ChainPoints];
        private readonly List<Vector3> _path = new List<Vector3>();
        private readonly List<float> _thickness = new List<float>();
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();
        /// <summary>
        /// False until the first LateUpdate has laid the chain out straight.
        /// </summary>
        private bool _started;
        private bool _loggedFirstMesh;

        internal int VertexCount => _mesh != null ? _mesh.vertexCount : 0;

        /// <summary>
        /// True only when the renderer exists, is enabled and its object is active in the
        /// hierarchy.
        /// </summary>
        internal bool RendererOn => _renderer != null && _renderer.enabled && _renderer.gameObject.activeInHierarchy;

        internal string MaterialInfo => _renderer != null && _renderer.sharedMaterial != null
            ? $"{_renderer.sharedMaterial.name} ({_renderer.sharedMaterial.shader.name})" : "none";

        internal HeadGeometry Geometry => _geometry;

        /// <summary>
        /// Returns null when the record has no head in this game, so callers must handle a missing
        /// visual.
        /// </summary>
        internal static HangingRopeVisual Create(HangRecord record)
        {
            var head = record.Head;
            if (head == null)
            {
                UniversalCartHitch.Logger.LogInfo($"Hanging rope {record.Id}: not drawn yet, its head is not in this game.");
                return null;
            }

            EnsureMaterials();
            var root = new GameObject($"UCH Hanging Rope {record.Id}");
            var visual = root.AddComponent<HangingRopeVisual>();
            visual._record = record;
            // Geometry already on the record is reused; otherwise it is worked out, logged and
            // stored back so the record keeps it.
            visual._geometry = record.Geometry ?? HeadGeometry.For(head, log: true);
            record.Geometry ??= visual._geometry;

            // The unit cube is centred, so the plate spans from the anchor up 2 cm, and the hook
            // hangs from the anchor down to 6 cm below it.
            var plate = AddPart(root.transform, "Plate", Cube(), _plate);
            plate.position = record.Anchor + new Vector3(0f, 0.010f, 0f);
            plate.localScale = new Vector3(0.14f, 0.020f, 0.14f);

            var hook = AddPart(root.transform, "Hook", Cube(), _plate);
            hook.position = record.Anchor + new Vector3(0f, -0.030f, 0f);
            hook.localScale = new Vector3(0.025f, 0.060f, 0.025f);

            visual._mesh = new Mesh { name = "UCH Hanging Rope" };
            // The mesh is rewritten every frame.
            visual._mesh.MarkDynamic();
            var tube = new GameObject("Rope");
            // Parented without keeping world position, so the tube sits at the root's identity and
            // its world-space vertices land where they are computed.
            tube.transform.SetParent(root.transform, false);
            tube.AddComponent<MeshFilter>().sharedMesh = visual._mesh;
            visual._renderer = tube.AddComponent<MeshRenderer>();
            visual._renderer.sharedMaterial = _rope;
            visual._renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The setting is read only here, when the rope is made.
            if (PluginConfig.HangDebugVisuals.Value)
                visual.CreateDebugMarkers(root.transform);

            UniversalCartHitch.Logger.LogInfo($"Hanging rope {record.Id}: created on this game for {(head.playerAvatar != null ? head.playerAvatar.playerName : "?")} " +
                $"| loop on {visual._geometry.Source} | material {visual.MaterialInfo}.");
            // Builds the mesh at once, so the rope is drawn from its first frame.
            visual.LateUpdate();
            return visual;
        }

        private void LateUpdate()
        {
            var record = _record;
            var head = record?.Head;
            // With no head or shell, the rope is emptied, not removed, and it returns when they
            // are back.
            if (record == null || head == null || _geometry.Shell == null || _mesh == null)
            {
                if (_mesh != null)
                    _mesh.Clear();
                return;
            }

            // The rope starts at the hook's lower end, 6 cm below the anchor.
            var top = record.Anchor - Vector3.up * 0.060f;
            var knot = _geometry.KnotWorld;
            var targetLength = Vector3.Distance(top, knot) * Slack;
            // Closes 1 - e^(-6·dt) of the gap each frame, independent of frame rate. At 60 fps
            // that is about 9.5%.
            _length = _started
                ? Mathf.Lerp(_length, targetLength, 1f - Mathf.Exp(-6f * Time.deltaTime))
                : targetLength;
            if (!_started)
            {
                // Previous equals current, so the chain starts still.
                for (var i = 0; i < ChainPoints; i++)
                    _points[i] = _previous[i] = Vector3.Lerp(top, knot, i / (float)(ChainPoints - 1));
                _started = true;
            }

            // Step capped at 1/30 s so a long frame cannot fling the chain.
            Simulate(top, knot, Mathf.Min(Time.deltaTime, 1f / 30f));
            BuildPath();
            BuildTube();
            UpdateDebugMarkers(record);
            if (!_loggedFirstMesh)
            {
                _loggedFirstMesh = true;
                UniversalCartHitch.Logger.LogInfo($"Hanging rope {record.Id}: mesh built ({_mesh.vertexCount} vertices, bounds centre " +
                    $"{_mesh.bounds.center}, size {_mesh.bounds.size}), renderer {(RendererOn ? "on" : "OFF")}.");
            }
        }

        private void Simulate(Vector3 top, Vector3 knot, float dt)
        {
            var restSpan = _length / (ChainPoints - 1);
            // Verlet moves by acceleration times dt squared. At 1/60 s with 9.81 gravity that is
            // about 2.7 mm downward.
            var step = Physics.gravity * dt * dt;
            // End points are skipped; they are pinned to the hook and the knot.
            for (var i = 1; i < ChainPoints - 1; i++)
            {
                var position = _points[i];
                _points[i] += (position - _previous[i]) * Drag + step;
                _previous[i] = position;
            }

            for (var iteration = 0; iteration < Iterations; iteration++)
            {
                // Re-pinned every pass so the constraint steps never drag the ends away.
                _points[0] = top;
                _points[ChainPoints - 1] = knot;
                for (var i = 0; i < ChainPoints - 1; i++)
                {
                    var offset = _points[i + 1] - _points[i];
                    var length = offset.magnitude;
                    // Coincident points are skipped to avoid dividing by zero.
                    if (length < 0.000001f)
                        continue;
                    // Moves by the over- or under-stretch: a 6 cm span with a 5 cm rest length
                    // gets a correction of one sixth of its offset.
                    var correction = offset * ((length - restSpan) / length);
                    // A span touching a pinned end moves only its free point, by the full amount;
                    // interior spans split it between both points.
                    if (i == 0)
                        _points[1] -= correction;
                    else if (i + 1 == ChainPoints - 1)
                        _points[i] += correction;
                    else
                    {
                        _points[i] += correction * 0.5f;
                        _points[i + 1] -= correction * 0.5f;
                    }
                }
            }

            // Previous is set as well, so the ends carry no velocity into the next step.
            _points[0] = _previous[0] = top;
            _points[ChainPoints - 1] = _previous[ChainPoints - 1] = knot;
        }

        private void BuildPath()
        {
            _path.Clear();
            _thickness.Clear();

            for (var span = 0; span < ChainPoints - 1; span++)
            {
                // Indices are clamped at the chain's ends, so the first and last spans repeat
                // their end point as the outer control.
                var p0 = _points[Mathf.Max(0, span - 1)];
                var p1 = _points[span];
                var p2 = _points[span + 1];
                var p3 = _points[Mathf.Min(ChainPoints - 1, span + 2)];
                // t runs 0, 1/3, 2/3. The next span starts on this span's end point, so nothing is
                // doubled; the knot itself comes from the lead-in.
                for (var sample = 0; sample < SamplesPerSpan; sample++)
                    Add(CatmullRom(p0, p1, p2, p3, sample / (float)SamplesPerSpan), 1f);
            }

            var knot = _points[ChainPoints - 1];
            var fromDirection = (knot - _points[ChainPoints - 2]).normalized;
            var ringStart = _geometry.RingPointWorld(0f);
            // Direction the ring sets off in, taken from a point 0.05 rad along it.
            var toward = (_geometry.RingPointWorld(0.05f) - ringStart).normalized;
            // Handles at 60% of the knot-to-ring distance, so the curve leaves along the rope and
            // joins along the ring.
            var pull = Vector3.Distance(knot, ringStart) * 0.6f;
            var c1 = knot + fromDirection * pull;
            var c2 = ringStart - toward * pull;
            for (var i = 0; i < TransitionSamples; i++)
            {
                var t = i / (float)TransitionSamples;
                // Thickest mid-curve: at t = 0.5, sin is 1 and the radius is 1.55 times normal.
                Add(Bezier(knot, c1, c2, ringStart, t), Mathf.Lerp(1f, KnotThickness, Mathf.Sin(t * Mathf.PI)));
            }

            // Inclusive, so the 41 samples close the ring at a full turn. The lead-in stops short
            // of t = 1, so sample 0 is its end point.
            for (var i = 0; i <= RingSamples; i++)
            {
                var a = i / (float)RingSamples;
                // The last tenth swells toward the knot: at a = 0.95 the factor is 1.275.
                var thickness = a > 0.9f ? Mathf.Lerp(1f, KnotThickness, (a - 0.9f) / 0.1f) : 1f;
                Add(_geometry.RingPointWorld(a * Mathf.PI * 2f), thickness);
            }
        }

        private void Add(Vector3 point, float thickness)
        {
            // Drops points within 0.1 mm of the last, so no zero-length segment reaches BuildTube.
            // Thickness is kept in step with the path.
            if (_path.Count > 0 && (point - _path[_path.Count - 1]).sqrMagnitude < 0.00000001f)
                return;
            _path.Add(point);
            _thickness.Add(thickness);
        }

        private void BuildTube()
        {
            _vertices.Clear();
            _normals.Clear();
            _triangles.Clear();
            // With fewer than 2 points there is no tube.
            if (_path.Count < 2)
            {
                _mesh.Clear();
                return;
            }

            var tangent = (_path[1] - _path[0]).normalized;
            // Start normal at right angles to the first tangent. When that tangent is near
            // vertical, crossing with up would be near zero, so forward is used.
            var normal = Vector3.Cross(tangent, Mathf.Abs(tangent.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            for (var ring = 0; ring < _path.Count; ring++)
            {
                // Central difference inside the path, one-sided at its two ends.
                var ahead = ring < _path.Count - 1 ? _path[ring + 1] : _path[ring];
                var behind = ring > 0 ? _path[ring - 1] : _path[ring];
                var direction = ahead - behind;
                if (direction.sqrMagnitude > 0.000000000001f)
                {
                    direction.Normalize();
                    // Turns the normal by the smallest rotation between the old and new tangent,
                    // so the ring frame does not twist along the rope.
                    normal = (Quaternion.FromToRotation(tangent, direction) * normal).normalized;
                    tangent = direction;
                }
                var binormal = Vector3.Cross(normal, tangent);
                // At the knot the radius is 0.013 × 1.55 ≈ 0.020.
                var radius = HeadGeometry.RopeRadius * _thickness[ring];
                for (var side = 0; side < Sides; side++)
                {
                    var angle = Mathf.PI * 2f * side / Sides;
                    // Unit offset, reused as the vertex normal of the round tube.
                    var offset = normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
                    _vertices.Add(_path[ring] + offset * radius);
                    _normals.Add(offset);
                }
                if (ring == 0)
                    continue;
                // Ring r owns vertices r·8 to r·8+7.
                var previous = (ring - 1) * Sides;
                var current = ring * Sides;
                for (var side = 0; side < Sides; side++)
                {
                    var next = (side + 1) % Sides;
                    // Two triangles per quad between neighbouring rings, giving (rings − 1) × 48
                    // indices.
                    _triangles.Add(previous + side);
                    _triangles.Add(current + side);
                    _triangles.Add(current + next);
                    _triangles.Add(previous + side);
                    _triangles.Add(current + next);
                    _triangles.Add(previous + next);
                }
            }
            // Cleared first so the old triangles never index past the new vertex list.
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            _mesh.SetTriangles(_triangles, 0);
            // Bounds follow the rope so it is culled correctly.
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Uniform Catmull-Rom: gives p1 at t = 0 and p2 at t = 1.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            var tt = t * t;
            var ttt = tt * t;
            return 0.5f * (2f * p1 +
                (p2 - p0) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * tt +
                (3f * p1 - p0 - 3f * p2 + p3) * ttt);
        }

        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            var inv = 1f - t;
            return inv * inv * inv * a + 3f * inv * inv * t * b + 3f * inv * t * t * c + t * t * t * d;
        }

        private void CreateDebugMarkers(Transform parent)
        {
            _debugCentre = Marker(parent, Color.red);
            _debugKnot = Marker(parent, Color.yellow);
            _debugAnchor = Marker(parent, Color.blue);
            // Materials kept so OnDestroy can free them.
            _debugMaterials = new[] { _debugCentre, _debugKnot, _debugAnchor }.Select(m => m.GetComponent<MeshRenderer>().sharedMaterial).ToArray();
        }

        private void UpdateDebugMarkers(HangRecord record)
        {
            // Markers exist only when debug visuals were on at creation.
            if (_debugCentre == null)
                return;
            // The red marker shows the loop centre and turns with the shell.
            _debugCentre.position = _geometry.Shell.TransformPoint(_geometry.LoopCentre);
            _debugCentre.rotation = _geometry.Shell.rotation;
            if (_debugKnot != null)
                _debugKnot.position = _geometry.KnotWorld;
            if (_debugAnchor != null)
                _debugAnchor.position = record.Anchor;
        }

        private static Transform Marker(Transform parent, Color color)
        {
            var shader = FindShader();
            // Hidden and never saved or unloaded with a scene, so it lives until destroyed
            // explicitly.
            var material = new Material(shader) { color = color, hideFlags = HideFlags.HideAndDontSave };
            if (material.HasProperty("_EmissionColor"))
            {
                // Emission makes the marker visible in the dark.
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color);
            }
            var marker = AddPart(parent, "Debug Marker", Cube(), material);
            marker.localScale = Vector3.one * 0.040f;
            return marker;
        }

        /// <summary>
        /// Only the mesh and the debug markers' materials belong to this rope. The static materials
        /// and cube mesh are shared by every rope and stay.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null)
                Destroy(_mesh);
            if (_debugMaterials != null)
                foreach (var material in _debugMaterials)
                    Destroy(material);
            // The log uses the record's id, so it is skipped without one.
            if (_record != null)
                UniversalCartHitch.Logger.LogInfo($"Hanging rope {_record.Id}: removed from this game.");
        }

        /// <summary>
        /// Null unless debug markers were created.
        /// </summary>
        private Transform _debugCentre;
        private Transform _debugKnot;
        private Transform _debugAnchor;
        private Material[] _debugMaterials;

        private static void EnsureMaterials()
        {
            var shader = FindShader();
            // The shader found for the first rope stays with the shared materials afterwards.
            if (_rope == null)
                _rope = MakeMaterial(shader, "UCH Hanging Rope", RopeBrown);
            if (_plate == null)
                _plate = MakeMaterial(shader, "UCH Hanging Plate", PlateColor);
        }

        /// <summary>
        /// The shader a known cart is drawn with, so the rope is lit like the
        /// carts; falling back to Unity's own shaders if no cart is about.
        /// </summary>
        private static Shader FindShader()
        {
            // The first cart with a material decides the shader.
            foreach (var hitchable in HitchableRegistry.All)
            {
                var cart = hitchable.Cart;
                if (cart != null && cart.cartMesh != null &&
                    cart.cartMesh.sharedMaterial != null)
                {
                    return cart.cartMesh.sharedMaterial.shader;
                }
            }
            return Shader.Find("Standard") ?? Shader.Find("Diffuse");
        }

        /// <summary>
        /// The colour is written under each name a shader might use; texture, fresnel and emission
        /// are cleared and the surface made matte and non-metallic.
        /// </summary>
        private static Material MakeMaterial(Shader shader, string name, Color color)
        {
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            foreach (var property in new[] { "_Color", "_BaseColor", "_AlbedoColor" })
            {
                if (material.HasProperty(property))
                    material.SetColor(property, color);
            }
            if (material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", null);
            if (material.HasProperty("_FresnelColor"))
                material.SetColor("_FresnelColor", Color.black);
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.05f);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", 0.05f);
            if (material.HasProperty("_Metallic"))
                material.SetFloat("_Metallic", 0f);
            material.DisableKeyword("_EMISSION");
            return material;
        }

        private static Mesh Cube()
        {
            if (_cube != null)
                return _cube;
            // The built-in cube mesh is taken from a temporary primitive. The primitive is
            // destroyed at once, with its collider, and the shared mesh stays.
            var source = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = source.GetComponent<MeshFilter>().sharedMesh;
            DestroyImmediate(source);
            return _cube;
        }

        private static Transform AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            // Parented without keeping world position, so callers set world placement afterwards;
            // a null material leaves the renderer's default.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            if (material != null)
                renderer.sharedMaterial = material;
            return go.transform;
        }
    }
}
