using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// The belt's rope, drawn from the wearer's waist to the clamp on the target.
    ///
    /// Its object has no parent and survives scene loads, so the tube is rebuilt every frame in
    /// world space from <see cref="BeltRope.TryGetEnds"/>, and hidden while that fails. A slack
    /// rope sags in the same parabola that <see cref="BeltRope.IsAimedAt"/> tests against.
    /// </summary>
    internal sealed class RopeVisual : MonoBehaviour
    {
        private const int Points = 16;
        private const int Sides = 6;
        /// <summary>Matches the knot of rope on the clamp (BeltModel.BuildClamp).</summary>
        private const float Radius = 0.009f;

        private WornBelt _belt;
        private Mesh _mesh;
        private MeshRenderer _renderer;

        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();

        internal void Initialise(WornBelt belt, Material material)
        {
            _belt = belt;
            // Vertices are written in world space, so the object itself must stay at the origin.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            _mesh = new Mesh { name = "UCH Belt Rope", hideFlags = HideFlags.HideAndDontSave };
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            if (material != null)
            {
                _renderer.sharedMaterial = material;
            }
            // Drawn straight away, so the rope shows from the frame it is hooked.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_mesh == null || _renderer == null)
            {
                return;
            }
            if (_belt == null || !BeltRope.TryGetEnds(_belt, out Vector3 waist, out Vector3 clamp))
            {
                _renderer.enabled = false;
                return;
            }
            _renderer.enabled = true;

            Vector3 along = clamp - waist;
            float span = along.magnitude;
            float sag = BeltRope.Sag(_belt, span);

            // The rope hangs in the vertical plane through both ends, so one side axis, square to
            // that plane, serves every ring and the tube never twists. A vertical rope takes
            // world forward instead.
            Vector3 side = Vector3.Cross(Vector3.up, along);
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.forward;

            _vertices.Clear();
            _normals.Clear();
            _triangles.Clear();
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                Vector3 point = Vector3.Lerp(waist, clamp, t) + Vector3.down * (4f * sag * t * (1f - t));
                // The derivative of the curve above gives the tangent.
                Vector3 tangent = along + Vector3.down * (4f * sag * (1f - 2f * t));
                Vector3 normal = Vector3.Cross(tangent, side);
                normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;
                for (int s = 0; s < Sides; s++)
                {
                    float angle = Mathf.PI * 2f * s / Sides;
                    Vector3 offset = normal * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                    _vertices.Add(point + offset * Radius);
                    _normals.Add(offset);
                }
                if (i == 0)
                {
                    continue;
                }
                int previous = (i - 1) * Sides;
                int current = i * Sides;
                for (int s = 0; s < Sides; s++)
                {
                    int next = (s + 1) % Sides;
                    // Wound so the faces look outward: tangent x side is the ring's outward normal.
                    _triangles.Add(previous + s);
                    _triangles.Add(current + s);
                    _triangles.Add(current + next);
                    _triangles.Add(previous + s);
                    _triangles.Add(current + next);
                    _triangles.Add(previous + next);
                }
            }
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
        }
    }
}
