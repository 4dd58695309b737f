using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The network half of PlayerSoundManager: body sounds and operator voice lines reach the other
/// players' copies of this player, and radio replies are handed to a teammate.
/// </summary>
public partial class PlayerSoundManager : NetworkBehaviour
{
    // =====================================================================
    // BODY SOUNDS (vault, hurt, downed, death, armor hit, jump, land)
    // =====================================================================

    /// <summary>
    /// ExecuteAction sends this from the owner only.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayActionServerRpc(ActionSound action, float volume) => PlayActionClientRpc(action, volume);

    [Rpc(SendTo.Everyone)]
    private void PlayActionClientRpc(ActionSound action, float volume)
    {
        // The owner already played it in ExecuteAction.
        if (IsOwner) return;
        PlayActionLocally(action, volume);
    }

    // =====================================================================
    // OPERATOR VOICE
    // =====================================================================

    /// <summary>
    /// PlayOperatorVoice plays nothing itself, so the relay goes to everyone, the owner included,
    /// and every machine plays the clip the owner chose.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SyncVoiceServerRpc(VoiceType type, int clipIndex) => PlayVoiceClientRpc(type, clipIndex);

    [Rpc(SendTo.Everyone)]
    private void PlayVoiceClientRpc(VoiceType type, int clipIndex)
    {
        PlayVoiceLocally(type, clipIndex);
    }

    private void PlayVoiceLocally(VoiceType type, int clipIndex)
    {
        if (spatialSource == null || EconomyManager.Profile == null) return;

        SkinData skin = GetCurrentSkin();
        if (skin == null) return;
        AudioClip[] bank = GetVoiceBank(skin, type);
        // The index was rolled against the owner's bank; a copy with another skin list skips an
        // index it does not have.
        if (bank == null || clipIndex < 0 || clipIndex >= bank.Length || bank[clipIndex] == null) return;
        AudioClip clip = bank[clipIndex];

        // Voices follow the hit sliders, like pain sounds. The owner hears their own voice on the
        // 2D source; everyone else hears it at the player's position.
        float volume = (IsOwner ? EconomyManager.Profile.myHitVol : EconomyManager.Profile.teamHitVol) * AudioNormalizer.GetGain(clip);
        if (IsOwner && uiSource != null)
        {
            uiSource.pitch = 1f;
            uiSource.PlayOneShot(clip, volume);
        }
        else
        {
            spatialSource.pitch = 1f;
            spatialSource.PlayOneShot(clip, volume);
        }
    }

    // =====================================================================
    // RADIO REPLIES
    // =====================================================================

    /// <summary>
    /// The server rolls responseChance and, on success, asks one random teammate other than the
    /// source player to answer over the radio. The reply runs on that teammate's owner, where
    /// PlayOperatorVoice can play and sync it.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void RequestRadioResponseServerRpc(VoiceType triggeredEvent, ulong sourcePlayerObjectId)
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) return;
        if (Random.Range(0f, 100f) > responseChance) return;

        List<PlayerSoundManager> teammates = new List<PlayerSoundManager>();
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client == null || client.PlayerObject == null) continue;
            if (client.PlayerObject.NetworkObjectId == sourcePlayerObjectId) continue;
            PlayerSoundManager mate = client.PlayerObject.GetComponent<PlayerSoundManager>();
            if (mate != null) teammates.Add(mate);
        }
        if (teammates.Count == 0) return;

        teammates[Random.Range(0, teammates.Count)].StartRadioResponseOwnerRpc(triggeredEvent);
    }

    [Rpc(SendTo.Owner)]
    private void StartRadioResponseOwnerRpc(VoiceType triggeredEvent)
    {
        StartCoroutine(QueuedRadioResponse(triggeredEvent));
    }
}
