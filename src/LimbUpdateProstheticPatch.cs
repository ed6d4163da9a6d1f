#nullable disable

using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Runs after every Limb.Update. Clamps muscle/skin directly, breaks the limb when HP hits 0.
[HarmonyPatch(typeof(Limb), "Update")]
public class LimbUpdateProstheticPatch
{
    private class State
    {
        public float muscle, skin;
        public int shrapnel;
        public bool wasBroken, isProsthetic;
    }

    /// <summary>
    /// The titanium shrapnel is zeroed before the snapshot, so for titanium the Postfix compares
    /// shrapnel against 0.
    /// </summary>
    private static void Prefix(Limb __instance, out State __state)
    {
        var ps = __instance.GetComponent<ProstheticLimb>();
        bool isMetalKind = ps != null && IsMetalKind(ps);
        if (ps != null && ps.kindId == "titanium")
        __instance.shrapnel = 0;
        // wasBroken is only set for non-metal kinds, so broken scrap and titanium limbs are not
        // re-broken every frame.
        __state = new State
        {
            muscle = __instance.muscleHealth,
            skin = __instance.skinHealth,
            shrapnel = __instance.shrapnel,
            wasBroken = ps != null && !isMetalKind && __instance.broken,
            isProsthetic = ps != null
        };
        // Head-rooted prosthetics get break, dislocation, dismemberment and shrapnel cleared every
        // frame, but their symptoms are left alone.
        if (ps != null && ps.rootLimb.name.StartsWith("Head")) {
        __instance.dislocated = false;
        __instance.broken = false;
        __instance.dismembered = false;
        __instance.shrapnel = 0;
    }
        // Skin is forced to 100 before Update so that Postfix can read Update's loss as the drop
        // below 100. The real value is already held in __state.skin.
        if (ps != null && !ps.rootLimb.name.StartsWith("Head") && NativeProsthetics.IsOurs(__instance))
        __instance.skinHealth = 100f;
    if (ps != null && !ps.rootLimb.name.StartsWith("Head")) {
        __instance.bleedAmount = 0f;
        __instance.furBloodAmount = 0f;
        __instance.infected = false;
        __instance.infectionAmount = 0f;
        __instance.pain = 0f;
        // Metal kinds (scrap/titanium) keep dislocated; all other kinds clear it.
        if (!isMetalKind) __instance.dislocated = false;
    }
}

    /// <summary>
    /// Only scrap and titanium count as metal. Metal kinds keep dislocation and skip the wasBroken
    /// re-break.
    /// </summary>
    public static bool IsMetalKind(ProstheticLimb p) =>
        p != null && (p.kindId == "scrap" || p.kindId == "titanium");

    /// <summary>
    /// Resolves to null if Limb has no "mat" field; the ?. below then skips the shader update.
    /// </summary>
    private static readonly FieldInfo SkinMatField = AccessTools.Field(typeof(Limb), "mat");

    private static void Postfix(Limb __instance, State __state)
    {
        if (!__state.isProsthetic)
        {

            return;
        }
        var ps = __instance.GetComponent<ProstheticLimb>();
        if (ps == null) return;
        if (!ps.rootLimb.name.StartsWith("Head") && NativeProsthetics.IsOurs(__instance) && !__instance.dismembered)
        {
            // A rise above 100 gives 0, so this path can only lower skin. With a saved skin of 60
            // and Update leaving 97, the result is 57, floored at 0.
            float pain = Mathf.Min(0f, __instance.skinHealth - 100f);
            __instance.skinHealth = Mathf.Max(0f, __state.skin + pain);
            // Keep the skin shader's damage value in step with skinHealth.
            if (SkinMatField?.GetValue(__instance) is Material mat)
                mat.SetFloat("_SkinDamage", 100f - __instance.skinHealth);
        }

        // If the bone was already broken before Update ran, just re-apply Break each frame.
        if (__state.wasBroken) { ps.Break(); return; }
        // Head prosthetics stop here and never hit the clamp, the floor or the break.
        if (ps != null && ps.rootLimb.name.StartsWith("Head")) return;

        // Wood shrapnel eats muscle/skin.
        if (ps.kindId == "wood" && __instance.shrapnel > __state.shrapnel)
        {
            // Each new shrapnel piece costs 2 muscle and 2 skin, so 3 new pieces cost 6 of each.
            // The count is then reset, so pieces never pile up.
            int newShrapnel = __instance.shrapnel - __state.shrapnel;
            __instance.muscleHealth -= newShrapnel * 2f;
            __instance.skinHealth -= newShrapnel * 2f;
            __instance.shrapnel = __state.shrapnel;
        }

        // Clamp any natural increase (e.g. healing items).
        if (__instance.muscleHealth > __state.muscle) __instance.muscleHealth = __state.muscle;
        if (__instance.skinHealth > __state.skin) __instance.skinHealth = __state.skin;

        // Shock: when blood oxygen is low or BP is too low, slowly restore muscle.
        var body = __instance.body;
        // Muscle comes back at 0.6 per second but never above the pre-Update value.
        if (body != null && (body.bloodOxygen <= 5f || body.bloodPressure < 20f))
            __instance.muscleHealth = Mathf.Min(__instance.muscleHealth + Time.deltaTime * 0.6f, __state.muscle);

        // Titanium: floor HP at 1.
        if (ps.kindId == "titanium")
        {
            // The floor of 1 is why titanium never breaks from HP, even apart from the kind check
            // below.
            if (__instance.muscleHealth < 1f) __instance.muscleHealth = 1f;
            if (__instance.skinHealth < 1f) __instance.skinHealth = 1f;
            // Prevent shrapnel from accumulating on titanium.
            __instance.shrapnel = 0;
        }

        // HP ran out ...break.
        if (ps.kindId != "titanium" && (__instance.muscleHealth <= 0f || __instance.skinHealth <= 0f))
        {
            // The return skips the symptom clearing on the break frame; Prefix already cleared
            // symptoms this frame.
            ps.Break();
            return;
        }
        // Keep symptoms quiet.
        if (!ps.rootLimb.name.StartsWith("Head")) {
		__instance.bleedAmount = 0f;
        __instance.furBloodAmount = 0f;
        __instance.infected = false;
        __instance.infectionAmount = 0f;
        __instance.pain = 0f;
        if (!IsMetalKind(ps)) __instance.dislocated = false;
        }
    }
}
