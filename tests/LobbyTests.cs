using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>The lobby's menus, as the player uses them (jobs 4 to 11).</summary>
public class LobbyTests
{
    [Fact] public void PickingAnOperatorSavesItInTheProfile() => Isolation.Run(typeof(LobbyTests), nameof(PickOperator));
    static void PickOperator()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click OPERATIVES", "wait 2");
        ClickCard(play, "TROOPER");

        Assert.Contains("CALLSIGN: TROOPER", play.Screen);
        Assert.Equal(Array.IndexOf(SceneBuilder.Assets.Operators, SceneBuilder.Assets.Trooper), Saved.Profile().selectedOperatorIndex);
    }

    [Fact] public void EquippingAWeaponSkinSavesIt() => Isolation.Run(typeof(LobbyTests), nameof(EquipWeaponSkin));
    static void EquipWeaponSkin()
    {
        // The pass's tier 2 reward, won earlier.
        Saved.ProfileBeforeStart(new PlayerProfileData { unlockedSkins = { "m4_woodland" } });
        var play = Play.Start().Do("key Space", "wait 60", "click ARSENAL", "wait 2");
        ClickCard(play, "M4A1 CARBINE");
        play.Do("click CUSTOMIZE WEAPON SKINS", "wait 2");

        ClickCard(play, "Desert Tan");
        Assert.Contains("CAMOUFLAGE PATTERN IS LOCKED", play.Screen);
        ClickCard(play, "Woodland");
        play.Do("click EQUIP CAMOUFLAGE", "wait 2");

        Assert.Contains("CURRENTLY FIELD EQUIPPED", play.Screen);
        Assert.Equal("m4_woodland", Saved.Profile().GetEquippedWeaponSkinId("M4A1 Carbine"));
    }

    [Fact] public void RebindingAKeySavesItAndAConflictIsRefused() => Isolation.Run(typeof(LobbyTests), nameof(RebindKey));
    static void RebindKey()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click SETTINGS", "wait 2", "click 3. TACTICAL CONTROLS", "wait 2",
            "click [ R ]", "wait 2", "key T", "wait 2");

        Assert.Equal(KeyCode.T, PlayerInputBindings.GetBinding(PlayerInputBindings.CombatAction.Reload));
        Assert.Equal((int)KeyCode.T, Saved.Profile().GetKeyBinding("Reload", 0));

        play.Do("click [ X ]", "wait 2", "key T", "wait 2");

        Assert.Contains("KEY CONFLICT: 'T' IS ALREADY ASSIGNED TO 'RELOAD SERVICE WEAPON'", play.Screen);
        Assert.Equal(KeyCode.X, PlayerInputBindings.GetBinding(PlayerInputBindings.CombatAction.FireMode));
        Assert.Equal((int)KeyCode.X, Saved.Profile().GetKeyBinding("FireMode", 0));
    }

    [Fact] public void AMutatorToggleAndABiomeChoiceChangeTheRules() => Isolation.Run(typeof(LobbyTests), nameof(Rules));
    static void Rules()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click RULES", "wait 2");
        Assert.Contains("COMBAT RULES & SESSION MODIFIERS MATRIX", play.Screen);
        int seed = HighwayManager.Instance.sessionSeed.Value;

        // The first toggle is "NO CIVILIAN CASUALTIES"; it locks "ALL ENEMIES" while on.
        play.Do("click ○ OFF", "wait 2", "click LOWLAND MARSH", "wait 2");

        Assert.True(NetworkMenu.ChallengeNoCivilianCasualties);
        Assert.False(Control("○ OFF", "HOSTILE GRID OVERRIDE (ALL ENEMIES)").Enabled);
        Assert.Equal(0, NetworkMenu.EnabledBiomeMask & (1 << 2));
        Assert.Equal(3, NetworkMenu.EnabledBiomeMask & 3);
        Assert.Contains("[✕] LOWLAND MARSH", play.Screen);
        Assert.NotEqual(seed, HighwayManager.Instance.sessionSeed.Value);
    }

    [Fact] public void AConfirmedLoadoutIsChargedAndGrantedAtDeploy() => Isolation.Run(typeof(LobbyTests), nameof(Loadout));
    static void Loadout()
    {
        // A profile that has spent most of its money: less than the rifle's $2,125.
        Saved.ProfileBeforeStart(new PlayerProfileData { totalMoney = 2000 });
        var play = Play.Start().Do("key Space", "wait 60", "click LOADOUT", "wait 2", "click ASSAULT DIVISION", "wait 2",
            "click ADD TO LOADOUT", "wait 2", "click CONFIRM LOADOUT MANIFEST", "wait 2");

        Assert.Contains("ERROR: INSUFFICIENT FUNDS!", play.Screen);
        Assert.False(LobbyLoadoutUI.IsLoadoutConfirmed);
        play.Do("click CLOSE [ESC]", "wait 2");
        Assert.False(Button("INSUFFICIENT FUNDS FOR LOADOUT!").Enabled);

        // Money earned as a level-up pays it.
        EconomyManager.Instance.AddMoneyLocal(5000);
        int cost = LobbyLoadoutUI.GetTotalLoadoutCost();
        play.Do("click LOADOUT", "wait 2", "click CONFIRM LOADOUT MANIFEST", "wait 2", "click CLOSE [ESC]", "wait 2",
            "click DEPLOY SQUAD", "wait 5");

        Assert.True(NetworkMenu.IsGameActive);
        Assert.Equal(7000 - cost, EconomyManager.Profile.totalMoney);
        Assert.Equal(7000 - cost, Saved.Profile().totalMoney);
        Assert.Same(SceneBuilder.Assets.Rifle, TacticalInventoryUI.LocalInstance.equippedPrimary.data);

        // Back in the lobby the confirmed loadout is not charged again: a charge would take the whole cost, while
        // what the match's crews did meanwhile moves the money by a little. The next deploy charges it once.
        play.Do("wait 25");
        int left = EconomyManager.Profile.totalMoney;
        play.Do("key Escape", "wait 5", "click DISCONNECT FROM HIGHWAY", "wait 200");
        int lobby = EconomyManager.Profile.totalMoney;
        Assert.True(LobbyLoadoutUI.IsLoadoutConfirmed);
        Assert.True(lobby > left - cost / 2, $"{left} -> {lobby}");
        play.Do("click DEPLOY SQUAD", "wait 5");
        Assert.Equal(lobby - cost, EconomyManager.Profile.totalMoney);
    }

    [Fact] public void ABattlePassBoughtWithEnoughMoneyUnlocksItsRewards() => Isolation.Run(typeof(LobbyTests), nameof(BattlePass));
    static void BattlePass()
    {
        // A profile that has spent most of its money: less than the pass's $1,500.
        Saved.ProfileBeforeStart(new PlayerProfileData { totalMoney = 1000 });
        var play = Play.Start().Do("key Space", "wait 60", "click BATTLEPASS", "wait 2", "click SET AS ACTIVE CONTRACT", "wait 2");

        Assert.False(Button("UNLOCK PASS").Enabled);

        // The XP of kills made under the active contract: tier 1 reached, and three level-ups pay $15,000.
        EconomyManager.Instance.AddXPLocal(BattlePassUI.XP_PER_TIER);
        play.Do("wait 2", "click UNLOCK PASS", "wait 2");

        var saved = Saved.Profile();
        Assert.Contains("BP_SEASON_1", saved.unlockedBattlePasses);
        Assert.Equal(16000 - 1500, saved.totalMoney);
        Assert.Equal(new[] { "BP1_REWARD_01" }, saved.unlockedRewards);
        Assert.Contains("breacher_gold", saved.unlockedSkins);
        Assert.DoesNotContain("m4_woodland", saved.unlockedSkins);
    }

    [Fact] public void AGachaSpinCostsOneGoldAndUnlocksItsReward() => Isolation.Run(typeof(LobbyTests), nameof(Gacha));
    static void Gacha()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click OPEN TERMINAL", "wait 2");

        Assert.False(Button("LAUNCH REQUISITION").Enabled);

        // One gold, as level-up rewards add up to it.
        EconomyManager.Instance.AddGoldCoinsLocal(1f);
        play.Do("wait 2", "click LAUNCH REQUISITION", "wait 2");

        var saved = Saved.Profile();
        Assert.Equal(0f, saved.goldCoins);
        var won = SceneBuilder.Assets.Banner.lootPool.Where(lot => saved.unlockedSkins.Contains(GachaRoller.GetUnlockKey(lot))).ToList();
        Assert.Single(won);
        Assert.Contains("SECURED: " + won[0].rewardName.ToUpper(), play.Screen);
    }

    [Fact] public void TheRecordShowsADeployment() => Isolation.Run(typeof(LobbyTests), nameof(Record));
    static void Record()
    {
        // Leaves 30 frames in, before the crews can have shot the player (a fallen player's Escape opens no menu).
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 30",
            "key Escape", "wait 5", "click DISCONNECT FROM HIGHWAY", "wait 200",
            "click RECORD", "wait 2", "click 3. SURVIVAL & SQUAD", "wait 2");

        Assert.Equal("1", Control("1", "TOTAL COMBAT DEPLOYMENTS").PlainText);
        Assert.Contains("1 drops", play.Screen);
        var saved = JsonUtility.FromJson<PlayerStatsData>(File.ReadAllText(Saved.StatisticsPath));
        Assert.Equal(1, saved.totalDeployments);
    }

    // ---- the screen ----

    /// <summary>Clicks a card (a button with no text laid over it) where its label shows.</summary>
    static void ClickCard(Play play, string label)
    {
        var r = GuiRecord.LastFrame.First(c => c.Kind == "Label" && c.PlainText == label && !c.Clipped).Rect;
        play.Do(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", r.center.x, r.center.y), "down 0", "up 0", "wait 2");
    }

    /// <summary>The button showing the text (a click never reaches it while it is drawn disabled).</summary>
    static GuiRecord Button(string text) => GuiRecord.LastFrame.First(c => c.Kind == "Button" && c.PlainText.Contains(text));

    /// <summary>The control with the text on the same row as the label.</summary>
    static GuiRecord Control(string text, string rowLabel)
    {
        var row = GuiRecord.LastFrame.First(c => c.PlainText == rowLabel).Rect;
        return GuiRecord.LastFrame.First(c => c.PlainText == text && Mathf.Abs(c.Rect.center.y - row.center.y) < 20f);
    }
}
