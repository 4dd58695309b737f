using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

/// <summary>
/// An item lying in the world, on the root of each ItemData.dropPrefab. The server fills the
/// state through Setup right after Spawn; TacticalInventoryUI reads it back when a player presses
/// the interact key on it, despawns the object and hands the item to that player.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class PickupItem : NetworkBehaviour
{
    [Header("Item")]
    [Tooltip("The item this drop gives. Set on the drop prefab.")]
    public ItemData itemData;

    /// <summary>
    /// Rounds, charges or durability, as InventoryItem.currentAmmo. -1 (a prefab placed without
    /// Setup) gives the item full.
    /// </summary>
    public NetworkVariable<int> ammo = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> inspected = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// For weapons: rounds in the inserted magazine, -2 for no magazine, -1 to keep the weapon's
    /// default magazine as it comes.
    /// </summary>
    public NetworkVariable<int> attachedMagAmmo = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Loot found in the world pays XP on pickup; an item a player dropped does not.
    /// </summary>
    public NetworkVariable<bool> grantsXP = new NetworkVariable<bool>(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Mounted attachments as "slot:itemName" pairs joined by commas.
    /// </summary>
    public NetworkVariable<FixedString512Bytes> serializedAttachments = new NetworkVariable<FixedString512Bytes>("", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<FixedString64Bytes> skinId = new NetworkVariable<FixedString64Bytes>("weapon_default", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server only, right after Spawn.
    /// </summary>
    public void Setup(int ammo, bool inspected, int magAmmo, string attachments, string skinId, bool grantsXP)
    {
        this.ammo.Value = ammo;
        this.inspected.Value = inspected;
        this.attachedMagAmmo.Value = magAmmo;
        this.serializedAttachments.Value = attachments ?? "";
        this.skinId.Value = string.IsNullOrEmpty(skinId) ? "weapon_default" : skinId;
        this.grantsXP.Value = grantsXP;
    }
}
