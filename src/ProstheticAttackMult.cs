using HarmonyLib;

/// <summary>
/// Combined main-hand attack multiplier: product of the wood, titanium,
/// powergrip and wet-degraded factors.
/// </summary>

static class ProstheticAttackMult
{
    /// <summary>
    /// This only combines the four factors. Each Attack patch still applies its own factor
    /// separately.
    /// </summary>
    public static float For(Body b) => WoodArmDigDebuffPatch.Factor(b) * TitaniumArmDamagePatch.Factor(b)
        * PowergripDamagePatch.Factor(b) * WetDegradedArmDamagePatch.Factor(b);
}
