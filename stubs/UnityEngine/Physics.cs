// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    public class PhysicsMaterial2D : Object { }

    // Data holder: no simulation runs.
    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float gravityScale { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        // World-space box the queries test against (rotation ignored beyond the box's extent).
        internal (Vector2 min, Vector2 max) Box()
        {
            // Only a BoxCollider2D gets an extent here; any other collider is a point at its
            // offset, while Unity tests its real shape. Example: size (2,1) at scale (3,1) gives
            // half extents (3,0.5).
            var size = this is BoxCollider2D b ? b.size : Vector2.zero;
            var s = transform.lossyScale; var c = (Vector2)transform.TransformPoint(offset);
            var h = new Vector2(Math.Abs(size.x * s.x) / 2, Math.Abs(size.y * s.y) / 2);
            return (c - h, c + h);
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }

    public class Collision2D
    {
        /// <summary>For the game stand-in: a contact with another object.</summary>
        public Collision2D(GameObject gameObject) => this.gameObject = gameObject;
        public GameObject gameObject { get; }
        public Collider2D collider => gameObject != null ? gameObject.GetComponent<Collider2D>() : null;
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        const int DefaultRaycastLayers = ~(1 << 2);
        static readonly HashSet<(Collider2D, Collider2D)> s_ignored = new();
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        { if (ignore) s_ignored.Add((collider1, collider2)); else s_ignored.Remove((collider1, collider2)); }

        static IEnumerable<Collider2D> Colliders(int layerMask) => EngineLoop.Live<Collider2D>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);
        static float Dist(Collider2D c, Vector2 p)
        {
            var (lo, hi) = c.Box();
            return (new Vector2(Math.Clamp(p.x, lo.x, hi.x), Math.Clamp(p.y, lo.y, hi.y)) - p).magnitude;
        }
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) => OverlapCircleAll(point, radius, DefaultRaycastLayers);
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask) => Colliders(layerMask).Where(c => Dist(c, point) <= radius).ToArray();
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static Collider2D OverlapPoint(Vector2 point, int layerMask) => OverlapCircle(point, 0f, layerMask);
        /// <summary>
        /// The angle is ignored and boxes stay axis-aligned, unlike Unity, which rotates the query
        /// box.
        /// </summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask) => Colliders(layerMask).Where(c =>
        {
            var (lo, hi) = c.Box();
            return Math.Abs((lo.x + hi.x) / 2 - point.x) <= (hi.x - lo.x + Math.Abs(size.x)) / 2 && Math.Abs((lo.y + hi.y) / 2 - point.y) <= (hi.y - lo.y + Math.Abs(size.y)) / 2;
        }).ToArray();
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            var d = direction.normalized; var best = new RaycastHit2D();
            float bestT = float.MaxValue;
            foreach (var c in Colliders(layerMask))
            {   // slab test against the collider's box
                var (lo, hi) = c.Box(); float t0 = 0, t1 = distance; var n = Vector2.zero; bool hit = true;
                for (int a = 0; a < 2 && hit; a++)
                {
                    float o = a == 0 ? origin.x : origin.y, v = a == 0 ? d.x : d.y, l = a == 0 ? lo.x : lo.y, h = a == 0 ? hi.x : hi.y;
                    if (Math.Abs(v) < 1e-8f) { hit = o >= l && o <= h; continue; }
                    float ta = (l - o) / v, tb = (h - o) / v;
                    var na = a == 0 ? new Vector2(-Math.Sign(v), 0) : new Vector2(0, -Math.Sign(v));
                    if (ta > tb) (ta, tb) = (tb, ta);
                    if (ta > t0) { t0 = ta; n = na; }
                    t1 = Math.Min(t1, tb); hit = t0 <= t1;
                }
                if (hit && t0 < bestT) { bestT = t0; best = new RaycastHit2D { collider = c, distance = t0, point = origin + d * t0, normal = n }; }
            }
            return best;
        }
    }
}
