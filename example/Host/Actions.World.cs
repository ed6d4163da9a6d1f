// The host's player actions for the world: walking up to things, traders, corpses, crates and keypads, the run-settings menu.
// Each goes through the game method the game itself would call.
using System;
using System.Linq;
using UnityEngine;

public static partial class PlayerActions
{
    // The nearest object of the layer by name or building id.
    static GameObject FindThing(string id) => UnityEngine.Object.FindObjectsOfType<Transform>()
        .Where(t => t.gameObject.activeInHierarchy && (t.name == id || t.GetComponent<BuildingEntity>()?.id == id) && t.GetComponent<Limb>() == null)
        .OrderBy(t => Vector2.Distance(t.position, Player.transform.position)).Select(t => t.gameObject).FirstOrDefault();

    static TraderScript NearestTrader() => UnityEngine.Object.FindObjectsOfType<TraderScript>()
        .OrderBy(t => Vector2.Distance(t.transform.position, Player.transform.position)).FirstOrDefault();

    /// <summary>/goto ID: the player walks up to the nearest thing of that name or building id.</summary>
    public static void Goto(string[] a)
    {
        GameObject go = FindThing(a[1]);
        if (go == null) { Console.WriteLine("[Host] nothing named " + a[1]); return; }
        Player.transform.position = go.transform.position + new Vector3(-1f, 1f, 0f);
    }

    /// <summary>/trade haggle|threaten|hug|give ITEM|buy N: deals with the nearest trader.</summary>
    public static void Trade(string[] a)
    {
        TraderScript t = NearestTrader();
        if (t == null) { Console.WriteLine("[Host] no trader"); return; }
        switch (a[1].ToLowerInvariant())
        {
            case "haggle": t.TryHaggle(); break;
            case "threaten": t.Threaten(); break;
            case "hug": t.TryHug(); break;
            case "give": t.GiveItem(FindItem(a[2])); break;
            case "buy": t.Buy(int.Parse(a[2])); break;
            default: Console.WriteLine("[Host] trade haggle|threaten|hug|give ITEM|buy N"); return;
        }
        GameHost.Frames(1);
        Console.WriteLine("[Trader] " + t.screenText);
    }

    /// <summary>/world: what the screen shows of the layer: each thing, its place, health, what it holds and markers (glows, unlocks).</summary>
    public static void World(string[] a)
    {
        foreach (GameObject go in WorldGeneration.world.entities.Concat(UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Select(b => b.gameObject)).Distinct())
        {
            if (go == null) continue;
            var b = go.GetComponent<BuildingEntity>();
            var marks = go.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name).Where(n => n is "TrapGlow" or "CrateUnlockedMarker");
            Console.WriteLine($"[World] {go.name} at {go.transform.position.x:0},{go.transform.position.y:0}"
                + (b != null ? $" health={b.health:0}" + (b.background ? " background" : "") : "") + (b?.loot.Count > 0 ? " holds=" + string.Join(",", b.loot) : "") + string.Concat(marks.Select(m => " " + m))
                + (go.GetComponent<TraderScript>() is TraderScript t ? " stock=" + string.Join(",", t.items.Select(i => i.id + ":" + i.value)) : "")
                + (go.GetComponentInChildren<UnityEngine.Rendering.Universal.Light2D>() is { enabled: true } && go.GetComponent<TrapGlow>() != null ? " lit" : ""));
        }
        int shown = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().Count(i => i.name == "TrapBlindMarker" && i.enabled);
        Console.WriteLine($"[World] trap markers on screen: {shown}");
    }

    /// <summary>/corpse [break]: a dead stranger lies next to the player; "break" smashes the nearest corpse.</summary>
    public static void Corpse(string[] a)
    {
        if (a.Length > 1 && a[1] == "break")
        {
            var c = UnityEngine.Object.FindObjectsOfType<CorpseScript>().OrderBy(x => Vector2.Distance(x.transform.position, Player.transform.position)).FirstOrDefault();
            if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            return;
        }
        Body stranger = Body.CreateCharacter(Player.transform.position + new Vector3(2f, 0f, 0f), false);
        stranger.name = "Stranger";
        stranger.brainHealth = 0f;   // dies on its next update and becomes a corpse
    }

    /// <summary>/smash ID AMOUNT: the player hits the nearest building of that id.</summary>
    public static void Smash(string[] a)
    {
        var b = FindThing(a[1])?.GetComponent<BuildingEntity>();
        if (b == null) Console.WriteLine("[Host] no building " + a[1]);
        else b.Damage(float.Parse(a[2]));
    }

    /// <summary>/keypad [CODE]: types a code on the open keypad (by default the one its display shows).</summary>
    public static void Keypad(string[] a)
    {
        if (MinigameBase.main?.currentMinigame is not KeypadMinigame k) { Console.WriteLine("[Host] no keypad open"); return; }
        k.current = a.Length > 1 ? a[1] : MinigameBase.main.spawnedMiniGame.GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
    }

    /// <summary>/runsetting [NAME [on|off]]: opens the run-settings screen (the menu's new-run button) and toggles a row of it
    /// (to on or off). /newrun: the screen's start button (each during a run on a new main menu first).</summary>
    public static void RunSetting(string[] a)
    {
        BackToMenu();
        PreRunScript.instance.OpenRunSettings();
        if (a.Length < 2) return;
        var row = PreRunScript.instance.runSettingObjects.FirstOrDefault(d => d != null && d.associated?.name == a[1]);
        if (row == null) { Console.WriteLine("[Host] no run setting " + a[1]); return; }
        bool on = PreRunScript.instance.runSettings.TryGetValue(a[1], out var v) && v is true;
        if (a.Length < 3 || on != (a[2] == "on")) row.UpdateSetting();
        Console.WriteLine($"[Host] run setting {a[1]} = {PreRunScript.instance.runSettings[a[1]]}");
    }

    public static void NewRun(string[] a) { BackToMenu(); PreRunScript.instance.StartRun(); }
}
