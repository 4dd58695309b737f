// Stand-in for Unity: the physics world behind the queries (no rigid-body solver). It keeps every
// collider and body, tests world shapes against rays, swept spheres and spheres, and at each fixed
// step moves the non-kinematic bodies (gravity, velocity, stopping on colliders, OnCollisionEnter)
// and sends OnTriggerEnter/OnTriggerExit when bodies or controllers enter or leave triggers.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    /// <summary>A collider's shape in world space: an oriented box, a sphere or a capsule.</summary>
    internal struct Shape
    {
        internal enum Kind { Box, Sphere, Capsule }
        internal Kind kind;
        // Box: the transform's world position and rotation; centre and half size in the rotated frame.
        internal Vector3 origin, boxCenter, boxHalf;
        internal Quaternion rotation;
        // Sphere (p0) and capsule (segment p0-p1), with a radius.
        internal Vector3 p0, p1;
        internal float radius;

        internal static Shape Box(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 s = t.lossyScale;
            return new Shape
            {
                kind = Kind.Box, origin = t.position, rotation = t.rotation,
                boxCenter = Vector3.Scale(center, s),
                boxHalf = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f,
            };
        }

        internal static Shape Sphere(Transform t, Vector3 center, float radius)
        {
            Vector3 s = t.lossyScale;
            float k = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Shape { kind = Kind.Sphere, p0 = t.TransformPoint(center), radius = Math.Abs(radius) * k };
        }

        internal static Shape Capsule(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(s[Mathf.Clamp(direction, 0, 2)]);
            float across = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float r = Math.Abs(radius) * across;
            float half = Math.Max(0f, Math.Abs(height) * along * 0.5f - r);
            Vector3 c = t.TransformPoint(center), a = t.rotation * axis;
            return new Shape { kind = Kind.Capsule, p0 = c - a * half, p1 = c + a * half, radius = r };
        }

        internal Bounds Bounds()
        {
            var b = new Bounds();
            switch (kind)
            {
                case Kind.Box:
                    Vector3 mn = Vector3.one * float.MaxValue, mx = Vector3.one * float.MinValue;
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = new Vector3((i & 1) == 0 ? -boxHalf.x : boxHalf.x, (i & 2) == 0 ? -boxHalf.y : boxHalf.y, (i & 4) == 0 ? -boxHalf.z : boxHalf.z);
                        Vector3 w = origin + rotation * (boxCenter + corner);
                        mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w);
                    }
                    b.SetMinMax(mn, mx);
                    return b;
                case Kind.Sphere:
                    return new Bounds(p0, Vector3.one * (2f * radius));
                default:
                    b.SetMinMax(Vector3.Min(p0, p1) - Vector3.one * radius, Vector3.Max(p0, p1) + Vector3.one * radius);
                    return b;
            }
        }

        /// <summary>
        /// Where a sphere of radius r (0 for a ray) moving from o along the unit direction d first
        /// touches the shape. A cast that starts touching the shape does not hit it, as in Unity.
        /// </summary>
        internal bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            switch (kind)
            {
                case Kind.Box:
                {
                    Quaternion inv = Quaternion.Inverse(rotation);
                    Vector3 lo = inv * (o - origin), ld = inv * d;
                    // A sphere sweep against a box tests the box grown by r on every face, which
                    // is a square-cornered shape. Unity sweeps against the rounded sum of box and
                    // sphere. Near the box's edges and corners this stub can report a hit earlier
                    // than Unity would, or a hit where Unity's sweep passes by. For example, a
                    // sphere of r 0.5 passing diagonally just outside a corner can still hit here.
                    Vector3 mn = boxCenter - boxHalf - Vector3.one * r, mx = boxCenter + boxHalf + Vector3.one * r;
                    float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                    int axis = -1; float sign = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Math.Abs(ld[i]) < 1e-9f)
                        {
                            if (lo[i] <= mn[i] || lo[i] >= mx[i]) return false;
                            continue;
                        }
                        float t1 = (mn[i] - lo[i]) / ld[i], t2 = (mx[i] - lo[i]) / ld[i];
                        float s = -1f;
                        if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                        if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                        if (t2 < tmax) tmax = t2;
                        if (tmin > tmax) return false;
                    }
                    if (axis < 0 || tmin < 0f) return false; // starts inside (or behind)
                    Vector3 ln = Vector3.zero; ln[axis] = sign;
                    t = tmin; normal = rotation * ln;
                    return true;
                }
                case Kind.Sphere:
                    return CastSphere(o, d, p0, radius + r, out t, out normal);
                default:
                    return CastCapsule(o, d, p0, p1, radius + r, out t, out normal);
            }
        }

        static bool CastSphere(Vector3 o, Vector3 d, Vector3 c, float rad, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - rad * rad;
            if (cc <= 0f) return false; // starts inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            normal = ((o + d * t) - c).normalized;
            return true;
        }

        static bool CastCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float rad, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (SqrDistanceToSegment(o, a, b) <= rad * rad) return false; // starts inside
            Vector3 ab = b - a;
            float len = ab.magnitude;
            bool found = false;
            float best = float.MaxValue;
            Vector3 bestN = Vector3.zero;
            if (len > 1e-6f)
            {
                Vector3 ax = ab / len, m = o - a;
                float md = Vector3.Dot(m, ax), nd = Vector3.Dot(d, ax);
                float qa = 1f - nd * nd, qb = Vector3.Dot(m, d) - md * nd, qc = Vector3.Dot(m, m) - md * md - rad * rad;
                if (qa > 1e-9f)
                {
                    float disc = qb * qb - qa * qc;
                    if (disc >= 0f)
                    {
                        float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                        float along = md + tc * nd;
                        if (tc >= 0f && along >= 0f && along <= len)
                        {
                            found = true; best = tc;
                            Vector3 p = o + d * tc;
                            bestN = (p - (a + ax * along)).normalized;
                        }
                    }
                }
            }
            if (CastSphere(o, d, a, rad, out float ta, out Vector3 na) && ta < best) { found = true; best = ta; bestN = na; }
            if (CastSphere(o, d, b, rad, out float tb, out Vector3 nb) && tb < best) { found = true; best = tb; bestN = nb; }
            if (found) { t = best; normal = bestN; }
            return found;
        }

        /// <summary>Whether a sphere at p with radius r touches the shape.</summary>
        internal bool Overlaps(Vector3 p, float r)
        {
            switch (kind)
            {
                case Kind.Box:
                {
                    Vector3 l = Quaternion.Inverse(rotation) * (p - origin);
                    Vector3 q = Vector3.Max(boxCenter - boxHalf, Vector3.Min(boxCenter + boxHalf, l));
                    return (q - l).sqrMagnitude <= r * r;
                }
                case Kind.Sphere:
                    return (p - p0).sqrMagnitude <= (radius + r) * (radius + r);
                default:
                    return SqrDistanceToSegment(p, p0, p1) <= (radius + r) * (radius + r);
            }
        }

        internal static float SqrDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            float k = l2 < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return (p - (a + ab * k)).sqrMagnitude;
        }
    }

    /// <summary>
    /// The colliders and bodies of the world, the queries over them and the fixed step. As in Unity
    /// (with automatic transform sync off), queries see the colliders' poses as of the last sync:
    /// the start of the frame, each fixed step, Physics.SyncTransforms, or a controller's or body's
    /// own move. A collider added since is seen at once.
    /// </summary>
    internal static class PhysicsWorld
    {
        sealed class Entry { internal Collider c; internal Rigidbody body; internal Shape shape; internal Bounds bounds; }

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static HashSet<(Collider trigger, Collider other)> s_TriggerPairs = new HashSet<(Collider, Collider)>();
        static readonly List<Entry> s_Cache = new List<Entry>();
        static readonly Dictionary<Collider, Entry> s_Index = new Dictionary<Collider, Entry>();
        static readonly List<Collider> s_Pending = new List<Collider>();
        static (int frame, int step, int sync) s_Stamp = (-1, -1, -1);
        static int s_StepCount, s_SyncCount;

        internal static void Register(Collider c) { s_Colliders.Add(c); s_Pending.Add(c); }
        internal static void Register(Rigidbody b) => s_Bodies.Add(b);
        internal static void SyncTransforms() => s_SyncCount++;

        internal static void Clear()
        {
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_TriggerPairs.Clear();
            s_Cache.Clear();
            s_Index.Clear();
            s_Pending.Clear();
            s_Stamp = (-1, -1, -1);
        }

        static bool IsLive(Component c) => !c.m_Destroyed && c.m_GameObject != null && c.m_GameObject.activeInHierarchy && !c.m_GameObject.IsAsset;

        /// <summary>Brings the cached world shapes up to date with the last sync point.</summary>
        static void EnsureCache()
        {
            var stamp = (Time.frameCount, s_StepCount, s_SyncCount);
            if (stamp != s_Stamp)
            {
                s_Stamp = stamp;
                s_Pending.Clear();
                s_Colliders.RemoveAll(c => c.m_Destroyed);
                s_Cache.Clear();
                s_Index.Clear();
                foreach (var c in s_Colliders) Add(c);
                return;
            }
            if (s_Pending.Count == 0) return;
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var c in pending) if (!s_Index.ContainsKey(c)) Add(c);
        }

        static void Add(Collider c)
        {
            // Prefab colliders never take part; a collider not yet on an object waits for the next sync.
            if (c.m_Destroyed || c.m_GameObject == null || c.m_GameObject.IsAsset) return;
            var shape = c.GetShape();
            var e = new Entry { c = c, body = c.attachedRigidbody, shape = shape, bounds = shape.Bounds() };
            s_Cache.Add(e);
            s_Index[c] = e;
        }

        /// <summary>Takes the new pose of colliders that were just moved (by a controller or a body).</summary>
        internal static void Refresh(Collider c)
        {
            if (s_Index.TryGetValue(c, out var e) && !c.m_Destroyed) { e.shape = c.GetShape(); e.bounds = e.shape.Bounds(); }
        }

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_Destroyed || !c.enabled) return false;
            if ((layerMask & (1 << c.m_GameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers) return false;
            }
            return true;
        }

        /// <summary>Every collider a ray (radius 0) or swept sphere hits within maxDistance, unsorted.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, Transform ignoreUnder)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            EnsureCache();
            Vector3 d = direction.normalized;
            var ray = new Ray(origin, d);
            foreach (var e in s_Cache)
            {
                var c = e.c;
                if (!Passes(c, layerMask, q)) continue;
                var b = e.bounds;
                if (radius > 0f) b.Expand(2f * radius);
                if (!b.IntersectRay(ray, out float near) || near > maxDistance) continue;
                if (!e.shape.Cast(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                if (!c.m_GameObject.activeInHierarchy) continue;
                if (ignoreUnder != null && c.transform.IsChildOf(ignoreUnder)) continue;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            }
            return hits;
        }

        /// <summary>The colliders touching a sphere, in the order they were created.</summary>
        internal static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            EnsureCache();
            var found = new List<Collider>();
            foreach (var e in s_Cache)
            {
                var c = e.c;
                if (!Passes(c, layerMask, q)) continue;
                if (e.bounds.SqrDistance(position) > radius * radius) continue;
                if (e.shape.Overlaps(position, radius) && c.m_GameObject.activeInHierarchy) found.Add(c);
            }
            return found;
        }

        /// <summary>The nearest point on the tops of the solid colliders of the layers, within maxDistance.</summary>
        internal static bool NearestTop(Vector3 position, float maxDistance, int layerMask, out Vector3 point)
        {
            EnsureCache();
            point = position;
            float best = maxDistance;
            bool found = false;
            foreach (var e in s_Cache)
            {
                if (!Passes(e.c, layerMask, QueryTriggerInteraction.Ignore) || !e.c.m_GameObject.activeInHierarchy) continue;
                Vector3 min = e.bounds.min, max = e.bounds.max;
                var top = new Vector3(Mathf.Clamp(position.x, min.x, max.x), max.y, Mathf.Clamp(position.z, min.z, max.z));
                float d = Vector3.Distance(top, position);
                if (d <= best) { best = d; point = top; found = true; }
            }
            return found;
        }

        /// <summary>A solid (non-trigger) sphere sweep for moving things, ignoring a hierarchy's own colliders.</summary>
        internal static RaycastHit? Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, Transform ignoreUnder)
        {
            RaycastHit? best = null;
            foreach (var h in Cast(origin, direction, radius, maxDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore, ignoreUnder))
                if (best == null || h.distance < best.Value.distance) best = h;
            return best;
        }

        internal static RaycastHit? Nearest(RaycastHit? a, RaycastHit? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return a.Value.distance <= b.Value.distance ? a : b;
        }

        // ---- the fixed step ----
        internal static void Step(float dt)
        {
            s_StepCount++;
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            foreach (var b in s_Bodies.ToArray())
                if (IsLive(b)) PlayerLoop.Guard(() => b.Simulate(dt));
            UpdateTriggers();
        }

        /// <summary>Sends OnTriggerEnter/Exit for bodies and controllers entering or leaving triggers.</summary>
        static void UpdateTriggers()
        {
            EnsureCache();
            var triggers = new List<Entry>();
            var movers = new List<Entry>();
            foreach (var e in s_Cache)
            {
                var c = e.c;
                if (c.m_Destroyed || !c.enabled || !c.m_GameObject.activeInHierarchy) continue;
                // Only colliders with a body or a CharacterController count as movers. A trigger
                // that has a (kinematic) Rigidbody therefore never fires against a plain static
                // collider here. Unity's collision matrix does report that pair.
                bool mover = c is CharacterController || e.body != null;
                if (c.isTrigger) triggers.Add(e);
                if (mover) movers.Add(e);
            }
            var now = new HashSet<(Collider, Collider)>();
            foreach (var te in triggers)
                foreach (var me in movers)
                {
                    Collider tc = te.c, mc = me.c;
                    if (tc == mc || tc.m_GameObject == mc.m_GameObject) continue;
                    if (te.body != null && te.body == me.body) continue;
                    if (mc.isTrigger && now.Contains((mc, tc))) continue;
                    // Entry and exit are judged by the world axis-aligned bounds of the two
                    // shapes, not by the shapes themselves. A sphere, capsule or rotated box
                    // trigger therefore reports OnTriggerEnter while the other collider is only
                    // inside its bounding box, which is earlier than Unity would. OnTriggerExit
                    // also comes later than in Unity.
                    if (te.bounds.Intersects(me.bounds)) now.Add((tc, mc));
                }
            foreach (var pair in now)
                if (!s_TriggerPairs.Contains(pair)) SendPair(pair.Item1, pair.Item2, "OnTriggerEnter");
            foreach (var pair in s_TriggerPairs)
                if (!now.Contains(pair) && !pair.Item1.m_Destroyed && !pair.Item2.m_Destroyed) SendPair(pair.Item1, pair.Item2, "OnTriggerExit");
            s_TriggerPairs = now;
        }

        static void SendPair(Collider a, Collider b, string message)
        {
            Send(a, message, b);
            Send(b, message, a);
        }

        /// <summary>Sends a physics message to the scripts on a collider's object and on its body's object.</summary>
        internal static void Send(Collider target, string message, object arg)
        {
            if (target.m_Destroyed || target.m_GameObject == null) return;
            SendTo(target.m_GameObject, message, arg);
            var body = target.attachedRigidbody;
            if (body != null && body.m_GameObject != target.m_GameObject) SendTo(body.m_GameObject, message, arg);
        }

        internal static void SendTo(GameObject go, string message, object arg)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awakened && !mb.m_Destroyed) PlayerLoop.SendMessage(mb, message, arg);
        }
    }

    public static partial class PlayerLoop
    {
        static partial void PhysicsStep(float dt) => PhysicsWorld.Step(dt);
        static partial void ResetPhysics()
        {
            PhysicsWorld.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Physics.queriesHitTriggers = true;
        }
    }
}
