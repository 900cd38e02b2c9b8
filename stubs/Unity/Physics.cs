// Stands in for the Unity engine: physics (Rigidbody, colliders, queries against the colliders that exist).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Registers each rigidbody and collider on creation and drops it when gone; Simulate
    /// integrates the bodies each fixed step without contacts, while the queries test live
    /// colliders by layer and trigger rules with ray tests per shape and approximate overlap tests.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        bool sleeping;
        public Rigidbody() { all.Add(this); }

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }

        Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                // The change reaches the velocity at once, while Unity applies added forces only
                // during the next simulation step, so a velocity read in between differs.
                case ForceMode.Force: return f / mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            sleeping = false;
            linearVelocity += Change(force, mode);
        }
        void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            sleeping = false;
            // Torque goes through the same mass-based change as force, while Unity divides torque
            // by the inertia tensor.
            angularVelocity += Change(torque, mode);
        }
        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(at - worldCenterOfMass, force), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // One fixed step: gravity, then the move and the turn.
        internal void Step(float dt)
        {
            // Bodies never collide, sleep on their own or send contact messages here, and ignored
            // layer pairs are only stored; Unity resolves contacts and puts slow bodies to sleep.
            if (isKinematic || sleeping || !gameObject.activeInHierarchy) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            transform.position += linearVelocity * dt;
            // the engine's default angular damping (0.05) and top spin (7 rad/s)
            angularVelocity *= Math.Max(0f, 1f - 0.05f * dt);
            if (angularVelocity.magnitude > 7f) angularVelocity = angularVelocity.normalized * 7f;
            float w = angularVelocity.magnitude;
            if (w > 0f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
        }
        internal override void Gone() { all.Remove(this); base.Gone(); }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        protected Collider() { all.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal abstract bool Hit(Vector3 origin, Vector3 dir, float max, out float t, out Vector3 normal);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Hit(ray.origin, ray.direction, maxDistance, out float t, out var n)) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this };
            return true;
        }
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal override void Gone() { all.Remove(this); base.Gone(); }

        // World bounds of local corners.
        protected Bounds BoundsOf(Vector3 center, Vector3 size)
        {
            var m = transform.localToWorldMatrix;
            var h = size * 0.5f;
            Bounds b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
        // A ray from inside a collider does not hit it, as in the engine.
        protected static bool Miss(out float t, out Vector3 normal) { t = 0f; normal = Vector3.zero; return false; }
        protected static bool SphereHit(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }
        protected static bool BoxHit(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 n)
        {
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            n = Vector3.zero; t = 0f;
            Vector3 near = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (a > b) { float x = a; a = b; b = x; s = 1f; }
                if (a > t0) { t0 = a; near = Vector3.zero; near[i] = s; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            if (t0 < 0f) return false;
            t = t0;
            n = near;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => BoundsOf(center, size);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            var h = size * 0.5f;
            l = Vector3.Max(center - h, Vector3.Min(center + h, l));
            return transform.TransformPoint(l);
        }
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            var inv = transform.worldToLocalMatrix;
            var h = size * 0.5f;
            bool hit = BoxHit(inv.MultiplyPoint3x4(o), inv.MultiplyVector(d), center - h, center + h, out t, out var n);
            normal = transform.TransformDirection(n);
            return hit && t <= max;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var d = p - c;
            float r = WorldRadius;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            bool hit = SphereHit(o, d, c, WorldRadius, out t);
            normal = (o + d * t - c).normalized;
            return hit && t <= max;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float sa = Math.Abs(s[direction]);
            float sr = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) sr = Math.Max(sr, Math.Abs(s[i]));
            r = radius * sr;
            float half = Math.Max(0f, height * sa * 0.5f - r);
            var axis = Vector3.zero; axis[direction] = 1f;
            var c = transform.TransformPoint(center);
            var w = transform.TransformDirection(axis);
            a = c - w * half; b = c + w * half;
        }
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.one * 2f * r);
                bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
                return bb;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            var q = OnSegment(a, b, p);
            var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return Miss(out t, out normal);
            t = float.PositiveInfinity;
            if (SphereHit(o, d, a, r, out float ta)) t = ta;
            if (SphereHit(o, d, b, r, out float tb) && tb < t) t = tb;
            // the side: a ray against the infinite cylinder, kept where it lies between the ends
            var ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var w = ab / len;
                var m = o - a;
                var dp = d - w * Vector3.Dot(d, w); var mp = m - w * Vector3.Dot(m, w);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, mp), C = Vector3.Dot(mp, mp) - r * r;
                if (C > 0f && A > 1e-12f)
                {
                    float disc = B * B - 4f * A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                        float s = Vector3.Dot(m + d * tc, w);
                        if (tc >= 0f && s >= 0f && s <= len && tc < t) t = tc;
                    }
                }
            }
            normal = Vector3.zero;
            if (float.IsPositiveInfinity(t) || t > max) { t = 0f; return false; }
            var p = o + d * t;
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = sharedMesh.bounds;
                return BoundsOf(b.center, b.size);
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            // The point is clamped to the mesh's local bounds box, not to the surface, so
            // OverlapSphere and capsule checks treat every mesh collider as that box; convex is
            // never read.
            if (sharedMesh == null) return p;
            var b = sharedMesh.bounds;
            var l = Vector3.Max(b.min, Vector3.Min(b.max, transform.InverseTransformPoint(p)));
            return transform.TransformPoint(l);
        }
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            var v = sharedMesh.vertices; var tri = sharedMesh.triangles;
            var m = transform.localToWorldMatrix;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tri[i]]), b = m.MultiplyPoint3x4(v[tri[i + 1]]), c = m.MultiplyPoint3x4(v[tri[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                // only front faces are hit, as in the engine
                if (det < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, q) * inv;
                if (tt >= 0f && tt < best) { best = tt; normal = Vector3.Cross(e1, e2).normalized; }
            }
            if (best > max) return false;
            t = best;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly bool[,] ignored = new bool[32, 32];
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { ignored[a, b] = ignore; ignored[b, a] = ignore; }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored[a, b];
        /// <summary>
        /// Empty here because the queries read transforms directly; in Unity it pushes transform
        /// changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // The fixed step moves the rigidbodies (the loop calls it after FixedUpdate).
        internal static void Simulate(float dt) { foreach (var b in Rigidbody.all.ToArray()) if (b) b.Step(dt); }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Collider.all.ToArray().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            var list = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (c.Hit(origin, d, maxDistance, out float t, out var n))
                    list.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            return list.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Results come sorted by distance, while Unity leaves their order undefined.
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        // A box query: the box's world-aligned bounds against each collider's bounds.
        static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Because both sides are world-aligned boxes, a rotated box or a round collider can be
            // reported without touching; Unity tests the exact shapes.
            var m = Matrix4x4.TRS(center, orientation, Vector3.one);
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z)));
            return Candidates(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, q), results);

        static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 Near(Vector3 p) { var ab = point1 - point0; float l = Vector3.Dot(ab, ab); return l < 1e-12f ? point0 : point0 + ab * Mathf.Clamp01(Vector3.Dot(p - point0, ab) / l); }
            return Candidates(layerMask, q).Where(c =>
            {
                // a few rounds of alternating closest points between the segment and the collider
                Vector3 s = (point0 + point1) * 0.5f, p = c.ClosestPoint(s);
                for (int i = 0; i < 8; i++) { s = Near(p); p = c.ClosestPoint(s); }
                return (p - s).sqrMagnitude <= radius * radius;
            }).ToArray();
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, q).Length > 0;

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
