// Stand-in for the game's item data classes (ItemInfo, BatteryInfo, LiquidItemInfo, CraftingQuality): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemInfo
{
    public delegate void Use(Body body, Item item);
    public delegate void UseLimb(Limb limb, Item item);

    public string category = "";
    public string fullName = "";
    public string description = "";
    public string tags = "";
    public bool usable, usableOnLimb, usableWithLMB, combineable, destroyAtZeroCondition, scaleWeightWithCondition, wearable;
    public float weight, value, rotSpeed, slotRotation, wearableArmor, wearableHitDurabilityLossMultiplier = 1f;
    public int wearableVisualOffset;
    public string wearSlotId = "", desiredWearLimb = "";
    public Recognition rec;
    public List<CraftingQuality> qualities = new List<CraftingQuality>();
    public Use useAction;
    public UseLimb useLimbAction;
    private readonly HashSet<string> tagSet = new HashSet<string>();

    public void SetTags()
    {
        tagSet.Clear();
        foreach (var t in (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) tagSet.Add(t);
    }

    public bool HasTag(string tag) => tagSet.Contains(tag);

    // The item's trade value: base value scaled by condition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetValue(Item item) => Mathf.RoundToInt(value * (item != null ? Mathf.Clamp01(item.condition) : 1f));

    // Whether dragging this item onto a limb does anything.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActuallyUsableOnLimb(Item item) => usableOnLimb && useLimbAction != null && item != null && (!destroyAtZeroCondition || item.condition > 0f);
}

public class BatteryInfo : ItemInfo
{
    public float maxCharge = 100f;
}

public class LiquidItemInfo : ItemInfo
{
    public float capacity = 100f;
    public bool autoFill;
    public List<LiquidStack> defaultContents = new List<LiquidStack>();
}

public class CraftingQuality
{
    public string id;
    public float level;
    public CraftingQuality(string id, float level = 1f) { this.id = id; this.level = level; }
    public static implicit operator CraftingQuality(string id) => new CraftingQuality(id);
}
