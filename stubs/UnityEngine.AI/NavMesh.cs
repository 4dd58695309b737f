// Stand-in for Unity's navigation (UnityEngine.AI). The mesh is the tops of the colliders on the walkable
// layers (PlayerLoop.WalkableLayers), as a mesh baked from them would be; an agent walks straight towards its
// destination at its speed (obstacles and links are not honoured).
using System;
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1 }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point of the walkable surface within maxDistance; false where there is none.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = PhysicsWorld.NearestTop(sourcePosition, maxDistance, PlayerLoop.WalkableLayers, out Vector3 point);
            hit = new NavMeshHit { position = point };
            return found;
        }
    }

    /// <summary>Moves its object straight to the destination at its speed, once a frame.</summary>
    public class NavMeshAgent : Behaviour, IEngineTick
    {
        [NonSerialized] Vector3 m_Destination;
        [NonSerialized] bool m_HasPath;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        [field: NonSerialized] public bool isStopped { get; set; }
        [field: NonSerialized] public Vector3 velocity { get; set; }

        public bool isOnNavMesh => enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        public bool hasPath => m_HasPath;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public float remainingDistance => m_HasPath ? Vector3.Distance(transform.position, m_Destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_HasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        void IEngineTick.EngineUpdate()
        {
            if (!m_HasPath || isStopped || !isOnNavMesh) { velocity = Vector3.zero; return; }
            var t = transform;
            Vector3 to = m_Destination - t.position;
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 0.01f))
            {
                velocity = Vector3.zero;
                if (dist <= 0.01f) m_HasPath = false;
                return;
            }
            float dt = Time.deltaTime;
            float step = Mathf.Min(speed * dt, dist - stoppingDistance);
            Vector3 dir = to / dist;
            velocity = dt > 0f ? dir * (step / dt) : Vector3.zero;
            if (updatePosition) t.position += dir * step;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(flat);
        }
    }

    public enum NavMeshObstacleShape { Box = 1 }

    /// <summary>Holds its carving settings; nothing routes around it.</summary>
    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }
}
