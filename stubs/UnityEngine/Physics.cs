// Stand-in for Unity's physics and time (UnityEngine.Physics, Rigidbody, Collider, Time). No
// simulation: a body keeps what is set, AddForce changes its velocity by its ForceMode, and the
// queries find the enabled colliders of active objects by their axis-aligned boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Does nothing here, since no body ever sleeps in this stub; Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }

        /// <summary>
        /// The velocity changes at once, and it changes on a kinematic body too; Unity applies
        /// added forces in the next physics step and has them do nothing on a kinematic body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            float step = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.Acceleration: velocity += force * step; break;
                default: velocity += force * step / mass; break;
            }
        }
    }

    /// <summary>A box around its object's centre, sized by the world scale (a cylinder is two units tall).</summary>
    public class Collider : Component
    {
        internal PrimitiveType shape = PrimitiveType.Cube;
        public bool enabled { get; set; } = true;

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t is object; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        public Bounds bounds => BoxOf(transform, shape);

        internal static Bounds BoxOf(Transform t, PrimitiveType shape)
        {
            Vector3 s = t.lossyScale;
            if (shape == PrimitiveType.Cylinder) s.y *= 2f;
            return new Bounds(t.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Live() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled);

        /// <summary>A ray that starts inside a box does not hit it, as in Unity.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live())
            {
                Bounds b = c.bounds;
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z;
                    float v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z;
                    float hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (miss || near <= 0f) continue;
                hits.Add(new RaycastHit { collider = c, distance = near, point = origin + d * near });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Live().Where(c =>
            {
                Bounds b = c.bounds;
                Vector3 nearest = Vector3.Min(Vector3.Max(position, b.min), b.max);
                return (nearest - position).sqrMagnitude <= radius * radius;
            }).ToArray();
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
