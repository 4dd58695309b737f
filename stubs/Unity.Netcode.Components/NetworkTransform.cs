// Stand-in for Unity Netcode for GameObjects' components: NetworkTransform. This stand-in runs host mode
// in one process, so there is no transform to replicate: the component keeps its settings, and
// Teleport moves the object at once.
using UnityEngine;

namespace Unity.Netcode.Components
{
    [DisallowMultipleComponent]
    public class NetworkTransform : NetworkBehaviour
    {
        public bool InLocalSpace = false;

        /// <summary>Server authority unless a subclass says otherwise (the stand-in asks no one).</summary>
        protected virtual bool OnIsServerAuthoritative() => true;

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
