using Unity.Netcode;
using Xunit;

/// <summary>The in-game menu (job 27) and the loading screen of its disconnect sequence (job 28).</summary>
public class InGameMenuTests
{
    [Fact] public void EscThenDisconnectFromHighwayReturnsToTheTitle() => Isolation.Run(typeof(InGameMenuTests), nameof(Disconnect));
    static void Disconnect()
    {
        var play = Field.Deploy().Do("key Escape");
        Assert.True(NetworkMenu.IsEscMenuOpen);
        play.Do("click RESUME");
        Assert.False(NetworkMenu.IsEscMenuOpen);

        var session = NetworkManager.Singleton;
        play.Do("key Escape", "click DISCONNECT FROM HIGHWAY");
        Assert.Contains("TERMINATING SESSION...", play.Screen);

        // The scene is loaded again and shows the title; NetworkMenu.Start then hosts at once and its
        // connected callback moves on to the lobby, so the title shows only for a frame.
        bool title = false;
        for (int i = 0; i < 300 && !title; i++)
        {
            play.Do("wait 1");
            title = session == null && play.Screen.Contains("PRESS ANY KEY OR CLICK TO ENGAGE");
        }
        Assert.True(title);
        Assert.False(NetworkMenu.IsGameActive);

        play.Do("wait 120");
        Assert.Contains("DEPLOY SQUAD", play.Screen);
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.NotSame(session, NetworkManager.Singleton);
    }
}
