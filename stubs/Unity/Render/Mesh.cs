// Stand-in for UnityEngine's Mesh (real vertex and triangle data; normals are not kept; bounds computed from the vertices).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// Discards the normals; in Unity they are stored with the mesh and read back through
        /// Mesh.normals.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (_subMeshes.Count <= submesh) _subMeshes.Add(new int[0]);
            _subMeshes[submesh] = triangles.ToArray();
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
