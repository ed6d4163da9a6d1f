/*
 * Three OnUse prefixes, on Openable, BioTerminalScript and ScrapEaterScript, let the local
 * player's hacking arm open these objects. Each finds the best powered arm, scales the base cost
 * by battery size, and spends it with TryConsume. It then either hands the object to
 * GallanixMPBridge or unlocks it here, and skips vanilla OnUse. With no player body, no usable arm
 * or too little charge, the prefix returns true and the game handles the use as normal. Costs are
 * compared with, and taken from, the arm's condition value.
 */
using HarmonyLib;
using UnityEngine;

// Hacking arm verbs: opening locks, keypads, blood terminals and scrap eaters costs arm charge.
internal static class HackingRuntime {
    /// <summary>
    /// Base costs are in the arm's condition units and are doubled for small batteries by
    /// ScaleCostForBattery.
    /// </summary>
    public const float CostLockpick = 0.1f;
    public const float CostKeypad = 0.15f;
    public const float CostBlood = 0.67f;
    public const float CostScrapEater = 0.5f;

    // Powered hacking arm on either arm slot with the most charge, or default (invalid).
    public static AugmentHandle FindUsableArm(Body body) {
        var best = default(AugmentHandle);
        // Starting at -1 lets the first valid arm win even at zero charge.
        float bestCond = -1f;
        if (body?.slots == null) return best;

        // Only slots 0 and 1 are checked; on equal charge the earlier slot stays, since the test
        // is strict.
        for (int i = 0; i <= 1 && i < body.slots.Length; i++) {
            var h = AugmentLookup.ForSlotChain(body.slots[i], "augment_hacking");
            if (!h.IsValid || !h.IsHackingPowered()) continue;
            float c = h.GetCondition("augment_hacking");
            if (c > bestCond) { best = h; bestCond = c; }
        }
        return best;
    }

    // Small batteries (max charge 50 or less) pay double.
    public static float ScaleCostForBattery(AugmentHandle h, float baseCostMedium) {
        float batt = h.GetBatteryMax("augment_hacking");
        // Example: a keypad costs 0.3 with a max charge of 50, and 0.15 with 100.
        return batt <= 50f ? baseCostMedium * 2f : baseCostMedium;
    }

    public static bool TryConsume(Body body, AugmentHandle h, float cost, string thingName) {
        if (!h.IsValid) return false;
        float cur = h.GetCondition("augment_hacking");
        // The 0.0001 slack stops float rounding from refusing an exact balance, such as 0.1499999
        // against 0.15.
        if (cur + 0.0001f < cost) {
            PlayerCamera.main?.DoAlert(ModLocale.F("alert.not_enough_energy_to_hack", thingName), false);
            return false;
        }

        // The slack above can leave cur - cost slightly below zero, hence the clamp.
        float after = Mathf.Max(0f, cur - cost);
        // Charge is spent before the unlock runs or is handed to GallanixMPBridge.
        h.SetConditionAndSync("augment_hacking", after, body);
        AugmentSfx.Play("hack");
        return true;
    }

    // Marks the building unlocked and breaks it open.
    public static void AutoUnlockOpenable(Openable o) {
        if (o == null) return;
        var b = o.GetComponent<BuildingEntity>();
        if (b != null) {
            CrateUnlockDrop.MarkUnlocked(b);
            b.health = 0f;
        }
    }

    public static void AutoUnlockBioTerminal(BioTerminalScript t) {
        if (t == null) return;
        var b = t.GetComponent<BuildingEntity>();
        // Doors with id reinforceddoor within radius 6 of the terminal are backgroundified along
        // with it.
        if (b != null) b.Backgroundify();
        Sound.Play("beep", t.transform.position);
        foreach (var col in Physics2D.OverlapCircleAll((Vector2)t.transform.position, 6f)) {
            if (col != null && col.TryGetComponent<BuildingEntity>(out var door) && door.id == "reinforceddoor") door.Backgroundify();
        }
    }

    public static void AutoUnlockScrapEater(ScrapEaterScript s) {
        if (s == null) return;
        s.scrapAmount = ScrapEaterScript.target;
        var b = s.build ?? s.GetComponent<BuildingEntity>();
        if (b != null) b.Backgroundify();
        Sound.Play("beep", s.transform.position);
        // This is the same door sweep as the terminal's, but only within radius 2.
        foreach (var col in Physics2D.OverlapCircleAll((Vector2)s.transform.position, 2f)) {
            if (col != null && col.TryGetComponent<BuildingEntity>(out var door) && door.id == "reinforceddoor") door.Backgroundify();
        }
    }
}

[HarmonyPatch(typeof(Openable), "OnUse")]
internal class HackingOpenablePatch {
    static bool Prefix(Openable __instance) {
        if (__instance == null) return true;
        // Instant-open objects are left to the game and cost no charge.
        if (__instance.instantOpen) return true;

        var body = PlayerCamera.main?.body;
        if (body == null) return true;

        var h = HackingRuntime.FindUsableArm(body);
        if (!h.IsValid) return true;

        bool keypad = __instance.isKeypad;
        float baseCost = keypad ? HackingRuntime.CostKeypad : HackingRuntime.CostLockpick;
        float cost = HackingRuntime.ScaleCostForBattery(h, baseCost);
        string thing = keypad ? ModLocale.T("hack.keypad") : ModLocale.T("hack.lock");
        // When charge is short, TryConsume has already shown the alert, and the game's own OnUse
        // then runs.
        if (!HackingRuntime.TryConsume(body, h, cost, thing)) return true;

        // If GallanixMPBridge takes it, nothing is applied here, and either way vanilla OnUse is
        // skipped.
        if (GallanixMPBridge.TrySendHackOpenable(__instance.gameObject)) return false;
        HackingRuntime.AutoUnlockOpenable(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(BioTerminalScript), "OnUse")]
internal class HackingBioTerminalPatch {
    static bool Prefix(BioTerminalScript __instance) {
        if (__instance == null) return true;

        var body = PlayerCamera.main?.body;
        if (body == null) return true;

        var h = HackingRuntime.FindUsableArm(body);
        if (!h.IsValid) return true;

        float cost = HackingRuntime.ScaleCostForBattery(h, HackingRuntime.CostBlood);
        // The blood terminal costs 0.67, or 1.34 on a small battery.
        if (!HackingRuntime.TryConsume(body, h, cost, ModLocale.T("hack.blood_terminal"))) return true;

        if (GallanixMPBridge.TrySendHackBioTerminal(__instance.gameObject)) return false;
        HackingRuntime.AutoUnlockBioTerminal(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(ScrapEaterScript), "OnUse")]
internal class HackingScrapEaterPatch {
    static bool Prefix(ScrapEaterScript __instance) {
        if (__instance == null) return true;

        var body = PlayerCamera.main?.body;
        if (body == null) return true;

        var h = HackingRuntime.FindUsableArm(body);
        if (!h.IsValid) return true;

        // The base cost is 0.5, so 1.0 on a small battery.
        float cost = HackingRuntime.ScaleCostForBattery(h, HackingRuntime.CostScrapEater);
        if (!HackingRuntime.TryConsume(body, h, cost, ModLocale.T("hack.scrap_eater"))) return true;

        if (GallanixMPBridge.TrySendHackScrapEater(__instance.gameObject)) return false;
        HackingRuntime.AutoUnlockScrapEater(__instance);
        return false;
    }
}
