/*
 * Ends the current online session and restarts the active scene. Begin keeps this runner alive
 * across the reload and starts a coroutine. The coroutine shows a loading message and clears the
 * static game-active and UI-open flags. It then stops every audio source and removes named sound
 * objects. Next it shuts down the Netcode NetworkManager and waits for that to finish. Finally it
 * reloads the scene by build index and destroys itself.
 */
using System.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public class DisconnectSequenceRunner : MonoBehaviour
{
    public void Begin()
    {
        // Marks this object to persist across scene loads, so the sequence is not lost while the
        // scene reloads.
        DontDestroyOnLoad(gameObject);
        StartCoroutine(RunSequence());
    }

    private IEnumerator RunSequence()
    {
        if (LoadingScreen.Instance != null)
            LoadingScreen.Instance.Show("> TERMINATING SESSION...");

        // Waiting one frame lets the message appear before the slower teardown steps run.
        yield return null; // Let the loading screen render

        NetworkMenu.IsGameActive = false;
        TacticalInventoryUI.IsLocalOpen = false;
        TacticalShopUI.IsLocalOpen = false;
        TacticalModUI.IsLocalOpen = false;

        StopAllWorldAudio();

        yield return new WaitForSeconds(0.2f);

        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.Shutdown();
            // Continues once shutdown has finished or the singleton is gone, so the object is
            // destroyed only after shutdown.
            yield return new WaitUntil(() => NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress);
            // The singleton is checked again because it may have become null during the wait.
            if (NetworkManager.Singleton != null)
                Destroy(NetworkManager.Singleton.gameObject);
        }

        yield return new WaitForSeconds(0.5f);

        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        Destroy(gameObject);
    }

    private void StopAllWorldAudio()
    {
        foreach (AudioSource src in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            if (src != null) src.Stop();
        }

        string[] soundPrefixes = {
            "Ambient_Car", "Ambient_Environment", "ExplosionSound",
            "BulletFlybySound", "BulletHitSound", "WeaponShellCasingSound",
            "EnemyWeaponShellCasingSound", "KamikazeExplosionSound",
        };
        // These sound objects are found only by name prefix.
        foreach (GameObject obj in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (obj == null) continue;
            string name = obj.name;
            foreach (string prefix in soundPrefixes)
            {
                if (name.StartsWith(prefix))
                {
                    Destroy(obj);
                }
            }
        }
    }
}
