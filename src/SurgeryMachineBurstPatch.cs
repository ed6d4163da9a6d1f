using HarmonyLib;
using UnityEngine;

// Machine burst: hooked on BuildingEntity.CheckDamage. Once the surgery
// machine's health drops below half, its controller bursts it.
[HarmonyPatch(typeof(BuildingEntity), "CheckDamage")]
internal static class SurgeryMachineBurstPatch
{
    /// <summary>
    /// Runs before every CheckDamage call, only for the surgery_machine entity.
    /// </summary>
    static void Prefix(BuildingEntity __instance)
    {
        if (__instance == null || __instance.id != "surgery_machine") return;
        if (__instance.health >= 0.5f) return;
        // Fires once — the controller's flag holds across repeated hits.
        __instance.GetComponent<SurgeryMachineController>()?.TryBurst();
    }
}
