// Stand-in for UnityEngine's Joint, ConfigurableJoint and their limit structs (a ConfigurableJoint holds its linear limit each fixed step; no angular limits, no breaking).
using System;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Limited, Free }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }

        /// <summary>The force of the last fixed step's linear limit on this joint's body.</summary>
        public Vector3 currentForce { get; internal set; }
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }

        private bool _anchored;

        /// <summary>One pass of the linear limit after the bodies moved: the world anchors' separation on the Limited axes
        /// (frame: axis, secondaryAxis, their cross) past linearLimit.limit is taken back by the bodies' inverse-mass shares,
        /// with their relative velocity along it; a spring makes it a damped spring, applied on the first pass only.</summary>
        internal void Solve(float dt, bool first)
        {
            if (first) currentForce = Vector3.zero;
            var a = GetComponent<Rigidbody>();
            var b = connectedBody;
            var soft = linearLimitSpring.spring > 0f;
            if (!m_Live || a == null || b is null || !b.m_Live || (soft && !first)) return;
            if (autoConfigureConnectedAnchor && !_anchored) connectedAnchor = b.transform.InverseTransformPoint(transform.TransformPoint(anchor));
            _anchored = true;
            var x = transform.TransformDirection(axis).normalized;
            var y = Vector3.ProjectOnPlane(transform.TransformDirection(secondaryAxis), x).normalized;
            var z = Vector3.Cross(x, y);
            var d = b.transform.TransformPoint(connectedAnchor) - transform.TransformPoint(anchor);
            var held = (xMotion == ConfigurableJointMotion.Limited ? x * Vector3.Dot(d, x) : Vector3.zero)
                + (yMotion == ConfigurableJointMotion.Limited ? y * Vector3.Dot(d, y) : Vector3.zero)
                + (zMotion == ConfigurableJointMotion.Limited ? z * Vector3.Dot(d, z) : Vector3.zero);
            float excess = held.magnitude - linearLimit.limit, wa = a.isKinematic ? 0f : 1f / a.mass, wb = b.isKinematic ? 0f : 1f / b.mass;
            if (excess <= 0f || wa + wb <= 0f) return;
            var n = held.normalized;
            var apart = Vector3.Dot(b.linearVelocity - a.linearVelocity, n);
            // The impulse pulling the two together, and the share of the excess taken back at once.
            float k = linearLimitSpring.spring, c = linearLimitSpring.damper, impulse, back;
            if (soft)
            {
                // Implicit in the step, so a stiff spring stays stable; the positions move as if it acted before integration.
                impulse = Math.Max(0f, (k * excess + (c + k * dt) * apart) * dt / (1f + (c + k * dt) * dt * (wa + wb)));
                back = impulse * dt;
            }
            else
            {
                impulse = Math.Max(0f, apart) / (wa + wb);
                back = excess / (wa + wb);
            }
            a.linearVelocity += n * (impulse * wa);
            b.linearVelocity -= n * (impulse * wb);
            a.position += n * (back * wa);
            b.position -= n * (back * wb);
            currentForce += n * (impulse / dt);
        }
    }
}
