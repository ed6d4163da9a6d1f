using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Part of the damage taken by limbs 0, 1 and 2 is moved onto titanium limbs
// in the arm chains (starting at 3 and 6) or the leg chains (starting at 9 and 12).
//   0 -> arm chains, 20%
//   1 -> arm chains, 25%
//   2 -> leg chains, 25%
[HarmonyPatch(typeof(Limb), "Update")]
public class TitaniumDamageRedirectPatch
{
    private class State
    {
        public bool active;
        public int sourceIdx;
        public float muscle, skin;
    }

    /// <summary>
    /// Each chain is three consecutive indices (3-5, 6-8, 9-11, 12-14), cut short at the end of
    /// body.limbs.
    /// </summary>
    private static readonly int[] ARM_CHAINS = { 3, 6 };
    private static readonly int[] LEG_CHAINS = { 9, 12 };

    /// <summary>
    /// Compares by reference and returns -1 when the limb is not in body.limbs.
    /// </summary>
    private static int FindLimbIndex(Body body, Limb limb)
    {
        if (body?.limbs == null) return -1;
        for (int i = 0; i < body.limbs.Length; i++)
            if (body.limbs[i] == limb) return i;
        return -1;
    }

    private static List<List<Limb>> GetTitaniumChains(Body body, int[] chainStarts)
    {
        var result = new List<List<Limb>>();
        if (body?.limbs == null) return result;

        foreach (int start in chainStarts)
        {
            var titaniumInChain = new List<Limb>();
            for (int j = start; j < start + 3 && j < body.limbs.Length; j++)
            {
                Limb l = body.limbs[j];
                // Dismembered titanium is skipped. A chain with no titanium is dropped and takes
                // no share.
                if (l == null || l.dismembered) continue;
                ProstheticLimb p = l.GetComponent<ProstheticLimb>();
                if (p != null && p.kindId == "titanium")
                    titaniumInChain.Add(l);
            }
            if (titaniumInChain.Count > 0)
                result.Add(titaniumInChain);
        }
        return result;
    }

    /// <summary>
    /// Only natural limbs at indices 0, 1 and 2 act as damage sources.
    /// </summary>
    private static void Prefix(Limb __instance, out State __state)
    {
        __state = new State { active = false };
        if (__instance?.body == null) return;

        // Skip prosthetic limbs.
        if (__instance.GetComponent<ProstheticLimb>() != null) return;

        // A limb not found in body.limbs gets -1 here and is skipped.
        int idx = FindLimbIndex(__instance.body, __instance);
        if (idx != 0 && idx != 1 && idx != 2) return;

        __state.active = true;
        __state.sourceIdx = idx;

        // Capture health, clamped to 100.
        __state.muscle = Mathf.Min(100f, __instance.muscleHealth);
        // Both clamps ignore health above 100: a drop from 120 to 110 reads as no loss.
        __state.skin = Mathf.Min(100f, __instance.skinHealth);
    }

    private static void Postfix(Limb __instance, State __state)
    {
        if (!__state.active) return;
        if (__instance?.body == null) return;

        float muscleLoss = __state.muscle - __instance.muscleHealth;
        float skinLoss = __state.skin - __instance.skinHealth;
        // The redirect happens only if at least one of the two losses is positive.
        if (muscleLoss <= 0 && skinLoss <= 0) return;

        // Determine target chain starts and fraction of damage to redirect.
        int[] targetChainStarts;
        float fraction;

        if (__state.sourceIdx == 0)
        {
            targetChainStarts = ARM_CHAINS;
            fraction = 0.2f;
        }
        else if (__state.sourceIdx == 1)
        {
            targetChainStarts = ARM_CHAINS;
            fraction = 0.25f;
        }
        else
        {
            targetChainStarts = LEG_CHAINS;
            // Index 2 is the only one that feeds the leg chains.
            fraction = 0.25f;
        }

        var titaniumChains = GetTitaniumChains(__instance.body, targetChainStarts);
        if (titaniumChains.Count == 0) return;

        // Distribute damage across limbs in each titanium chain.
        float totalMuscleAdded = 0f;
        float totalSkinAdded = 0f;

        foreach (var chainLimbs in titaniumChains)
        {
            // Each chain takes the full fraction; it is not split between chains. Source 1 losing
            // 8 muscle gives each titanium chain 2, which is split evenly across its n limbs.
            int n = chainLimbs.Count;
            if (n == 0) continue;

            // Scaled losses (fraction of the original damage).
            float mLoss = muscleLoss * fraction;
            float sLoss = skinLoss * fraction;

            // Every limb in the chain gets an even share.
            float muscleShare = mLoss / n;
            float skinShare = sLoss / n;

            for (int i = 0; i < n; i++)
            {
                Limb l = chainLimbs[i];
                if (muscleShare > 0) l.muscleHealth -= muscleShare;
                if (skinShare > 0) l.skinHealth -= skinShare;
            }
            // The refund is the sum over chains, so total health is kept. With both arm chains
            // titanium, source 0 gets 40% of its loss back.
            totalMuscleAdded += Mathf.Max(0f, mLoss);
            totalSkinAdded += Mathf.Max(0f, sLoss);
        }

        // Refund the source so it doesn't lose the redirected portion.
        __instance.muscleHealth += totalMuscleAdded;
        __instance.skinHealth += totalSkinAdded;
    }
}
