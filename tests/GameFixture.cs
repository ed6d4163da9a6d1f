// Starts the plug-in once per test process the way example/Host does (GameHost.Start), and runs input lines
// through the host as a player types them. The plug-in keeps static state, so tests run one at a time.
using System;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    static readonly StringWriter Out = new StringWriter();
    public static readonly string StartupLog;

    static Game()
    {
        Console.SetOut(TextWriter.Synchronized(Out));
        string data = Path.Combine(Path.GetTempPath(), "prosthetics-tests-" + Environment.ProcessId);
        GameHost.Start(new HostOptions { DataPath = data });
        StartupLog = Out.ToString();
    }

    /// <summary>Types each line (console line or '/' action) and returns what was logged meanwhile.</summary>
    public static string Run(params string[] lines)
    {
        int mark = Out.GetStringBuilder().Length;
        foreach (string line in lines) GameHost.Execute(line);
        return Out.GetStringBuilder().ToString(mark, Out.GetStringBuilder().Length - mark);
    }

    /// <summary>A fresh run: new layer and player body, as the menu's start button gives.</summary>
    public static Body NewRun()
    {
        PreRunScript.instance.StartRun();
        GameHost.Frames(2);
        return Player;
    }

    public static Body Player => PlayerCamera.main.body;
}
