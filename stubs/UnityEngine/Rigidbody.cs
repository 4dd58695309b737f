// Stand-in for Unity: Rigidbody. A non-kinematic body falls with Physics.gravity and moves by its
// velocity each fixed step; it stops on the first solid collider in its way (its speed into that
// surface is taken away, sliding and rolling slow down on the ground) and sends OnCollisionEnter on
// a new contact. A kinematic body stays where scripts put it.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezeRotation = 112,
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        const float Skin = 0.01f;
        [NonSerialized] readonly HashSet<Collider> m_Contacts = new HashSet<Collider>();

        public Rigidbody() { PhysicsWorld.Register(this); }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>When false the body moves through colliders.</summary>
        public bool detectCollisions { get; set; } = true;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // The velocity changes at once here, whereas Unity gathers forces and applies them
            // during the next physics step.
            linearVelocity += Change(force, mode);
        }
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            angularVelocity += Change(torque, mode);
        }
        Vector3 Change(Vector3 v, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Impulse: return v / m;
                case ForceMode.VelocityChange: return v;
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                default: return v * (Time.fixedDeltaTime / m);
            }
        }

        /// <summary>One fixed step of this body (called by the physics world).</summary>
        internal void Simulate(float dt)
        {
            if (isKinematic) { m_Contacts.Clear(); return; }
            var t = transform;
            Vector3 v = linearVelocity;
            if (useGravity) v += Physics.gravity * dt;
            if (linearDamping > 0f) v *= 1f / (1f + linearDamping * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;

            // The body is swept as a sphere that fits inside its own solid colliders' bounds.
            bool any = false;
            Bounds own = default;
            foreach (var c in m_GameObject.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                if (!any) { own = c.bounds; any = true; } else own.Encapsulate(c.bounds);
            }
            Vector3 center = any ? own.center : t.position;
            float radius = any ? Mathf.Max(0.01f, Mathf.Min(own.extents.x, Mathf.Min(own.extents.y, own.extents.z))) : 0.01f;

            // Contacts end when the body has moved clear of them.
            m_Contacts.RemoveWhere(c => c == null || !c.enabled || !c.GetShape().Overlaps(center, radius + 3f * Skin));

            Vector3 move = v * dt;
            float dist = move.magnitude;
            if (dist > 1e-7f)
            {
                Vector3 dir = move / dist;
                RaycastHit? hit = detectCollisions ? PhysicsWorld.Sweep(center, dir, radius, dist + Skin, t) : null;
                if (hit != null)
                {
                    var h = hit.Value;
                    move = dir * Mathf.Max(0f, h.distance - Skin);
                    Vector3 other = h.collider.attachedRigidbody != null ? h.collider.attachedRigidbody.linearVelocity : Vector3.zero;
                    Vector3 relative = v - other;
                    float into = Vector3.Dot(v, h.normal);
                    if (into < 0f) v -= h.normal * into;
                    if (h.normal.y > 0.5f)
                    {
                        // Ground friction here is a fixed loss of 4 per second rather than being
                        // taken from physic materials as in Unity: with the default 0.02 s step,
                        // keep = 1 − 4 × 0.02 = 0.92 of horizontal and angular speed per step.
                        float keep = Mathf.Max(0f, 1f - 4f * dt);
                        v.x *= keep; v.z *= keep;
                        angularVelocity *= keep;
                    }
                    // Only entry is reported, and the Collision carries just a relative velocity;
                    // Unity also sends OnCollisionStay and OnCollisionExit and gives contact
                    // points and impulse.
                    if (m_Contacts.Add(h.collider))
                    {
                        Collider self = Self();
                        var col = new Collision { m_RelativeVelocity = relative };
                        if (self != null) PhysicsWorld.Send(self, "OnCollisionEnter", col);
                        else PhysicsWorld.SendTo(m_GameObject, "OnCollisionEnter", col);
                        PhysicsWorld.Send(h.collider, "OnCollisionEnter", new Collision { m_RelativeVelocity = -relative });
                    }
                }
                if (m_Destroyed || m_GameObject == null) return;
                t.position += move;
            }
            linearVelocity = v;

            Vector3 w = angularVelocity;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            if (angularDamping > 0f) w *= 1f / (1f + angularDamping * dt);
            angularVelocity = w;
            float speed = w.magnitude;
            if (speed > 1e-6f) t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * t.rotation;
            foreach (var c in m_GameObject.GetComponentsInChildren<Collider>()) PhysicsWorld.Refresh(c);
        }

        /// <summary>A collider of this body, through which the body's own OnCollisionEnter is sent.</summary>
        Collider Self()
        {
            foreach (var c in m_GameObject.GetComponentsInChildren<Collider>())
                if (c.attachedRigidbody == this) return c;
            return null;
        }
    }
}
