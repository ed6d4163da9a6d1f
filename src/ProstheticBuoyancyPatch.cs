/*
 * After each LiquidAffect physics step, a buoyancy delta is chosen for the limb: the Kind of an
 * attached ProstheticLimb, or else a vanilla prosthetic item id. While the limb's block has water,
 * that delta is added to the upward velocity of its Rigidbody2D.
 */
using HarmonyLib;
using UnityEngine;

// After LiquidAffect.FixedUpdate, pushes limbs with a prosthetic up or down while they are in water.
[HarmonyPatch(typeof(LiquidAffect), "FixedUpdate")]
internal class ProstheticBuoyancyPatch
{
    // Only patch when FluidManager.WaterInfo(Vector2Int) returns (float, float, int).
    private static bool Prepare()
    {
        // When Prepare returns false, Harmony skips the patch, so the Item1 read in Postfix only
        // runs against a WaterInfo of the expected shape.
        var wi = AccessTools.Method(typeof(FluidManager), "WaterInfo",
            new[] { typeof(Vector2Int) });
        return wi != null && wi.ReturnType == typeof(System.ValueTuple<float, float, int>);
    }

    // Buoyancy change for the vanilla prosthetic items.
    public static float VanillaBuoyancy(string itemId) => itemId switch
    {
        "steelprosthesis" => -1.40f,
        "peo"             => -0.55f,
        "peglimb"         =>  0.50f,
        _                 =>  0.00f,
    };

    private static void Postfix(LiquidAffect __instance)
    {
        Limb limb = __instance.GetComponent<Limb>();
        if (limb == null) return;

        ProstheticLimb ps = limb.GetComponent<ProstheticLimb>();
        // For example, an attached steelprosthesis gives -1.40, so each fixed step in water takes
        // 1.4 off vertical velocity; a dismembered limb gets 0 and does nothing.
        float delta = ps != null
            ? ps.Kind.buoyancyDelta
            : (!limb.dismembered && limb.prostheticInfo.hasProsthetic
                ? VanillaBuoyancy(limb.prostheticInfo.itemId)
                : 0f);

        if (delta == 0f) return;

        Vector2Int blockPos = WorldGeneration.world.WorldToBlockPos(__instance.transform.position);
        // A first tuple value of zero or below returns here, so only blocks where it is positive
        // move the limb.
        if (FluidManager.main.WaterInfo(blockPos).Item1 <= 0f) return;

        var rb = __instance.GetComponent<Rigidbody2D>();
        // The velocity change is applied only to dynamic bodies that are being simulated.
        if (rb != null && rb.simulated && rb.bodyType == RigidbodyType2D.Dynamic)
            rb.velocity += Vector2.up * delta;
    }
}
