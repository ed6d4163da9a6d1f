/*
 * Prevents a trader's swing from dismembering any limb chain containing a titanium prosthesis.
 * SwingPatch raises _inSwing around TraderScript.Swing and resets the block flag.
 * DismemberBlockPatch cancels Limb.Dismember only inside that window and records the block. After
 * the swing, a trader whose character is 2 loses BackfireDamage health and speaks a line.
 */
using HarmonyLib;
using UnityEngine;

internal static class TitaniumBiteBackfire
{
    public const float BackfireDamage = 150f;

    private static bool _inSwing;
    /// <summary>
    /// Static, so the flag is shared by all traders and is only meaningful between one swing's
    /// Prefix and Postfix.
    /// </summary>
    private static bool _titaniumDismemberBlocked;

    private static bool IsTitanium(Limb limb)
    {
        if (limb == null) return false;
        ProstheticLimb p = limb.GetComponent<ProstheticLimb>();
        return p != null && p.kindId == "titanium";
    }

    /// <summary>
    /// A titanium prosthesis anywhere in the downstream chain counts, not only one on the limb
    /// itself.
    /// </summary>
    private static bool ChainHasTitanium(Limb limb)
    {
        if (limb == null) return false;
        foreach (Limb l in ProstheticLimb.GetDownstreamChain(limb))
            if (IsTitanium(l)) return true;
        return false;
    }

    [HarmonyPatch(typeof(TraderScript), "Swing")]
    private static class SwingPatch
    {
        private static void Prefix()
        {
            _inSwing = true;
            _titaniumDismemberBlocked = false;
        }
        private static void Postfix(TraderScript __instance)
        {
            _inSwing = false;
            if (!_titaniumDismemberBlocked || __instance == null || __instance.character != 2) return;
            BuildingEntity be = __instance.GetComponent<BuildingEntity>();
            if (be != null) be.health -= BackfireDamage;
            __instance.talker?.Talk(ModLocale.T("speech.dune_teeth_hurt"), null, true, true);
        }
    }

    [HarmonyPatch(typeof(Limb), "Dismember")]
    private static class DismemberBlockPatch
    {
        // First, so the titanium no-wear prefix (which also skips Dismember) cannot hide the blocked bite.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Limb __instance)
        {
            if (!_inSwing || !ChainHasTitanium(__instance)) return true;
            _titaniumDismemberBlocked = true;
            return false;
        }
    }
}
