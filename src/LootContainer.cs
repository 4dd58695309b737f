/*
 * A networked loot container (by default a corpse) holds a server-side list of item entries, sends
 * it to any client that asks, and hands entries to that client's inventory as they are taken. The
 * list can be filled with guaranteed drops through AddGuaranteedDrop, or by rolling the loot
 * tables once on the first request. Searching the container ends its searchable state for good: it
 * disables its colliders, plays the open sound and spawns world pickups from the tables and the
 * guaranteed drops. Emptying the list through a take or remove RPC triggers that same search, so
 * any loot left over is dropped into the world.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Text;

[RequireComponent(typeof(NetworkObject))]
public class LootContainer : NetworkBehaviour
{
    [Header("Настройки лута")]
    public List<LootItemSetup> possibleItems;
    public List<WeaponData> possibleWeapons;
    
    [Header("Звуки")]
    public AudioClip openSound;
    public AudioClip impactSound;

    public string containerName = "CORPSE";
    /// <summary>
    /// Server-written flag that gates every server RPC here. SearchServerRpc is the only shown code
    /// that changes it, setting it to false, so nothing here makes the container searchable again.
    /// </summary>
    public NetworkVariable<bool> isSearchable = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [System.Serializable]
    public class ContainerItemEntry
    {
        public string itemName;
        public int amount;
        public int magAmmo;
        public string attachments;
        public string skinId;
    }

    /// <summary>
    /// A drop that SearchServerRpc spawns as a world pickup, marked inspected, unless the list is
    /// cleared before the search runs.
    /// </summary>
    public struct GuaranteedDrop
    {
        public ItemData item;
        public int amount;
        public int magAmmo;
        public string attachments;
        public string skinId;
    }

    /// <summary>
    /// Server-side contents that clients address by index. An index is valid only against the
    /// payload most recently sent, because each removal shifts the later entries down.
    /// </summary>
    public List<ContainerItemEntry> storedItems = new List<ContainerItemEntry>();
    private List<GuaranteedDrop> _guaranteed = new List<GuaranteedDrop>();
    private bool _tablesRolled; // the tables went into storedItems once; closing the emptied container rolls them no more

    /// <summary>
    /// Adds one item both to the drops a search will spawn and to the browsable list. If the item
    /// is then taken from the list, _guaranteed is cleared when the list runs empty, so it is not
    /// dropped again. Null items are ignored.
    /// </summary>
    public void AddGuaranteedDrop(ItemData item, int amount, int magAmmo, string attachments = "", string skinId = "weapon_default")
    {
        if (item == null) return;
        _guaranteed.Add(new GuaranteedDrop { item = item, amount = amount, magAmmo = magAmmo, attachments = attachments, skinId = skinId });
        storedItems.Add(new ContainerItemEntry { itemName = item.itemName, amount = amount, magAmmo = magAmmo, attachments = attachments, skinId = skinId });
    }

    /// <summary>
    /// Sets every child AudioSource to the profile's loot volume, or to full volume when no profile
    /// exists.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        foreach (var src in GetComponentsInChildren<AudioSource>())
        {
            if (src != null) src.volume = EconomyManager.Profile != null ? EconomyManager.Profile.lootImpactVol : 1f;
        }
    }

    /// <summary>
    /// Runs the one-time search. The isSearchable check and the reset that follows it make sure
    /// only the first call has any effect.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void SearchServerRpc()
    {
        if (!isSearchable.Value) return;

        isSearchable.Value = false;

        DisableColliderRpc();
        PlaySoundClientRpc(0);

        if (EconomyManager.Instance != null)
        {
            EconomyManager.Instance.AddXPToAllClientRpc(50);
        }

        // The flag named isPlayerCorpse is true whenever an EnemyAI component is present. In that
        // case neither loot table is rolled, and only the guaranteed drops come out.
        EnemyAI enemyAI = GetComponent<EnemyAI>();
        bool isPeaceful = (enemyAI != null && enemyAI.archetype.Value == EnemyAI.AIState.Peaceful);
        bool isPlayerCorpse = enemyAI != null;

        // Tables already rolled into storedItems by PopulateFromPossibleTables are not rolled
        // again as world drops.
        if (!isPlayerCorpse && !_tablesRolled && possibleItems != null)
        {
            foreach (var setup in possibleItems)
            {
                if (setup == null || setup.item == null) continue;

                if (isPeaceful && (setup.item.type == ItemType.AmmoBox || 
                                   setup.item.type == ItemType.AmmoBox || 
                                   setup.item.type == ItemType.Armor || 
                                   setup.item.type == ItemType.Explosive || 
                                   setup.item.type == ItemType.Magazine))
                {
                    continue; 
                }

                // spawnChance is a percentage against a float roll from 0 to 100 inclusive, so a
                // value of 100 always passes.
                if (Random.Range(0f, 100f) <= setup.spawnChance)
                {
                    // The integer Random.Range excludes its upper bound, hence the +1. For
                    // example, minAmount 1 and maxAmount 3 gives 1 to 3.
                    int amount = Random.Range(setup.minAmount, setup.maxAmount + 1);
                    int magAmmo = -1;

                    if (setup.isMagazine || setup.item is MagazineData || setup.item.type == ItemType.Magazine)
                    {
                        int magCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : setup.maxMagCapacity;
                        // This yields between half the capacity, but at least 15, and the full
                        // capacity. With magCap 30 the range is 15 to 30. With magCap 10 the Min
                        // caps the low end, so the result is exactly 10.
                        amount = Random.Range(Mathf.Min(magCap, Mathf.Max(15, magCap / 2)), magCap + 1);
                        magAmmo = -1;
                    }
                    else if (setup.item.type == ItemType.AmmoBox)
                    {
                        int boxCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : 30;
                        // With the default box capacity of 30, this gives 15 to 30 rounds.
                        amount = Random.Range(Mathf.Max(15, boxCap / 2), boxCap + 1); 
                        magAmmo = -1; 
                    }
                    else if (setup.item.type == ItemType.Medkit)
                    {
                        int medCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : 50;
                        // With the default capacity of 50, this gives 25 to 50. Food and Drink
                        // below use the same rule.
                        amount = Random.Range(Mathf.Max(25, medCap / 2), medCap + 1);
                        magAmmo = -1;
                    }
                    else if (setup.item.type == ItemType.Food || setup.item.type == ItemType.Drink)
                    {
                        int fluidCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : 50;
                        amount = Random.Range(Mathf.Max(25, fluidCap / 2), fluidCap + 1);
                        magAmmo = -1;
                    }
                    else if (setup.item.type == ItemType.Armor)
                    {
                        // Armor always drops at full capacity, whatever the table's amount.
                        amount = setup.item.maxCapacity;
                    }

                    SpawnDrop(setup.item, amount, magAmmo, "", false);
                }
            }
        }

        // Guaranteed drops spawn marked inspected and keep their attachments and skin. Clearing
        // the list afterwards keeps a later search from spawning them twice.
        foreach (var g in _guaranteed)
        {
            SpawnDrop(g.item, g.amount, g.magAmmo, g.attachments, true, g.skinId);
        }
        _guaranteed.Clear();

        // At most one weapon-related drop is rolled per search, from one entry of possibleWeapons
        // picked uniformly.
        if (!isPlayerCorpse && !isPeaceful && !_tablesRolled && possibleWeapons != null && possibleWeapons.Count > 0)
        {
            WeaponData selectedWeapon = possibleWeapons[Random.Range(0, possibleWeapons.Count)];
            
            // A 15% chance drops the weapon itself. Otherwise, depending on the weapon's setup,
            // its magazine or an ammo box may drop instead.
            if (Random.value < 0.15f)
            {
                if (selectedWeapon.noMagazineRequired)
                {
                    // For a weapon that needs no magazine, amount carries the loaded rounds and
                    // magAmmo is -2. For example, maxCapacity 8 gives 4 to 8 rounds.
                    int loadedAmmo = Random.Range(Mathf.Max(3, selectedWeapon.maxCapacity / 2), selectedWeapon.maxCapacity + 1);
                    SpawnDrop(selectedWeapon, loadedAmmo, -2, "", false);
                }
                else
                {
                    // For a magazine-fed weapon, amount is 1 and magAmmo holds the loaded rounds.
                    // A missing default magazine counts as 30.
                    int magCap = selectedWeapon.defaultMagazine != null ? selectedWeapon.defaultMagazine.maxCapacity : 30;
                    int loadedAmmo = Random.Range(Mathf.Min(magCap, Mathf.Max(15, magCap / 2)), magCap + 1);
                    SpawnDrop(selectedWeapon, 1, loadedAmmo, "", false);
                }
            }
            else if (!selectedWeapon.noMagazineRequired && selectedWeapon.defaultMagazine != null && selectedWeapon.defaultMagazine.GetEffectiveAmmoCategory() == selectedWeapon.GetEffectiveAmmoCategory())
            {
                // This branch is reached only when the default magazine's ammo category matches
                // the weapon's. It gives a 35% chance of a partly filled magazine, otherwise the
                // magazine's ammo box, and nothing if that template is null.
                if (Random.value < 0.35f)
                {
                    int magCap = selectedWeapon.defaultMagazine.maxCapacity;
                    int magAmmo = Random.Range(Mathf.Min(magCap, Mathf.Max(15, magCap / 2)), magCap + 1);
                    SpawnDrop(selectedWeapon.defaultMagazine, magAmmo, -1, "", false); 
                }
                else if (selectedWeapon.defaultMagazine.ammoBoxTemplate != null)
                {
                    int boxCap = selectedWeapon.defaultMagazine.ammoBoxTemplate.maxCapacity;
                    int amount = Random.Range(Mathf.Max(15, boxCap / 2), boxCap + 1);
                    SpawnDrop(selectedWeapon.defaultMagazine.ammoBoxTemplate, amount, -1, "", false);
                }
            }
            else if (selectedWeapon.ammoBoxTemplate != null)
            {
                // This branch is reached when the magazine branch does not apply, for example when
                // no magazine is needed or the categories differ.
                int boxCap = selectedWeapon.ammoBoxTemplate.maxCapacity;
                int amount = Random.Range(Mathf.Max(15, boxCap / 2), boxCap + 1);
                SpawnDrop(selectedWeapon.ammoBoxTemplate, amount, -1, "", false);
            }
        }

        // Calls LootCorpseServerRpc on the EnemyAI only when that EnemyAI is in the Dead action
        // state.
        if (enemyAI != null && enemyAI.currentAction.Value == EnemyAI.ActionState.Dead)
        {
            enemyAI.LootCorpseServerRpc();
        }
    }

    /// <summary>
    /// Runs on every peer, so a searched container stops colliding everywhere.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void DisableColliderRpc()
    {
        foreach (Collider col in GetComponents<Collider>())
        {
            col.enabled = false;
        }
    }

    /// <summary>
    /// Sound id 0 selects the open sound. Any other id selects the impact sound.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlaySoundClientRpc(int soundId)
    {
        AudioClip clip = soundId == 0 ? openSound : impactSound;
        if (clip == null) return;

        GameObject soundObj = new GameObject("ContainerSound");
        soundObj.transform.position = transform.position;
        AudioSource src = soundObj.AddComponent<AudioSource>();
        // This makes a fully 3D sound that is at full volume within 3 m and fades linearly to
        // silence at 25 m.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 3f;
        src.maxDistance = 25f;

        src.clip = clip;
        src.volume = EconomyManager.Profile != null ? EconomyManager.Profile.lootImpactVol : 1f;
        src.Play();

        // The temporary object outlives the clip by 0.1 s and then removes itself.
        Destroy(soundObj, clip.length + 0.1f);
    }

    /// <summary>
    /// Only the server detects impacts, and it broadcasts the sound. A relative speed above 2
    /// counts as a hard hit.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (IsServer && impactSound != null)
        {
            if (collision.relativeVelocity.magnitude > 2f)
            {
                PlaySoundClientRpc(1);
            }
        }
    }

    /// <summary>
    /// Spawns a networked pickup next to the container. Data with no drop prefab spawns nothing.
    /// The prefab must carry a NetworkObject, because Spawn is called on it without a check.
    /// </summary>
    public void SpawnDrop(ItemData data, int amount, int magAmmo, string attachments = "", bool inspected = true, string skinId = "weapon_default")
    {
        if (data == null || data.dropPrefab == null) return;

        // The offset is random only horizontally, up to 0.4 m. The height is then fixed at 0.5 m
        // above the container.
        Vector3 pos = transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.4f;
        pos.y = transform.position.y + 0.5f;

        GameObject spawned = Instantiate(data.dropPrefab, pos, Quaternion.identity);
        spawned.GetComponent<NetworkObject>().Spawn();
        
        foreach (var src in spawned.GetComponentsInChildren<AudioSource>())
        {
            if (src != null) src.volume = EconomyManager.Profile != null ? EconomyManager.Profile.lootImpactVol : 1f;
        }
        
        PickupItem pickup = spawned.GetComponent<PickupItem>();
        // The pickup gets the amount, the magAmmo code (-1, -2 or loaded rounds) and the inspected
        // flag.
        if (pickup != null) pickup.Setup(amount, inspected, magAmmo, attachments, skinId, true);
    }

    /// <summary>
    /// Fills storedItems from the tables instead of spawning pickups. It marks the tables as
    /// rolled, so a later search will not roll them again. Food and Drink keep their table amounts
    /// here, and magAmmo stays -1 for items.
    /// </summary>
    public void PopulateFromPossibleTables()
    {
        _tablesRolled = true;
        EnemyAI enemyAI = GetComponent<EnemyAI>();
        bool isPeaceful = (enemyAI != null && enemyAI.archetype.Value == EnemyAI.AIState.Peaceful);
        bool isPlayerCorpse = enemyAI != null;

        if (!isPlayerCorpse && possibleItems != null)
        {
            foreach (var setup in possibleItems)
            {
                if (setup == null || setup.item == null) continue;

                if (isPeaceful && (setup.item.type == ItemType.AmmoBox || 
                                   setup.item.type == ItemType.AmmoBox || 
                                   setup.item.type == ItemType.Armor || 
                                   setup.item.type == ItemType.Explosive || 
                                   setup.item.type == ItemType.Magazine))
                {
                    continue; 
                }

                if (Random.Range(0f, 100f) <= setup.spawnChance)
                {
                    int amount = Random.Range(setup.minAmount, setup.maxAmount + 1);
                    int magAmmo = -1;

                    if (setup.isMagazine || setup.item is MagazineData || setup.item.type == ItemType.Magazine)
                    {
                        int magCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : setup.maxMagCapacity;
                        amount = Random.Range(Mathf.Min(magCap, Mathf.Max(15, magCap / 2)), magCap + 1);
                    }
                    else if (setup.item.type == ItemType.AmmoBox)
                    {
                        int boxCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : 30;
                        amount = Random.Range(Mathf.Max(15, boxCap / 2), boxCap + 1); 
                    }
                    else if (setup.item.type == ItemType.Medkit)
                    {
                        int medCap = setup.item.maxCapacity > 0 ? setup.item.maxCapacity : 50;
                        amount = Random.Range(Mathf.Max(25, medCap / 2), medCap + 1);
                    }
                    else if (setup.item.type == ItemType.Armor)
                    {
                        amount = setup.item.maxCapacity;
                    }

                    storedItems.Add(new ContainerItemEntry
                    {
                        itemName = setup.item.itemName,
                        amount = amount,
                        magAmmo = magAmmo,
                        attachments = "",
                        skinId = "weapon_default"
                    });
                }
            }
        }

        if (!isPlayerCorpse && !isPeaceful && possibleWeapons != null && possibleWeapons.Count > 0)
        {
            WeaponData selectedWeapon = possibleWeapons[Random.Range(0, possibleWeapons.Count)];
            
            // Here a 25% roll adds the weapon with a magazine's worth of loaded rounds, treating
            // every weapon as magazine-fed. Weapons are not followed by magazines or ammo boxes in
            // this path.
            if (Random.value < 0.25f)
            {
                int magCap = selectedWeapon.defaultMagazine != null ? selectedWeapon.defaultMagazine.maxCapacity : 30;
                int loadedAmmo = Random.Range(Mathf.Min(magCap, Mathf.Max(15, magCap / 2)), magCap + 1);
                
                storedItems.Add(new ContainerItemEntry
                {
                    itemName = selectedWeapon.itemName,
                    amount = 1,
                    magAmmo = loadedAmmo,
                    attachments = "",
                    skinId = "weapon_default"
                });
            }
        }
    }

    /// <summary>
    /// Sends the current contents to the calling client. The tables are rolled only when the list
    /// is empty and no EnemyAI is present.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RequestContainerLootServerRpc(RpcParams rpcParams = default)
    {
        if (!isSearchable.Value) return;

        if (storedItems.Count == 0 && GetComponent<EnemyAI>() == null)
        {
            PopulateFromPossibleTables();
        }

        SendLootToClient(rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Each entry is encoded as name, amount, magAmmo, attachments and skin, separated by tabs,
    /// with entries separated by newlines. An empty list encodes as an empty string. Null text
    /// fields become empty, and a null skin becomes weapon_default.
    /// </summary>
    private void SendLootToClient(ulong clientId)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < storedItems.Count; i++)
        {
            ContainerItemEntry entry = storedItems[i];
            if (i > 0) sb.Append('\n');
            sb.Append(entry.itemName ?? "")
              .Append('\t').Append(entry.amount)
              .Append('\t').Append(entry.magAmmo)
              .Append('\t').Append(entry.attachments ?? "")
              .Append('\t').Append(entry.skinId ?? "weapon_default");
        }

        string joinedPayload = sb.ToString();

        // The reply goes only to the requesting client.
        ClientRpcParams cp = new ClientRpcParams
        {
            Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } }
        };

        ReceiveContainerLootClientRpc(containerName, joinedPayload, cp);
    }

    /// <summary>
    /// Hands the payload and this container to the local inventory UI, if one exists on the
    /// receiving client.
    /// </summary>
    [ClientRpc]
    private void ReceiveContainerLootClientRpc(string cName, string payload, ClientRpcParams clientRpcParams = default)
    {
        TacticalInventoryUI ui = TacticalInventoryUI.LocalInstance;
        if (ui != null)
        {
            ui.OnReceiveContainerLoot(this, cName, payload);
        }
    }

    /// <summary>
    /// Moves one entry into the caller's inventory. The entry is removed whether or not a player
    /// object with an inventory is found.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeContainerItemServerRpc(int index, RpcParams rpcParams = default)
    {
        if (!isSearchable.Value) return;
        if (index < 0 || index >= storedItems.Count) return;

        ContainerItemEntry item = storedItems[index];
        storedItems.RemoveAt(index);

        ulong clientId = rpcParams.Receive.SenderClientId;
        if (NetworkManager.Singleton.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null)
        {
            TacticalInventoryUI inv = client.PlayerObject.GetComponent<TacticalInventoryUI>();
            if (inv != null)
            {
                inv.GrantDirectItem(item.itemName, item.amount, true, item.magAmmo, item.attachments, item.skinId, true);
            }
        }

        // Taking the last entry clears the guaranteed drops first and then runs the search. This
        // closes the container without dropping guaranteed items that were already handed out.
        if (storedItems.Count == 0)
        {
            _guaranteed.Clear();
            SearchServerRpc(); 
        }

        // The caller receives the updated list, which is empty once the container has closed.
        SendLootToClient(clientId);
    }

    /// <summary>
    /// Drops one entry from the list without granting it to anyone. It closes the container the
    /// same way when the list empties.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RemoveContainerItemServerRpc(int index, RpcParams rpcParams = default)
    {
        if (!isSearchable.Value) return;
        if (index < 0 || index >= storedItems.Count) return;

        storedItems.RemoveAt(index);
        if (storedItems.Count == 0)
        {
            _guaranteed.Clear();
            SearchServerRpc();
        }

        ulong clientId = rpcParams.Receive.SenderClientId;
        SendLootToClient(clientId);
    }

    /// <summary>
    /// Grants every entry to the caller when an inventory is found, then always empties the list
    /// and closes the container.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeAllContainerItemsServerRpc(RpcParams rpcParams = default)
    {
        if (!isSearchable.Value) return;

        ulong clientId = rpcParams.Receive.SenderClientId;
        TacticalInventoryUI inv = null;
        if (NetworkManager.Singleton.ConnectedClients.TryGetValue(clientId, out var client) && client.PlayerObject != null)
        {
            inv = client.PlayerObject.GetComponent<TacticalInventoryUI>();
        }

        if (inv != null)
        {
            foreach (var item in storedItems)
            {
                inv.GrantDirectItem(item.itemName, item.amount, true, item.magAmmo, item.attachments, item.skinId, true);
            }
        }

        storedItems.Clear();
        _guaranteed.Clear();
        SearchServerRpc();
        SendLootToClient(clientId);
    }
}
