/*
 * Turns this object each frame to face the local player's camera heading on the horizontal plane
 * only, keeping it upright. The camera is re-found from the local player object whenever it is
 * missing or inactive.
 */
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Поворачивает контейнер биллборда по горизонтальному направлению взгляда
/// камеры локального игрока.
/// </summary>
public class GrassBillboard : MonoBehaviour
{
    Camera _localCam;

    void LateUpdate()
    {
        if (_localCam == null || !_localCam.gameObject.activeInHierarchy)
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient && NetworkManager.Singleton.SpawnManager != null)
            {
                var localPlayer = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (localPlayer != null)
                    _localCam = localPlayer.GetComponentInChildren<Camera>();
            }
        }

        if (_localCam != null)
        {
            Vector3 dir = _localCam.transform.forward;
            dir.y = 0f;
            // When the camera looks almost straight up or down, the flattened direction nearly
            // vanishes, so the last rotation is kept.
            if (dir.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(dir);
        }
    }
}
