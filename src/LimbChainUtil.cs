using UnityEngine;

/// <summary>
/// Classifies limbs into arm/leg chains on the front (F) or back (B) side, so
/// the two halves of a chain (arm = UpArm+Hand, leg = Thigh+Foot) can be
/// treated as one augment target.
/// </summary>
public static class LimbChainUtil
{
    /// <summary>
    /// "armF"/"armB"/"legF"/"legB" for arm and leg limb names ending in F or B,
    /// null otherwise.
    /// </summary>
    public static string GetChainId(Limb limb)
    {
        if (limb == null) return null;
        string n = limb.gameObject.name ?? "";
        // The side suffix is checked first, so names without a trailing F or B never join a chain.
        bool front = n.EndsWith("F", System.StringComparison.OrdinalIgnoreCase);
        bool back = n.EndsWith("B", System.StringComparison.OrdinalIgnoreCase);
        if (!front && !back) return null;
        // Arm is tested before leg, so a name that matches both is an arm. "HandF" gives armF,
        // "FootB" gives legB, and "Head" gives null.
        bool arm = n.StartsWith("UpArm", System.StringComparison.OrdinalIgnoreCase)
            || n.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("DownArm", System.StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("LoArm", System.StringComparison.OrdinalIgnoreCase) >= 0;
        bool leg = n.StartsWith("Thigh", System.StringComparison.OrdinalIgnoreCase)
            || n.IndexOf("Crus", System.StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("Shin", System.StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("Foot", System.StringComparison.OrdinalIgnoreCase) >= 0;
        if (arm) return front ? "armF" : "armB";
        if (leg) return front ? "legF" : "legB";
        return null;
    }

    /// <summary>
    /// True when the anchor limb of the chain (UpArmF/UpArmB/ThighF/ThighB)
    /// is intact, or is dismembered but carries a prosthetic.
    /// </summary>
    public static bool IsChainRooted(Body body, string chainId)
    {
        if (body?.limbs == null || string.IsNullOrEmpty(chainId)) return false;
        string anchorName;
        switch (chainId)
        {
            case "armF": anchorName = "UpArmF"; break;
            case "armB": anchorName = "UpArmB"; break;
            case "legF": anchorName = "ThighF"; break;
            case "legB": anchorName = "ThighB"; break;
            default: return false;
        }
        Limb anchor = body.LimbByName(anchorName);
        if (anchor == null) return false;
        // An intact anchor roots the chain; a dismembered one counts only while it carries a
        // prosthetic.
        if (!anchor.dismembered) return true;
        return anchor.GetComponent<ProstheticLimb>() != null;
    }

    /// <summary>
    /// True if any limb in anyLimb's chain carries the named augment, either
    /// as a bio-augment slot or as a mod on a prosthetic rooted at that limb.
    /// </summary>
    public static bool ChainHasAugment(Limb anyLimb, string modId)
    {
        if (anyLimb == null || string.IsNullOrEmpty(modId)) return false;
        Body body = anyLimb.body;
        if (body?.limbs == null) return false;
        string chainId = GetChainId(anyLimb);
        if (chainId == null) return false;
        foreach (Limb l in body.limbs)
        {
            if (l == null) continue;
            // The whole body is scanned and each limb is reclassified by name, so the cost grows
            // with the limb count.
            if (GetChainId(l) != chainId) continue;
            BioAugmentSlot bio = l.GetComponent<BioAugmentSlot>();
            if (bio != null && bio.HasAugment(modId)) return true;
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            // Prosthetic mods are read only on the limb the prosthetic is rooted at.
            if (pl == null || pl.rootLimb != l) continue;
            if (pl.FindModSlot(modId) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The thigh (ThighF/ThighB) of the leg chain legLimb belongs to, or null
    /// when legLimb isn't a leg limb.
    /// </summary>
    public static Limb ResolveThighLimb(Limb legLimb)
    {
        if (legLimb == null) return null;
        string chain = GetChainId(legLimb);
        // Arm limbs and unclassified limbs give null.
        if (chain != "legF" && chain != "legB") return null;
        return legLimb.body?.LimbByName(chain == "legF" ? "ThighF" : "ThighB");
    }
}
