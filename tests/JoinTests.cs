using System;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>Join by IP and the lobby between two players on this machine (jobs 2 and 3): the test hosts,
/// another player process joins it.</summary>
public class JoinTests
{
    [Fact] public void AClientJoinsThroughTheIpFieldAndFollowsTheHostsLobby() => Isolation.Run(typeof(JoinTests), nameof(JoinAndFollowTheLobby));
    static void JoinAndFollowTheLobby()
    {
        int port = int.Parse(Environment.GetEnvironmentVariable("PLAYER_PORT"));
        // The joining player starts first: its lobby hosts at the port, as every lobby does.
        using var client = new PlayerProcess(port);
        Assert.Contains("DEPLOY SQUAD", client.Do("key Space").Screen(60));
        var host = Play.Start(); // its own start finds the port taken and does not host
        try
        {
            // The client clears the IP field, types this machine's address and connects: its own host stops.
            client.Do("click CONNECT VIA IP", "mouse 960 505", "down 0", "up 0");
            for (int i = 0; i < "127.0.0.1".Length; i++) client.Do("key Backspace");
            client.Do("type 127.0.0.1", "click CONNECT");
            Assert.Contains("CONNECTING TO 127.0.0.1...", client.Screen(30));

            // A key on the host's title hosts, now that the port is free; the client gets in.
            host.Do("key Space", "wait 60");
            Assert.True(NetworkManager.Singleton.IsHost);
            Until(host, client, s => s.Contains("WAITING FOR HOST..."), "the client's lobby");

            // The host's lobby holds both operators: the client's figure stands beside the host's, and
            // as both chose the first operator, the host may not deploy yet.
            Until(host, client, _ => host.Screen.Contains("ERROR: DUPLICATE OPERATORS SELECTED"), "the host's duplicate warning");
            Assert.Equal(new ulong[] { 0, 1 }, NetworkManager.Singleton.ConnectedClientsIds);
            Assert.NotNull(GameObject.Find("Squad_Socket_2"));

            // The client picks the second operator (TROOPER's card); the host's lobby takes it in.
            client.Do("click OPERATIVES", "mouse 124 444", "down 0", "up 0", "click X");
            Until(host, client, _ => !host.Screen.Contains("DUPLICATE OPERATORS"), "the client's new operator on the host");

            // A mutator toggled on the host (the first: no civilian casualties) reaches the client's rules.
            host.Do("click RULES", "click ○ OFF", "click X");
            Assert.True(NetworkMenu.ChallengeNoCivilianCasualties);
            client.Do("click RULES");
            Until(host, client, s => s.Contains("Button \"● ON\""), "the mutator on the client");
            client.Do("click X");

            // DEPLOY SQUAD on the host starts the client's deploy sequence.
            host.Do("click DEPLOY SQUAD");
            Until(host, client, s => s.Contains("SYNCHRONIZING WITH SERVER HOST"), "the client's deploy sequence");
            Until(host, client, s => s.Contains("UPLINK ACTIVE | CLIENT: 1"), "the client's HUD");
        }
        finally { NetworkManager.Singleton?.Shutdown(); }
    }

    [Fact] public void ConnectWithNoHostGivesUpAfterTheTimeoutAndReturnsToTheLobby() => Isolation.Run(typeof(JoinTests), nameof(ConnectWithNoHost));
    static void ConnectWithNoHost()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click CONNECT VIA IP", "click CONNECT", "wait 30");
        // The lobby's own host has stopped; no one listens at the port now.
        Assert.Contains("CONNECTING TO 127.0.0.1...", play.Screen);
        Assert.True(NetworkManager.Singleton.IsClient);
        Assert.False(NetworkManager.Singleton.IsConnectedClient);

        for (int i = 0; i < 20 && !play.Screen.Contains("HOST IP ADDRESS:"); i++) play.Do("wait 60");

        Assert.Contains("HOST IP ADDRESS:", play.Screen);
        Assert.Contains("CONNECT VIA IP", play.Screen);
        Assert.False(NetworkManager.Singleton.IsListening);
    }

    [Fact] public void ConnectWithAnAddressTheTransportCannotUseHidesTheLoadingScreen() => Isolation.Run(typeof(JoinTests), nameof(ConnectWithNoAddress));
    static void ConnectWithNoAddress()
    {
        var play = Play.Start().Do("key Space", "wait 60", "click CONNECT VIA IP", "mouse 960 505", "down 0", "up 0");
        for (int i = 0; i < "127.0.0.1".Length; i++) play.Do("key Backspace");
        play.Do("click CONNECT", "wait 90");

        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.DoesNotContain("ESTABLISHING SECURE UPLINK", play.Screen);
        Assert.Contains("HOST IP ADDRESS:", play.Screen);
        Assert.Contains("DEPLOY SQUAD", play.Screen);
    }

    /// <summary>Runs both players a few frames at a time until the client's screen (or the host) shows
    /// what is awaited, for a bounded number of rounds.</summary>
    static void Until(Play host, PlayerProcess client, Func<string, bool> shows, string what)
    {
        string screen = "";
        for (int round = 0; round < 60; round++)
        {
            host.Do("wait 5");
            screen = client.Screen(5);
            if (shows(screen)) return;
        }
        Assert.Fail($"No sign of {what}. The client's last screen:\n{screen}\nIts log:\n{client.Log}\nThe host's screen:\n{host.Screen}");
    }
}
