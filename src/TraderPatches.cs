/*
 * Harmony patches change how traders react to threats, swings and hugs. The threaten prefix
 * returns false, so its own dice roll replaces the game's method entirely. The swing and hug
 * patches let the original run and then correct its effects. Both pass data from prefix to postfix
 * through a Harmony __state object: limb health snapshots for swings, and for hugs the body's mood
 * plus a success flag worked out in advance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Threatening a trader: reputation drops, guns and scrap limbs/eyes make the
/// threat more convincing, and a failed threat turns the trader hostile.
/// </summary>
[HarmonyPatch(typeof(TraderScript), "Threaten")]
internal static class TraderThreatenPatch
{
    static bool Prefix(TraderScript __instance)
    {
        Body body = TraderReactions.ResolveBody(__instance);
        // Reputation is cut before the success check below, so a threat can succeed on reputation
        // alone only if it was above 100 beforehand: 120 becomes 36, which passes the 30
        // threshold.
        __instance.reputation *= 0.3f;
        if (body != null)
            Vitals.Apply(body, 0f, 0f, DeusEstMachina.AbsolvesDeath(body) ? 0f : 5f, -5f, 0f, 0f);

        float roll = Random.value;
        // A gun in hand pulls the roll a quarter of the way toward 1, so a roll of 0.4 becomes
        // 0.55.
        if (body != null && body.HoldingItem(body.handSlot) && body.GetItem(body.handSlot).Stats.HasTag("gun"))
            roll = Mathf.Lerp(roll, 1f, 0.25f);

        // Nervous traders are intimidated by scrap limbs and extra eyes.
        float intimidation = 0f;
        if (__instance.character == 0 && body != null)
        {
            // Example: two scrap limbs and one eye give 0.2 + 0.4 = 0.6, so any nonzero roll
            // clears the 0.6 success line. Any positive intimidation also lifts the reputation
            // requirement below.
            intimidation = 0.1f * TraderReactions.CountKind(body, "scrap") + 0.4f * TraderReactions.EyeCount(body);
            roll += intimidation;
        }
        // Character 2 halves the roll after all bonuses, so its roll stays at or below 0.5 and
        // never reaches the success branch. It warns only when the roll before halving exceeded
        // 0.6.
        if (__instance.character == 2) roll *= 0.5f;

        bool canSucceed = __instance.reputation > 30f || intimidation > 0f;
        if (roll > 0.6f && canSucceed)
        {
            __instance.talker.Talk(Locale.GetCharacter("traderthreatensuccess", __instance.character), null, false, false);
            Traverse freeAmount = Traverse.Create(__instance).Field("freeAmount");
            // Random.Range with int bounds excludes the upper one, so this adds 2 or 3 to the
            // private freeAmount field, reached through Traverse.
            freeAmount.SetValue(freeAmount.GetValue<int>() + Random.Range(2, 4));
            __instance.UpdateScreen();
        }
        else if (roll > 0.3f)
        {
            __instance.talker.Talk(Locale.GetCharacter("traderwarning", __instance.character), null, false, false);
            __instance.UpdateScreen();
        }
        else
        {
            // Rolls of 0.3 or below set hostility straight to 100 without any speech.
            __instance.hostility = 100f;
        }
        // Returning false skips the game's own Threaten, so the code above is the whole behaviour.
        return false;
    }
}

/// <summary>
/// Scrap prosthetic limbs of the local player take half the muscle and skin
/// damage from a trader's swing.
/// </summary>
[HarmonyPatch(typeof(TraderScript), "Swing")]
class TraderScrapDamageResistPatch
{
    static void Prefix(out State __state)
    {
        __state = new State();
        Body body = PlayerCamera.main?.body;
        if (body?.limbs == null) return;

        List<Snap> snaps = null;
        foreach (Limb limb in body.limbs)
        {
            ProstheticLimb prosthetic = limb?.GetComponent<ProstheticLimb>();
            // Only limbs whose ProstheticLimb kindId is "scrap" are snapshotted. The list stays
            // null when there are none, and the postfix treats that as nothing to do.
            if (prosthetic == null || prosthetic.kindId != "scrap") continue;
            if (snaps == null) snaps = new List<Snap>();
            snaps.Add(new Snap { limb = limb, muscle = limb.muscleHealth, skin = limb.skinHealth });
        }
        __state.snaps = snaps;
    }

    static void Postfix(State __state)
    {
        if (__state?.snaps == null) return;
        float keep = 0.5f;
        foreach (Snap snap in __state.snaps)
        {
            // The limb may have been destroyed during the swing, so stale snapshots are skipped.
            if (snap.limb == null) continue;
            // Only losses are scaled; a gain during the swing is left as is. Example: muscle at
            // 100 before and 60 after is set back to 100 − 40 × 0.5 = 80.
            if (snap.limb.muscleHealth < snap.muscle)
                snap.limb.muscleHealth = snap.muscle - (snap.muscle - snap.limb.muscleHealth) * keep;
            if (snap.limb.skinHealth < snap.skin)
                snap.limb.skinHealth = snap.skin - (snap.skin - snap.limb.skinHealth) * keep;
        }
    }

    private class Snap
    {
        public Limb limb;
        public float muscle;
        public float skin;
    }

    private class State
    {
        public List<Snap> snaps;
    }
}

/// <summary>
/// A hug from a body that death cannot claim leaves its mood untouched and,
/// if the hug would succeed, crushes every trader but the refined one.
/// </summary>
[HarmonyPatch(typeof(TraderScript), "TryHug")]
internal static class TraderHugPatch
{
    private const int CharNervous = 0;
    private const int CharRefined = 1;
    private const int CharDune = 2;
    private const float DeadHealth = 150f;

    static void Prefix(TraderScript __instance, out Watch __state)
    {
        __state = new Watch();
        Body body = TraderReactions.ResolveBody(__instance);
        // For bodies that AbsolvesDeath rejects, __state.body stays null. The postfix then does
        // nothing and the game's hug runs unchanged.
        if (body == null || !DeusEstMachina.AbsolvesDeath(body)) return;
        __state.body = body;
        __state.happiness = body.happiness;
        __state.trauma = body.traumaAmount;
        // Success is predicted before the original runs: reputation must be at least
        // minHugReputation and dirtyness at most 50. Because it is fixed here, anything the hug
        // itself changes cannot affect it.
        __state.wouldSucceed = !(__instance.reputation < __instance.minHugReputation) && !(body.dirtyness > 50f);
    }

    static void Postfix(TraderScript __instance, Watch __state)
    {
        if (__state == null || __state.body == null) return;
        // Whatever the original hug did to happiness and trauma is undone by writing back the
        // values saved in the prefix.
        __state.body.happiness = __state.happiness;
        __state.body.traumaAmount = __state.trauma;
        if (!__state.wouldSucceed) return;
        if (__instance.character == CharRefined) return;

        BuildingEntity building = __instance.GetComponent<BuildingEntity>();
        // Buildings below 200 health are left alone. Otherwise health is set to DeadHealth and a
        // bone-break sound plays at the trader's position.
        if (building == null || building.health < 200f) return;
        building.health = DeadHealth;
        Sound.Play("BoneBreak", (Vector2)__instance.transform.position, false, true, null, 1f, 1f, false, false);
        ProstheticsPlugin.Log?.LogInfo(string.Format("[Deus] embrace killed trader (character {0})", __instance.character));
    }

    private class Watch
    {
        public Body body;
        public float happiness;
        public float trauma;
        public bool wouldSucceed;
    }
}
