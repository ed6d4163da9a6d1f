// Player actions of the surgery machine's area: what the screen would show of a Servitor near the player.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/servitor: prints each Servitor's uses, its speech bubble and the open surgery screen's texts.</summary>
    public static void Servitor(string[] a)
    {
        foreach (var m in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(c => c.GetType().Name == "SurgeryMachineController"))
            Console.WriteLine($"[Servitor] {m.name}: uses={Traverse.Create(m).Field("usesLeft").GetValue()} says=\"{m.GetComponentInChildren<TMPro.TextMeshPro>()?.text}\"");
        var panel = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().FirstOrDefault(i => i.name == "SurgeryPanel");
        if (panel != null) Console.WriteLine("[Servitor] screen: " + string.Join(" | ", panel.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text)));
    }

    /// <summary>/pour FROM INTO: drags one carried container onto another, combining them (the liquid goes into INTO).</summary>
    public static void Pour(string[] a)
    {
        Item from = FindItem(a[1]), into = FindItem(a[2]);
        if (from == null || into == null) Console.WriteLine("[Host] no item " + (from == null ? a[1] : a[2]));
        else Player.CombineItems(into, from);
    }

    /// <summary>/hover ITEM: what the pointer's hover over the item shows: its name, description and liquids.</summary>
    public static void Hover(string[] a)
    {
        Item it = FindItem(a[1]);
        if (it == null) { Console.WriteLine("[Host] no item " + a[1]); return; }
        var (name, desc) = PlayerCamera.main.ItemHoverDescription(it);
        var c = it.GetComponent<WaterContainerItem>();
        Console.WriteLine($"[Hover] {name}: {desc.Replace("\n", " / ")}" + (c == null ? "" : " | " + string.Join(", ", c.stack.Select(s => $"{s.liquidId} {s.amount:0.#} mL"))));
    }
}
