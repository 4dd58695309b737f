/*
 * Plays the opening as a player would, by key presses and clicks, and checks each stage by screen
 * text and game state: the title leads to a lobby hosted on this machine, and the deploy shows a
 * loading screen, builds the highway and places the player.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The title, the lobby and the deploy, as the player starts them (jobs 1, 12, 28).</summary>
public class StartTests
{
    [Fact] public void AKeyOnTheTitleReachesTheLobbyWithAHostRunning() => Isolation.Run(typeof(StartTests), nameof(TitleToLobby));
    static void TitleToLobby()
    {
        var play = Play.Start();
        Assert.Contains("PRESS ANY KEY OR CLICK TO ENGAGE", play.Screen);

        play.Do("key Space", "wait 60");

        Assert.Contains("DEPLOY SQUAD", play.Screen);
        var nm = NetworkManager.Singleton;
        // The host's own client id is 0, so the player object it spawned for itself carries owner
        // id 0.
        Assert.True(nm.IsHost);
        Assert.NotNull(nm.LocalClient.PlayerObject);
        Assert.Equal(0ul, nm.LocalClient.PlayerObject.OwnerClientId);
    }

    [Fact] public void DeployGeneratesTheHighwayPlacesThePlayerAndShowsTheHud() => Isolation.Run(typeof(StartTests), nameof(Deploy));
    static void Deploy()
    {
        // Read before the crews have seen the player (they engage at random, later).
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 90");

        Assert.True(NetworkMenu.IsGameActive);
        Assert.True(Object.FindObjectsByType<ChunkSettings>(FindObjectsSortMode.None).Length >= HighwayManager.Instance.initialChunks);
        Vector3 player = PlayerController.LocalInstance.transform.position;
        // The player starts within 10 m of the road's start and within 4 m of its centre line.
        Assert.InRange(player.z, 0f, 10f);
        Assert.InRange(player.x, -4f, 4f);
        Assert.Contains("UPLINK ACTIVE | CLIENT: 0", play.Screen);
    }

    [Fact] public void TheLoadingScreenShowsWhileDeployingAndFadesAway() => Isolation.Run(typeof(StartTests), nameof(LoadingScreenDuringDeploy));
    static void LoadingScreenDuringDeploy()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD");
        Assert.Contains("GENERATING MISSION SECTOR", play.Screen);

        // After 40 frames the loading text has moved on to its next stage; 150 frames later no
        // loading screen is drawn at all.
        play.Do("wait 40");
        Assert.Contains("DEPLOYING COMBAT OPERATIVES", play.Screen);

        play.Do("wait 150");
        Assert.DoesNotContain("DEPLOYING COMBAT OPERATIVES", play.Screen);
        Assert.DoesNotContain("LoadingBackground", UnityEngine.StandIn.GuiRecord.Describe(true));
    }
}
