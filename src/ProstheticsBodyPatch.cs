using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Keeps the body on its feet for players equipped with prosthetics: while a
// body has an intact prosthetic limb, its claw health is held at full.
[HarmonyPatch(typeof(Body), "Update")]
public class ProstheticsBodyPatch
{
    // Track which bodies have a prosthetic so we can do a cheap per-frame check
    // without iterating every limb of every body.
    private static readonly Dictionary<int, int> _counts = new Dictionary<int, int>();

    public static void OnProstheticAdded(int bodyInstanceId)
    {
        // A missing key leaves c at 0, so the first add stores 1.
        _counts.TryGetValue(bodyInstanceId, out int c);
        _counts[bodyInstanceId] = c + 1;
    }

    public static void OnProstheticRemoved(int bodyInstanceId)
    {
        if (!_counts.TryGetValue(bodyInstanceId, out int c)) return;
        // Removing an unregistered body does nothing. Dropping the key at zero keeps the
        // ContainsKey check below accurate.
        if (c <= 1) _counts.Remove(bodyInstanceId);
        else _counts[bodyInstanceId] = c - 1;
    }

    // Postfix-only: set claw health after the game's own Update logic.
    static void Postfix(Body __instance)
    {
        // These run every frame for every body, before the null checks.
        ProstheticsRepairSetup.EnsureHooked();
        ProstheticsLoadOnReady.TryLoad(__instance);

        if (__instance == null || __instance.limbs == null) return;
        // Bodies keyed by instance id with no registered prosthetic skip the limb scan.
        if (!_counts.ContainsKey(__instance.GetInstanceID())) return;

        for (int i = 0; i < __instance.limbs.Length; i++)
        {
            Limb l = __instance.limbs[i];
            // A dismembered prosthetic does not count. One intact prosthetic is enough.
            if (l != null && !l.dismembered && l.GetComponent<ProstheticLimb>() != null)
            {
                __instance.clawHealth = 100f;
                return;
            }
        }
    }
}
