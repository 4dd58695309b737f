// Stand-in for Unity Netcode for GameObjects' components: NetworkTransform. This stand-in runs host mode
// in one process, so there is no transform to replicate: the component keeps its settings, tells who
// has authority over the transform, and Teleport moves the object at once.
using UnityEngine;

namespace Unity.Netcode.Components
{
    [DisallowMultipleComponent]
    public class NetworkTransform : NetworkBehaviour
    {
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool SyncRotAngleX = true, SyncRotAngleY = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public bool InLocalSpace = false;
        public bool Interpolate = true;

        /// <summary>Server authority unless a subclass says otherwise (then the owner has it).</summary>
        protected virtual bool OnIsServerAuthoritative() => true;
        public bool IsServerAuthoritative() => OnIsServerAuthoritative();
        public bool CanCommitToTransform => IsServerAuthoritative() ? IsServer : IsOwner;

        /// <summary>Moves the object at once, with no interpolation across the jump.</summary>
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (InLocalSpace)
            {
                transform.localPosition = newPosition;
                transform.localRotation = newRotation;
            }
            else
            {
                transform.position = newPosition;
                transform.rotation = newRotation;
            }
            transform.localScale = newScale;
        }
    }
}
