using System;
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>The player in the match: movement, shooting, damage and the debrief, explosives, HUD, sound
/// and skins (jobs 15, 16, 18, 23, 26, 29, 30).</summary>
public class PlayerJobsTests
{
    [Fact] public void WalkingMovesThePlayerAndPaysMoneyPerMetreIntoTheSavedProfile() => Isolation.Run(typeof(PlayerJobsTests), nameof(Walk));
    static void Walk()
    {
        var play = Deploy(NoEnemy);
        var player = PlayerController.LocalInstance;
        Vector3 start = player.transform.position;
        int money = EconomyManager.Profile.totalMoney;

        play.Do("hold W", "wait 180", "release W", "wait 30");

        float walked = player.transform.position.z - start.z;
        Assert.InRange(walked, 3f, 12f);
        // Every step of about 1.3 m pays 10 to 30.
        int earned = EconomyManager.Profile.totalMoney - money;
        Assert.InRange(earned, (int)(7f * (walked - 1.3f)), (int)(24f * walked));
        Assert.Equal(EconomyManager.Profile.totalMoney, Saved.Profile().totalMoney);
    }

    [Fact] public void AShotAtAnEnemyInFrontOfThePlayerHitsItAndLowersItsHealth() => Isolation.Run(typeof(PlayerJobsTests), nameof(ShootEnemy));
    static void ShootEnemy()
    {
        EnemyAI enemy = null;
        var play = Deploy(() => new[] { enemy = ArmedEnemy() });
        float health = enemy.health.Value;
        InventoryItem weapon = PlayerCombat.LocalInstance.GetActiveWeapon();
        int ammo = Ammo(weapon);

        // Arranged: the enemy stands 5 m in front (where enemies stand is random); once more if its
        // armour happened to block the whole shot.
        for (int shot = 0; shot < 3 && enemy.health.Value >= health; shot++)
        {
            PlaceAhead(enemy, 5f);
            play.Do("down 1", "wait 3", "down 0", "up 0", "wait 60", "up 1");
        }

        Assert.True(Ammo(weapon) < ammo);
        Assert.True(enemy.health.Value < health, $"health {enemy.health.Value} of {health}");
    }

    [Fact] public void TheShotgunReloadsShellByShellFromTheBackpack() => Isolation.Run(typeof(PlayerJobsTests), nameof(ReloadShotgun));
    static void ReloadShotgun()
    {
        var play = Deploy(NoEnemy);
        var combat = PlayerCombat.LocalInstance;
        var inv = combat.GetComponent<TacticalInventoryUI>();
        // Arranged: a shotgun and shells picked up on the road (the kit's weapon is random).
        inv.GrantDirectItem("12 Gauge Buckshot", 24, true, -1, "", "", false);
        if (inv.equippedPrimary.data.itemName != "M870 Shotgun")
        {
            inv.GrantDirectItem("M870 Shotgun", 2, true, -1, "", "", false);
            play.Do("key Alpha2", "wait 90");
        }
        InventoryItem shotgun = combat.GetActiveWeapon();
        Assert.Equal("M870 Shotgun", shotgun.data.itemName);
        play.Do("down 1", "wait 3", "down 0", "up 0", "wait 10", "up 1");
        Assert.True(shotgun.currentAmmo < 6);

        play.Do("key R", "wait 300");

        Assert.Equal(6, shotgun.currentAmmo);
        Assert.False(combat.isReloading);
    }

    [Fact] public void APlayerAloneAtZeroHpLosesTheDebriefShowsTheTalliesAndQuitReturnsToTheLobby() => Isolation.Run(typeof(PlayerJobsTests), nameof(MatchLost));
    static void MatchLost()
    {
        EnemyAI enemy = null;
        var play = Deploy(() => new[] { enemy = ArmedEnemy() }); // one enemy is left on the road
        play.Do("hold W", "wait 120", "release W", "wait 20");
        int kills = MatchDebriefManager.MatchKills;
        // Arranged: that enemy, already wounded, stands 5 m in front; once more if its armour
        // happened to block the whole shot.
        for (int shot = 0; shot < 3 && enemy.currentAction.Value != EnemyAI.ActionState.Dead; shot++)
        {
            PlaceAhead(enemy, 5f);
            enemy.health.Value = 1f;
            play.Do("down 1", "wait 3", "down 0", "up 0", "wait 60", "up 1");
        }
        Assert.Equal(EnemyAI.ActionState.Dead, enemy.currentAction.Value);
        int shots = MatchDebriefManager.MatchBulletsFired;

        // Arranged: enemy fire brings the player to 0 HP (where and when enemies engage is random).
        var me = PlayerCombat.LocalInstance;
        for (int i = 0; i < 30 && !PlayerCombat.IsMatchLost.Value; i++) { me.TakeHitServerRpc(500f); play.Do("wait 1"); }
        play.Do("wait 5");

        Assert.True(PlayerCombat.IsMatchLost.Value);
        Assert.Equal(0f, me.currentHP.Value);
        MatchPlayerReport report = Assert.Single(MatchDebriefManager.SquadReports);
        Assert.Equal(kills + 1, report.kills);
        Assert.Equal(shots, report.bulletsFired);
        Assert.Equal(me.GetActiveWeapon().data.itemName, report.favoriteWeapon);
        Assert.Equal(MatchDebriefManager.MatchDistance, report.distanceWalked);
        Assert.InRange(report.distanceWalked, 2f, 8f);
        string screen = play.Screen;
        Assert.Contains("SQUAD ELIMINATED // AFTER ACTION DEBRIEFING", screen);
        Assert.Contains($"\"{report.kills} KILLS\"", screen);
        Assert.Contains($"\"{shots} RNDS\"", screen);
        Assert.Contains($"\"{report.favoriteWeapon.ToUpper()}\"", screen);
        Assert.Contains($"\"{report.distanceWalked.ToString("N0", CultureInfo.CurrentCulture)} M\"", screen);

        play.Do("click QUIT TO LOBBY", "wait 200");

        Assert.False(NetworkMenu.IsGameActive);
        Assert.False(PlayerCombat.IsMatchLost.Value);
        Assert.Contains("DEPLOY SQUAD", play.Screen);
        Assert.True(NetworkManager.Singleton.IsHost);
    }

    [Fact] public void HoldingInteractOnADownedTeammateRevivesIt() => Isolation.Run(typeof(PlayerJobsTests), nameof(Revive));
    static void Revive()
    {
        var play = Deploy(NoEnemy);
        // A second player joins from another process on this machine, through the IP field.
        using var other = new PlayerProcess(int.Parse(Environment.GetEnvironmentVariable("PLAYER_PORT")));
        other.Do("key Space", "wait 60", "click CONNECT VIA IP", "click CONNECT");
        for (int i = 0; i < 60 && NetworkManager.Singleton.ConnectedClients.Count < 2; i++) { play.Do("wait 5"); other.Screen(5); }
        var mate = NetworkManager.Singleton.ConnectedClients[1].PlayerObject.GetComponent<PlayerCombat>();
        Transform me = PlayerController.LocalInstance.transform;
        mate.transform.position = me.position + me.forward * 1.5f; // Arranged: the teammate fell just in front
        for (int i = 0; i < 30 && !mate.isDowned.Value; i++) { mate.TakeHitServerRpc(500f); play.Do("wait 1"); }
        Assert.True(mate.isDowned.Value);
        Assert.False(PlayerCombat.IsMatchLost.Value);

        play.Do("hold F", "wait 330", "release F", "wait 2");

        Assert.False(mate.isDowned.Value);
        Assert.Equal(mate.GetMaxHP() * 0.25f, mate.currentHP.Value);
        Assert.Equal(1, MatchDebriefManager.MatchRevivesAndMeds);
    }

    [Fact] public void AThrownGrenadesBlastDamagesAnEnemyInItsRadius() => Isolation.Run(typeof(PlayerJobsTests), nameof(Grenade));
    static void Grenade()
    {
        // The game is on a few frames into the deploy; the throw comes before any crew has seen the player.
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 30");
        var inv = PlayerController.LocalInstance.GetComponent<TacticalInventoryUI>();
        inv.GrantDirectItem("RGO Impact Grenade", 1, true, -1, "", "", false); // Arranged: a grenade picked up on the road
        Assert.Equal("RGO Impact Grenade", inv.equippedTactical.data.itemName);
        // Arranged: the player stands 9 m behind a car with its crew seated, the other enemies are gone.
        EnemyAI[] crew = CrewAhead(9f);
        float[] health = crew.Select(e => e.health.Value).ToArray();

        play.Do("look 0 -6", "key G", "wait 60");

        Assert.Null(inv.equippedTactical);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ExplosionFX>(FindObjectsSortMode.None));
        Assert.Contains(crew, e => e.health.Value < health[Array.IndexOf(crew, e)]);
    }

    [Fact] public void TheHudShowsTheEquippedWeaponsAmmo() => Isolation.Run(typeof(PlayerJobsTests), nameof(HudAmmo));
    static void HudAmmo()
    {
        var play = Deploy(NoEnemy);
        InventoryItem weapon = PlayerCombat.LocalInstance.GetActiveWeapon();
        int capacity = weapon.attachedMagazine != null ? weapon.attachedMagazine.data.maxCapacity : weapon.data.maxCapacity;
        Assert.Contains($"Label \"{Ammo(weapon)}\"", play.Screen);
        Assert.Contains($"Label \" / {capacity}\"", play.Screen);
        Assert.Contains($"Label \"{weapon.data.itemName.ToUpper()}\"", play.Screen);

        play.Do("down 1", "wait 3", "down 0", "up 0", "wait 10", "up 1");

        Assert.Equal(capacity - 1, Ammo(weapon));
        Assert.Contains($"Label \"{capacity - 1}\"", play.Screen);
    }

    [Fact] public void FiringStartsTheWeaponsSoundOnTheShootersSource() => Isolation.Run(typeof(PlayerJobsTests), nameof(FireSound));
    static void FireSound()
    {
        var play = Deploy(NoEnemy);
        var sound = PlayerController.LocalInstance.GetComponent<PlayerSoundManager>();
        var weapon = (WeaponData)PlayerCombat.LocalInstance.GetActiveWeapon().data;
        Assert.DoesNotContain(weapon.fireSound, AudioRecord.Sounding(sound.spatialSource));

        play.Do("down 1", "wait 3", "down 0", "up 0");

        Assert.Contains(weapon.fireSound, AudioRecord.Sounding(sound.spatialSource));
    }

    [Fact] public void TheChosenOperatorsSkinAndStatsAreOnTheSpawnedPlayer() => Isolation.Run(typeof(PlayerJobsTests), nameof(OperatorSkin));
    static void OperatorSkin()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click OPERATIVES", "wait 5");
        var player = PlayerController.LocalInstance;
        var combat = player.GetComponent<PlayerCombat>();
        float hpGiven = 0f;
        combat.currentHP.OnValueChanged += (before, now) => hpGiven = Mathf.Max(hpGiven, now);
        Rect gunner = GuiRecord.LastFrame.First(r => r.Kind == "Label" && r.PlainText == "GUNNER").Rect;

        play.Do($"mouse {(int)gunner.center.x} {(int)gunner.center.y}", "down 0", "up 0", "wait 5", "click X", "wait 5", "click DEPLOY SQUAD", "wait 200");

        SkinData skin = SceneBuilder.Assets.Gunner;
        var skins = player.GetComponent<PlayerSkinManager>();
        Assert.Same(player, PlayerController.LocalInstance);
        Assert.Same(skin, skins.availableSkins[skins.currentSkinIndex.Value]);
        Assert.Same(skin.skinSprite, skins.playerSpriteRenderer.sprite);
        // The eye height follows the sprite's height at the skin's scale.
        Assert.Equal(skin.skinSprite.bounds.size.y * skin.scaleMultiplier * 0.88f, player.normalHeight, 3);
        Assert.Equal(OperatorClass.Gunner, combat.currentOperatorClass);
        Assert.Equal(skin.walkSpeedBase, player.walkSpeed);
        Assert.Equal(skin.sprintSpeedBase, player.sprintSpeed);
        Assert.Equal(skin.staminaBonus, player.maxStamina);
        Assert.Equal(skin.hpBonus, combat.GetMaxHP());
        Assert.Equal(skin.hpBonus, hpGiven); // the HP the operator was given (enemies may have shot at it since)
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Deploys. Arranged: 30 frames in, before any enemy has seen the player, every enemy but
    /// those the test keeps is taken off the road (where and when enemies engage is random); then the
    /// deploy runs on to its end.</summary>
    static Play Deploy(Func<EnemyAI[]> keep)
    {
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 30");
        KeepEnemies(keep());
        return play.Do("wait 170");
    }

    static EnemyAI[] NoEnemy() => new EnemyAI[0];

    static EnemyAI[] LiveEnemies() => UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)
        .Where(e => e.transform.position.y > -100f && e.currentAction.Value != EnemyAI.ActionState.Dead).ToArray();

    /// <summary>An enemy that fights and counts as a kill: not a civilian, not a kamikaze.</summary>
    static EnemyAI ArmedEnemy() => LiveEnemies().First(e => e.archetype.Value != EnemyAI.AIState.Peaceful && e.archetype.Value != EnemyAI.AIState.Kamikaze);

    /// <summary>Takes every enemy but the given ones off the road.</summary>
    static void KeepEnemies(params EnemyAI[] keep)
    {
        foreach (var e in UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            if (Array.IndexOf(keep, e) < 0) e.gameObject.SetActive(false);
    }

    static void PlaceAhead(EnemyAI enemy, float metres)
    {
        Transform me = PlayerController.LocalInstance.transform;
        enemy.transform.position = me.position + me.forward * metres;
    }

    /// <summary>The crew seated in the first car more than 15 m up the road; the player is put
    /// behind that car, facing it, and the other enemies are taken off the road.</summary>
    static EnemyAI[] CrewAhead(float metres)
    {
        EnemyAI[] seated = LiveEnemies().Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated && e.transform.position.z > 15f)
            .OrderBy(e => e.transform.position.z).ToArray();
        CarSeats car = UnityEngine.Object.FindObjectsByType<CarSeats>(FindObjectsSortMode.None)
            .OrderBy(c => (c.transform.position - seated[0].transform.position).sqrMagnitude).First();
        EnemyAI[] crew = seated.Where(e => (e.transform.position - car.transform.position).magnitude < 3f).ToArray();
        KeepEnemies(crew);
        Transform me = PlayerController.LocalInstance.transform;
        me.position = new Vector3(car.transform.position.x, 0f, car.transform.position.z - metres);
        me.rotation = Quaternion.identity;
        return crew;
    }

    static int Ammo(InventoryItem weapon) => weapon.attachedMagazine != null ? weapon.attachedMagazine.currentAmmo : weapon.currentAmmo;
}
