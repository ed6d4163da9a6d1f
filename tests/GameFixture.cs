// Starts the plug-in once per test process the way example/Host does (GameHost.Start), and runs input lines
// through the host as a player types them. The plug-in keeps static state, so tests run one at a time.
using System;
using System.Collections.Generic;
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

    /// <summary>A fresh run as the game gives one: back to a new main menu (its Awake and Start reset the run state, and no
    /// save is loaded), the settings chosen on the last menu picked again, then the start button: new layer and player body.</summary>
    public static Body NewRun()
    {
        var chosen = new Dictionary<string, object>(PreRunScript.instance.runSettings);
        int preset = PreRunScript.instance.selectedPreset;
        GameHost.Execute("/menu");
        var menu = PreRunScript.instance;
        if (menu.selectedPreset != preset) menu.ApplyPreset(preset);
        foreach (var row in menu.runSettingObjects)
            if (chosen.TryGetValue(row.associated.name, out var v) && !Equals(menu.runSettings.GetValueOrDefault(row.associated.name), v)) row.UpdateSetting();
        // The plug-in leaves time slowed when a body with the Sandivistian active is gone; a new run starts at normal speed.
        Time.timeScale = 1f;
        Time.fixedDeltaTime = 0.02f;
        menu.StartRun();
        GameHost.Frames(2);
        return Player;
    }

    public static Body Player => PlayerCamera.main.body;
}
