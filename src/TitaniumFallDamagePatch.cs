using HarmonyLib;


// Two active titanium thigh prosthetics cancel a limb's impact damage
// outright; with one, leg limbs take half the force. Ragdolled bodies are
// left to the original.
[HarmonyPatch(typeof(Limb), nameof(Limb.ImpactDamage))]
internal class TitaniumFallDamagePatch {
    private static bool Prefix(Limb __instance, ref float force) {
        if (__instance?.body == null) return true;
        // A private field read through reflection. A positive value means the body is ragdolled.
        float timeRagdolled = (float)_timeRagdolledField.GetValue(__instance.body);
        if (timeRagdolled > 0f) return true; // in ragdoll — skip damping
        int titaniumLegs = TitaniumLegRules.CountTitaniumThighs(__instance.body);
        // Returning false skips the original, so no impact damage at all.
        if (titaniumLegs >= 2) return false; // suppress the ImpactDamage call entirely
        // Only leg limbs are halved, for example force 20 becomes 10. Other limbs take full force.
        if (titaniumLegs == 1 && __instance.isLegLimb) force *= 0.5f; // one leg: leg limbs take half
        return true;
    }

    private static System.Reflection.FieldInfo _timeRagdolledField =
        AccessTools.Field(typeof(Body), "timeRagdolled");
}
