// Stand-in for Unity's built-in assets: the primitive meshes and the legacy font, for CORE's
// GameObject.CreatePrimitive (Cube/Quad + DefaultMaterial) and Resources.GetBuiltinResource<T>(name) (Get).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class BuiltinResources
    {
        private static Mesh _cube, _quad;
        private static Font _font;
        private static Material _material;

        /// <summary>Unity's unit cube, 1 m wide, centred on the origin (24 vertices, 12 triangles).</summary>
        public static Mesh Cube => _cube != null ? _cube : (_cube = Build("Cube", true));

        /// <summary>Unity's unit quad in the XY plane, facing -Z.</summary>
        public static Mesh Quad => _quad != null ? _quad : (_quad = Build("Quad", false));

        /// <summary>The material a new primitive's renderer starts with.</summary>
        public static Material DefaultMaterial =>
            _material != null ? _material : (_material = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public static Font LegacyFont => _font != null ? _font : (_font = new Font { name = "LegacyRuntime" });

        /// <summary>Resources.GetBuiltinResource: "Cube.fbx"/"Quad.fbx" meshes and the legacy font.</summary>
        public static Object Get(Type type, string path)
        {
            if (typeof(Font).IsAssignableFrom(type) && path == "LegacyRuntime.ttf") return LegacyFont;
            if (typeof(Mesh).IsAssignableFrom(type) && path == "Cube.fbx") return Cube;
            if (typeof(Mesh).IsAssignableFrom(type) && path == "Quad.fbx") return Quad;
            return null;
        }

        /// <summary>
        /// Builds only positions, normals and triangles, with no UV coordinates or tangents, unlike
        /// Unity's primitive meshes; the normals are also dropped by this stub's Mesh.SetNormals.
        /// </summary>
        private static Mesh Build(string name, bool cube)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            void Face(Vector3 normal, Vector3 right, Vector3 up, float depth)
            {
                int start = v.Count;
                Vector3 c = normal * depth;
                v.Add(c - right * 0.5f - up * 0.5f);
                v.Add(c + right * 0.5f - up * 0.5f);
                v.Add(c + right * 0.5f + up * 0.5f);
                v.Add(c - right * 0.5f + up * 0.5f);
                for (int i = 0; i < 4; i++) n.Add(normal);
                t.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            if (cube)
            {
                Face(Vector3.forward, Vector3.left, Vector3.up, 0.5f);
                Face(Vector3.back, Vector3.right, Vector3.up, 0.5f);
                Face(Vector3.up, Vector3.right, Vector3.forward, 0.5f);
                Face(Vector3.down, Vector3.right, Vector3.back, 0.5f);
                Face(Vector3.right, Vector3.forward, Vector3.up, 0.5f);
                Face(Vector3.left, Vector3.back, Vector3.up, 0.5f);
            }
            else
            {
                Face(Vector3.back, Vector3.right, Vector3.up, 0f);
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
