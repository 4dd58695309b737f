/*
 * Drives a deployed match from Field.Deploy, earns XP by selling the first ammo box through the
 * ruck's context menu, and checks the live EconomyManager profile against the file read back by
 * Saved.Profile. The first two facts set the profile just short of a level and compare money as
 * the starting total plus the parsed sale price plus fixed amounts. The third damages both save
 * files before deploy and expects each file's damaged text to survive in exactly one .bak copy.
 * Each fact runs its static body through Isolation.Run.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Economy and progression (job 25): money, XP, level-ups, prestige, gold, the saved profile.</summary>
public class EconomyTests
{
    [Fact] public void XpPastALevelPaysTheLevelUpRewardIntoTheSavedProfile() => Isolation.Run(typeof(EconomyTests), nameof(LevelUp));
    static void LevelUp()
    {
        var play = Field.Deploy();
        var profile = EconomyManager.Profile;
        // The sale adds 10 XP to this, so the total passes the level mark by exactly 5.
        profile.currentXP = EconomyManager.FIXED_XP_PER_LEVEL - 5; // most of level 1 already earned
        int money = profile.totalMoney;

        int sale = SellFirstAmmoBox(play); // selling pays money and 10 XP

        Assert.Equal(2, profile.currentLevel);
        // (FIXED_XP_PER_LEVEL - 5) + 10 = FIXED_XP_PER_LEVEL + 5, so level 2 starts with 5 XP
        // carried over.
        Assert.Equal(5, profile.currentXP);
        Assert.Equal(money + sale + 5000, profile.totalMoney);
        Assert.Equal(0.1f, profile.goldCoins, 3);
        // Reading the file back shows that the level-up was written to disk as well as applied in
        // memory.
        var saved = Saved.Profile();
        Assert.Equal(2, saved.currentLevel);
        Assert.Equal(5, saved.currentXP);
        Assert.Equal(profile.totalMoney, saved.totalMoney);
        Assert.Equal(0.1f, saved.goldCoins, 3);
    }

    [Fact] public void TheLastLevelUpPrestigesAndStartsAgainAtLevelOne() => Isolation.Run(typeof(EconomyTests), nameof(Prestige));
    static void Prestige()
    {
        var play = Field.Deploy();
        var profile = EconomyManager.Profile;
        // One level below MAX_LEVEL, so the same 10 XP crosses the last level and should reset the
        // level to 1.
        profile.currentLevel = EconomyManager.MAX_LEVEL - 1; // a long career behind
        profile.currentXP = EconomyManager.FIXED_XP_PER_LEVEL - 5;
        int money = profile.totalMoney;

        int sale = SellFirstAmmoBox(play);

        Assert.Equal(1, profile.currentLevel);
        Assert.Equal(1, profile.prestige);
        Assert.Equal(money + sale + 15000 + 100000, profile.totalMoney);
        Assert.Equal(5.3f, profile.goldCoins, 3);
        Assert.Equal(1, Saved.Profile().prestige);
    }

    [Fact] public void AnUnreadableProfileOrRecordIsKeptAsideBeforeTheNextSave() => Isolation.Run(typeof(EconomyTests), nameof(UnreadableFiles));
    static void UnreadableFiles()
    {
        // Arranged: both files were cut off halfway through a save.
        Saved.ProfileBeforeStart(new PlayerProfileData { totalMoney = 123456 });
        string profile = File.ReadAllText(Saved.ProfilePath);
        // Keeping only the first half of the JSON leaves a file that cannot be parsed.
        profile = profile.Substring(0, profile.Length / 2);
        File.WriteAllText(Saved.ProfilePath, profile);
        // An object that is never closed, so the statistics file cannot be parsed either.
        File.WriteAllText(Saved.StatisticsPath, "{\"totalDeaths\": 7, ");

        Field.Deploy();

        Assert.Equal(EconomyManager.Profile.totalMoney, Saved.Profile().totalMoney); // the file was saved over since
        // Assert.Single requires exactly one backup whose name matches the pattern, and its text
        // must equal the halved profile.
        Assert.Equal(profile, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Saved.ProfilePath), "player_profile.json.*.bak"))));
        Assert.Equal("{\"totalDeaths\": 7, ", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Saved.StatisticsPath), "player_statistics.json.*.bak"))));
    }

    static int SellFirstAmmoBox(Play play)
    {
        var box = Field.Inv.backpackItems.First(i => i.data.type == ItemType.AmmoBox);
        play.Do("key Tab");
        // Mouse button 1 is pressed and released over the box's icon, which opens the menu that
        // holds the SELL entry.
        play.Do(Field.MouseAt(Field.RuckIcon(box.data.itemName)), "down 1", "up 1");
        // The price is read from the label of the button drawn in the last frame, so the test does
        // not need to know how it is computed.
        string sell = UnityEngine.StandIn.GuiRecord.LastFrame.First(g => g.Kind == "Button" && g.Text.StartsWith("• SELL")).Text;
        play.Do("click " + sell);
        Assert.DoesNotContain(box, Field.Inv.backpackItems);
        // For a label such as "• SELL ($1,250)", the text after '$' is "1,250)"; trimming ')' and
        // removing commas leaves 1250.
        return int.Parse(sell.Substring(sell.IndexOf('$') + 1).TrimEnd(')').Replace(",", ""));
    }
}
