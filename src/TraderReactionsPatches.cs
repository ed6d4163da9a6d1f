/*
 * Two Harmony patches apply the cybernetic checks to traders: one swaps the localized meet lines
 * for a single cybernetic remark, and the other adjusts a trader's reputation after it meets the
 * player. The greeting uses the local camera's body, while the reputation change uses the trader's
 * resolved body.
 */
using System.Collections.Generic;
using HarmonyLib;

/// <summary>Cybernetic remarks replace the generic trader meet lines when one applies.</summary>
[HarmonyPatch(typeof(Locale), nameof(Locale.GetCharacter), new[] { typeof(string), typeof(int) })]
internal static class TraderGreetingPatch
{
    static bool Prefix(string str, int chr, ref List<string> __result)
    {
        if (str == null || !str.StartsWith("tradermeet", System.StringComparison.Ordinal))
            return true;

        var body = PlayerCamera.main?.body;
        if (body == null)
            return true;

        var greeting = TraderReactions.GreetingFor(chr, body);
        if (greeting == null)
            return true;

        // Returning false skips the original lookup, so the caller gets a one-line list.
        __result = new List<string> { greeting };
        return false;
    }
}

/// <summary>Reputation tweaks so cybernetics change trading behavior.</summary>
[HarmonyPatch(typeof(TraderScript), nameof(TraderScript.MeetPlayer))]
internal static class TraderMeetRepPatch
{
    static void Postfix(TraderScript __instance)
    {
        var body = TraderReactions.ResolveBody(__instance);
        if (body == null) return;

        if (__instance.character == 0)
        {
            int scrap = TraderReactions.CountKind(body, "scrap");
            // Each scrap limb costs 15, so two give -30; with wood sympathy each wood limb adds
            // 10, and four wood limbs also raise the freeAmount field, reached through Traverse,
            // by one.
            __instance.reputation -= 15f * scrap;

            if (TraderReactions.Trader1WoodSympathy(body))
            {
                int wood = TraderReactions.CountKind(body, "wood");
                __instance.reputation += 10f * wood;
                if (wood >= 4)
                {
                    var freeAmount = Traverse.Create(__instance).Field("freeAmount");
                    freeAmount.SetValue(freeAmount.GetValue<int>() + 1);
                }
            }
        }
        else if (__instance.character == 1)
        {
            int eyes = TraderReactions.EyeCount(body);
            int ti = TraderReactions.CountKind(body, "titanium");
            // Two eyes, one titanium limb and an RTG add 60 + 15 + 30 = 105.
            __instance.reputation += 30f * eyes + 15f * ti;
            if (TraderReactions.HasRtg(body))
                __instance.reputation += 30f;
        }
        else if (__instance.character == 2)
        {
            if (TraderReactions.HasProstheticJaw(body))
                __instance.reputation += 25f;
        }
    }
}
