/*
 * Tints the prosthesis repair mini-game's widgets in wood tones, but only when the repaired limb
 * carries this mod's ProstheticLimb of kind "wood". Both postfixes locate widgets by child index
 * under Minigame.game.spawnedMiniGame. Child 0 is the backer and its child 1 is the holes layer.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Wood-kind repair mini-game look: for the wooden limb, the widget colours of the
/// prosthesis repair mini-game are changed to wood tones — mini-game only.
/// The Start postfix recolours the backer, its holes and the placeable patches; the Update
/// postfix recolours placed (gray) holes.
/// </summary>
[HarmonyPatch(typeof(ProsthesisRepairMinigame))]
internal static class WoodRepairMinigameTintPatch
{
    private static readonly Color WoodBody = new Color(0.8f, 0.56f, 0.34f, 1f);
    private static readonly Color WoodPatch = new Color(0.74f, 0.52f, 0.31f, 1f);
    private static readonly Color WoodPlaced = new Color(0.52f, 0.36f, 0.21f, 1f);
    private static readonly Color WoodHole = new Color(0.62f, 0.43f, 0.26f, 1f);

    private static readonly FieldInfo LimbField = AccessTools.Field(typeof(ProsthesisRepairMinigame), "limb");

    private static bool IsWood(ProsthesisRepairMinigame mg)
    {
        Limb limb = LimbField?.GetValue(mg) as Limb;
        if (limb == null || !NativeProsthetics.IsOurs(limb)) return false;
        ProstheticLimb pLimb = limb.GetComponent<ProstheticLimb>();
        return pLimb != null && pLimb.kindId == "wood";
    }

    /// <summary>
    /// Channel-wise multiply that keeps a's alpha, so the holes keep their existing shading under
    /// the wood tint.
    /// </summary>
    private static Color Times(Color a, Color b)
    {
        return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
    }

    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void StartPostfix(ProsthesisRepairMinigame __instance)
    {
        Transform spawn = Minigame.game != null ? Minigame.game.spawnedMiniGame : null;
        // At least four children are required because the code reaches into indices 0 through 3.
        if (spawn == null || spawn.childCount < 4 || !IsWood(__instance)) return;
        Transform backer = spawn.GetChild(0);
        Image backerImg = backer.GetComponent<Image>();
        if (backerImg != null) backerImg.color = WoodBody;
        if (backer.childCount > 1)                                      // the empty holes layer
        {
            foreach (Image img in backer.GetChild(1).GetComponentsInChildren<Image>(true))
                img.color = Times(img.color, WoodHole);
        }
        for (int i = 2; i < spawn.childCount; i++)
        {
            if (i == 3) continue;                                      // child 3 keeps its colour
            Image img = spawn.GetChild(i).GetComponent<Image>();
            if (img != null) img.color = WoodPatch;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void UpdatePostfix(ProsthesisRepairMinigame __instance)
    {
        Transform spawn = Minigame.game != null ? Minigame.game.spawnedMiniGame : null;
        if (spawn == null || spawn.childCount < 2 || !IsWood(__instance)) return;
        // This runs every frame.
        Transform holes = spawn.GetChild(0).childCount > 1 ? spawn.GetChild(0).GetChild(1) : null;
        if (holes == null) return;
        foreach (Transform ho in holes)
        {
            Image img = ho.GetComponent<Image>();
            // A recoloured hole no longer matches gray, so each hole is changed only once.
            if (img != null && img.color == Color.gray) img.color = WoodPlaced;
        }
    }
}
