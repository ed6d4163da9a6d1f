using HarmonyLib;
using UnityEngine;

/// <summary>
/// Installs an item dragged onto the open cybernetics panel. Runs before the camera's input
/// handling in the frame the mouse button is released, while dragItem still holds the item, so
/// the game's own release does not drop it first. TryDropInstall takes only what lands on a slot
/// under the mouse; anything else is left to the game.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
internal static class CyberneticsDropInstallPatch
{
    static void Prefix(PlayerCamera __instance)
    {
        if (CyberneticsUIController.IsOpen && __instance.dragItem != null && Input.GetMouseButtonUp(0))
            CyberneticsUIController.TryDropInstall(__instance.dragItem, __instance);
    }
}
