// Stand-in for Unity Netcode for GameObjects: the transport base class. A transport carries the
// connection and named messages to other processes (objects, network variables and RPCs do not cross):
// the NetworkManager asks it to start, to send a named message to a remote client, to poll once a frame
// and to stop; it reports what happens through the NetworkManager's connection methods
// (HandleRemoteClientConnected, HandleConnectedToServer, HandleRemoteClientDisconnected,
// HandleDisconnectedFromServer, HandleNamedMessage).
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Starts listening for remote clients; false if it cannot.</summary>
        internal virtual bool StartServerSide(NetworkManager manager) => true;
        /// <summary>Starts connecting to a server; true means the attempt is under way.</summary>
        internal virtual bool StartClientSide(NetworkManager manager) => true;
        /// <summary>Sends a named message's bytes to a peer that is not the local client.</summary>
        internal virtual void SendNamed(ulong targetClientId, string name, byte[] payload) { }
        /// <summary>Once a frame while listening: reports connections and messages that came in.</summary>
        internal virtual void Poll() { }
        /// <summary>Stops listening or connecting.</summary>
        internal virtual void ShutdownSide() { }
    }
}
