/*
 * Inspects a body's prosthetic limbs, eye sockets and torso augments to produce trader greeting
 * lines and the counts used for reputation changes. GreetingFor picks a localized line for each
 * trader character through a fixed priority of checks, and returns null when nothing applies. The
 * small query helpers are shared with the trader patches.
 */
using HarmonyLib;

/// <summary>
/// Trader remarks about the player's cybernetics (limb kinds, eyes, jaw, RTG).
/// </summary>
internal static class TraderReactions
{
    /// <summary>
    /// Only these four limb roots are counted, so CountKind ranges from 0 to 4 for any kind.
    /// </summary>
    static readonly string[] RootNames = { "UpArmF", "UpArmB", "ThighF", "ThighB" };

    internal static int CountKind(Body body, string kind)
    {
        if (body?.limbs == null) return 0;
        int n = 0;
        foreach (var name in RootNames)
        foreach (var limb in body.limbs)
        {
            if (limb == null || limb.gameObject.name != name) continue;
            var pl = limb.GetComponent<ProstheticLimb>();
            if (pl != null && pl.kindId == kind) n++;
            // Only the first limb with each root name is checked; the break moves on to the next
            // name.
            break;
        }
        return n;
    }

    internal static int EyeCount(Body body)
    {
        // The first limb entry is treated as the head; a head without a ProstheticEye gives 0
        // eyes.
        var head = body?.limbs != null && body.limbs.Length > 0 ? body.limbs[0] : null;
        return head?.GetComponent<ProstheticEye>()?.SocketsInstalled ?? 0;
    }

    internal static bool HasRtg(Body body)
    {
        var torso = TorsoAugmentOps.Get(body);
        return torso != null && torso.SlotOf("augment_rtg") >= 0;
    }

    internal static bool HasProstheticJaw(Body body)
    {
        if (body?.limbs == null) return false;
        foreach (var limb in body.limbs)
            if (limb != null && limb.isHead && limb.GetComponent<ProstheticLimb>() != null)
                return true;
        return false;
    }

    /// <summary>Trader 0 tolerates wooden limbs as long as there is no scrap and fewer than two eyes.</summary>
    internal static bool Trader1WoodSympathy(Body body) =>
        CountKind(body, "wood") > 0 && CountKind(body, "scrap") == 0 && EyeCount(body) < 2;

    internal static bool HasNonWoodProsthetic(Body body)
    {
        if (body?.limbs == null) return false;
        foreach (var limb in body.limbs)
        {
            var pl = limb != null ? limb.GetComponent<ProstheticLimb>() : null;
            if (pl != null && pl.kindId != "wood")
                return true;
        }
        // With no non-wood prosthetic limb, installed eye sockets still count.
        return EyeCount(body) > 0;
    }

    /// <summary>The trader's focused body in multiplayer, otherwise the local player's body.</summary>
    internal static Body ResolveBody(TraderScript trader)
    {
        var focused = GallanixMPBridge.GetTraderFocusedBody(trader);
        return focused ?? PlayerCamera.main?.body;
    }

    internal static string GreetingFor(int character, Body body)
    {
        int scrap = CountKind(body, "scrap");
        int eyes = EyeCount(body);

        switch (character)
        {
            case 0:
                // Shock wins first; the wood sympathy check then needs no scrap and fewer than two
                // eyes, so 4 wood, 0 scrap and 1 eye gives wood_full, while 1 wood gives
                // wood_some.
                if (eyes >= 2 || scrap >= 3)
                    return ModLocale.T("trader.shock");
                if (Trader1WoodSympathy(body))
                    return CountKind(body, "wood") >= 4
                        ? ModLocale.T("trader.wood_full")
                        : ModLocale.T("trader.wood_some");
                if (scrap > 0 || eyes > 0)
                    return ModLocale.T("trader.scared");
                return null;
            case 2:
                // A jaw outranks wood or scrap limbs, which in turn outrank any other prosthetic
                // or eye.
                if (HasProstheticJaw(body))
                    return ModLocale.T("trader.dune_jaw");
                if (CountKind(body, "wood") > 0 || scrap > 0)
                    return ModLocale.T("trader.dune_little_meat");
                if (HasNonWoodProsthetic(body))
                    return ModLocale.T("trader.dune_computer");
                return null;
            case 1:
                // Checked in the order RTG, eyes, titanium, scrap, wood; the first match decides
                // the line.
                if (HasRtg(body))
                    return ModLocale.T("trader.milky_rtg");
                if (eyes > 0)
                    return ModLocale.T("trader.milky_eyes");
                if (CountKind(body, "titanium") > 0)
                    return "Impressive....";
                if (scrap > 0)
                    return ModLocale.T("trader.milky_scrap");
                if (CountKind(body, "wood") > 0)
                    return ModLocale.T("trader.milky_wood");
                return null;
            default:
                return null;
        }
    }
}
