/*
 * After MinigameBase.UpdateHandSprite runs, swaps in the welding minigame's own hand sprite when
 * the current minigame is a WeldingMinigame that supplies one. The private handSprite field is
 * read by reflection, looked up once.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(MinigameBase), "UpdateHandSprite")]
internal static class WeldingHandSpritePatch {
    private static readonly FieldInfo HandSpriteField =
        typeof(MinigameBase).GetField("handSprite",
            BindingFlags.Instance | BindingFlags.NonPublic);

    private static void Postfix(MinigameBase __instance) {
        WeldingMinigame welding = __instance.currentMinigame as WeldingMinigame;
        if (welding == null) return;
        if (welding.HandSprite == null) return;

        // If the field lookup failed, HandSpriteField is null, and the ?. skips the assignment.
        Image img = HandSpriteField?.GetValue(__instance) as Image;
        if (img != null) img.sprite = welding.HandSprite;
    }
}
