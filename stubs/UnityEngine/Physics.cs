/*
 * Stand-in for Unity's physics queries, layers, rigidbodies and cameras (the engine is the host
 * and is not rebuilt). Each collider is a signed distance to its shape in world space; rays and
 * capsule sweeps march along those distances, and overlaps compare them with the radius. Only
 * enabled colliders on active objects in the masked layers count. Rigidbodies move by their
 * velocity in EngineLoop's fixed step; there is no gravity or collision response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "character_net", "piece", "piece_nonsolid", "terrain", "static_solid", "Default_small", "vehicle" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// This always gives the hit collider's own transform. Unity gives the transform of the
        /// attached Rigidbody when the collider has one, and the collider's transform only when it
        /// has none.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        /// <summary>Signed distance from p to the surface, negative inside.</summary>
        internal abstract float Distance(Vector3 p);
        internal abstract Bounds Box();
        public Bounds bounds => Box();
        public Vector3 ClosestPoint(Vector3 p) { var d = Distance(p); return d <= 0 ? p : p - Normal(p) * d; }
        internal Vector3 Normal(Vector3 p)
        {
            const float e = 1e-3f;
            return new Vector3(Distance(p + Vector3.right * e) - Distance(p - Vector3.right * e),
                Distance(p + Vector3.up * e) - Distance(p - Vector3.up * e),
                Distance(p + Vector3.forward * e) - Distance(p - Vector3.forward * e)).normalized;
        }
        internal float Scale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        /// <summary>Distance of the segment a-b to the shape: convex along the segment, so a ternary search finds it.</summary>
        internal float Distance(Vector3 a, Vector3 b, out Vector3 nearest)
        {
            float lo = 0, hi = 1;
            for (var i = 0; i < 40 && (b - a).sqrMagnitude > 1e-10f; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Distance(a + (b - a) * m1) <= Distance(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            nearest = a + (b - a) * ((lo + hi) / 2);
            return Distance(nearest);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        private Vector3 Half { get { var s = Vector3.Scale(transform.lossyScale, size) * .5f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
        internal override float Distance(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
            var h = Half;
            var q = new Vector3(Math.Abs(l.x) - h.x, Math.Abs(l.y) - h.y, Math.Abs(l.z) - h.z);
            return new Vector3(Math.Max(q.x, 0), Math.Max(q.y, 0), Math.Max(q.z, 0)).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0);
        }
        internal override Bounds Box()
        {
            var r = transform.rotation; var h = Half;
            var ax = r * Vector3.right * h.x; var ay = r * Vector3.up * h.y; var az = r * Vector3.forward * h.z;
            var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(transform.TransformPoint(center), e * 2);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f;
        internal override float Distance(Vector3 p) => (p - transform.TransformPoint(center)).magnitude - radius * Scale;
        internal override Bounds Box() => new Bounds(transform.TransformPoint(center), Vector3.one * radius * Scale * 2);
    }

    /// <summary>direction 0, 1 or 2 is the local X, Y or Z axis.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f, height = 2f;
        public int direction = 1;
        private void Ends(out Vector3 a, out Vector3 b)
        {
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            // Both the half height and the radius here scale by the largest of the three lossy
            // scale axes. Unity scales a capsule's height by the scale along its direction axis
            // and its radius by the larger of the other two, so the shapes differ under
            // non-uniform scale.
            var half = Math.Max(height * .5f - radius, 0) * Scale;
            var c = transform.TransformPoint(center); var d = transform.rotation * axis * half;
            a = c - d; b = c + d;
        }
        internal override float Distance(Vector3 p)
        {
            Ends(out var a, out var b);
            var ab = b - a;
            var t = ab.sqrMagnitude < 1e-10f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude - radius * Scale;
        }
        internal override Bounds Box()
        {
            Ends(out var a, out var b);
            var r = radius * Scale;
            var min = new Vector3(Math.Min(a.x, b.x) - r, Math.Min(a.y, b.y) - r, Math.Min(a.z, b.z) - r);
            var max = new Vector3(Math.Max(a.x, b.x) + r, Math.Max(a.y, b.y) + r, Math.Max(a.z, b.z) + r);
            return new Bounds((min + max) * .5f, max - min);
        }
    }

    /// <summary>The stand-in takes a mesh collider's shape as its mesh's bounding box.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        private BoxCollider Proxy() { var b = sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); return new BoxCollider { owner = owner, center = b.center, size = b.size }; }
        internal override float Distance(Vector3 p) => Proxy().Distance(p);
        internal override Bounds Box() => Proxy().Box();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic, useGravity = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This sets the transform at once, and a following read of position already sees the new
        /// value. Unity instead applies MovePosition during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            EngineLoop.Live().OfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Marches the segment a-b along dir until it meets c, up to max. A shape already touching
        /// at the start gives distance 0 and a normal against dir, as Unity reports sweeps.
        /// </summary>
        private static bool March(Collider c, Vector3 a, Vector3 b, float radius, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            float t = 0;
            for (var i = 0; i < 2000; i++)
            {
                var d = c.Distance(a + dir * t, b + dir * t, out var nearest) - radius;
                if (d < 1e-4f)
                {
                    var n = t == 0 ? -dir : c.Normal(nearest);
                    hit = new RaycastHit { distance = t, normal = n, point = nearest - n * radius, collider = c };
                    return true;
                }
                t += Math.Max(d, 1e-4f);
                if (t > max) return false;
            }
            return false;
        }

        private static RaycastHit[] Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, float max, int mask, QueryTriggerInteraction q, bool ray)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q))
            {
                // A ray that starts inside a collider does not see it.
                if (ray && c.Distance(a) < 0) continue;
                if (March(c, a, b, radius, dir, max, out var h)) hits.Add(h);
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, origin, 0, direction, maxDistance, layerMask, q, true);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, q);
        /// <summary>
        /// A capsule that already overlaps a collider at the start gives distance 0 and a normal
        /// against the sweep, as in Unity. Its point here is the nearest point on the segment moved
        /// radius along the sweep, while Unity reports the zero vector.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(point1, point2, radius, direction, maxDistance, layerMask, q, false);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.Distance(point0, point1, out _) <= radius).ToArray();
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => EngineLoop.Live().OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        public Ray ViewportPointToRay(Vector3 p)
        {
            var h = Mathf.Sin(fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * .5f * Mathf.Deg2Rad);
            var w = h * Screen.width / Screen.height;
            return new Ray(transform.position, transform.forward + transform.right * ((p.x * 2 - 1) * w) + transform.up * ((p.y * 2 - 1) * h));
        }
    }
}
