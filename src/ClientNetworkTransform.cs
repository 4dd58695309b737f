using Unity.Netcode.Components;
using UnityEngine;

/// <summary>
/// A custom client-authoritative variant of Unity's NetworkTransform.
/// This allows the local player client to move their own transform freely
/// and broadcast their updates to the server, which accepts and distributes
/// them to all other clients in the session.
/// </summary>
[DisallowMultipleComponent]
public class ClientNetworkTransform : NetworkTransform
{
    /// <summary>
    /// Netcode checks this override to decide who may write the transform; false lets the owning
    /// client's changes be sent.
    /// </summary>
    protected override bool OnIsServerAuthoritative()
    {
        // Return false to disable server-authoritative synchronization and 
        // allow the client to control its own transform.
        return false;
    }
}
