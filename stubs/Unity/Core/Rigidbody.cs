// Stand-in for UnityEngine.Rigidbody (velocity, forces and impulses are integrated each fixed step; a kinematic body has none and is moved only by script; no gravity, no collision response).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112
    }

    /// <summary>
    /// Only None is defined here, and the next enum holds only Discrete; Unity also offers
    /// Interpolate and Extrapolate, plus continuous collision detection modes.
    /// </summary>
    public enum RigidbodyInterpolation { None }

    public enum CollisionDetectionMode { Discrete }

    public class Rigidbody : Component
    {
        private Vector3 _velocity, _angularVelocity, _dv, _dw;
        private Vector3? _centerOfMass, _inertiaTensor;
        private bool _kinematic;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>A kinematic body is moved only by script: it keeps no velocity and forces do not act on it.</summary>
        public bool isKinematic
        {
            get => _kinematic;
            set
            {
                _kinematic = value;
                if (value) _velocity = _angularVelocity = _dv = _dw = Vector3.zero;
            }
        }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 linearVelocity { get => _velocity; set { if (_kinematic) return; _velocity = value; } }
        public Vector3 angularVelocity { get => _angularVelocity; set { if (_kinematic) return; _angularVelocity = value; } }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Local centre of the attached colliders unless set.</summary>
        public Vector3 centerOfMass
        {
            get
            {
                if (_centerOfMass.HasValue) return _centerOfMass.Value;
                LocalBounds(out var b);
                // Without a set value, this is the centre of the colliders' joint bounding box.
                // Unity instead derives a volume-weighted centre from the actual collider shapes.
                return b.center;
            }
            set => _centerOfMass = value;
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>A solid box over the attached colliders unless set.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                if (_inertiaTensor.HasValue) return _inertiaTensor.Value;
                if (!LocalBounds(out var b)) return Vector3.one * mass;
                var s = Vector3.Scale(b.size, transform.lossyScale);
                float x = s.x * s.x, y = s.y * s.y, z = s.z * s.z;
                // Every attached non-trigger collider is treated as filling one solid box over
                // their joint local bounds, scaled by lossy scale, with a 1e-4 floor on each axis.
                // Unity computes the tensor from each collider's real shape, so spheres, capsules
                // or widely spread colliders get other values here.
                return new Vector3(y + z, x + z, x + y) * (mass / 12f) + Vector3.one * 1e-4f;
            }
            set => _inertiaTensor = value;
        }

        // The attached colliders' bounds in this body's local frame.
        private bool LocalBounds(out Bounds local)
        {
            local = default;
            var any = false;
            foreach (var c in GetComponentsInChildren<Collider>(true).Where(c => c.attachedRigidbody == this && !c.isTrigger))
            {
                var o = c.Shape();
                for (var i = 0; i < 8; i++)
                {
                    var p = transform.InverseTransformPoint(o.C + o.X * ((i & 1) == 0 ? -o.H.x : o.H.x)
                        + o.Y * ((i & 2) == 0 ? -o.H.y : o.H.y) + o.Z * ((i & 4) == 0 ? -o.H.z : o.H.z));
                    if (!any) local = new Bounds(p, Vector3.zero);
                    else local.Encapsulate(p);
                    any = true;
                }
            }
            return any;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            var dt = Time.fixedDeltaTime;
            var m = Math.Max(mass, 1e-7f);
            _dv += mode switch
            {
                ForceMode.Force => force * (dt / m),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (_kinematic) return;
            var dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: _dw += InverseInertia(torque) * dt; break;
                case ForceMode.Impulse: _dw += InverseInertia(torque); break;
                case ForceMode.Acceleration: _dw += torque * dt; break;
                default: _dw += torque; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // Angular response to a world torque through the world-space inertia tensor.
        private Vector3 InverseInertia(Vector3 torque)
        {
            var r = rotation * inertiaTensorRotation;
            var l = Quaternion.Inverse(r) * torque;
            var i = inertiaTensor;
            return r * new Vector3(i.x > 0f ? l.x / i.x : 0f, i.y > 0f ? l.y / i.y : 0f, i.z > 0f ? l.z / i.z : 0f);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => _velocity + Vector3.Cross(_angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>
        /// This sets the transform's rotation at once. In Unity the body reaches the new rotation
        /// during the next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => rotation = rot;
        /// <summary>
        /// This does nothing, and the next method always reports false, because bodies in this stub
        /// never sleep. Unity lets resting bodies fall asleep, and IsSleeping then returns true.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => false;

        // One fixed step: pending forces into velocity, damping, constraints, then the pose (semi-implicit Euler).
        internal void Integrate(float dt)
        {
            if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            if (isKinematic)
            {
                _dv = _dw = Vector3.zero;
                return;
            }
            _velocity = (_velocity + _dv) * Math.Max(0f, 1f - linearDamping * dt);
            _angularVelocity = (_angularVelocity + _dw) * Math.Max(0f, 1f - angularDamping * dt);
            _dv = _dw = Vector3.zero;
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) _velocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) _velocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) _velocity.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) _angularVelocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) _angularVelocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) _angularVelocity.z = 0f;
            if (_velocity.sqrMagnitude > 0f) transform.position += _velocity * dt;
            var w = _angularVelocity.magnitude;
            if (w > 1e-9f)
            {
                // Turns about the centre of mass, so the body's centre stays put while it spins.
                var pivot = worldCenterOfMass;
                var turn = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, _angularVelocity / w);
                transform.rotation = turn * transform.rotation;
                transform.position += pivot - worldCenterOfMass;
            }
        }

        /// <summary>Sweeps this body's colliders (as boxes) along a direction; hits with what they already touch are left out.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var own = GetComponentsInChildren<Collider>().Where(c => c.Usable && !c.isTrigger && c.attachedRigidbody == this).ToArray();
            if (own.Length == 0 || direction.sqrMagnitude < 1e-12f) return Array.Empty<RaycastHit>();
            var dir = direction.normalized;
            var shapes = own.Select(c => c.Shape()).ToArray();
            // An infinite distance is cut to 1000 units, and the path is sampled in at most 400
            // steps, so distant or thin colliders can be missed. Unity's sweep has no such limits.
            var reach = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            var step = Math.Max(0.01f, shapes.Min(s => Math.Min(s.H.x, Math.Min(s.H.y, s.H.z))));
            var steps = Math.Min(400, (int)Math.Ceiling(reach / step));
            bool Touches(Collider other, float d)
            {
                foreach (var s in shapes)
                {
                    var moved = s;
                    moved.C += dir * d;
                    if (other.OverlapsBox(moved)) return true;
                }
                return false;
            }
            var hits = new List<RaycastHit>();
            foreach (var other in Physics.Candidates(Physics.AllLayers, queryTriggerInteraction))
            {
                if (other.attachedRigidbody == this || Touches(other, 0f)) continue;
                for (var i = 1; i <= steps; i++)
                {
                    var d = Math.Min(reach, i * reach / steps);
                    if (!Touches(other, d)) continue;
                    float lo = d - reach / steps, hi = d;
                    for (var k = 0; k < 8; k++)
                    {
                        var mid = (lo + hi) * 0.5f;
                        if (Touches(other, mid)) hi = mid;
                        else lo = mid;
                    }
                    var centre = worldCenterOfMass + dir * hi;
                    var point = other.ClosestPoint(centre);
                    // The normal is always the reversed sweep direction, and the point is the
                    // other collider's closest point to the moved centre of mass. Unity reports
                    // the actual surface normal and contact point.
                    hits.Add(new RaycastHit { point = point, normal = -dir, distance = hi, collider = other });
                    break;
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
