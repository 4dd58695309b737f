// The command language of the player (one command a line): key, hold, release, look, mouse, down, up,
// click, type, wait, screen, quit. Input commands run frames until the game has taken them in.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;

public sealed class Session
{
    readonly TextWriter _out;

    public Session(TextWriter output) { _out = output; }

    /// <summary>Registers the scene, loads it and runs the first frames, as the engine does at start-up.</summary>
    public static void Boot()
    {
        // The scripts keep the profile under the user's documents folder, which Unity's runtime takes
        // to be the home folder; .NET answers "" unless ~/Documents exists.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
        PlayerLoop.RegisterScene(0, "Main", SceneBuilder.Build);
        PlayerLoop.LoadScene(0);
        PlayerLoop.Step();
    }

    /// <summary>Runs one command; false once the session should end.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        int sp = line.IndexOf(' ');
        string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
        string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (verb)
        {
            case "key": return Key(rest, UserInput.PressKey);
            case "hold": return Key(rest, UserInput.HoldKey);
            case "release": return Key(rest, UserInput.ReleaseKey);
            case "look": return Pair(rest, (x, y) => UserInput.Look(x, y));
            case "mouse": return Pair(rest, (x, y) => UserInput.MoveMouse(x, y));
            case "down": return Button(rest, UserInput.MouseDown);
            case "up": return Button(rest, UserInput.MouseUp);
            case "click":
                UserInput.Click(rest);
                Settle();
                if (!UserInput.LastClickFound) _out.WriteLine($"click: nothing enabled shows \"{rest}\"");
                return !PlayerLoop.QuitRequested;
            case "type": UserInput.Type(rest); Settle(); return !PlayerLoop.QuitRequested;
            case "wait":
                if (!int.TryParse(rest, out int n) || n < 0) { _out.WriteLine("wait: give a number of frames"); return true; }
                for (int i = 0; i < n && !PlayerLoop.QuitRequested; i++) PlayerLoop.Step();
                return !PlayerLoop.QuitRequested;
            case "screen": _out.Write(GuiRecord.Describe()); _out.Flush(); return true;
            case "quit": return false;
            default: _out.WriteLine($"unknown command: {verb}"); return true;
        }
    }

    /// <summary>Runs frames until the queued input is taken in (at least one frame).</summary>
    void Settle()
    {
        do PlayerLoop.Step(); while (UserInput.Pending > 0 && !PlayerLoop.QuitRequested);
    }

    bool Key(string name, Action<KeyCode> send)
    {
        if (!UserInput.TryParseKey(name, out KeyCode key)) { _out.WriteLine($"unknown key: {name}"); return true; }
        send(key);
        Settle();
        return !PlayerLoop.QuitRequested;
    }

    bool Button(string arg, Action<int> send)
    {
        if (!int.TryParse(arg.Length == 0 ? "0" : arg, out int b)) { _out.WriteLine("give a mouse button number"); return true; }
        send(b);
        Settle();
        return !PlayerLoop.QuitRequested;
    }

    bool Pair(string arg, Action<float, float> send)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        { _out.WriteLine("give two numbers"); return true; }
        send(x, y);
        Settle();
        return !PlayerLoop.QuitRequested;
    }
}
