using System;
using UnityEngine;

/// <summary>
/// The brain chip the plug-in adds to a body: two neuromod slots and the relic flag.
/// An empty slot holds "".
/// </summary>
public class BrainChip : MonoBehaviour
{
    public string[] modSlots = { "", "" };
    public bool relicInstalled;

    public bool HasMod(string id) => !string.IsNullOrEmpty(id) && Array.IndexOf(modSlots, id) >= 0;

    /// <summary>Puts the id into the first free slot. False when it is already there or both slots are full.</summary>
    public bool TryInstall(string id)
    {
        if (string.IsNullOrEmpty(id) || HasMod(id)) return false;
        int i = Array.FindIndex(modSlots, string.IsNullOrEmpty);
        if (i < 0) return false;
        modSlots[i] = id;
        return true;
    }

    public void RemoveMod(string id)
    {
        for (int i = 0; i < modSlots.Length; i++)
            if (modSlots[i] == id) modSlots[i] = "";
    }
}
