/*
 * Rotates the object each frame to match the view camera's rotation, so a flat label stays
 * parallel to the screen. The camera comes from a static cache shared by all instances. The local
 * network player's child camera is preferred, and Camera.main is the fallback.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    private static float _lastCamCheckTime = -1f;
    private static Camera _cachedCam;
    private static Transform _cachedCamTransform;

    public static Camera GetMainCamera()
    {
        // Lookup runs whenever no camera is cached, and otherwise at most once per second. If the
        // network branch is skipped, the camera already cached is kept.
        if (_cachedCam == null || (Time.time - _lastCamCheckTime > 1.0f))
        {
            _lastCamCheckTime = Time.time;
            if (Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsClient && Unity.Netcode.NetworkManager.Singleton.SpawnManager != null)
            {
                Unity.Netcode.NetworkObject localPlayerObject = Unity.Netcode.NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (localPlayerObject != null)
                {
                    _cachedCam = localPlayerObject.GetComponentInChildren<Camera>();
                }
            }
            if (_cachedCam == null)
            {
                _cachedCam = Camera.main;
            }
            if (_cachedCam != null)
            {
                _cachedCamTransform = _cachedCam.transform;
            }
        }
        return _cachedCam;
    }

    private void LateUpdate()
    {
        // Objects below y = -100 stop turning; ProceduralCarColliders uses the same threshold to
        // switch colliders off.
        if (transform.position.y < -100f) return;
        if (GetMainCamera() != null && _cachedCamTransform != null)
        {
            transform.rotation = _cachedCamTransform.rotation;
        }
    }
}
