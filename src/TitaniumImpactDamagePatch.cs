using HarmonyLib;
using UnityEngine;

// Reduces bullet/impact muscle and skin damage to titanium-equipped limbs by 70%.
[HarmonyPatch(typeof(Limb), "ImpactDamage")]
internal class TitaniumImpactDamagePatch
{
    private const float Factor = 0.3f;

    private struct PreState { public bool active; public float muscle; public float skin; }

    private static void Prefix(Limb __instance, out PreState __state)
    {
        var p = __instance.GetComponent<ProstheticLimb>();
        bool active = p != null && p.kindId == "titanium";
        __state = new PreState { active = active, muscle = __instance.muscleHealth, skin = __instance.skinHealth };
    }

    private static void Postfix(Limb __instance, PreState __state)
    {
                if (!__state.active) return;
        // When GallanixEnabled is set, only the player camera's body gets the reduction; titanium on
        // other bodies takes full damage.
        if (ProstheticsPlugin.GallanixEnabled && __instance.body != PlayerCamera.main?.body) return;

        // Only 30% of the loss is kept. Muscle 80 hit down to 50 becomes 80 - 30 * 0.3 = 71,
        // floored at 1.
        if (__instance.muscleHealth < __state.muscle)
            __instance.muscleHealth = Mathf.Max(1f, __state.muscle - (__state.muscle - __instance.muscleHealth) * Factor);
        if (__instance.skinHealth < __state.skin)
            __instance.skinHealth = Mathf.Max(1f, __state.skin - (__state.skin - __instance.skinHealth) * Factor);
        // Records the values left after the reduction in _lastSeenMuscle and _lastSeenSkin.
        var prosth = __instance.GetComponent<ProstheticLimb>();
        if (prosth != null)
        { prosth._lastSeenMuscle = __instance.muscleHealth; prosth._lastSeenSkin = __instance.skinHealth; }
    }
}
