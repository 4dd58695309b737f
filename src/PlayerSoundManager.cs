/*
 * Plays a networked player's sounds: UI feedback heard only by the owning client, weapon shots and
 * delayed shell casings, movement and pain actions, footsteps, and operator voice lines taken from
 * the current skin. Awake creates any audio sources not assigned in the inspector, and
 * OnNetworkSpawn then lowers spatial blend on the owning client so its own sounds are heard almost
 * flat. Actions and steps play locally first, and the owner also sends them through server RPCs so
 * other clients can replay them; the step relay skips the owner so it does not hear the step
 * twice. Each volume is the profile's category setting times a per-clip gain from AudioNormalizer.
 * Voice lines pass a per-type cooldown and a chance roll before they are sent.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

[RequireComponent(typeof(NetworkObject), typeof(PlayerSkinManager))]
public partial class PlayerSoundManager : NetworkBehaviour
{
    public enum ActionSound { Vault, Hurt, Downed, Death, ArmorHit, Jump, Land }
    public enum UISound { Hover, Click, Error, Grab, Place, LoadAmmo, UseMedkit, Attach, Detach, Buy, SwitchMode }
    /// <summary>
    /// Each voice type maps to one skin bank in GetVoiceBank; the four Spotted values get the
    /// longer cooldown.
    /// </summary>
    public enum VoiceType { OutOfAmmo, LowAmmo, Reloading, Healing, SwitchWeapon, RescueCivilian, Acknowledge, SpottedKamikaze, SpottedTier1, SpottedTier2, SpottedTier3, ReactTeammateReload, ReactTeammateHurt, ReactTeammateDowned }

    [Header("Настройки Аудио Каналов")]
    public AudioMixerGroup worldMixerGroup;
    public AudioMixerGroup uiMixerGroup;

    [Header("Источники звука (Создаются сами)")]
    public AudioSource spatialSource;
    public AudioSource uiSource;
    /// <summary>
    /// Lives on a child object so its position can be moved to the weapon emitter for each casing
    /// without moving the player's other sources.
    /// </summary>
    private AudioSource _casingSource;

    [Header("Звуки Боя (3D Мир)")]
    public AudioClip armorHitSound;

    [Header("Звуки Перемещения (Прыжки / Приземления / Присед)")]
    [Tooltip("Звуки отталкивания при прыжке")] public AudioClip[] jumpSounds;
    [Tooltip("Звуки приземления и удара ботинок о землю")] public AudioClip[] landSounds;
    [Tooltip("Специальные тихие звуки шагов при ходьбе на корточках")] public AudioClip[] crouchFootstepSounds;

    [Header("Звуки инвентаря и UI")]
    public AudioClip uiHover;
    public AudioClip uiClick;
    public AudioClip uiError;
    public AudioClip uiBuy;
    public AudioClip itemGrab;
    public AudioClip itemPlace;
    public AudioClip ammoLoad;
    public AudioClip medkitUse;
    public AudioClip attachMod;
    public AudioClip detachMod;
    public AudioClip supplyCall;
    public AudioClip uiSwitchMode;

    [Header("Настройки Генератора Речи")]
    [Range(0, 100)] public float voiceChance = 70f;
    [Range(0, 100)] public float responseChance = 60f;
    
    /// <summary>
    /// Holds, per voice type, the Time.time before which that type stays silent; a type with no
    /// entry has no cooldown.
    /// </summary>
    private Dictionary<VoiceType, float> _voiceCooldowns = new Dictionary<VoiceType, float>();
    /// <summary>
    /// Seconds added to Time.time after a voice line; the Spotted types use SCAN_COOLDOWN_BASE
    /// instead.
    /// </summary>
    private const float SPAM_COOLDOWN_BASE = 4.5f;
    private const float SCAN_COOLDOWN_BASE = 25.0f;

    private PlayerSkinManager _skinManager;
    /// <summary>
    /// Static, so the hover throttle is shared by every instance of this component, not kept per
    /// player.
    /// </summary>
    private static float _lastGlobalUiHoverTime;

    private void Awake()
    {
        _skinManager = GetComponent<PlayerSkinManager>();

        // Created only when none is assigned, so an inspector-assigned source keeps its own
        // settings and mixer.
        if (spatialSource == null)
        {
            spatialSource = gameObject.AddComponent<AudioSource>();
            spatialSource.spatialBlend = 1f;
            // With linear rolloff, full volume within 2 units, falling to silence at 25.
            spatialSource.rolloffMode = AudioRolloffMode.Linear;
            spatialSource.minDistance = 2f;
            spatialSource.maxDistance = 25f;
            spatialSource.dopplerLevel = 0f;
            // Lower priority numbers mean higher importance in Unity, so casings at 220 give up
            // their voice before this source at 50 when voices run out.
            spatialSource.priority = 50;
            spatialSource.playOnAwake = false;
            
            if (worldMixerGroup != null) spatialSource.outputAudioMixerGroup = worldMixerGroup;
        }

        if (uiSource == null)
        {
            uiSource = gameObject.AddComponent<AudioSource>();
            uiSource.spatialBlend = 0f;
            uiSource.playOnAwake = false;
            
            if (uiMixerGroup != null) uiSource.outputAudioMixerGroup = uiMixerGroup;
        }

        if (_casingSource == null)
        {
            // A child at local origin starts at the player, and ShellCasingDropRoutine later moves
            // it to the emitter.
            GameObject casingObj = new GameObject("PlayerShellCasingSource");
            casingObj.transform.SetParent(transform);
            casingObj.transform.localPosition = Vector3.zero;
            _casingSource = casingObj.AddComponent<AudioSource>();
            _casingSource.spatialBlend = 1f;
            _casingSource.rolloffMode = AudioRolloffMode.Linear;
            _casingSource.minDistance = 1.5f;
            _casingSource.maxDistance = 18f;
            _casingSource.dopplerLevel = 0f;
            _casingSource.priority = 220;
            _casingSource.playOnAwake = false;
            if (worldMixerGroup != null) _casingSource.outputAudioMixerGroup = worldMixerGroup;
        }
    }

    /// <summary>
    /// The owner hears its own sounds nearly 2D (0.1) and its casings slightly placed (0.25);
    /// copies of other players stay fully 3D.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            if (spatialSource != null) spatialSource.spatialBlend = 0.1f;
            if (_casingSource != null) _casingSource.spatialBlend = 0.25f;
        }
        else
        {
            if (spatialSource != null) spatialSource.spatialBlend = 1f;
            if (_casingSource != null) _casingSource.spatialBlend = 1f;
        }
    }

    /// <summary>
    /// Returns null when the skin manager is missing, the skin list is empty, or the synced index
    /// is out of range; with 3 skins, index 3 gives null, and callers treat null as no sound.
    /// </summary>
    private SkinData GetCurrentSkin()
    {
        if (_skinManager == null || _skinManager.availableSkins == null || _skinManager.availableSkins.Length == 0) return null;
        int index = _skinManager.currentSkinIndex.Value;
        if (index >= 0 && index < _skinManager.availableSkins.Length) return _skinManager.availableSkins[index];
        return null;
    }

    public void PlayUISound(UISound type)
    {
        // Only the owner plays UI sounds, so UI calls on other players' copies are silent.
        if (uiSource == null || !IsOwner) return;

        if (type == UISound.Hover)
        {
            // Unscaled time keeps the throttle running while time scale is zero. A hover within
            // 0.08 s of the last played hover is dropped: hovers at 1.00 and 1.05 play once, and
            // another at 1.09 plays, because the timestamp only moves when a hover plays.
            if (Time.unscaledTime - _lastGlobalUiHoverTime < 0.08f) return;
            _lastGlobalUiHoverTime = Time.unscaledTime;
        }

        AudioClip clip = null;
        switch(type)
        {
            case UISound.Hover: clip = uiHover; break;
            case UISound.Click: clip = uiClick; break;
            case UISound.Error: clip = uiError; break;
            case UISound.Grab: clip = itemGrab; break;
            case UISound.Place: clip = itemPlace; break;
            case UISound.LoadAmmo: clip = ammoLoad; break;
            case UISound.UseMedkit: clip = medkitUse; break;
            case UISound.Attach: clip = attachMod; break;
            case UISound.Detach: clip = detachMod; break;
            case UISound.Buy: clip = uiBuy; break;
            case UISound.SwitchMode: clip = uiSwitchMode; break;
        }

        if (clip != null)
        {
            // Without a profile UI volume falls back to 1; pitch varies by up to 4 percent either
            // way.
            float volume = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
            volume *= AudioNormalizer.GetGain(clip);
            uiSource.pitch = Random.Range(0.96f, 1.04f);
            uiSource.PlayOneShot(clip, volume);
        }
    }

    public void PlayWeaponClip(AudioClip clip, bool isLocal, bool isEnemy)
    {
        // Without a profile weapon clips are skipped entirely, unlike UI sounds, which fall back
        // to full volume.
        if (spatialSource == null || clip == null || EconomyManager.Profile == null) return;
        
        float myWpn = EconomyManager.Profile.myWpnVol;
        float teamWpn = EconomyManager.Profile.teamWpnVol;
        float enemyWpn = EconomyManager.Profile.enemyWpnVol;
        
        // isEnemy wins over isLocal: an enemy clip uses enemyWpnVol even when isLocal is true.
        float finalVol = isEnemy ? enemyWpn : (isLocal ? myWpn : teamWpn);
        finalVol *= AudioNormalizer.GetGain(clip);
        
        spatialSource.pitch = Random.Range(0.96f, 1.04f);
        spatialSource.PlayOneShot(clip, finalVol);
    }

    public void PlayWeaponShellCasing(WeaponData wd, Transform weaponEmitter, bool isLocal, bool isEnemy)
    {
        if (wd == null) return;
        // Only one casing plays at a time; while the casing source is busy, new casings are
        // dropped, not queued.
        if (_casingSource != null && _casingSource.isPlaying) return;
        AudioClip clip = wd.GetRandomShellCasingClip();
        if (clip == null) return;

        // The delay is clamped to at least 0.02 s, so a shellDropDelay of 0 becomes 0.02.
        StartCoroutine(ShellCasingDropRoutine(clip, Mathf.Max(0.02f, wd.shellDropDelay), weaponEmitter, isLocal, isEnemy));
    }

    private IEnumerator ShellCasingDropRoutine(AudioClip clip, float delay, Transform weaponEmitter, bool isLocal, bool isEnemy)
    {
        yield return new WaitForSeconds(delay);

        if (clip == null) yield break;
        // Checked again after the wait because another casing may have started during the delay.
        if (_casingSource != null && _casingSource.isPlaying) yield break;

        float shellVol = EconomyManager.Profile != null ? EconomyManager.Profile.shellCasingVol : 1f;
        float categoryVol = 1f;
        if (EconomyManager.Profile != null)
        {
            categoryVol = isEnemy ? EconomyManager.Profile.enemyWpnVol : (isLocal ? EconomyManager.Profile.myWpnVol : EconomyManager.Profile.teamWpnVol);
        }
        // For example shellCasingVol 0.5 times teamWpnVol 0.8 gives 0.4; a product at or below
        // 0.001 plays nothing.
        float finalVol = shellVol * categoryVol;
        if (finalVol <= 0.001f) yield break;

        Vector3 spawnPos = weaponEmitter != null ? weaponEmitter.position : transform.position;
        if (_casingSource != null)
        {
            _casingSource.transform.position = spawnPos;
            // Spatial blend is set on every play, replacing the value from OnNetworkSpawn for this
            // casing.
            _casingSource.spatialBlend = isLocal ? 0.25f : 1f;
            _casingSource.pitch = Random.Range(0.94f, 1.06f);
            _casingSource.clip = clip;
            _casingSource.volume = finalVol;
            _casingSource.Play();
        }
    }

    /// <summary>
    /// Always plays on this client at once; only the owner forwards the action to the server, so a
    /// non-owner call stays local.
    /// </summary>
    public void ExecuteAction(ActionSound action, float volume = 1.0f)
    {
        PlayActionLocally(action, volume);
        if (IsOwner) PlayActionServerRpc(action, volume);
    }

    private void PlayActionLocally(ActionSound action, float baseVolume)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;

        AudioClip clip = null;

        // Jump and Land use this component's own clip arrays and fall back to the skin's vault
        // sound when an array is empty.
        if (action == ActionSound.ArmorHit) clip = armorHitSound;
        else if (action == ActionSound.Jump)
        {
            if (jumpSounds != null && jumpSounds.Length > 0) clip = jumpSounds[Random.Range(0, jumpSounds.Length)];
            else { SkinData skin = GetCurrentSkin(); if (skin != null) clip = skin.vaultSound; }
        }
        else if (action == ActionSound.Land)
        {
            if (landSounds != null && landSounds.Length > 0) clip = landSounds[Random.Range(0, landSounds.Length)];
            else { SkinData skin = GetCurrentSkin(); if (skin != null) clip = skin.vaultSound; }
        }
        else
        {
            SkinData skin = GetCurrentSkin();
            if (skin != null)
            {
                switch (action)
                {
                    case ActionSound.Vault: clip = skin.vaultSound; break;
                    case ActionSound.Hurt: 
                        if (skin.hurtSounds != null && skin.hurtSounds.Length > 0) clip = skin.hurtSounds[Random.Range(0, skin.hurtSounds.Length)]; 
                        // The owner asks the server for a teammate reaction whenever a skin is
                        // found, even if the skin has no hurt clip.
                        if (IsOwner) RequestRadioResponseServerRpc(VoiceType.ReactTeammateHurt, NetworkObject.NetworkObjectId);
                        break;
                    case ActionSound.Downed: 
                        clip = skin.downedSound; 
                        if (IsOwner) RequestRadioResponseServerRpc(VoiceType.ReactTeammateDowned, NetworkObject.NetworkObjectId);
                        break;
                    // Death asks for no reaction, unlike Hurt and Downed.
                    case ActionSound.Death: clip = skin.deathSound; break;
                }
            }
        }

        if (clip != null)
        {
            float myMoveVol = EconomyManager.Profile.myMoveVol;
            float teamMoveVol = EconomyManager.Profile.teamMoveVol;
            float myPainVol = EconomyManager.Profile.myHitVol;
            float teamPainVol = EconomyManager.Profile.teamHitVol;

            float finalVolume = baseVolume;

            // Vault, Jump and Land scale by the move volume; all other actions scale by the hit
            // volume. For example baseVolume 1 times myHitVol 0.8 times gain 1.25 gives 1.0.
            if (action == ActionSound.Vault || action == ActionSound.Jump || action == ActionSound.Land)
            {
                finalVolume *= IsOwner ? myMoveVol : teamMoveVol;
            }
            else
            {
                finalVolume *= IsOwner ? myPainVol : teamPainVol;
            }

            finalVolume *= AudioNormalizer.GetGain(clip);
                
            // The owner's own Hurt and ArmorHit go through the 2D UI source at 1.15 times, so 1.0
            // becomes 1.15; every other case plays on the spatial source.
            if (IsOwner && (action == ActionSound.Hurt || action == ActionSound.ArmorHit) && uiSource != null)
            {
                uiSource.pitch = Random.Range(0.96f, 1.04f);
                uiSource.PlayOneShot(clip, finalVolume * 1.15f);
            }
            else
            {
                spatialSource.pitch = Random.Range(0.96f, 1.04f);
                spatialSource.PlayOneShot(clip, finalVolume);
            }
        }
    }

    public void ExecuteStep(float volume = 0.6f, bool isCrouching = false)
    {
        PlayStepLocally(volume, isCrouching);
        if (IsOwner)
        {
            PlayStepServerRpc(volume, isCrouching);
        }
    }

    /// <summary>
    /// Any client may invoke this, though ExecuteStep calls it only from the owner; the server
    /// forwards the step to everyone.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayStepServerRpc(float volume, bool isCrouching) => PlayStepClientRpc(volume, isCrouching);

    [Rpc(SendTo.Everyone)]
    private void PlayStepClientRpc(float volume, bool isCrouching)
    {
        // The owner already played this step in ExecuteStep.
        if (IsOwner) return; 
        PlayStepLocally(volume, isCrouching);
    }

    private void PlayStepLocally(float baseVolume, bool isCrouching)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;

        AudioClip clip = null;
        // Crouch clips are used only when crouching and the array is non-empty; otherwise the
        // skin's normal footsteps play even while crouched.
        if (isCrouching && crouchFootstepSounds != null && crouchFootstepSounds.Length > 0)
        {
            clip = crouchFootstepSounds[Random.Range(0, crouchFootstepSounds.Length)];
        }
        else
        {
            SkinData skin = GetCurrentSkin();
            if (skin != null && skin.footstepSounds != null && skin.footstepSounds.Length > 0)
            {
                clip = skin.footstepSounds[Random.Range(0, skin.footstepSounds.Length)];
            }
        }

        if (clip == null) return;

        float myMoveVol = EconomyManager.Profile.myMoveVol;
        float teamMoveVol = EconomyManager.Profile.teamMoveVol;
        
        float finalVolume = baseVolume * (IsOwner ? myMoveVol : teamMoveVol);
        finalVolume *= AudioNormalizer.GetGain(clip);
        spatialSource.pitch = Random.Range(0.96f, 1.04f);
        spatialSource.PlayOneShot(clip, finalVolume);
    }

    public void PlayOperatorVoice(VoiceType type, bool ignoreChance = false)
    {
        // Voice lines start only on the owner and reach others through SyncVoiceServerRpc.
        if (!IsOwner) return; 

        // The cooldown is checked before the chance roll, and a failed roll, missing skin or empty
        // bank never starts a cooldown.
        if (_voiceCooldowns.ContainsKey(type) && Time.time < _voiceCooldowns[type]) return;
        if (!ignoreChance && Random.Range(0f, 100f) > voiceChance) return;

        SkinData skin = GetCurrentSkin();
        if (skin == null) return; 

        AudioClip[] bank = GetVoiceBank(skin, type);
        if (bank == null || bank.Length == 0) return; 

        // The RPC receives this index into the bank, not the clip itself.
        int randomClipIndex = Random.Range(0, bank.Length);

        // For example SpottedTier2 at time 100 blocks that type until 125, while Reloading at 100
        // blocks only until 104.5.
        float cooldown = (type == VoiceType.SpottedKamikaze || type == VoiceType.SpottedTier1 || type == VoiceType.SpottedTier2 || type == VoiceType.SpottedTier3) 
            ? SCAN_COOLDOWN_BASE : SPAM_COOLDOWN_BASE;
            
        _voiceCooldowns[type] = Time.time + cooldown;

        SyncVoiceServerRpc(type, randomClipIndex);

        // The reaction request is sent only after the reload line passed every check above.
        if (type == VoiceType.Reloading)
        {
            RequestRadioResponseServerRpc(VoiceType.ReactTeammateReload, NetworkObject.NetworkObjectId);
        }
    }

    /// <summary>
    /// Waits 0.4 to 1.3 s, then the three React types answer with themselves and any other event
    /// answers with Acknowledge; ignoreChance skips the roll, so only the owner and cooldown checks
    /// still apply.
    /// </summary>
    private IEnumerator QueuedRadioResponse(VoiceType triggeredEvent)
    {
        yield return new WaitForSeconds(Random.Range(0.4f, 1.3f));

        VoiceType response = VoiceType.Acknowledge;
        if (triggeredEvent == VoiceType.ReactTeammateHurt) response = VoiceType.ReactTeammateHurt;
        else if (triggeredEvent == VoiceType.ReactTeammateDowned) response = VoiceType.ReactTeammateDowned;
        else if (triggeredEvent == VoiceType.ReactTeammateReload) response = VoiceType.ReactTeammateReload;

        PlayOperatorVoice(response, ignoreChance: true);
    }

    /// <summary>
    /// Returns null for an unlisted type; PlayOperatorVoice treats null or an empty bank as nothing
    /// to say.
    /// </summary>
    private AudioClip[] GetVoiceBank(SkinData skin, VoiceType type)
    {
        switch (type)
        {
            case VoiceType.OutOfAmmo: return skin.voiceOutOfAmmo;
            case VoiceType.LowAmmo: return skin.voiceLowAmmo;
            case VoiceType.Reloading: return skin.voiceReloading;
            case VoiceType.Healing: return skin.voiceHealing;
            case VoiceType.SwitchWeapon: return skin.voiceSwitchWeapon;
            case VoiceType.RescueCivilian: return skin.voiceRescueCivilian;
            case VoiceType.Acknowledge: return skin.voiceAcknowledge;
            case VoiceType.SpottedKamikaze: return skin.voiceSpottedKamikaze;
            case VoiceType.SpottedTier1: return skin.voiceSpottedTier1;
            case VoiceType.SpottedTier2: return skin.voiceSpottedTier2;
            case VoiceType.SpottedTier3: return skin.voiceSpottedTier3;
            case VoiceType.ReactTeammateReload: return skin.voiceReactTeammateReload;
            case VoiceType.ReactTeammateHurt: return skin.voiceReactTeammateHurt;
            case VoiceType.ReactTeammateDowned: return skin.voiceReactTeammateDowned;
            default: return null;
        }
    }
}
