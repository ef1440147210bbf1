using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// Minimal mesh construction for the procedural visuals. Meshes are hidden
    /// and never saved.
    /// </summary>
    internal sealed class MeshBuilder
    {
        /// <summary>
        /// Normals runs parallel to Vertices by index; Triangles holds indices into both.
        /// </summary>
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();

        /// <summary>
        /// Surface of revolution around the local Z axis. In <paramref name="outline"/>
        /// X is the position along the axis and Y the distance from it. When
        /// <paramref name="smooth"/> is set, normals are averaged at outline vertices
        /// so outward-facing shapes come out smooth-shaded.
        /// </summary>
        internal MeshBuilder Lathe(IReadOnlyList<Vector2> outline, int segments, bool smooth, Vector3 offset = default)
        {
            // The number of edges. One point gives no geometry. An empty outline makes this -1,
            // and the array allocation throws.
            int count = outline.Count - 1;
            var edgeNormal = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                var edge = outline[i + 1] - outline[i];
                // Left-hand perpendicular. An edge running along +axis, such as (1,0), gets (0,1),
                // pointing radially out. So the outline's direction decides which way the surface
                // faces.
                edgeNormal[i] = new Vector2(-edge.y, edge.x).normalized;
            }

            for (int i = 0; i < count; i++)
            {
                var edge = outline[i + 1] - outline[i];
                if (edge.sqrMagnitude < 1e-10f)
                {
                    continue; // a zero-length edge
                }

                var normalA = edgeNormal[i];
                var normalB = edgeNormal[i];
                if (smooth)
                {
                    if (i > 0)
                    {
                        // Both edges meeting at this point get the same averaged normal. The rings
                        // are still separate vertices, so only the normals make the shading
                        // smooth.
                        var avg = edgeNormal[i - 1] + edgeNormal[i];
                        normalA = avg.normalized;
                    }
                    if (i < count - 1)
                    {
                        var avg = edgeNormal[i] + edgeNormal[i + 1];
                        normalB = avg.normalized;
                    }
                }

                // Each edge adds its own two rings, 2 × (segments + 1) vertices. With smooth off,
                // the edges keep hard creases.
                int a = AddRing(outline[i], normalA, segments, offset);
                int b = AddRing(outline[i + 1], normalB, segments, offset);
                for (int s = 0; s < segments; s++)
                {
                    // Ring vertices are duplicated at the seam, so the quad is just
                    // a k-to-k+1 chain in both rings and no index wraps around.
                    AddTriangle(a + s, a + s + 1, b + s + 1);
                    AddTriangle(a + s, b + s + 1, b + s);
                }
            }
            return this;
        }

        /// <summary>
        /// A ball of <paramref name="radius"/> around <paramref name="centerZ"/> on
        /// the local Z axis, built as a lathe.
        /// </summary>
        internal MeshBuilder Sphere(float centerZ, float radius, int segments, int rings, Vector3 offset = default)
        {
            var outline = new List<Vector2>(rings + 1);
            for (int k = 0; k <= rings; k++)
            {
                // k = 0 gives (centerZ - radius, 0) and k = rings gives (centerZ + radius, 0). The
                // pole rings have radius 0, and their degenerate triangles are dropped by
                // AddTriangle. rings must be above 0, since 0/0 gives NaN.
                float angle = Mathf.PI * k / rings;
                outline.Add(new Vector2(centerZ - radius * Mathf.Cos(angle), radius * Mathf.Sin(angle)));
            }
            return Lathe(outline, segments, smooth: true, offset);
        }

        internal MeshBuilder Box(Vector3 center, Vector3 size)
        {
            var half = size * 0.5f;
            // Each face is pushed out along its normal by the half size on that axis. AddTriangle
            // fixes the winding, so the up/right handedness doesn't matter.
            AddFace(center, Vector3.right, Vector3.up, Vector3.forward, half.x, half.y, half.z);
            AddFace(center, Vector3.left, Vector3.up, Vector3.back, half.x, half.y, half.z);
            AddFace(center, Vector3.up, Vector3.forward, Vector3.right, half.y, half.z, half.x);
            AddFace(center, Vector3.down, Vector3.forward, Vector3.left, half.y, half.z, half.x);
            AddFace(center, Vector3.forward, Vector3.up, Vector3.left, half.z, half.y, half.x);
            AddFace(center, Vector3.back, Vector3.up, Vector3.right, half.z, half.y, half.x);
            return this;
        }

        // ---- internals ---------------------------------------------------------

        internal Mesh ToMesh(string name)
        {
            var mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            // The default 16-bit index format limits a builder to 65,536 vertices.
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// One full ring. <paramref name="point"/> is (position along the axis,
        /// radius); the last vertex duplicates the first at angle 2π.
        /// </summary>
        private int AddRing(Vector2 point, Vector2 normal, int segments, Vector3 offset)
        {
            int first = Vertices.Count;
            for (int s = 0; s <= segments; s++)
            {
                float angle = 2f * Mathf.PI * s / segments;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // point.x runs along local Z and point.y is the radius in the XY plane.
                Vertices.Add(new Vector3(point.y * cos, point.y * sin, point.x) + offset);
                // The 2D normal is turned the same way: y is radial, x is along the axis.
                Normals.Add(new Vector3(normal.y * cos, normal.y * sin, normal.x));
            }
            return first;
        }

        /// <summary>Box face: a quad whose winding is forced to the vertex normals'.</summary>
        private void AddFace(Vector3 center, Vector3 normal, Vector3 up, Vector3 right, float depth, float halfUp, float halfRight)
        {
            int first = Vertices.Count;
            var c = center + normal * depth;
            Vertices.Add(c - up * halfUp - right * halfRight);
            Vertices.Add(c + up * halfUp - right * halfRight);
            Vertices.Add(c + up * halfUp + right * halfRight);
            Vertices.Add(c - up * halfUp + right * halfRight);
            for (int i = 0; i < 4; i++)
            {
                Normals.Add(normal);
            }
            AddTriangle(first, first + 1, first + 2);
            AddTriangle(first, first + 2, first + 3);
        }

        /// <summary>Triangle with winding checked against the vertex normals' average.</summary>
        private void AddTriangle(int a, int b, int c)
        {
            var faceNormal = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
            if (faceNormal.sqrMagnitude < 1e-14f)
            {
                return; // degenerate (a line)
            }
            // Flips when the cross product points against the summed vertex normals, so callers
            // need not care about index order.
            if (Vector3.Dot(faceNormal, Normals[a] + Normals[b] + Normals[c]) < 0f)
            {
                (b, c) = (c, b);
            }
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }
    }
}
