// Stand-in for Unity: colliders and the character controller. Each collider gives the physics
// queries its world shape (an oriented box, a sphere or a capsule) from its transform and the values
// set on it; the character controller moves by Move and stops on what is below it.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;

        public Collider() { PhysicsWorld.Register(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal override bool IsOn => m_Enabled;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject != null ? m_GameObject.GetComponentInParent<Rigidbody>(true) : null;
        /// <summary>The world-space axis-aligned box around the collider.</summary>
        public Bounds bounds => GetShape().Bounds();

        /// <summary>The collider's shape in world space.</summary>
        internal virtual Shape GetShape() => Shape.Box(transform, Vector3.zero, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape GetShape() => Shape.Box(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape() => Shape.Sphere(transform, center, radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override Shape GetShape() => Shape.Capsule(transform, center, radius, height, direction);
    }

    /// <summary>A mesh collider is tested by the box of its mesh's bounds (a unit box without a mesh).</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Shape GetShape()
        {
            var mesh = sharedMesh;
            if (mesh == null) mesh = m_GameObject.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return Shape.Box(transform, Vector3.zero, Vector3.one);
            var b = mesh.bounds;
            return Shape.Box(transform, b.center, b.size);
        }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>
    /// A capsule that moves only by Move: it slides along walls, steps onto ledges up to stepOffset,
    /// lands on what is below it (isGrounded) and ignores its own hierarchy's colliders.
    /// </summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        [field: NonSerialized] public bool isGrounded { get; private set; }
        [field: NonSerialized] public Vector3 velocity { get; private set; }

        internal override Shape GetShape() => Shape.Capsule(transform, center, radius, height, 1);

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || m_GameObject == null || !m_GameObject.activeInHierarchy) return CollisionFlags.None;
            var t = transform;
            Vector3 start = t.position, pos = start;
            Vector3 s = t.lossyScale;
            float r = radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.z));
            float halfH = Mathf.Max(height * Math.Abs(s.y) * 0.5f, r);
            float half = halfH - r;                         // from the capsule's centre to its end spheres' centres
            float skin = Mathf.Max(0.001f, Mathf.Min(skinWidth, r * 0.5f));
            float lift = Mathf.Min(Mathf.Max(stepOffset, 0.05f), 2f * half + r);
            Vector3 offset = t.rotation * Vector3.Scale(center, s);
            var flags = CollisionFlags.None;

            // Sideways: two spheres (the lower one raised by the step height, the upper one) sweep
            // along the motion; a hit stops them short and the rest slides along the wall once.
            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            for (int pass = 0; pass < 2 && side.sqrMagnitude > 1e-12f; pass++)
            {
                float dist = side.magnitude;
                Vector3 dir = side / dist;
                Vector3 c = pos + offset;
                Vector3 low = c + Vector3.up * (lift - half), high = c + Vector3.up * half;
                if (low.y > high.y) low = high;
                RaycastHit? hit = PhysicsWorld.Nearest(PhysicsWorld.Sweep(low, dir, r, dist + skin, t), PhysicsWorld.Sweep(high, dir, r, dist + skin, t));
                if (hit == null) { pos += side; break; }
                float allowed = Mathf.Max(0f, hit.Value.distance - skin);
                pos += dir * allowed;
                flags |= CollisionFlags.Sides;
                Vector3 n = hit.Value.normal; n.y = 0f;
                if (n.sqrMagnitude < 1e-8f) break;
                n.Normalize();
                Vector3 rest = dir * (dist - allowed);
                side = rest - n * Vector3.Dot(rest, n);
            }

            // Up and down: the foot sphere is cast from the step height down to the end of the motion,
            // so the controller lands on (or steps up onto) the first surface below it.
            float dy = motion.y;
            Vector3 cc = pos + offset;
            if (dy <= 0f)
            {
                Vector3 origin = cc + Vector3.up * (lift - half);
                float reach = lift - dy + skin;
                RaycastHit? hit = PhysicsWorld.Nearest(PhysicsWorld.Sweep(origin, Vector3.down, r, reach, t), null);
                if (hit != null && hit.Value.normal.y > 0.01f)
                {
                    pos.y += lift - hit.Value.distance;
                    flags |= CollisionFlags.Below;
                }
                else pos.y += dy;
            }
            else
            {
                Vector3 origin = cc + Vector3.up * half;
                RaycastHit? hit = PhysicsWorld.Nearest(PhysicsWorld.Sweep(origin, Vector3.up, r, dy + skin, t), null);
                if (hit != null)
                {
                    pos.y += Mathf.Max(0f, hit.Value.distance - skin);
                    flags |= CollisionFlags.Above;
                }
                else pos.y += dy;
            }

            t.position = pos;
            PhysicsWorld.Refresh(this);
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }
}
