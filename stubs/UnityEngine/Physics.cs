// Stand-in for the game engine's physics (UnityEngine): plain sphere and world-aligned box colliders,
// overlap and sphere-cast queries by layer mask and trigger rule, and rigidbody velocities changed by
// the four force modes. There is no simulation: nothing integrates velocities into positions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct LayerMask
    {
        /// <summary>The engine's built-in layers and the game's own.</summary>
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Terrain", "Map", "Character", "GhostCharacter", "Item",
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        /// <summary>The closest point on the collider to a point; the point itself when it lies inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Distance along a ray at which a sphere of the given radius first touches this collider, or null.</summary>
        internal abstract float? SweepSphere(Vector3 origin, Vector3 direction, float radius);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            float r = WorldRadius;
            return offset.magnitude <= r ? position : WorldCenter + offset.normalized * r;
        }

        internal override float? SweepSphere(Vector3 origin, Vector3 direction, float radius)
        {
            // A ray against the sphere grown by the swept radius.
            Vector3 m = origin - WorldCenter;
            float r = WorldRadius + radius;
            float b = Vector3.Dot(m, direction);
            float c = m.sqrMagnitude - r * r;
            if (c <= 0f) return 0f;
            if (b > 0f) return null;
            float disc = b * b - c;
            if (disc < 0f) return null;
            return -b - MathF.Sqrt(disc);
        }
    }

    /// <summary>A box that stays aligned with the world axes whatever its rotation.</summary>
    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Only the transform's position and lossy scale shape the box, and its rotation is
        /// ignored, unlike Unity's BoxCollider, which turns with its transform.
        /// </summary>
        void Extents(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            Vector3 half = new(Mathf.Abs(size.x * s.x) / 2f, Mathf.Abs(size.y * s.y) / 2f, Mathf.Abs(size.z * s.z) / 2f);
            min = c - half;
            max = c + half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Extents(out Vector3 min, out Vector3 max);
            return Vector3.Min(Vector3.Max(position, min), max);
        }

        internal override float? SweepSphere(Vector3 origin, Vector3 direction, float radius)
        {
            // A ray against the box grown by the swept radius on every side.
            Extents(out Vector3 min, out Vector3 max);
            Vector3 grow = Vector3.one * radius;
            min -= grow;
            max += grow;
            float enter = 0f, exit = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return null;
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / direction[axis];
                float t2 = (max[axis] - origin[axis]) / direction[axis];
                enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                if (enter > exit) return null;
            }
            return enter;
        }
    }

    public class Rigidbody : Component
    {
        [field: SerializeField] public Vector3 linearVelocity { get; set; }
        [field: SerializeField] public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // The velocity changes at once here, unlike Unity, which applies an added force during
            // the next physics step, so code that reads linearVelocity right after this call sees
            // a change Unity would not show yet.
            if (!isKinematic) linearVelocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque is divided by mass here as if it were a force, unlike Unity, which uses the
            // body's inertia tensor; the change also lands at once rather than in the next physics
            // step.
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        Vector3 Change(Vector3 force, ForceMode mode) => mode switch
        {
            ForceMode.Force => force / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }

    /// <summary>
    /// Joint has no members here, unlike Unity's Joint, which carries connectedBody, breakForce and
    /// other settings.
    /// </summary>
    public class Joint : Component { }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                    if (c is Collider col && col.enabled && !col.destroyed && !(col.isTrigger && query == QueryTriggerInteraction.Ignore))
                        yield return col;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<Collider>();
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
                if ((col.ClosestPoint(position) - position).magnitude <= radius)
                    hits.Add(col);
            return hits.ToArray();
        }

        /// <summary>
        /// Colliders the swept sphere touches; one it already overlaps at the start has distance 0
        /// and a zero point, as the engine reports it.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                float? hit = col.SweepSphere(origin, dir, radius);
                if (hit == null || hit.Value > maxDistance) continue;
                float distance = hit.Value;
                Vector3 point = distance <= 0f ? Vector3.zero : col.ClosestPoint(origin + dir * distance);
                results[count++] = new RaycastHit { collider = col, distance = distance, point = point };
            }
            return count;
        }
    }
}
