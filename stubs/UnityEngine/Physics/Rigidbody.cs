// Stand-in for the Unity engine (not Unity's code): rigid bodies integrated at the physics step.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private float m_Drag;
        [SerializeField] private float m_AngularDrag = 0.05f;
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        /// <summary>
        /// Interpolation is only stored: positions change in whole physics steps, whereas Unity
        /// smooths the transform between steps when it is set.
        /// </summary>
        [SerializeField] private RigidbodyInterpolation m_Interpolate;
        [NonSerialized] private Vector3 v, w, accel, dv, angAccel, dw;

        public float mass { get { return m_Mass; } set { m_Mass = Math.Max(1e-7f, value); } }
        public float drag { get { return m_Drag; } set { m_Drag = value; } }
        public float angularDrag { get { return m_AngularDrag; } set { m_AngularDrag = value; } }
        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public RigidbodyInterpolation interpolation { get { return m_Interpolate; } set { m_Interpolate = value; } }
        public Vector3 velocity { get { return v; } set { v = value; } }
        public Vector3 angularVelocity { get { return w; } set { w = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Forces wait for the next physics step, as in Unity.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            Add(ref accel, ref dv, force, mode);
        }

        // The inertia is taken as the mass about every axis (no shape-based tensor).
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            Add(ref angAccel, ref dw, torque, mode);
        }

        void Add(ref Vector3 a, ref Vector3 d, Vector3 f, ForceMode mode)
        {
            if (m_IsKinematic)
                return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
                f /= m_Mass;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
                a += f;
            else
                d += f;
        }

        // Push away from the explosion point (lowered by upwardsModifier), falling off linearly to 0 at the radius.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 pos = transform.position;
            float dist = (pos - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius)
                return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = Physics.Dir(pos - (explosionPosition - new Vector3(0f, upwardsModifier, 0f)));
            AddForce(dir * (explosionForce * falloff), mode);
        }

        internal void Integrate(float dt)
        {
            if (m_IsKinematic)
            {
                accel = dv = angAccel = dw = Vector3.zero;
                return;
            }
            v += dv + (accel + (m_UseGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= Math.Max(0f, 1f - m_Drag * dt);
            w += dw + angAccel * dt;
            w *= Math.Max(0f, 1f - m_AngularDrag * dt);
            float speed = w.magnitude;
            // Unity's default maxAngularVelocity.
            if (speed > 7f)
            {
                w *= 7f / speed;
                speed = 7f;
            }
            accel = dv = angAccel = dw = Vector3.zero;
            transform.position += v * dt;
            if (speed > 1e-9f)
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
        }
    }
}
