// Another player on this machine: the player program in a process of its own (the stand-in keeps
// static state, so a second session needs its own process), with its own home folder, driven through
// its standard input; what its screen shows is read back from its standard output.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

public sealed class PlayerProcess : IDisposable
{
    // An unknown command: the player answers it at once without running a frame, which marks where the
    // screen printed before it ends.
    const string EndOfScreen = "end-of-screen";

    readonly Process _process;
    readonly List<string> _lines = new List<string>();
    readonly List<string> _log = new List<string>();

    public PlayerProcess(int port)
    {
        string home = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add(port.ToString());
        start.Environment["HOME"] = home;
        start.Environment["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(home, "persistent");
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Sends commands of the player's command language.</summary>
    public PlayerProcess Do(params string[] commands)
    {
        foreach (var c in commands) _process.StandardInput.WriteLine(c);
        _process.StandardInput.Flush();
        return this;
    }

    /// <summary>Runs the given frames and answers what the last of them showed (the screen command's text).</summary>
    public string Screen(int frames)
    {
        int from;
        lock (_lines) from = _lines.Count;
        Do($"wait {frames}", "screen", EndOfScreen);
        lock (_lines)
        {
            for (int tries = 0; ; ) // a second without a line counts as a try
            {
                int end = _lines.FindIndex(from, l => l == "unknown command: " + EndOfScreen);
                if (end >= 0) return string.Join("\n", _lines.GetRange(from, end - from));
                if (_process.HasExited || tries == 120) throw new InvalidOperationException("The player process printed no screen; its log:\n" + Log);
                if (!Monitor.Wait(_lines, TimeSpan.FromSeconds(1))) tries++;
            }
        }
    }

    /// <summary>What it wrote to standard error (Debug.Log).</summary>
    public string Log { get { lock (_log) return string.Join("\n", _log); } }

    public void Dispose()
    {
        try { Do("quit"); } catch (IOException) { }
        if (!_process.WaitForExit(10000)) _process.Kill();
        _process.Dispose();
    }
}
