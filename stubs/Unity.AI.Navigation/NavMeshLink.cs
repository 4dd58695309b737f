// Stand-in for the Unity AI Navigation package: NavMeshLink holds the link set on it (agents walk
// straight in the stand-in, so no path takes it).
namespace Unity.AI.Navigation
{
    public class NavMeshLink : UnityEngine.Behaviour
    {
        public UnityEngine.Vector3 startPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, -2.5f);
        public UnityEngine.Vector3 endPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, 2.5f);
        public float width { get; set; }
        public bool bidirectional { get; set; } = true;
        public int area { get; set; }
        public bool autoUpdate { get; set; }
    }
}
