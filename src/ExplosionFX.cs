/*
 * Plays an explosion's one-shot sound and spawns a scorch mark on the ground beneath it. It can
 * also concuss the local player and shakes their camera with strength that falls off over
 * distance. Each of these effects takes its settings from the optional ExplosiveData when that
 * data provides them, and otherwise from this component's fields. The static helpers can be called
 * without an instance. Everything on the instance path runs from PlayEffect, which also schedules
 * the object's own destruction.
 */
using UnityEngine;

public class ExplosionFX : MonoBehaviour
{
    [Header("Настройки ударной волны")]
    public float shakeDuration = 0.6f;
    public float shakeIntensity = 0.5f;

    [Header("--- ЭФФЕКТ СЛЕДА НА ЗЕМЛЕ (ЕСЛИ НЕ ЗАДАН В EXPLOSIVE DATA) ---")]
    [Tooltip("Префаб со спрайтом гари/воронки от взрыва на земле")]
    public GameObject groundScorchPrefab;
    public float groundScorchScale = 1.8f; // Размер воронки на земле
    [Tooltip("Отступ вверх от земли (0.1 выше земли)")]
    public float groundScorchHeightOffset = 0.1f; // Чуть выше земли (0.1)

    [Header("--- ЭФФЕКТ КОНТУЗИИ (ЕСЛИ НЕ ЗАДАН В EXPLOSIVE DATA) ---")]
    [Tooltip("Звук контузии. Эффект контузии длится ровно столько, сколько длится этот аудиоклип!")]
    public AudioClip concussionSound; 
    public float concussionRadius = 15f; // Радиус контузии
    [Range(0.1f,2f)] public float concussionIntensity = 1f;

    /// <summary>
    /// -1 marks the mask as not yet built. The computed mask can never be -1, because at least one
    /// bit is always cleared.
    /// </summary>
    private static int _scorchEnvMask = -1;
    private static void InitScorchMask()
    {
        if (_scorchEnvMask != -1) return;

        // A missing layer name yields -1, and in C# 1 << -1 sets bit 31, so such a layer excludes
        // that bit instead.
        int lootLayer = LayerMask.NameToLayer("Loot");
        int ignoreLayer = LayerMask.NameToLayer("Ignore Raycast");
        int decalLayer = LayerMask.NameToLayer("Decal");
        int enemyLayer = LayerMask.NameToLayer("Enemy");
        int playerLayer = LayerMask.NameToLayer("Player");

        _scorchEnvMask = ~(
            (1 << lootLayer) |
            (1 << ignoreLayer) |
            (1 << decalLayer) |
            (1 << enemyLayer) |
            (1 << playerLayer)
        );
    }

    /// <summary>
    /// Falls back to the Netcode local player object when no local instance is registered. Returns
    /// null when neither exists.
    /// </summary>
    private static PlayerController FindLocalPlayerController()
    {
        if (PlayerController.LocalInstance != null)
            return PlayerController.LocalInstance;

        // Защита для Netcode for GameObjects (Host/Client сетевого слоя)
        if (Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.LocalClient != null && Unity.Netcode.NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            return Unity.Netcode.NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerController>();
        }

        return null;
    }

    public void PlayEffect(AudioClip clip, float volume, ExplosiveData expData = null)
    {
        // The object lives at least 2 seconds, or 0.2 seconds longer than the clip, so the
        // one-shot sound is not cut off.
        float cleanupDelay = 2f;
        float settingsVol = EconomyManager.Profile != null ? EconomyManager.Profile.explosionVol : 1f;
        float finalVolume = volume * settingsVol;

        if (clip != null)
        {
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.maxDistance = 55f;
            src.minDistance = 4f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.PlayOneShot(clip, finalVolume);
            cleanupDelay = Mathf.Max(cleanupDelay, clip.length + 0.2f);
        }

        // 1. Спавн следа гари на земле
        GameObject finalScorch = (expData != null && expData.groundScorchPrefab != null) ? expData.groundScorchPrefab : groundScorchPrefab;
        // Scale and offset come from expData only when expData also supplies the prefab, so the
        // two settings always come from the same source.
        float finalScale = (expData != null && expData.groundScorchPrefab != null) ? expData.groundScorchScale : groundScorchScale;
        float finalOffset = (expData != null && expData.groundScorchPrefab != null) ? expData.groundScorchHeightOffset : groundScorchHeightOffset;
        if (finalScorch != null)
        {
            SpawnGroundScorchStatic(transform.position, finalScorch, finalScale, finalOffset);
        }

        // 2. Контузия / Глухота
        AudioClip finalConc = (expData != null && expData.concussionSound != null) ? expData.concussionSound : concussionSound;
        // Radius overrides on its own when it is above 0.1, but intensity overrides only together
        // with the sound.
        float finalRad = (expData != null && expData.concussionRadius > 0.1f) ? expData.concussionRadius : concussionRadius;
        float finalIntensity = (expData != null && expData.concussionSound != null) ? expData.concussionIntensity : concussionIntensity;
        if (finalConc != null && finalRad > 0.1f)
        {
            TriggerConcussionStatic(transform.position, finalConc, finalRad, finalIntensity);
        }

        // 3. Экранное сотрясение камеры и ударная волна
        PlayerController localPlayer = FindLocalPlayerController();
        if (localPlayer != null)
        {
            float dist = Vector3.Distance(transform.position, localPlayer.transform.position);
            float maxDist = 35f;
            // Linear falloff over 35 units: at 7 units the factor is 0.8, and beyond about 34.6
            // units no shake is sent.
            float factor = Mathf.Clamp01(1f - (dist / maxDist));
            if (factor > 0.01f)
            {
                localPlayer.TriggerExplosionShake(shakeDuration, shakeIntensity * factor);
            }
        }

        Destroy(gameObject, cleanupDelay);
    }

    public static void SpawnGroundScorchStatic(Vector3 explosionPos, GameObject prefab, float baseScale = 1.8f, float heightOffset = 0.1f)
    {
        if (prefab == null) return;
        InitScorchMask();
        // Casts downward from 1.5 units above the blast for 8 units, so it finds surfaces from 1.5
        // above to 6.5 below the blast point.
        if (Physics.Raycast(explosionPos + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 8f, _scorchEnvMask, QueryTriggerInteraction.Ignore))
        {
            // Не лепим воронку на игроков и врагов
            if (hit.collider.GetComponentInParent<PlayerCombat>() == null && hit.collider.GetComponentInParent<EnemyAI>() == null)
            {
                // The offset is at least 0.05 along the surface normal, keeping the decal from
                // sinking into the surface.
                float safeOffset = Mathf.Max(0.05f, heightOffset);
                Vector3 scorchPos = hit.point + (hit.normal * safeOffset);
                // Faces the decal into the surface and gives it a random roll so that repeated
                // scorches look different.
                Quaternion scorchRot = Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                GameObject scorch = Object.Instantiate(prefab, scorchPos, scorchRot);
                float scaleVariation = baseScale * Random.Range(0.9f, 1.15f);
                scorch.transform.localScale = new Vector3(scaleVariation, scaleVariation, scaleVariation);
                if (hit.transform != null)
                    scorch.transform.SetParent(hit.transform, true);
            }
        }
    }

    public static void TriggerConcussionStatic(Vector3 explosionPos, AudioClip concussionClip, float radius, float intensity)
    {
        if (concussionClip == null) return;

        PlayerController pc = FindLocalPlayerController();
        if (pc == null) return;

        float dist = Vector3.Distance(explosionPos, pc.transform.position);
        if (dist <= radius)
        {
            // E.g. radius 15 at distance 6 gives 0.6, which is then multiplied by intensity. The
            // outer 2% of the radius gives no effect.
            float factor = Mathf.Clamp01(1f - (dist / radius));
            if (factor > 0.02f)
            {
                pc.TriggerConcussion(concussionClip, factor * intensity);
            }
        }
    }
}
