/*
 * Field gives several test classes one starting point: it starts a play session, deploys the
 * squad, destroys every EnemyAI at two points in the first 200 frames, and redraws the starter kit
 * until the primary has a spare magazine in the ruck. Its other helpers find drawn controls in
 * GuiRecord.LastFrame by exact text within a vertical band and turn a Rect into a mouse command at
 * its centre, so tests can drag and click as a user would. InventoryTests then drives Tab, drags
 * and context menus through Play.Do and checks the inventory objects and the messages on screen.
 */
using System;
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>A deployed match for the inventory, shop, mods, economy and menu tests, and where things are on screen.</summary>
static class Field
{
    /// <summary>Title, lobby, deploy; then a quiet highway and a starter kit with a magazine-fed primary.</summary>
    public static Play Deploy()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD");
        // Enemies open fire ~3 s after deploy; take them off the highway before then, so nothing hurts the
        // player during the test.
        foreach (int frames in new[] { 60, 140 })
        {
            // The sweeps run 60 and 200 frames after the deploy click; the second removes any
            // EnemyAI that exists by then but did not exist at the first.
            play.Do("wait " + frames);
            foreach (var enemy in UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(enemy.gameObject);
        }
        // The starter kit is drawn from the clock-seeded session: draw it again from fixed seeds until it
        // holds a magazine-fed primary with a spare magazine in the ruck.
        var inv = TacticalInventoryUI.LocalInstance;
        // The clock-seeded kit is checked before any reseed, so the loop runs only when needed and
        // stops at the first seed from 1 to 49 that works; if none does, the assert below fails.
        for (int seed = 1; seed < 50 && SpareMagazine(inv) == null; seed++)
        {
            UnityEngine.Random.InitState(seed);
            inv.InitializeStarterGear(true);
        }
        Assert.NotNull(SpareMagazine(inv));
        return play.Do("wait 30");
    }

    /// <summary>
    /// The spare is a ruck item that shares the attached magazine's data asset; the result is null
    /// when there is no primary or no magazine in it.
    /// </summary>
    static InventoryItem SpareMagazine(TacticalInventoryUI inv) =>
        inv.equippedPrimary?.attachedMagazine == null ? null
        : inv.backpackItems.FirstOrDefault(i => i.data == inv.equippedPrimary.attachedMagazine.data);

    public static TacticalInventoryUI Inv => TacticalInventoryUI.LocalInstance;

    public static InventoryItem InRuck(string itemName) => Inv.backpackItems.FirstOrDefault(i => i.data.itemName == itemName);

    /// <summary>The drawn control whose text is exactly this (the first one, or the first inside the band).</summary>
    public static Rect Drawn(string text, float minY = float.MinValue, float maxY = float.MaxValue)
    {
        // Both bounds are exclusive; the defaults accept any y. The assert gives a readable
        // failure before r.Rect would throw on null.
        var r = GuiRecord.LastFrame.FirstOrDefault(g => g.Text == text && g.Rect.y > minY && g.Rect.y < maxY);
        Assert.True(r != null, $"\"{text}\" is not on screen");
        return r.Rect;
    }

    /// <summary>An item's icon in the main ruck compartment (between its header and the loadout's).</summary>
    public static Rect RuckIcon(string itemName) =>
        Drawn("Icon_" + itemName, GuiRecord.LastFrame.First(g => g.Text.StartsWith("// MAIN RUCK COMPARTMENT")).Rect.y, Drawn("// OPERATIVE LOADOUT & RIG").y);

    /// <summary>The primary weapon slot.</summary>
    public static Rect PrimarySlot() => Slot("PRIMARY WEAPON 1");

    /// <summary>An equip slot (its header sits at the slot's top).</summary>
    public static Rect Slot(string header) { var h = Drawn(header); return new Rect(h.x, h.y, h.width, 100f); }

    /// <summary>
    /// The centre is rounded to whole pixels in the invariant culture so the decimal separator
    /// stays '.'; Rect(100, 200, 50, 40) gives "mouse 125 220".
    /// </summary>
    public static string MouseAt(Rect r) =>
        string.Format(CultureInfo.InvariantCulture, "mouse {0:F0} {1:F0}", r.x + r.width / 2f, r.y + r.height / 2f);

    /// <summary>Runs frames until the condition holds (at most the given number).</summary>
    public static void WaitUntil(Play play, Func<bool> done, int frames)
    {
        // The condition is checked before each frame, so nothing is waited for if it already
        // holds. A timeout does not fail here, so callers assert afterwards.
        for (int i = 0; i < frames && !done(); i++) play.Do("wait 1");
    }
}

/// <summary>The inventory (job 19): Tab, drag and drop, context menu, use, drop and pick up.</summary>
public class InventoryTests
{
    [Fact] public void AMagazineDraggedOntoTheEquippedWeaponIsInserted() => Isolation.Run(typeof(InventoryTests), nameof(MagazineIntoWeapon));
    static void MagazineIntoWeapon()
    {
        var play = Field.Deploy().Do("key Tab");
        var weapon = Field.Inv.equippedPrimary;
        var oldMag = weapon.attachedMagazine;
        var spare = Field.InRuck(oldMag.data.itemName);

        // A drag with mouse button 0 from the spare's ruck icon to the centre of the primary slot.
        play.Do(Field.MouseAt(Field.RuckIcon(spare.data.itemName)), "down 0", Field.MouseAt(Field.PrimarySlot()), "up 0");
        // The action shows as soon as the drop happens, while the insertion itself takes frames to
        // finish, so the test waits up to 600 frames.
        Assert.Contains("ACTION: INSERTMAG", play.Screen);
        Field.WaitUntil(play, () => weapon.attachedMagazine == spare, 600);

        Assert.Same(spare, weapon.attachedMagazine);
        Assert.DoesNotContain(spare, Field.Inv.backpackItems);
        // The magazine that was swapped out goes back into the ruck.
        Assert.Contains(oldMag, Field.Inv.backpackItems);
        Assert.Contains("MAGAZINE INSERTED.", play.Screen);
    }

    [Fact] public void AMedkitUsedFromTheInventoryHealsOverItsDuration() => Isolation.Run(typeof(InventoryTests), nameof(MedkitHeals));
    static void MedkitHeals()
    {
        var play = Field.Deploy();
        var combat = PlayerCombat.LocalInstance;
        combat.currentHP.Value = 40f; // the operative has taken hits
        var medkit = Field.Inv.backpackItems.First(i => i.data is MedkitData m && m.healthPerSecond > 0f);
        int charges = medkit.currentAmmo;

        play.Do("key Tab");
        play.Do(Field.MouseAt(Field.RuckIcon(medkit.data.itemName)), "down 1", "up 1", "click CONSUME / USE", "wait 30");
        // After 30 frames only part of the heal may have happened: at least 0.5 HP gained but less
        // than the one HP per charge that the assertion on the final HP counts.
        Assert.InRange(combat.currentHP.Value, 40.5f, 40f + charges - 1f);
        Assert.InRange(medkit.currentAmmo, 1, charges - 1);

        // The medkit leaves the backpack once its charges are used up; the wait allows up to 1200
        // frames.
        Field.WaitUntil(play, () => !Field.Inv.backpackItems.Contains(medkit), 1200);
        Assert.Equal(Mathf.Min(combat.maxHP, 40f + charges), combat.currentHP.Value, 1);
        Assert.Equal(0, medkit.currentAmmo);
        Assert.DoesNotContain(medkit, Field.Inv.backpackItems);
    }

    [Fact] public void AnItemDroppedToTheGroundIsPickedUpAgainWithF() => Isolation.Run(typeof(InventoryTests), nameof(DropAndPickUp));
    static void DropAndPickUp()
    {
        var play = Field.Deploy().Do("key Tab");
        var medkit = Field.Inv.backpackItems.First(i => i.data is MedkitData);
        string name = medkit.data.itemName;
        int charges = medkit.currentAmmo;

        // Dragged out of both docks: onto the middle of the screen.
        play.Do(Field.MouseAt(Field.RuckIcon(name)), "down 0", "mouse 700 500", "up 0");
        // Single requires exactly one pickup in the scene: the item just dropped.
        var pickup = UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Single();
        Assert.Equal(name, pickup.itemData.itemName);
        Assert.Equal(charges, pickup.ammo.Value);
        Assert.Null(Field.InRuck(name));

        // The inventory is closed and the vertical look turn brings the dropped item under the
        // view for the F prompt.
        play.Do("key Tab", "wait 60", "look 0 -30", "wait 2");
        Assert.Contains("[ F ] TAKE: " + name.ToUpper(), play.Screen);
        play.Do("key F", "wait 2");

        // Unity's overloaded equality makes a destroyed object compare equal to null even though
        // the reference remains.
        Assert.True(pickup == null);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None));
        Assert.Equal(charges, Field.InRuck(name).currentAmmo);
    }

    [Fact] public void AQuickSlotItemMovedInTheBackpackKeepsItsSlot() => Isolation.Run(typeof(InventoryTests), nameof(QuickSlotItemMoved));
    static void QuickSlotItemMoved()
    {
        var play = Field.Deploy().Do("key Tab");
        var inv = Field.Inv;
        // The first hotbar slot whose item also sits in the backpack; if there is none, the index
        // is -1 and the next line throws.
        int slot = Array.FindIndex(inv.quickHotbars, i => i != null && inv.backpackItems.Contains(i));
        var item = inv.quickHotbars[slot];
        var others = inv.backpackItems.Where(i => i != item).ToList();
        // Cells are scanned row by row: with 6 columns, c = 8 gives (2, 1). The first cell other
        // than the item's own where CanFit accepts it among the other items is chosen.
        var free = Enumerable.Range(0, inv.backpackCols * inv.backpackRows).Select(c => (x: c % inv.backpackCols, y: c / inv.backpackCols))
            .First(c => (c.x != item.gridX || c.y != item.gridY) && inv.CanFit(item, c.x, c.y, others, inv.backpackCols, inv.backpackRows));
        var from = Field.RuckIcon(item.data.itemName);
        // The target is the icon's rect moved by the cell difference times cellSize, which assumes
        // icons are drawn on the grid.
        var to = new Rect(from.x + (free.x - item.gridX) * inv.cellSize, from.y + (free.y - item.gridY) * inv.cellSize, from.width, from.height);

        // The waits give the UI frames to register the press, the hover over the new cell and the
        // release.
        play.Do(Field.MouseAt(from), "down 0", "wait 2", Field.MouseAt(to), "wait 2", "up 0", "wait 2");

        Assert.Equal((free.x, free.y), (item.gridX, item.gridY));
        Assert.Same(item, inv.quickHotbars[slot]);
    }

    [Fact] public void EquipGrenadeOnTheGrenadeInTheTacticalSlotLeavesItThereAndOnlyThere() => Isolation.Run(typeof(InventoryTests), nameof(EquipGrenadeAgain));
    static void EquipGrenadeAgain()
    {
        var play = Field.Deploy();
        var inv = Field.Inv;
        // The grenade goes straight into the tactical slot, with grid position -1, -1, and is
        // never in the backpack.
        var grenade = inv.equippedTactical = new InventoryItem(SceneBuilder.Assets.ImpactGrenade, -1, -1, 1);
        play.Do("key Tab");

        play.Do(Field.MouseAt(Field.Slot("TACTICAL")), "down 1", "up 1", "click EQUIP GRENADE", "wait 2");

        Assert.Same(grenade, inv.equippedTactical);
        Assert.DoesNotContain(grenade, inv.backpackItems);
    }

    [Fact] public void ARefusedDropShowsItsOwnRefusalAndLeavesTheItemInItsCell() => Isolation.Run(typeof(InventoryTests), nameof(RefusedDrops));
    static void RefusedDrops()
    {
        var play = Field.Deploy();
        var inv = Field.Inv;
        var weapon = inv.equippedPrimary;
        var spare = Field.InRuck(weapon.attachedMagazine.data.itemName);
        var box = inv.backpackItems.First(i => i.data.type == ItemType.AmmoBox);
        var shells = new InventoryItem(SceneBuilder.Assets.Ammo12Ga, 0, 0, 24, "");
        Assert.True(inv.TryAddExistingItem(shells));
        inv.equippedSecondary = new InventoryItem(SceneBuilder.Assets.Shotgun, -1, -1, 6);
        play.Do("key Tab");
        var ruck = GuiRecord.LastFrame.First(g => g.Text.StartsWith("// MAIN RUCK COMPARTMENT")).Rect;
        // The grid starts just below the ruck header. With cellSize 50, gridX 2 and gridY 1, the
        // cell begins 100 right of ruck.x and 50 below the header's bottom, and the mouse goes to
        // its centre.
        Func<InventoryItem, string> cell = i => Field.MouseAt(new Rect(ruck.x + i.gridX * inv.cellSize, ruck.y + ruck.height + i.gridY * inv.cellSize, inv.cellSize, inv.cellSize));
        void Refused(InventoryItem item, string target, string message)
        {
            play.Do(cell(item), "down 0", "wait 2", target, "wait 2", "up 0", "wait 2");
            Assert.Contains(">> " + message, play.Screen);
            Assert.Contains(item, inv.backpackItems);
            // Exactly one item at the original cell means the refused drag left no copy or gap
            // behind.
            Assert.Equal(1, inv.backpackItems.Count(i => i.gridX == item.gridX && i.gridY == item.gridY));
        }

        Refused(shells, cell(spare), "AMMO CATEGORY MISMATCH!");
        Refused(spare, Field.MouseAt(Field.Slot("SECONDARY WEAPON 2")), "THIS WEAPON DOES NOT ACCEPT MAGAZINES!");
        // The magazine is unloaded first so that the ammo box dropped on the primary meets a
        // weapon with no magazine.
        play.Do(Field.MouseAt(Field.PrimarySlot()), "down 1", "up 1", "click • UNLOAD AMMO");
        Field.WaitUntil(play, () => weapon.attachedMagazine == null, 600);
        Refused(box, Field.MouseAt(Field.PrimarySlot()), "NO MAGAZINE INSERTED IN WEAPON!");
    }

    [Fact] public void AMagazineFedWeaponPickedUpComesWithItsDefaultMagazineHoldingItsRounds() => Isolation.Run(typeof(InventoryTests), nameof(WeaponComesWithMagazine));
    static void WeaponComesWithMagazine()
    {
        var play = Field.Deploy();
        var rifle = (WeaponData)SceneBuilder.Assets.FindItem("M4A1 Carbine");
        // A rifle with a part-loaded magazine in front of the player, as a searched crate spills one
        // (LootContainer.SpawnDrop).
        var player = PlayerController.LocalInstance.transform;
        // The rifle's drop prefab is placed 1.2 m ahead of the player and 0.3 m up, then spawned
        // on the network before being set up.
        var drop = UnityEngine.Object.Instantiate(rifle.dropPrefab, player.position + player.forward * 1.2f + Vector3.up * 0.3f, Quaternion.identity);
        drop.GetComponent<NetworkObject>().Spawn();
        // 23 is the round count that the test later expects in the attached magazine.
        drop.GetComponent<PickupItem>().Setup(1, false, 23, "", "weapon_default", true);

        play.Do("wait 60", "look 0 -30", "wait 2", "key F", "wait 2");

        var taken = Field.Inv.equippedSecondary;
        Assert.Same(rifle, taken.data);
        Assert.Same(rifle.defaultMagazine, taken.attachedMagazine.data);
        Assert.Equal(23, taken.attachedMagazine.currentAmmo);
        // The picked-up rifle's magazine must be its own object, not the one in the primary.
        Assert.NotSame(taken.attachedMagazine, Field.Inv.equippedPrimary.attachedMagazine);
    }
}
