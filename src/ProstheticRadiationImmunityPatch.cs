/*
 * The prefix walks the body's limbs and saves muscle, skin and pain for each prosthetic, keyed by
 * Limb. The postfix copies every saved entry back and empties the dictionary.
 */
using System.Collections.Generic;
using HarmonyLib;

// Prevents Body.HandleRadiationSickness from changing the health and pain of non-head prosthetic limbs.
// A static _saved dictionary holds the snapshot taken before the original method runs.
[HarmonyPatch(typeof(Body), "HandleRadiationSickness")]
internal class ProstheticRadiationImmunityPatch
{
    private struct SavedHp { public float muscle, skin, pain; }
    private static readonly Dictionary<Limb, SavedHp> _saved = new Dictionary<Limb, SavedHp>();

    private static void Prefix(Body __instance)
    {
        // Clearing first drops any entries left by an earlier call, so only this body's limbs are
        // restored.
        _saved.Clear();
        if (__instance.limbs == null) return;
        foreach (Limb limb in __instance.limbs)
        {
            if (limb == null) continue;
            ProstheticLimb ps = limb.GetComponent<ProstheticLimb>();
            if (ps == null) continue;
            // Only head-rooted prosthetics are skipped; a prosthetic with a null rootLimb is still
            // saved.
            if (ps.rootLimb != null && ps.rootLimb.isHead) continue;
            _saved[limb] = new SavedHp
            {
                muscle = limb.muscleHealth,
                skin   = limb.skinHealth,
                pain   = limb.pain
            };
        }
    }

    private static void Postfix()
    {
        foreach (KeyValuePair<Limb, SavedHp> kvp in _saved)
        {
            kvp.Key.muscleHealth = kvp.Value.muscle;
            kvp.Key.skinHealth   = kvp.Value.skin;
            kvp.Key.pain         = kvp.Value.pain;
        }
        // Clearing after the restore keeps no Limb references until the next call.
        _saved.Clear();
    }
}
