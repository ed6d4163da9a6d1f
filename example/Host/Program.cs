// The start: does the loader's part (installs the plug-ins on one GameObject, dependencies first, as BepInEx does)
// and runs the game stand-in: main menu, a new run, then frames. Each line of standard input is typed into the
// game's console; a line that starts with '/' is a player action (see PlayerActions).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public sealed class HostOptions
{
    public string Mp;               // null, "server" or "client"
    public int Port = 9050;
    public string Name = "Player";
    public HashSet<string> With = new HashSet<string>();
    public string DataPath;
    public string UpdateUrl;        // the plug-in's update-check address setting

    public static HostOptions Parse(string[] args)
    {
        var o = new HostOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--mp": o.Mp = next; i++; break;
                case "--port": o.Port = int.Parse(next); i++; break;
                case "--name": o.Name = next; i++; break;
                case "--with": o.With.UnionWith(next.Split(',', StringSplitOptions.RemoveEmptyEntries)); i++; break;
                case "--data": o.DataPath = next; i++; break;
                case "--update-url": o.UpdateUrl = next; i++; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        return o;
    }
}

public static class GameHost
{
    public const float FrameSeconds = 0.02f;
    public static bool RealTime;    // multiplayer: /wait lets real time pass, for the other process's messages

    public static void Start(HostOptions o)
    {
        Application.persistentDataPath = o.DataPath ?? Path.Combine(Path.GetTempPath(), "prosthetics-host");
        Directory.CreateDirectory(Application.persistentDataPath);
        // The update check's address is one of the plug-in's settings (PlayerPrefs), set before the game starts.
        if (o.UpdateUrl != null) { PlayerPrefs.SetString("prosthetics.updateurl", o.UpdateUrl); PlayerPrefs.Save(); }

        var plugins = new List<Type> { typeof(CUCoreLib.CUCoreLibPlugin) };
        if (o.Mp != null) plugins.Add(typeof(Together.Multiplayer));
        if (o.With.Contains("qol")) plugins.Add(typeof(QoL_Unknown.QoLUnknownPlugin));
        if (o.With.Contains("newfirearms")) plugins.Add(typeof(NewFirearms.NewFirearmsPlugin));
        if (o.With.Contains("gunsaw")) plugins.Add(typeof(GunsawGenetics.GunsawGeneticsPlugin));
        plugins.Add(typeof(ProstheticsPlugin));
        Chainloader.Load(new GameObject("BepInEx_Manager"), plugins.ToArray());

        new GameObject("MainMenu").AddComponent<PreRunScript>();
        Frames(1);
        PreRunScript.instance.StartRun();
        Frames(1);
        RealTime = o.Mp != null;
        if (o.Mp == "server") Together.Multiplayer.StartServer(o.Port, o.Name);
        else if (o.Mp == "client") Together.Multiplayer.StartClient(o.Name, o.Port);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.RunFrame();
    }

    /// <summary>One line of input: a console line, or a player action when it starts with '/'. False ends the run.</summary>
    public static bool Execute(string line)
    {
        line = line.TrimStart().TrimEnd(' ', '\r', '\n');   // a trailing tab asks the console to complete the word
        if (line.Length == 0) return true;
        if (line[0] != '/') ConsoleScript.instance.Submit(line);
        else if (!PlayerActions.Run(line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries))) return false;
        Frames(1);
        return true;
    }
}

// What a player or the world does that has no console command: `/name args` calls the static method of that name
// (any case) of the partial class PlayerActions; each goes through the game method the game itself would call.
public static partial class PlayerActions
{
    public static bool Run(string[] a)
    {
        if (a[0] == "quit") return false;
        var m = typeof(PlayerActions).GetMethod(a[0], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.IgnoreCase, new[] { typeof(string[]) });
        if (m == null || m.Name == nameof(Run)) Console.WriteLine("[Host] unknown action /" + a[0]);
        else m.Invoke(null, new object[] { a });
        return true;
    }

    static Body Player => PlayerCamera.main.body;

    // In multiplayer the other process runs in real time, so each frame of the wait takes its time for messages to arrive.
    public static void Wait(string[] a)
    {
        for (int i = (int)Math.Ceiling(float.Parse(a[1]) / GameHost.FrameSeconds); i > 0; i--)
        {
            GameHost.Frames(1);
            if (GameHost.RealTime) System.Threading.Thread.Sleep((int)(GameHost.FrameSeconds * 1000));
        }
    }

    // Prints what the screen would show of the player: limbs and their prosthetics, items held and worn.
    public static void Look(string[] a)
    {
        Body b = Player;
        Console.WriteLine($"[Look] {b.name}: alive={b.alive} brain={b.brainHealth:0} blood={b.bloodVolume:0} mood={b.happiness:0} internalBleeding={b.internalBleeding:0.00}");
        foreach (Limb l in b.limbs)
            Console.WriteLine($"[Look] {l.name}: " + (l.dismembered ? "gone" : $"muscle={l.muscleHealth:0} skin={l.skinHealth:0}"
                + (l.broken ? " broken" : "") + (l.pain > 0f ? $" pain={l.pain:0}" : "") + (l.infectionAmount > 0f ? $" infection={l.infectionAmount:0.00}" : "")
                + (l.bleedAmount > 0f ? $" bleeding={l.bleedAmount:0.0}" : ""))
                + (l.prostheticInfo.hasProsthetic ? " prosthetic=" + l.prostheticInfo.itemId : ""));
        for (int i = 0; i < b.slots.Length; i++)
            if (b.GetItem(i) is Item it && it != null) Console.WriteLine($"[Look] slot {i}: {it.id}");
        // More of the screen, by area: each static `LookXxx(Body)` of PlayerActions prints its part.
        foreach (var m in typeof(PlayerActions).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            if (m.Name.StartsWith("Look") && m.GetParameters() is [{ ParameterType: var t }] && t == typeof(Body)) m.Invoke(null, new object[] { b });
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        GameHost.Start(HostOptions.Parse(args));
        // Frames keep running while the player types, so the world (and the network) goes on between lines.
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new System.Threading.Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); })
            { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (!lines.TryTake(out string line, (int)(GameHost.FrameSeconds * 1000))) GameHost.Frames(1);
            else if (!GameHost.Execute(line)) break;
        }
        return 0;
    }
}
