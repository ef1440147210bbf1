// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider and PhysicsMaterial (shapes are real for queries; no contacts).
using System;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) => this.name = name;
    }

    // An oriented box in world space: centre, unit axes and half extents.
    internal struct Obb
    {
        public Vector3 C, X, Y, Z, H;

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        public static Obb Of(Transform t, Vector3 center, Vector3 size)
        {
            var r = t.rotation;
            var s = t.lossyScale;
            return new Obb
            {
                C = t.TransformPoint(center), X = r * Vector3.right, Y = r * Vector3.up, Z = r * Vector3.forward,
                H = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f,
            };
        }

        public Vector3 ToLocal(Vector3 p)
        {
            var d = p - C;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }

        public Vector3 Closest(Vector3 p)
        {
            var l = ToLocal(p);
            return C + X * Mathf.Clamp(l.x, -H.x, H.x) + Y * Mathf.Clamp(l.y, -H.y, H.y) + Z * Mathf.Clamp(l.z, -H.z, H.z);
        }

        public Bounds Aabb()
        {
            var e = new Vector3(
                Math.Abs(X.x) * H.x + Math.Abs(Y.x) * H.y + Math.Abs(Z.x) * H.z,
                Math.Abs(X.y) * H.x + Math.Abs(Y.y) * H.y + Math.Abs(Z.y) * H.z,
                Math.Abs(X.z) * H.x + Math.Abs(Y.z) * H.y + Math.Abs(Z.z) * H.z);
            return new Bounds(C, e * 2f);
        }

        // Slab test; a ray starting inside does not hit (as in Unity).
        public bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            var lo = ToLocal(o);
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
            var axis = -1;
            var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                var a = Axis(i);
                float od = lo[i], dd = Vector3.Dot(d, a), h = H[i];
                if (Math.Abs(dd) < 1e-9f)
                {
                    if (od < -h || od > h) return false;
                    continue;
                }
                float t1 = (-h - od) / dd, t2 = (h - od) / dd;
                var s = -Math.Sign(dd);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) { tIn = t1; axis = i; sign = s; }
                tOut = Math.Min(tOut, t2);
                if (tIn > tOut) return false;
            }
            if (axis < 0 || tIn < 0f) return false;
            dist = tIn;
            normal = Axis(axis) * sign;
            return true;
        }

        // Separating-axis test between two boxes.
        public bool Overlaps(Obb b)
        {
            var t = b.C - C;
            for (var i = 0; i < 15; i++)
            {
                Vector3 l;
                if (i < 3) l = Axis(i);
                else if (i < 6) l = b.Axis(i - 3);
                else l = Vector3.Cross(Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                if (l.sqrMagnitude < 1e-10f) continue;
                float ra = 0f, rb = 0f;
                for (var k = 0; k < 3; k++)
                {
                    ra += Math.Abs(Vector3.Dot(Axis(k), l)) * H[k];
                    rb += Math.Abs(Vector3.Dot(b.Axis(k), l)) * b.H[k];
                }
                if (Math.Abs(Vector3.Dot(t, l)) > ra + rb + 1e-6f) return false;
            }
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => Shape().Aabb();

        internal bool Usable => !m_Destroyed && enabled && m_GameObject.activeInHierarchy;

        // The box that stands for this shape in overlap and sweep tests.
        internal virtual Obb Shape() => Obb.Of(transform, Vector3.zero, Vector3.zero);
        internal virtual bool RayShape(Vector3 o, Vector3 d, out float dist, out Vector3 normal) => Shape().Ray(o, d, out dist, out normal);
        internal virtual bool OverlapsBox(Obb box) => Shape().Overlaps(box);

        /// <summary>The closest point on the collider to a position; the position itself when inside.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Usable || !RayShape(ray.origin, ray.direction.normalized, out var d, out var n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction.normalized * d, normal = n, distance = d, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Obb Shape() => Obb.Of(transform, center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // The mesh's bounds box stands for the mesh.
        internal override Obb Shape() => sharedMesh == null ? base.Shape() : Obb.Of(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Obb Shape() { var o = Obb.Of(transform, center, Vector3.zero); o.H = Vector3.one * WorldRadius; return o; }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center);
            var d = position - c;
            var r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }

        internal override bool OverlapsBox(Obb box) => (box.Closest(transform.TransformPoint(center)) - transform.TransformPoint(center)).magnitude <= WorldRadius;

        internal override bool RayShape(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            var c = transform.TransformPoint(center);
            var r = WorldRadius;
            var oc = o - c;
            float b = Vector3.Dot(oc, d), q = oc.sqrMagnitude - r * r;
            if (q <= 0f) return false;
            var h = b * b - q;
            if (h < 0f || b > 0f) return false;
            dist = -b - (float)Math.Sqrt(h);
            normal = (o + d * dist - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            var along = s[direction];
            float across = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (i != direction) across = Math.Max(across, s[i]);
            }
            r = radius * across;
            var half = Math.Max(0f, height * along * 0.5f - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var dir = transform.rotation * axis;
            a = c - dir * half;
            b = c + dir * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // The capsule's own box (its axis, radius and height), for overlaps and sweeps.
        internal override Obb Shape()
        {
            World(out var a, out var b, out var r);
            var o = Obb.Of(transform, center, Vector3.zero);
            var h = new Vector3(r, r, r);
            h[direction] = (b - a).magnitude * 0.5f + r;
            o.H = h;
            return o;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out var a, out var b, out var r);
            var s = OnSegment(a, b, position);
            var d = position - s;
            return d.magnitude <= r ? position : s + d.normalized * r;
        }

        internal override bool RayShape(Vector3 ro, Vector3 rd, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            World(out var pa, out var pb, out var r);
            if ((ro - OnSegment(pa, pb, ro)).magnitude <= r) return false;
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa);
            float rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
            var h = b * b - a * c;
            if (h >= 0f && a > 1e-9f)
            {
                var t = (-b - (float)Math.Sqrt(h)) / a;
                var y = baoa + t * bard;
                if (y > 0f && y < baba && t >= 0f)
                {
                    dist = t;
                    var p = ro + rd * t;
                    normal = (p - OnSegment(pa, pb, p)).normalized;
                    return true;
                }
            }
            var best = float.PositiveInfinity;
            foreach (var cap in new[] { pa, pb })
            {
                var oc = ro - cap;
                float bb = Vector3.Dot(oc, rd), cc = oc.sqrMagnitude - r * r, hh = bb * bb - cc;
                if (hh < 0f) continue;
                var t = -bb - (float)Math.Sqrt(hh);
                if (t >= 0f && t < best) best = t;
            }
            if (float.IsPositiveInfinity(best)) return false;
            dist = best;
            var hp = ro + rd * best;
            normal = (hp - OnSegment(pa, pb, hp)).normalized;
            return true;
        }
    }
}
