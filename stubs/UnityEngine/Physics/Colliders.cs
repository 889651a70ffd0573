// Stand-in for the Unity engine (not Unity's code): box, sphere and capsule colliders in world space.
using System;

namespace UnityEngine
{
    // Every shape is a convex core (box, point or segment) grown by a radius.
    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public Bounds bounds
        {
            get
            {
                MinMax(out Vector3 min, out Vector3 max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal abstract Vector3 Centre { get; }
        internal abstract float Radius { get; }
        internal abstract Vector3 Closest(Vector3 p);
        internal abstract void MinMax(out Vector3 min, out Vector3 max);

        internal float Distance(Vector3 p)
        {
            return (p - Closest(p)).magnitude - Radius;
        }

        // Sphere tracing along the ray; an origin inside the shape is not a hit, as in Unity.
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (Distance(o) <= 0f)
                return false;
            // The trace stops after 200 steps and counts a hit within 1e-5, so hit distances and
            // normals are approximate. A ray that grazes an edge and needs more steps reports no
            // hit, unlike Unity's exact raycasts. BoxCollider replaces this with an exact slab
            // test.
            for (int i = 0; i < 200 && t <= max; i++)
            {
                Vector3 x = o + d * t;
                float s = Distance(x);
                if (s < 1e-5f)
                {
                    normal = Physics.Dir(x - Closest(x));
                    return true;
                }
                t += s;
            }
            return false;
        }

        internal Vector3 WorldAxis(int i)
        {
            return transform.rotation * Physics.Unit(i);
        }

        internal float Scale(int i)
        {
            return Math.Abs(Physics.Axis(transform.lossyScale, i));
        }

        protected void SegmentMinMax(Vector3 a, Vector3 b, out Vector3 min, out Vector3 max)
        {
            Vector3 r = Vector3.one * Radius;
            min = Vector3.Min(a, b) - r;
            max = Vector3.Max(a, b) + r;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        internal override Vector3 Centre { get { return transform.TransformPoint(m_Center); } }
        internal override float Radius { get { return 0f; } }

        float Half(int i)
        {
            return Math.Abs(Physics.Axis(m_Size, i)) * 0.5f * Scale(i);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = Centre, r = c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = WorldAxis(i);
                float h = Half(i);
                r += axis * Math.Max(-h, Math.Min(h, Vector3.Dot(p - c, axis)));
            }
            return r;
        }

        internal override void MinMax(out Vector3 min, out Vector3 max)
        {
            Vector3 e = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = WorldAxis(i) * Half(i);
                e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
            }
            min = Centre - e;
            max = Centre + e;
        }

        // Slab test in the box's own axes.
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Vector3 c = Centre;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = WorldAxis(i);
                float h = Half(i), po = Vector3.Dot(o - c, axis), pd = Vector3.Dot(d, axis);
                if (Math.Abs(pd) < 1e-9f)
                {
                    if (Math.Abs(po) > h)
                        return false;
                    continue;
                }
                float t1 = (-h - po) / pd, t2 = (h - po) / pd;
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    normal = axis * (pd > 0f ? -1f : 1f);
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            t = near;
            return near <= far && near >= 0f && near <= max;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        internal override Vector3 Centre { get { return transform.TransformPoint(m_Center); } }
        internal override float Radius { get { return m_Radius * Math.Max(Scale(0), Math.Max(Scale(1), Scale(2))); } }

        internal override Vector3 Closest(Vector3 p)
        {
            return Centre;
        }

        internal override void MinMax(out Vector3 min, out Vector3 max)
        {
            SegmentMinMax(Centre, Centre, out min, out max);
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        public int direction { get { return m_Direction; } set { m_Direction = value; } }

        internal override Vector3 Centre { get { return transform.TransformPoint(m_Center); } }

        internal override float Radius
        {
            get { return m_Radius * Math.Max(Scale((m_Direction + 1) % 3), Scale((m_Direction + 2) % 3)); }
        }

        void Ends(out Vector3 a, out Vector3 b)
        {
            float half = Math.Max(0f, m_Height * 0.5f * Scale(m_Direction) - Radius);
            Vector3 c = Centre, axis = WorldAxis(m_Direction) * half;
            a = c - axis;
            b = c + axis;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Ends(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            return l2 < 1e-12f ? a : a + ab * Math.Max(0f, Math.Min(1f, Vector3.Dot(p - a, ab) / l2));
        }

        internal override void MinMax(out Vector3 min, out Vector3 max)
        {
            Ends(out Vector3 a, out Vector3 b);
            SegmentMinMax(a, b, out min, out max);
        }
    }
}
