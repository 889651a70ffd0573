// Stand-in for the Unity engine (not Unity's code): physics step, contacts and queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public struct ContactPoint
    {
        internal Vector3 p, n;
        public Vector3 point { get { return p; } }
        public Vector3 normal { get { return n; } }
    }

    public struct RaycastHit
    {
        internal Vector3 p, n;
        internal float d;
        internal Collider c;
        public Vector3 point { get { return p; } }
        public Vector3 normal { get { return n; } }
        public float distance { get { return d; } }
        public Collider collider { get { return c; } }
        public Transform transform { get { return c == null ? null : c.transform; } }
    }

    public class Collision
    {
        internal Collider other;
        internal ContactPoint[] points;
        public Collider collider { get { return other; } }
        public Rigidbody rigidbody { get { return other.attachedRigidbody; } }
        public GameObject gameObject { get { return rigidbody != null ? rigidbody.gameObject : other.gameObject; } }
        public Transform transform { get { return gameObject.transform; } }
        public ContactPoint[] contacts { get { return points; } }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5)
        {
            return Cast(origin, direction, maxDistance, layerMask, null) > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5)
        {
            return Cast(origin, direction, maxDistance, layerMask, results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            var found = new List<Collider>();
            foreach (var c in Live(layerMask))
            {
                if (c.Distance(position) <= radius)
                    found.Add(c);
            }
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int n = 0;
            foreach (var c in Live(layerMask))
            {
                if (n < results.Length && c.Distance(position) <= radius)
                    results[n++] = c;
            }
            return n;
        }

        static IEnumerable<Collider> Live(int layerMask)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
            }
        }

        // Without results it stops at the first hit.
        static int Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, RaycastHit[] results)
        {
            float len = direction.magnitude;
            if (len < 1e-9f)
                return 0;
            Vector3 dir = direction / len;
            int n = 0;
            foreach (var c in Live(layerMask))
            {
                if (results != null && n >= results.Length)
                    break;
                if (!c.Ray(origin, dir, maxDistance, out float t, out Vector3 normal))
                    continue;
                if (results == null)
                    return 1;
                results[n++] = new RaycastHit { p = origin + dir * t, n = normal, d = t, c = c };
            }
            return n;
        }

        // Called by the frame loop after each FixedUpdate pass.
        internal static void StandInStep(float dt)
        {
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
                body.Integrate(dt);
            Contacts();
            foreach (var trail in Object.FindObjectsOfType<TrailRenderer>())
                trail.Record();
        }

        internal static void StandInReset()
        {
            touching.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        /// <summary>
        /// Contacts are only detected and reported: unlike Unity, no collision response is computed
        /// here, so touching bodies keep their velocities and move through each other.
        /// </summary>
        static void Contacts()
        {
            var cols = new List<Collider>();
            var bodies = new List<Rigidbody>();
            var boxes = new List<(Vector3, Vector3)>();
            foreach (var c in Live(-1))
            {
                // Triggers get no contact events in this pass, whereas Unity would send
                // OnTriggerEnter, OnTriggerStay and OnTriggerExit for them.
                if (c.isTrigger)
                    continue;
                cols.Add(c);
                bodies.Add(c.attachedRigidbody);
                c.MinMax(out Vector3 min, out Vector3 max);
                boxes.Add((min, max));
            }
            var now = new HashSet<(Collider, Collider)>();
            var events = new List<(string, Collider, Collider, Vector3, Vector3)>();
            for (int i = 0; i < cols.Count; i++)
            {
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Rigidbody a = bodies[i], b = bodies[j];
                    if (a == b || !((a != null && !a.isKinematic) || (b != null && !b.isKinematic)))
                        continue;
                    if (!Apart(boxes[i], boxes[j]) && Touch(cols[i], cols[j], out Vector3 point, out Vector3 normal))
                    {
                        var key = (cols[i], cols[j]);
                        bool stay = touching.Remove(key) || touching.Remove((cols[j], cols[i]));
                        now.Add(key);
                        events.Add((stay ? "OnCollisionStay" : "OnCollisionEnter", cols[i], cols[j], point, normal));
                    }
                }
            }
            foreach (var gone in touching)
                events.Add(("OnCollisionExit", gone.Item1, gone.Item2, Vector3.zero, Vector3.zero));
            touching = now;
            foreach (var e in events)
            {
                bool exit = e.Item1 == "OnCollisionExit";
                Send(e.Item1, e.Item2, e.Item3, exit, e.Item4, e.Item5);
                Send(e.Item1, e.Item3, e.Item2, exit, e.Item4, -e.Item5);
            }
        }

        static void Send(string message, Collider self, Collider other, bool exit, Vector3 point, Vector3 normal)
        {
            if (self == null || other == null || !self.gameObject.activeInHierarchy)
                return;
            // Each touching pair gives a single contact point, while Unity may report several,
            // such as four for a box resting flat on a face.
            var collision = new Collision { other = other, points = exit ? new ContactPoint[0] : new[] { new ContactPoint { p = point, n = normal } } };
            var body = self.attachedRigidbody;
            self.gameObject.StandInSend(message, collision);
            if (body != null && body.gameObject != self.gameObject)
                body.gameObject.StandInSend(message, collision);
        }

        static bool Apart((Vector3, Vector3) a, (Vector3, Vector3) b)
        {
            return a.Item1.x > b.Item2.x || b.Item1.x > a.Item2.x || a.Item1.y > b.Item2.y || b.Item1.y > a.Item2.y
                || a.Item1.z > b.Item2.z || b.Item1.z > a.Item2.z;
        }

        // Closest points of the two cores by alternating projection (both are convex), then the radii.
        // The normal points from b towards a; the point lies on a's surface towards b.
        static bool Touch(Collider a, Collider b, out Vector3 point, out Vector3 normal)
        {
            Vector3 p = a.Closest(b.Centre), q = b.Closest(p);
            for (int i = 0; i < 24; i++)
            {
                p = a.Closest(q);
                q = b.Closest(p);
            }
            Vector3 d = p - q;
            float dist = d.magnitude;
            normal = dist > 1e-6f ? d / dist : Dir(a.Centre - b.Centre);
            point = p - normal * Math.Min(a.Radius, dist);
            return dist <= a.Radius + b.Radius + 1e-4f;
        }

        internal static Vector3 Dir(Vector3 v)
        {
            float l = v.magnitude;
            return l > 1e-9f ? v / l : new Vector3(0f, 1f, 0f);
        }

        internal static float Axis(Vector3 v, int i)
        {
            return i == 0 ? v.x : i == 1 ? v.y : v.z;
        }

        internal static Vector3 Unit(int i)
        {
            return new Vector3(i == 0 ? 1f : 0f, i == 1 ? 1f : 0f, i == 2 ? 1f : 0f);
        }
    }

    public static partial class StandIn
    {
        static partial void ResetPhysics()
        {
            Physics.StandInReset();
        }
    }
}
