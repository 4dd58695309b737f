/*
 * Handles the client side of looting and pickups for the tactical inventory UI, and builds the
 * IMGUI styles and textures it draws with. A container's contents arrive as a tab-separated
 * string, which OnReceiveContainerLoot decodes into container slots; CloseLooting clears that
 * state again. To pick up a world item, the client calls TryPickupServerRpc on the server, which
 * checks range, copies the item's network state, despawns it and sends GrantItemClientRpc to the
 * picker alone. GrantDirectItem reaches the same RPC for the owning client without any world
 * object. On the client, GrantItemClientRpc resolves the name with FindItemDataByName and fills an
 * empty equipment slot or the backpack grid, restoring ammo and attachments. InitStyles builds
 * every GUIStyle once, using textures made and cached by MakeTex and MakeBorderTex.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;

public partial class TacticalInventoryUI : NetworkBehaviour {

    // =====================================================================
    // ЯДРО: ИНИЦИАЛИЗАЦИЯ И СБРОС КОНТЕЙНЕРА
    // =====================================================================

    public void CloseLooting() {
        // Both the decoded item list and its grid layout are emptied, so nothing of the closed
        // container remains to draw or drag.
        _lootingContainer = null;
        _lootingContainerName = "";
        _containerItems.Clear();
        _containerGridItems.Clear();

        // Очищаем трупные поля (не трогаем инвентарь игрока!)
        _corpsePrimary = null;
        _corpseSecondary = null;
        _corpsePistol = null;
        _corpseHelmet = null;
        _corpseVest = null;
        _corpseTactical = null;

        // Only a drag whose source is 10 is cancelled, together with the dragged item; drags from
        // other sources survive closing.
        _draggedContainerIndex = -1;
        if (_dragSource == 10) { _draggedItem = null; _dragSource = -1; }
    }

    /// <summary>
    /// Replaces the current container view with the one described by payload. The container and its
    /// name are stored before decoding, so the new items belong to it.
    /// </summary>
    public void OnReceiveContainerLoot(LootContainer container, string cName, string payload) {
        _lootingContainer = container;
        _lootingContainerName = cName;
        _containerItems.Clear();

        // --- ДЕКОДИРУЕМ СОДЕРЖИМОЕ КОНТЕЙНЕРА С ПЕРЕДАННЫХ КАРТ ЛОКАЛЬНО ---
        // Формат строки: ItemName\tAmount\tMagAmmo\tAttachments\tSkinId\n
        if (!string.IsNullOrEmpty(payload)) {
            string[] lines = payload.Split('\n');
            foreach (var line in lines) {
                // Empty lines, such as the one left after a trailing newline, are skipped.
                if (string.IsNullOrEmpty(line)) continue;
                string[] parts = line.Split('\t');
                // Each line needs at least five tab-separated fields. Shorter lines are dropped
                // silently, and extra fields are ignored.
                if (parts.Length >= 5) {
                    string itemName = parts[0];
                    // Unparsable numbers fall back to an amount of 1 and a magazine count of 0.
                    // Example: the fields Medkit, 3, x, empty, empty give amount 3, magAmmo 0, no
                    // attachments and skin weapon_default.
                    int amount      = int.TryParse(parts[1], out int pAmount)  ? pAmount  : 1;
                    int magAmmo     = int.TryParse(parts[2], out int pMagAmmo) ? pMagAmmo : 0;
                    string att      = parts[3];
                    string skin     = parts[4];

                    // A linear search of allGameItems, where the first matching name wins. Unlike
                    // FindItemDataByName, there is no fallback to loaded assets; an unknown name
                    // leaves data null, but the slot is still added with its name.
                    ItemData foundData = null;
                    foreach (var itemData in allGameItems) {
                        if (itemData != null && itemData.itemName == itemName) { foundData = itemData; break; }
                    }
                    // Amounts of zero or less are raised to 1, and an empty skin becomes
                    // weapon_default, so every slot has a positive count and a skin id.
                    _containerItems.Add(new ContainerSlotItem {
                        data = foundData,
                        itemName = itemName,
                        amount = amount > 0 ? amount : 1,
                        magAmmo = magAmmo,
                        attachments = att,
                        skinId = string.IsNullOrEmpty(skin) ? "weapon_default" : skin
                    });
                }
            }
        }

        // The grid is repacked once, after the whole list has been rebuilt.
        RepackContainerGrid();
    }

    // =====================================================================
    // СЕТЕВЫЕ ДЕЙСТВИЯ ЛУТА (КЛИЕНТ -> СЕРВЕР)
    // =====================================================================

    public void GrantDirectItem(string itemName, int ammo, bool inspected, int magAmmo, string attData, string skinId, bool giveXP) {
        // Targets only the owner of this object, so the item lands in that player's inventory.
        // Because this is a ClientRpc, the call has to be made on the server.
        ClientRpcParams cp = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { OwnerClientId } } };
        GrantItemClientRpc(itemName, ammo, inspected, magAmmo, attData, skinId, giveXP, cp);
    }

    /// <summary>
    /// Runs on the server and any client may call it, so the server itself checks that the object
    /// exists and is within the sender's reach. An unknown objectId, a sender with no player object
    /// or an object too far away ends the call with nothing granted.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void TryPickupServerRpc(ulong objectId, RpcParams rpcParams = default) {
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject netObj)) {
            // The PickupItem may sit on a child or a parent of the NetworkObject; children are
            // searched first.
            PickupItem pickup = netObj.GetComponentInChildren<PickupItem>();
            if (pickup == null) pickup = netObj.GetComponentInParent<PickupItem>();
            // Only within the sender's reach: its ray starts at the eyes, not the feet, and ends on the item's
            // collider, not its pivot, so twice the interact distance is allowed.
            NetworkObject senderPlayer = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(rpcParams.Receive.SenderClientId);
            if (senderPlayer == null || Vector3.Distance(senderPlayer.transform.position, netObj.transform.position) > interactDistance * 2f) return;
            if (pickup != null && pickup.itemData != null) {
                string itemName = pickup.itemData.itemName;
                int ammo = pickup.ammo.Value;
                bool inspected = pickup.inspected.Value;
                int magAmmo = pickup.attachedMagAmmo.Value;
                string serializedAtt = pickup.serializedAttachments.Value.ToString();
                string skinId = pickup.skinId.Value.ToString();
                bool giveXP = pickup.grantsXP.Value;

                // Every value is copied out above because it lives in this object's network
                // variables. Despawning before the grant means a second request with the same
                // objectId no longer finds it among the spawned objects, so it cannot grant the
                // item twice.
                netObj.Despawn(true);

                // Отправляем предмет только тому клиенту, который его подобрал
                ClientRpcParams cp = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } } };

                GrantItemClientRpc(itemName, ammo, inspected, magAmmo, serializedAtt, skinId, giveXP, cp);
            }
        }
    }

    // Универсальный поиск ItemData по имени — нужен для десериализации аттачей и магазов по имени
    public ItemData FindItemDataByName(string name) {
        // A null or empty name returns null at once. The allGameItems list is searched first, then
        // every loaded ItemData through Resources.FindObjectsOfTypeAll, so items missing from the
        // list still resolve. The first name match wins, and null means neither source had it.
        if (string.IsNullOrEmpty(name)) return null;
        if (allGameItems != null) {
            for (int i = 0; i < allGameItems.Count; i++)
                if (allGameItems[i] != null && allGameItems[i].itemName == name) return allGameItems[i];
        }
        foreach (var item in Resources.FindObjectsOfTypeAll<ItemData>())
            if (item != null && item.itemName == name) return item;
        return null;
    }

    [ClientRpc]
    private void GrantItemClientRpc(string itemName, int ammo, bool inspected, int magAmmo, string attData, string skinId, bool giveXP, ClientRpcParams clientRpcParams = default) {
        // The backpack list is created on demand so SpawnInGrid always has a list to add to.
        if (backpackItems == null) backpackItems = new List<InventoryItem>();

        // An unknown name grants nothing and shows no message.
        ItemData found = FindItemDataByName(itemName);
        if (found != null) {
            // ФИКС ЕМКОСТИ: Если баллончик/взрывчатка подбираются из контейнера с пустым ammo (0),
            // принудительно делаем их полными
            int amountToGive = ammo;
            // Explosives, tactical items and items of type Other that arrive with ammo of 0 or
            // less are filled to their maxCapacity, or to 1 when none is set. Example: an
            // explosive with maxCapacity 3 and ammo 0 is given with 3.
            if ((found.type == ItemType.Explosive || found.equipSlot == EquipSlot.Tactical || found is ExplosiveData || found.type == ItemType.Other) && amountToGive <= 0) {
                amountToGive = found.maxCapacity > 0 ? found.maxCapacity : 1;
            }

            // For magazine-free weapons the count is clamped to 0..maxCapacity, so 45 rounds into
            // a 30-round weapon becomes 30.
            if (found is WeaponData wd && wd.noMagazineRequired)
                amountToGive = Mathf.Clamp(amountToGive, 0, wd.maxCapacity);

            // Type Other does not count as tactical gear here. It gets the capacity fill above but
            // moves on to the weapon, helmet, vest or backpack checks.
            bool isTacticalGear = found.type == ItemType.Explosive || found.equipSlot == EquipSlot.Tactical || found is ExplosiveData;

            // Slots are tried in a fixed order: tactical first; then, for weapons, pistol, primary
            // and secondary; then helmet and vest; the backpack last. Each equip path grants 25 XP
            // when giveXP is set, notifies, plays the grab sound and returns, so an item fills at
            // most one place.
            if (equippedTactical == null && isTacticalGear) {
                equippedTactical = new InventoryItem(found, -1, -1, amountToGive, skinId);
                equippedTactical.isInspected = inspected;
                if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                Notify("EQUIPPED TACTICAL: " + itemName.ToUpper() + " [G]");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                return;
            }

            if (found.type == ItemType.Weapon && found is WeaponData w) {
                // A pistol goes to the pistol slot only when that slot is empty; otherwise it
                // falls through and may be equipped as primary or secondary. Other categories skip
                // the pistol slot. With all three slots taken, the weapon continues below and ends
                // in the backpack unless its equipSlot is Helmet or Vest.
                if (w.category == WeaponCategory.Pistol && equippedPistol == null) {
                    equippedPistol = CreateEquippedWeaponFromData(w, amountToGive, magAmmo, attData, skinId, inspected);
                    if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                    Notify("EQUIPPED PISTOL: " + itemName.ToUpper() + " [3]");
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                    return;
                }
                if (equippedPrimary == null) {
                    equippedPrimary = CreateEquippedWeaponFromData(w, amountToGive, magAmmo, attData, skinId, inspected);
                    if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                    Notify("EQUIPPED PRIMARY: " + itemName.ToUpper() + " [1]");
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                    return;
                }
                if (equippedSecondary == null) {
                    equippedSecondary = CreateEquippedWeaponFromData(w, amountToGive, magAmmo, attData, skinId, inspected);
                    if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                    Notify("EQUIPPED SECONDARY: " + itemName.ToUpper() + " [2]");
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                    return;
                }
            }

            // A helmet or vest is equipped only into an empty slot; a second one falls to the else
            // branch and goes to the backpack.
            if (found.equipSlot == EquipSlot.Helmet && equippedHelmet == null) {
                equippedHelmet = new InventoryItem(found, -1, -1, amountToGive, skinId);
                equippedHelmet.isInspected = inspected;
                if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                Notify("EQUIPPED HELMET: " + itemName.ToUpper());
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
            } else if (found.equipSlot == EquipSlot.Vest && equippedVest == null) {
                equippedVest = new InventoryItem(found, -1, -1, amountToGive, skinId);
                equippedVest.isInspected = inspected;
                if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                Notify("EQUIPPED VEST: " + itemName.ToUpper());
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
            } else {
                // SpawnInGrid returns false when the backpack has no room. Only a notice is shown
                // then, and the item is not granted.
                bool spawned = SpawnInGrid(found, backpackItems, backpackCols, backpackRows, amountToGive, skinId);
                if (spawned) {
                    if (backpackItems.Count > 0) {
                        // The new item is taken as the last entry of backpackItems, which relies
                        // on SpawnInGrid appending it.
                        var spawnedItem = backpackItems[backpackItems.Count - 1];
                        if (spawnedItem != null) {
                            spawnedItem.isInspected = inspected;
                            if (giveXP && EconomyManager.Instance != null) EconomyManager.Instance.AddXPLocal(25);
                            
                            // ВОССТАНОВЛЕНИЕ ОБВЕСА И ПАТРОНОВ ОРУЖИЯ С ЗЕМЛИ
                            if (found.type == ItemType.Weapon) {
                                WeaponData wData = found as WeaponData;
                                // A weapon with no positive maxCapacity is treated as holding 30
                                // rounds for the clamps below.
                                int wMaxCapacity = (wData != null && wData.maxCapacity > 0) ? wData.maxCapacity : 30;
                                
                                // The ammo state is chosen in this order. A magazine-free weapon
                                // takes ammo clamped to its capacity. A magAmmo of -2 removes the
                                // magazine and empties the weapon, and -1 leaves the magazine the
                                // new item came with unchanged. Any other value goes into the
                                // attached magazine, if there is one, clamped to its capacity: 40
                                // into a 30-round magazine stores 30 and marks the magazine
                                // inspected.
                                if (wData != null && wData.noMagazineRequired) {
                                    spawnedItem.attachedMagazine = null;
                                    spawnedItem.currentAmmo = Mathf.Clamp(ammo, 0, wMaxCapacity);
                                } else if (magAmmo == -2) {
                                    spawnedItem.attachedMagazine = null;
                                    spawnedItem.currentAmmo = 0;
                                } else if (magAmmo != -1 && spawnedItem.attachedMagazine != null) {
                                    int targetMaxAmmo = (spawnedItem.attachedMagazine.data != null && spawnedItem.attachedMagazine.data.maxCapacity > 0) ? spawnedItem.attachedMagazine.data.maxCapacity : wMaxCapacity;
                                    spawnedItem.attachedMagazine.currentAmmo = Mathf.Clamp(magAmmo, 0, targetMaxAmmo);
                                    spawnedItem.attachedMagazine.isInspected = true; 
                                }

                                // Attachments are encoded as slot:name pairs joined by commas,
                                // such as 0:A,2:B. Entries without exactly one colon, with a
                                // non-numeric slot or with an unknown name are skipped, and a
                                // repeated slot keeps the last entry. Each attachment becomes a
                                // new item with amount 0 and no skin.
                                if (!string.IsNullOrEmpty(attData)) {
                                    string[] attEntries = attData.Split(',');
                                    foreach (var entry in attEntries) {
                                        string[] keyVal = entry.Split(':');
                                        if (keyVal.Length == 2 && int.TryParse(keyVal[0], out int slotIdx)) {
                                            string attName = keyVal[1];
                                            ItemData attData_item = FindItemDataByName(attName);
                                            if (attData_item != null) {
                                                if (spawnedItem.attachments == null) spawnedItem.attachments = new Dictionary<int, InventoryItem>();
                                                spawnedItem.attachments[slotIdx] = new InventoryItem(attData_item, -1, -1, 0, "");
                                            }
                                        }
                                    }
                                }
                            }
                            Notify("PICKED UP: " + itemName);
                            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                        }
                    }
                } else Notify("NO SPACE FOR " + itemName.ToUpper() + "!");
            }
        }
    }

    /// <summary>
    /// Builds an equipped weapon from the pickup fields, created with grid coordinates -1, -1,
    /// using the same ammo and attachment rules as the backpack path in GrantItemClientRpc.
    /// </summary>
    private InventoryItem CreateEquippedWeaponFromData(WeaponData wData, int ammo, int magAmmo, string attData, string skinId, bool inspected) {
        InventoryItem weaponItem = new InventoryItem(wData, -1, -1, ammo, skinId);
        weaponItem.isInspected = inspected;
        
        int wMaxCapacity = (wData != null && wData.maxCapacity > 0) ? wData.maxCapacity : 30;
        
        // For magazine-free weapons the caller has already clamped ammo, so this clamp only
        // repeats the same range.
        if (wData != null && wData.noMagazineRequired) {
            weaponItem.attachedMagazine = null;
            weaponItem.currentAmmo = Mathf.Clamp(ammo, 0, wMaxCapacity);
        } else if (magAmmo == -2) {
            weaponItem.attachedMagazine = null;
            weaponItem.currentAmmo = 0;
        } else if (magAmmo != -1 && weaponItem.attachedMagazine != null) {
            int targetMaxAmmo = (weaponItem.attachedMagazine.data != null && weaponItem.attachedMagazine.data.maxCapacity > 0) ? weaponItem.attachedMagazine.data.maxCapacity : wMaxCapacity;
            weaponItem.attachedMagazine.currentAmmo = Mathf.Clamp(magAmmo, 0, targetMaxAmmo);
            weaponItem.attachedMagazine.isInspected = true; 
        }

        // The attachment map is created only when at least one attachment resolves. A weapon with
        // none keeps whatever map the constructor gave it.
        if (!string.IsNullOrEmpty(attData)) {
            string[] attEntries = attData.Split(',');
            foreach (var entry in attEntries) {
                string[] keyVal = entry.Split(':');
                if (keyVal.Length == 2 && int.TryParse(keyVal[0], out int slotIdx)) {
                    string attName = keyVal[1];
                    ItemData attItem = FindItemDataByName(attName);
                    if (attItem != null) {
                        if (weaponItem.attachments == null) weaponItem.attachments = new Dictionary<int, InventoryItem>();
                        weaponItem.attachments[slotIdx] = new InventoryItem(attItem, -1, -1, 0, "");
                    }
                }
            }
        }
        return weaponItem;
    }

    // Вспомогательная проверка наличия свободного места в рюкзаке для предмета
    private bool HasSpaceFor(ItemData d) {
        // Tries each top-left cell where the item's footprint stays inside the grid and stops at
        // the first one CanFit accepts. Example: a 2-wide item in a 6-column backpack tries x from
        // 0 to 4. A null item, or one larger than the grid, returns false without any probe.
        if (d == null) return false;
        for (int y = 0; y <= backpackRows - d.gridHeight; y++)
            for (int x = 0; x <= backpackCols - d.gridWidth; x++) {
                if (CanFit(new InventoryItem(d, 0, 0, 0, ""), x, y, backpackItems, backpackCols, backpackRows)) return true;
            }
        return false;
    }

    // =====================================================================
    // ТАРКОВСКИЕ СТИЛИ И ПИКСЕЛЬ-БОРДЕРЫ
    // =====================================================================
    private void InitStyles() {
        // Runs once; later calls return at once. It reads GUI.skin, which Unity only allows inside
        // OnGUI, so the first call has to come from there.
        if (_stylesInit) return;
        // Shared palette for the styles below.
        Color gold = new Color(1.000f, 0.780f, 0.200f, 1.000f);
        Color khaki = new Color(0.920f, 0.820f, 0.550f, 1.000f);
        Color light = new Color(0.960f, 0.980f, 0.960f, 1.000f);
        Color dim = new Color(0.700f, 0.800f, 0.700f, 1.000f);
        Color panelBorder = new Color(0.240f, 0.380f, 0.240f, 0.95f);

        // Slot labels overflow their rect instead of being cut, so long text can extend past the
        // slot edge.
        _slotHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = gold }, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
        _slotSubStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = khaki }, alignment = TextAnchor.LowerRight, clipping = TextClipping.Overflow };

        _titleGoldStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = gold }, clipping = TextClipping.Overflow };
        _headerKhakiStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = khaki }, clipping = TextClipping.Overflow };
        _textLightStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = light }, clipping = TextClipping.Overflow };
        _textDimStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = dim }, clipping = TextClipping.Overflow };
        _hpStatusStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = gold }, clipping = TextClipping.Overflow };

        // Основные кнопки: опфор зеленый с золотой обводкой
        _btnStyle = new GUIStyle(GUI.skin.button) {
            normal = { background = MakeBorderTex(8, 8, panelBorder, new Color(0.120f, 0.180f, 0.120f, 0.95f)), textColor = khaki },
            hover = { background = MakeBorderTex(8, 8, gold, new Color(0.220f, 0.320f, 0.220f, 1.0f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            border = new RectOffset(2, 2, 2, 2), fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Приглушенные кнопки фильтров/удаления: зеленый пиксельный стиль
        _subtleBtnStyle = new GUIStyle(GUI.skin.button) {
            normal = { background = MakeBorderTex(8, 8, new Color(0.240f, 0.380f, 0.240f, 0.75f), new Color(0.040f, 0.070f, 0.040f, 0.9f)), textColor = new Color(0.700f, 0.800f, 0.700f, 0.95f) },
            hover = { background = MakeBorderTex(8, 8, gold, new Color(0.140f, 0.220f, 0.140f, 0.95f)), textColor = khaki },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            border = new RectOffset(2, 2, 2, 2), padding = new RectOffset(4, 4, 2, 2), fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow
        };

        // Подсветка активных фильтров: Зеленый сигнал
        _subtleActiveBtnStyle = new GUIStyle(_subtleBtnStyle) {
            normal = { background = MakeBorderTex(8, 8, new Color(0.200f, 0.880f, 0.350f, 0.85f), new Color(0.060f, 0.180f, 0.080f, 0.95f)), textColor = new Color(0.350f, 0.920f, 0.450f, 1.0f) },
            hover = { background = MakeBorderTex(8, 8, Color.white, new Color(0.100f, 0.250f, 0.120f, 1.0f)), textColor = Color.white }
        };

        // Контекстное меню: Опфор зеленый
        _contextBtnStyle = new GUIStyle(GUI.skin.button) {
            normal = { background = MakeTex(2, 2, new Color(0.080f, 0.120f, 0.080f, 0.98f)), textColor = light },
            hover = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 4, 4)
        };
        // The context styles use flat 2x2 textures from MakeTex and have no outline. The buttons
        // above use 8x8 bordered textures with a 2-pixel RectOffset border, so their edges are not
        // stretched when scaled. _subtleActiveBtnStyle is copied from _subtleBtnStyle and
        // overrides only normal and hover, so it must be built after it.
        _contextHeaderStyle = new GUIStyle(GUI.skin.box) {
            normal = { background = MakeTex(2, 2, new Color(0.160f, 0.220f, 0.160f, 0.98f)), textColor = gold },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Хотбар: Золотые номера и приглушенные названия категорий
        _hbNumberStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = gold }, alignment = TextAnchor.UpperLeft };
        _hbTagStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = dim }, alignment = TextAnchor.MiddleCenter };
        _tooltipTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = gold }, wordWrap = false, clipping = TextClipping.Overflow };
        // Only the tooltip body and description accept rich-text tags. Of the tooltip styles, only
        // the description wraps, so long descriptions grow downward while the title and body stay
        // on single lines.
        _tooltipBodyStyle  = new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = light }, richText = true, wordWrap = false, clipping = TextClipping.Overflow };
        _tooltipDescStyle  = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Normal, normal = { textColor = dim }, wordWrap = true, richText = true };
        // The flag is set last, so an exception part-way leaves it false and the whole set is
        // rebuilt on the next call.
        _stylesInit = true;
    }

    private Texture2D MakeTex(int w, int h, Color c) {
        // Textures are cached by color alone. A cached texture that Unity has destroyed compares
        // equal to null, so it is rebuilt.
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
        Color[] p = new Color[w * h]; for (int i = 0; i < p.Length; i++) p[i] = c;
        // Point filtering keeps the tiny texture a flat color when stretched, with no blending at
        // its edges.
        Texture2D tex = new Texture2D(w, h); tex.filterMode = FilterMode.Point; tex.SetPixels(p); tex.Apply();
        _texCache[c] = tex;
        return tex;
    }

    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill) {
        // Sizes are raised to at least 4 so the one-pixel ring always leaves fill pixels inside.
        // Example: 8x8 gives 28 border pixels around a 6x6 fill of 36.
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] p = new Color[w * h];
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                bool isBorder = (x == 0 || x == w - 1 || y == 0 || y == h - 1);
                // Row-major index y * w + x, as SetPixels expects. The pattern is symmetric, so
                // the bottom-up row order of SetPixels does not change the result.
                p[y * w + x] = isBorder ? border : fill;
            }
        }
        // A new texture is built on every call, even when a texture for the same colors was made
        // before.
        Texture2D tex = new Texture2D(w, h); tex.SetPixels(p); tex.Apply();
        _texCache[fill] = tex;
        return tex;
    }

    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f) {
        // GUI.color tints the white texture, so both the fill and the border are drawn by changing
        // it. The old value is restored at the end so later GUI drawing is not tinted.
        Color old = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // A clear border color or a width of 0 or less draws the fill only. The four strips lie
        // inside rect and overlap at the corners, so the box does not grow: with a 100x40 rect and
        // width 2, the bottom strip starts at y + 38.
        if (borderCol != Color.clear && borderWidth > 0) {
            GUI.color = borderCol;
            // Верх
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            // Низ
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            // Лево
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            // Право
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = old;
    }
}
