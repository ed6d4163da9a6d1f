// Multiplayer player actions for augments: what this screen shows of another player's hook, armour and Pandora state, and the MP HUD.
using System;
using System.Linq;
using HarmonyLib;
using Together;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/augat NAME: the first player whose name contains NAME: the hook overlays, rope and hook condition on that body,
    /// the ballistic sheen of each limb (its flash and whether a hit light was lit), and the body's Pandora vision count.</summary>
    public static void AugAt(string[] a)
    {
        Body b = FindPlayer(a[1])?.body;
        if (b == null) { Console.WriteLine("[AugAt] no player " + a[1]); return; }
        foreach (Transform t in b.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "RemoteHookOverlay") Console.WriteLine($"[AugAt] hook overlay on {t.parent.name}");
            if (t.name == "RemoteHookLine") Console.WriteLine($"[AugAt] hook rope shown={t.GetComponent<LineRenderer>().enabled}");
            if (t.name == "BallisticSheen")
                Console.WriteLine($"[AugAt] ballistic sheen on {t.parent.name} flash={(Comp(t, "BallisticSheenState") is Component s ? Traverse.Create(s).Property("FlashAmount").GetValue() : "-")}"
                    + $" hitLight={t.Find("BallisticHitLight") != null}");
        }
        foreach (Limb l in b.limbs)
            if (l.GetComponent<ProstheticLimb>() is ProstheticLimb pl && pl.HasMod("grapplinghook"))
                Console.WriteLine($"[AugAt] hook on {l.name} cond={pl.ConditionFor("grapplinghook"):0.00} bat={pl.BatteryTypeFor("grapplinghook")}/{pl.BatteryMaxFor("grapplinghook"):0}");
        if (Comp(b, "PandoraVisionState") is Component v)
            Console.WriteLine($"[AugAt] pandora visions={Traverse.Create(v).Field("visions").GetValue()} lastLoop={Traverse.Create(v).Field("lastLoop").GetValue()}");
    }

    static Component Comp(Component on, string type) => on.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == type);

    /// <summary>/hud: the lines the multiplayer mod's HUD drew this frame.</summary>
    public static void Hud(string[] a) =>
        Console.WriteLine("[Hud] " + string.Join(" | ", Traverse.Create(typeof(Together.Multiplayer)).Field("hudLines").GetValue<System.Collections.Generic.List<string>>()));
}
