// Player actions for the multiplayer extractor jobs: an item as its hover shows it, walking up to another player, using an item on that player.
using System;
using System.Linq;
using Together;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/items ID: each item of that id in this world: its condition, what liquid it holds, its battery, where it is and
    /// how it moves.</summary>
    public static void Items(string[] a)
    {
        foreach (Item i in UnityEngine.Object.FindObjectsOfType<Item>().Where(i => i.id == a[1]))
        {
            Console.WriteLine($"[Items] {i.id}: condition={i.condition:0.###} holds="
                + string.Join(",", i.GetComponent<WaterContainerItem>()?.stack.Select(s => $"{s.liquidId}:{s.amount:0.#}") ?? new string[0])
                + (i.GetComponent<BatteryItem>() is BatteryItem b ? $" battery={b.batteryType}/{b.maxCharge:0}" : ""));
            Vector2 v = i.rb != null ? i.rb.velocity : Vector2.zero;
            Console.WriteLine($"[Items] {i.id} at {i.transform.position.x:0.00},{i.transform.position.y:0.00} velocity={v.x:0.00},{v.y:0.00}");
        }
    }

    /// <summary>/approach NAME [DX]: the player walks up to that player's body, standing DX (default 1) to its left.</summary>
    public static void Approach(string[] a)
    {
        Body b = FindPlayer(a[1])?.body;
        if (b == null) Console.WriteLine("[Host] no player " + a[1]);
        else Player.transform.position = b.transform.position - new Vector3(a.Length > 2 ? float.Parse(a[2]) : 1f, 0f, 0f);
    }

    /// <summary>/useon NAME ITEM LIMB: drags a carried item onto a limb of that player's body.</summary>
    public static void UseOn(string[] a)
    {
        Body b = FindPlayer(a[1])?.body;
        if (b == null) Console.WriteLine("[Host] no player " + a[1]);
        else PlayerCamera.main.DropItemOnLimb(FindItem(a[2]), b.LimbByName(a[3]));
    }
}
