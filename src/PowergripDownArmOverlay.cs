using System;
using UnityEngine;

// Powergrip overlay placed on the down-arm limb of an arm, with an F/B texture
// picked from the limb's name.
internal static class PowergripDownArmOverlay
{
    public static Texture2D FrontTex;
    public static Texture2D BackTex;

    // Child name shared by Apply and Remove.
    const string OverlayGoName = "PowergripDownArmOverlay";

    // A null sprite leaves the texture already loaded in place.
    public static Sprite FrontSprite { set { if (value != null) FrontTex = value.texture; } }
    public static Sprite BackSprite { set { if (value != null) BackTex = value.texture; } }

    /// <summary>Place a Powergrip overlay on a replaced arm. Needs at least one
    /// texture; a missing side falls back to the other.</summary>
    public static void Apply(Limb armLimb)
    {
        if (armLimb == null) return;
        if (FrontTex == null && BackTex == null) return;
        // Unlike the hand overlay, there is no fallback. Without a "DownArm" limb in the chain, no
        // overlay is placed.
        var downArmLimb = ResolveDownArm(armLimb);
        if (downArmLimb == null) return;

        // Clears any earlier overlay first, so repeated Apply leaves exactly one.
        Remove(armLimb);

        var srDownArm = downArmLimb.GetComponent<SpriteRenderer>();
        if (srDownArm == null || srDownArm.sprite == null) return;

        var tex = PickTexFor(downArmLimb);
        if (tex == null) return;

        var src = srDownArm.sprite;
        float ppu = src.pixelsPerUnit;
        // Normalises the source pivot, e.g. pivot (10,20) on a 20x40 rect gives (0.5,0.5).
        // Together with the same ppu, this aligns the overlay with the down-arm sprite.
        Vector2 pivotNorm = (src.rect.width > 0f && src.rect.height > 0f)
            ? new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height)
            : new Vector2(0.5f, 0.5f);
        var sprite = Sprite.Create(tex,
            new Rect(0, 0, tex.width, tex.height),
            pivotNorm, ppu);

        var go = new GameObject(OverlayGoName);
        // An identity local transform under the down-arm makes the overlay track it.
        go.transform.SetParent(downArmLimb.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingLayerID = srDownArm.sortingLayerID;
        // Sort order is computed from armLimb, not the down-arm limb.
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(srDownArm, armLimb);
        sr.flipX = srDownArm.flipX;
        sr.flipY = srDownArm.flipY;
    }

    /// <summary>Remove a previously-applied Powergrip overlay. Idempotent.</summary>
    public static void Remove(Limb armLimb)
    {
        if (armLimb == null) return;
        var downArmLimb = ResolveDownArm(armLimb);
        // With no DownArm limb, nothing is removed, which matches Apply never placing one.
        if (downArmLimb == null) return;
        // Removes every child with the overlay name, not just the first.
        for (int c = downArmLimb.transform.childCount - 1; c >= 0; c--)
        {
            var child = downArmLimb.transform.GetChild(c);
            if (child != null && child.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>Pick F or B Powergrip sprite based on the down-arm limb's gameObject.name.</summary>
    static Texture2D PickTexFor(Limb downArmLimb)
    {
        string name = downArmLimb.gameObject.name ?? "";
        // Case-insensitive suffix, e.g. "DownArmF".
        bool isF = name.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool isB = name.EndsWith("B", StringComparison.OrdinalIgnoreCase);
        // Fall back across textures rather than returning null: a limb that is
        // neither F nor B and has only one texture loaded would otherwise be
        // skipped entirely.
        if (isF) return FrontTex ?? BackTex;
        if (isB) return BackTex ?? FrontTex;
        return FrontTex ?? BackTex;
    }

    /// <summary>The first limb in the downstream chain whose name contains
    /// "DownArm"; null when there is none.</summary>
    static Limb ResolveDownArm(Limb armLimb)
    {
        foreach (var l in ProstheticLimb.GetDownstreamChain(armLimb))
        {
            if (l == null) continue;
            if (l.gameObject.name.IndexOf("DownArm", StringComparison.OrdinalIgnoreCase) >= 0)
                return l;
        }
        return null;
    }
}
