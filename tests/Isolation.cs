// Each test runs the game in a fresh load of its assemblies, so the scripts' static state (instances,
// flags, caches) and the stand-in's start clean; the profile and settings go to a new home folder, and
// the session hosts at a free port (PLAYER_PORT).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Isolation
{
    static readonly string[] Fresh = { "Game", "UnityStandIn", "Player", "Game.Tests" };

    /// <summary>Runs the named static method of the type in a fresh load of the game, the stand-in, the
    /// player and the tests.</summary>
    public static void Run(Type type, string method)
    {
        string home = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(home, "persistent"));
        Environment.SetEnvironmentVariable("PLAYER_PORT", FreePort().ToString()); // the session hosts at a port of its own
        var context = new FreshContext();
        try
        {
            var copy = context.LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName);
            copy.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        finally { context.Unload(); }
    }

    /// <summary>A port no one listens at now (the system gives one for port 0).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    sealed class FreshContext : AssemblyLoadContext
    {
        public FreshContext() : base(isCollectible: true) { }
        protected override Assembly Load(AssemblyName name)
        {
            if (Array.IndexOf(Fresh, name.Name) < 0) return null;
            return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
        }
    }
}

/// <summary>The player, driven by commands as a user would type them.</summary>
public sealed class Play
{
    public readonly StringWriter Output = new StringWriter();
    readonly Session _session;

    Play() { _session = new Session(Output); }

    /// <summary>Starts the game as the player does: the scene is built and its first frame runs.</summary>
    public static Play Start()
    {
        Session.Boot();
        return new Play();
    }

    /// <summary>Runs commands of the player's command language.</summary>
    public Play Do(params string[] commands)
    {
        foreach (var c in commands) _session.Execute(c);
        return this;
    }

    /// <summary>What the last frame showed (the screen command's text).</summary>
    public string Screen => UnityEngine.StandIn.GuiRecord.Describe();
}

/// <summary>The files the game saves, where the game itself puts them.</summary>
public static class Saved
{
    public static string ProfilePath => PathOf(typeof(EconomyManager));
    public static string StatisticsPath => PathOf(typeof(PlayerStatsManager));

    public static PlayerProfileData Profile() => UnityEngine.JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(ProfilePath));

    /// <summary>Writes the profile the game then loads at start, as the game saves it.</summary>
    public static void ProfileBeforeStart(PlayerProfileData profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
        File.WriteAllText(ProfilePath, UnityEngine.JsonUtility.ToJson(profile, true));
    }

    static string PathOf(Type owner) => (string)owner.GetProperty("SavePath", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
}
