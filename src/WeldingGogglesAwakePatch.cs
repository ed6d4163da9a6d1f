/*
 * Gives each woken item with id welding_goggles a WeldingGogglesVisual, adding one only if none is
 * already attached.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Item), "Awake")]
internal class WeldingGogglesAwakePatch
{
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.id != "welding_goggles") return;
        if (__instance.GetComponent<WeldingGogglesVisual>() == null)
            __instance.gameObject.AddComponent<WeldingGogglesVisual>();
    }
}
