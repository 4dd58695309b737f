// Stand-in for Unity Netcode for GameObjects: its place in the player loop (only the connection and
// named messages cross between processes, not objects or variables). Once a frame the
// NetworkManager ends a pending shutdown and lets its transport work; Reset leaves no NetworkManager
// singleton, no spawned object and no message handler.
using Unity.Netcode;

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        static partial void NetworkTick()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null) Guard(nm.Tick);
        }

        static partial void ResetNetwork() => NetworkManager.ResetAll();
    }
}
