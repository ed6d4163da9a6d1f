/*
 * Lists the torso augment ids and holds a per-object set of augment slots. TorsoAugmentSlots keeps
 * parallel arrays for three slots, of which only the first opened are in use. Every query scans
 * indices below opened, so filled slots beyond it are ignored. A null or empty modId marks a free
 * slot.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TorsoAugmentRegistry
{
    public static readonly List<string> Ids = new List<string>
    {
        "augment_rtg", "augment_ballistic", "augment_regen", "augment_ts",
    };

    public static bool IsTorsoAugment(string id) => !string.IsNullOrEmpty(id) && Ids.Contains(id);
    public static bool AcceptsBattery(string id) => false;

    /// <summary>
    /// Ballistic gets a 300 cell; every other id, including unknown ones, gets 100.
    /// </summary>
    public static float CellMax(string id) => id == "augment_ballistic" ? 300f : 100f;

    public const float MinCharge = 0.005f;
}

public class TorsoAugmentSlots : MonoBehaviour
{
    public const int MaxSlots = 3;

    /// <summary>
    /// This must stay between 0 and MaxSlots, since the loops index the arrays up to it.
    /// </summary>
    public int opened = 0;
    public readonly string[] modId = new string[MaxSlots];
    public readonly float[] energy = new float[MaxSlots];
    public readonly bool[] active = new bool[MaxSlots];
    public readonly string[] batteryType = new string[MaxSlots];
    public readonly float[] batteryMax = new float[MaxSlots];
    public readonly float[] batteryCharge = new float[MaxSlots];

    public int FilledCount()
    {
        int n = 0;
        for (int i = 0; i < opened; i++) if (!string.IsNullOrEmpty(modId[i])) n++;
        return n;
    }

    public int FirstEmptyOpenSlot()
    {
        for (int i = 0; i < opened; i++) if (string.IsNullOrEmpty(modId[i])) return i;
        return -1;
    }

    public int SlotOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return -1;
        for (int i = 0; i < opened; i++) if (modId[i] == id) return i;
        return -1;
    }

    public bool HasAug(string id) => SlotOf(id) >= 0;

    public bool AnyAug()
    {
        for (int i = 0; i < opened; i++) if (!string.IsNullOrEmpty(modId[i])) return true;
        return false;
    }
}
