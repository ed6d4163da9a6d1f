// Stand-in for the game's developer console (ConsoleScript) and its commands (Command): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Command
{
    public delegate void Action(string[] args);

    public string name;
    public string help;
    public Action action;
    public Dictionary<int, List<string>> argAutofill;
    public (string, string)[] args;

    public Command(string name, string help, Action action, Dictionary<int, List<string>> argAutofill = null, params (string, string)[] args)
    {
        this.name = name;
        this.help = help;
        this.action = action;
        this.argAutofill = argAutofill ?? new Dictionary<int, List<string>>();
        this.args = args ?? Array.Empty<(string, string)>();
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();
    public bool active;
    public string input = "";
    bool registeredSpawnEntities;

    void Awake()
    {
        instance = this;
        RegisterBaseCommands();
    }

    void Start() { RegisterSpawnEntities(); }

    static void Log(string s) { Debug.Log(s); }

    static Body Target(string[] args, int at)
    {
        var player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (args.Length <= at || args[at] == "@s") return player;
        foreach (var b in FindObjectsOfType<Body>()) if (b.name == args[at]) return b;
        return player;
    }

    // The game's own commands.
    void RegisterBaseCommands()
    {
        if (SearchExact("spawn") == null)
            Commands.Add(new Command("spawn", "Spawn an item or entity at the player. Usage: spawn id [amount]", args =>
            {
                if (args.Length < 2) { Log("usage: spawn id [amount]"); return; }
                var body = PlayerCamera.main?.body;
                Vector2 pos = body != null ? (Vector2)body.transform.position + Vector2.right : Vector2.zero;
                int n = args.Length > 2 && int.TryParse(args[2], out var k) ? k : 1;
                for (int i = 0; i < n; i++)
                {
                    var go = Utils.Create(args[1], pos, 0f);
                    Log(go != null ? "spawned " + args[1] : "no such entity: " + args[1]);
                }
            }, new Dictionary<int, List<string>>(), ("id [amount]", "what to spawn")));
        if (SearchExact("heal") == null)
            Commands.Add(new Command("heal", "Fully heal a body. Usage: heal [target]", args =>
            {
                var body = Target(args, 1);
                if (body == null) { Log("no body"); return; }
                foreach (var l in body.limbs)
                {
                    if (l == null) continue;
                    l.muscleHealth = 100f; l.skinHealth = 100f; l.bleedAmount = 0f; l.pain = 0f;
                    l.infected = false; l.infectionAmount = 0f; l.broken = false; l.dislocated = false;
                }
                body.alive = true;
                Log("healed " + body.name);
            }, null, ("[target]", "body to heal")));
        if (SearchExact("help") == null)
            Commands.Add(new Command("help", "List the commands.", args => { foreach (var c in Commands) Log(c.name + " - " + c.help); }));
    }

    // Fills the spawn command's first argument with every item and entity id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterSpawnEntities()
    {
        var spawn = SearchExact("spawn");
        if (spawn == null) return;
        if (!spawn.argAutofill.TryGetValue(0, out var ids)) spawn.argAutofill[0] = ids = new List<string>();
        foreach (var id in Item.GlobalItems.Keys) if (!ids.Contains(id)) ids.Add(id);
        foreach (var id in new[] { "trader", "scrapeater", "bioterminal", "drillpod", "medcrate", "dropcapsule" }) if (!ids.Contains(id)) ids.Add(id);
        registeredSpawnEntities = true;
    }

    public static Command SearchExact(string name)
    {
        foreach (var c in Commands) if (c != null && string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    public static List<Command> Search(string prefix) => Commands.FindAll(c => c != null && c.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    // A typed line: a trailing tab completes the current word, anything else runs.
    public void Submit(string line)
    {
        active = true;
        input = line ?? "";
        if (input.EndsWith("\t")) { input = input.TrimEnd('\t'); TryFinishCommandPart(); Log(input); }
        else TryExecuteCommand();
        active = false;
    }

    // Completes the word being typed from the command names or the command's autofill list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryFinishCommandPart()
    {
        var parts = new List<string>(input.Split(' '));
        string last = parts[parts.Count - 1];
        List<string> options;
        if (parts.Count == 1) options = Search(last).ConvertAll(c => c.name);
        else
        {
            var cmd = SearchExact(parts[0]);
            if (cmd == null || !cmd.argAutofill.TryGetValue(parts.Count - 2, out options) || options == null) return;
        }
        var match = options.Find(o => o.StartsWith(last, StringComparison.OrdinalIgnoreCase));
        if (match == null) return;
        parts[parts.Count - 1] = match;
        input = string.Join(" ", parts);
    }

    // Runs the typed line: its first word names the command, the words are passed as arguments.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryExecuteCommand()
    {
        string[] args = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        var cmd = SearchExact(args[0]);
        if (cmd == null) { Log("unknown command: " + args[0]); return; }
        try { cmd.action?.Invoke(args); }
        catch (Exception e) { Log("command " + args[0] + " failed: " + e.Message); }
        input = "";
    }
}
