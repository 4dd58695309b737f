// The start: does the host's part. It builds the scene, runs Unity's player loop on the stand-in,
// reads the user's commands from standard input and prints what the screen shows as text. `--port N`
// (or PLAYER_PORT) sets the port the session hosts and joins at.
using System;

public static class Program
{
    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length) SceneBuilder.Port = args[at + 1];
        Session.Boot();
        var session = new Session(Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
            if (!session.Execute(line)) break;
        return 0;
    }
}
