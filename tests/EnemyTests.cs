using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;
using Xunit;

/// <summary>Enemies and loot, as the player meets them on the highway (jobs 17 and 20).</summary>
public class EnemyTests
{
    [Fact] public void ASeatedEnemyThatSeesThePlayerLeavesItsCarAndComesForIt() => Isolation.Run(typeof(EnemyTests), nameof(SeatedEnemyLeavesCar));
    static void SeatedEnemyLeavesCar()
    {
        var play = Deploy();
        Transform player = PlayerController.LocalInstance.transform;
        // A breacher, the role that rushes the player once out of its car.
        var breacher = NearestSeated(e => e.specialistRole.Value == EnemyAI.CombatRole.Breacher_Rusher);
        // It rides alone (the rest of a crew, once out, can shoot the player down before it arrives); its car
        // stands 12 m ahead on the player's lane, as the player meets cars walking up the highway.
        KeepOnly(breacher);
        MoveCar(new List<EnemyAI> { breacher }, new Vector3(player.position.x, 0f, player.position.z + 12f));
        float seated = Flat(breacher.transform.position - player.position);

        float nearest = seated;
        bool left = false;
        for (int i = 0; i < 30; i++)
        {
            play.Do("wait 10");
            left |= breacher.currentAction.Value == EnemyAI.ActionState.Combat || breacher.currentAction.Value == EnemyAI.ActionState.Traversing;
            nearest = Mathf.Min(nearest, Flat(breacher.transform.position - player.position));
        }

        Assert.True(left);
        Assert.True(nearest < seated - 5f, $"{seated} -> {nearest}");
    }

    [Fact] public void AnEnemyThatSeesThePlayerFiresAtIt() => Isolation.Run(typeof(EnemyTests), nameof(EnemyFires));
    static void EnemyFires()
    {
        var play = Deploy();
        Transform player = PlayerController.LocalInstance.transform;
        var enemy = NearestSeated(e => e.archetype.Value != EnemyAI.AIState.Peaceful && e.archetype.Value != EnemyAI.AIState.Kamikaze);
        KeepOnly(enemy);
        // The enemy stands on the road 5 m ahead of the player.
        Place(enemy, player.position + player.forward * 5f);

        // Its bullets (those fired before are still in the air), seen as they fly at the player.
        var earlier = Object.FindObjectsByType<PhysicalBullet>(FindObjectsSortMode.None).ToList();
        int shots = 0;
        for (int frame = 0; frame < 300 && shots == 0; frame++)
        {
            play.Do("wait 1");
            shots += Object.FindObjectsByType<PhysicalBullet>(FindObjectsSortMode.None)
                .Count(b => !earlier.Contains(b) && Vector3.Angle(b.transform.forward, player.position + Vector3.up - b.transform.position) < 25f);
        }

        Assert.Contains(enemy.currentAction.Value, new[] { EnemyAI.ActionState.Combat, EnemyAI.ActionState.Traversing });
        Assert.True(shots > 0);
    }

    [Fact] public void AnEnemyKilledByThePlayerPaysAndLeavesACorpseToLoot() => Isolation.Run(typeof(EnemyTests), nameof(KillAndLoot));
    static void KillAndLoot()
    {
        var play = Deploy();
        Transform player = PlayerController.LocalInstance.transform;
        // Not a heavy: one looped run in 300 met a heavy that, firing its machine gun at the player, took three
        // shots at 1 HP and lived.
        var enemy = NearestSeated(e => e.archetype.Value != EnemyAI.AIState.Peaceful && e.archetype.Value != EnemyAI.AIState.Kamikaze
            && e.specialistRole.Value != EnemyAI.CombatRole.Heavy_Suppressor);
        KeepOnly(enemy);
        Vector3 spot = player.position + player.forward * 3f;
        play.Do("hold Mouse1", "wait 5");
        int money = EconomyManager.Profile.totalMoney;
        int xp = EconomyManager.Profile.currentXP, level = EconomyManager.Profile.currentLevel;
        int kills = PlayerStatsManager.Data.totalEnemiesKilled;

        for (int shot = 0; shot < 4 && enemy.currentAction.Value != EnemyAI.ActionState.Dead; shot++)
        {
            // A wounded enemy (the fight has left it 1 HP) steps in front of the player's sights; once
            // more if its armour blocked the whole shot or it ran for cover.
            enemy.health.Value = 1f;
            Place(enemy, spot);
            AimAt(play, spot + Vector3.up);
            play.Do("key Mouse0", "wait 30");
        }
        play.Do("release Mouse1");

        Assert.Equal(EnemyAI.ActionState.Dead, enemy.currentAction.Value);
        Assert.InRange(EconomyManager.Profile.totalMoney - money, 65, 239);
        Assert.True(EconomyManager.Profile.currentXP > xp || EconomyManager.Profile.currentLevel > level);
        Assert.Equal(kills + 1, PlayerStatsManager.Data.totalEnemiesKilled);

        var corpse = enemy.GetComponent<LootContainer>();
        var loot = corpse.storedItems.Select(i => i.itemName).ToList();
        Assert.NotEmpty(loot);
        WalkTo(play, enemy.transform.position, 1.4f);
        AimAt(play, enemy.transform.position + Vector3.up * 0.3f);
        Assert.Contains("SEARCH CORPSE", play.Screen);

        play.Do("key F", "wait 2");
        Assert.Contains("// CONTAINER: CORPSE", play.Screen);
        var inv = player.GetComponent<TacticalInventoryUI>();

        play.Do("click TAKE ALL", "wait 2");

        var carried = Names(inv);
        foreach (var name in loot) Assert.True(carried.Remove(name), name + " taken");
        Assert.True(enemy.isCorpseLooted.Value);
        Assert.False(corpse.isSearchable.Value);
    }

    [Fact] public void ACivilianSeatedInACarOnTheRoadIsRescuedWithZipTiesAndPaysTheSquad() => Isolation.Run(typeof(EnemyTests), nameof(RescueCivilian));
    static void RescueCivilian()
    {
        var play = Deploy();
        Transform player = PlayerController.LocalInstance.transform;
        var inv = player.GetComponent<TacticalInventoryUI>();
        // A civilian in a sedan, as the highway laid it out: the car stands on the road's surface (its top at 0).
        var civilian = NearestSeated(e => e.archetype.Value == EnemyAI.AIState.Peaceful && CarOf(e).name.StartsWith("Car_Sedan"));
        CarSeats car = CarOf(civilian);
        Assert.Equal(HighwayManager.Instance.carYOffset, car.transform.position.y, 3);
        var crew = CrewOf(car);
        KeepOnly(crew.ToArray());
        // The player carries zip ties (the shop sells them); the car waits a few metres up the road, the
        // civilian's door on the player's way.
        inv.GrantDirectItem("Zip Ties", 5, true, -1, "", "weapon_default", false);
        Vector3 seat = civilian.transform.position - car.transform.position;
        Vector3 door = new Vector3(player.position.x, 0f, player.position.z + 6f);
        MoveCar(crew, door - new Vector3(seat.x + Mathf.Sign(seat.x) * 1.7f, 0f, seat.z));
        int rescued = PlayerStatsManager.Data.totalCiviliansRescued;

        // Walks up to the door (the metres walked pay too) and looks level at the civilian.
        WalkTo(play, door, 0.3f);
        int money = EconomyManager.Profile.totalMoney;
        AimAt(play, new Vector3(civilian.transform.position.x, PlayerController.LocalCamera.transform.position.y, civilian.transform.position.z));
        Assert.Contains("RESCUE CIVILIAN", play.Screen);
        play.Do("key F", "wait 2");

        Assert.InRange(EconomyManager.Profile.totalMoney - money, 60, 80);
        Assert.Equal(rescued + 1, PlayerStatsManager.Data.totalCiviliansRescued);
        Assert.Equal(4, inv.backpackItems.Single(i => i.data.itemName == "Zip Ties").currentAmmo);
        Assert.True(civilian.transform.position.y < -100f);
        // The rescuer's operator says the rescue line.
        Assert.Contains(AudioRecord.Sounding(player.GetComponent<PlayerSoundManager>().uiSource), c => c.name.Contains("_VoRescue"));
    }

    [Fact] public void AnAbandonedCarsTrunkOpensWithFAtItsEndAndTakeAllLeavesNoSecondRoll() => Isolation.Run(typeof(EnemyTests), nameof(SearchAbandonedCar));
    static void SearchAbandonedCar()
    {
        var play = Deploy();
        Transform player = PlayerController.LocalInstance.transform;
        var inv = player.GetComponent<TacticalInventoryUI>();
        // A van whose crew has got out: its trunk turns searchable (as EnemyAI makes it); the crews are gone.
        var van = Object.FindObjectsByType<CarSeats>(FindObjectsSortMode.None).Where(c => c.name.StartsWith("Car_Van") && c.transform.position.y > -50f)
            .OrderBy(c => Flat(c.transform.position - player.position)).First();
        KeepOnly();
        var trunk = van.GetComponent<LootContainer>();
        trunk.isSearchable.Value = true;
        trunk.containerName = "ABANDONED CAR";
        // It stands 10 m up the road; the player walks up to its near end and stops 1.4 m short, beyond
        // 3.5 m of its middle. The ruck is emptied to make room for the whole trunk.
        van.transform.position = new Vector3(player.position.x, van.transform.position.y, player.position.z + 10f);
        Physics.SyncTransforms();
        Bounds body = van.carMainCollider.bounds;
        inv.backpackItems.Clear();
        WalkTo(play, new Vector3(player.position.x, 0f, body.min.z - 1.4f), 0.2f);
        AimAt(play, new Vector3(body.center.x, PlayerController.LocalCamera.transform.position.y, body.center.z));
        Assert.True(Flat(van.transform.position - player.position) > 3.5f);
        Assert.Contains("SEARCH ABANDONED CAR", play.Screen);

        UnityEngine.Random.InitState(1); // a trunk that holds something
        play.Do("key F", "wait 2");
        Assert.Contains("// CONTAINER: ABANDONED CAR", play.Screen);
        var loot = trunk.storedItems.Select(i => i.itemName).ToList();
        Assert.NotEmpty(loot);

        var lying = Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).ToList();
        play.Do("click TAKE ALL", "wait 30");

        var carried = Names(inv);
        foreach (var name in loot) Assert.True(carried.Remove(name), name + " taken");
        Assert.False(trunk.isSearchable.Value);
        Assert.Empty(Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Except(lying));
    }

    // ---------------------------------------------------------------- the player's moves

    // Arranged: 30 frames in, before any enemy has seen the player (they engage at random), the test keeps its enemies.
    static Play Deploy() => Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 30");

    /// <summary>Turns the mouse until the camera looks at the point, as the user aims.</summary>
    static void AimAt(Play play, Vector3 point)
    {
        var combat = PlayerController.LocalInstance.GetComponent<PlayerCombat>();
        for (int i = 0; i < 3; i++)
        {
            Transform cam = PlayerController.LocalCamera.transform;
            Vector3 to = point - cam.position;
            float yaw = Mathf.DeltaAngle(cam.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float pitch = Mathf.Asin(Mathf.Clamp(to.normalized.y, -1f, 1f)) * Mathf.Rad2Deg - Mathf.Asin(Mathf.Clamp(cam.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float sens = EconomyManager.Profile.mouseSens * (combat.isReady ? 0.85f : 1f);
            play.Do(FormattableString.Invariant($"look {yaw / sens} {pitch / sens}"), "wait 1");
        }
    }

    /// <summary>Walks (W) towards the point until it is within the distance.</summary>
    static void WalkTo(Play play, Vector3 point, float distance)
    {
        Transform player = PlayerController.LocalInstance.transform;
        AimAt(play, new Vector3(point.x, PlayerController.LocalCamera.transform.position.y, point.z));
        play.Do("hold W");
        for (int i = 0; i < 600 && Flat(point - player.position) > distance; i++) play.Do("wait 1");
        play.Do("release W", "wait 10");
    }

    // ---------------------------------------------------------------- the arranged highway

    static List<EnemyAI> Active() => Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)
        .Where(e => e.transform.position.y > -100f && e.currentAction.Value != EnemyAI.ActionState.Dead).ToList();

    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    static EnemyAI NearestSeated(Func<EnemyAI, bool> which)
    {
        Vector3 p = PlayerController.LocalInstance.transform.position;
        return Active().Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated && which(e)).OrderBy(e => Flat(e.transform.position - p)).First();
    }

    static CarSeats CarOf(EnemyAI seated) => Object.FindObjectsByType<CarSeats>(FindObjectsSortMode.None)
        .OrderBy(c => Flat(c.transform.position - seated.transform.position)).First();

    static List<EnemyAI> CrewOf(CarSeats car) => Active()
        .Where(e => e.currentAction.Value == EnemyAI.ActionState.Seated && Flat(e.transform.position - car.transform.position) < 2.5f).ToList();

    /// <summary>
    /// Sends every other enemy back to the pool as the highway does when it recycles a stretch, so
    /// the test meets only the ones it keeps.
    /// </summary>
    static void KeepOnly(params EnemyAI[] keep)
    {
        foreach (var e in Active())
        {
            if (keep.Contains(e)) continue;
            e.GetComponent<NavMeshAgent>().enabled = false;
            e.transform.position = new Vector3(0f, -1000f, 0f);
            e.OnReturnToPool();
        }
    }

    /// <summary>Moves a car and its seated crew together, as the highway places a car.</summary>
    static void MoveCar(List<EnemyAI> crew, Vector3 to)
    {
        CarSeats car = CarOf(crew[0]);
        Vector3 shift = to - new Vector3(car.transform.position.x, 0f, car.transform.position.z);
        car.transform.position += shift;
        foreach (var e in crew) { e.transform.position += shift; e.netPosition.Value = e.transform.position; }
        Physics.SyncTransforms();
    }

    static void Place(EnemyAI enemy, Vector3 at)
    {
        enemy.transform.position = at;
        enemy.netPosition.Value = at;
        Physics.SyncTransforms();
    }

    static List<string> Names(TacticalInventoryUI inv)
    {
        var names = inv.backpackItems.Select(i => i.data.itemName).ToList();
        foreach (var w in new[] { inv.equippedPrimary, inv.equippedSecondary, inv.equippedPistol, inv.equippedHelmet, inv.equippedVest, inv.equippedTactical })
            if (w != null && w.data != null) names.Add(w.data.itemName);
        return names;
    }
}
