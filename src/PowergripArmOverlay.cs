using System;
using System.Linq;
using UnityEngine;

// Powergrip overlay placed on the hand limb of an arm, with an F/B texture
// picked from the limb's name.
internal static class PowergripArmOverlay
{
    public static Texture2D FrontTex;
    public static Texture2D BackTex;

    // Child name shared by Apply and Remove.
    const string OverlayGoName = "PowergripArmOverlay";

    /// <summary>
    /// A null sprite keeps the texture already loaded.
    /// </summary>
    public static Sprite FrontSprite { set { if (value != null) FrontTex = value.texture; } }
    public static Sprite BackSprite { set { if (value != null) BackTex = value.texture; } }

    /// <summary>Place a Powergrip overlay on a replaced arm. Removes any existing.
    /// Needs at least one texture; a missing side falls back to the other.</summary>
    public static void Apply(Limb armLimb)
    {
        if (armLimb == null) return;
        if (FrontTex == null && BackTex == null) return;

        // Resolve to the hand limb — handles Up/DownArm splits.
        var downArm = ResolveHand(armLimb);
        if (downArm == null) return;

        // Clears any earlier overlay first, so repeated Apply leaves exactly one.
        Remove(armLimb);

        var srDownArm = downArm.GetComponent<SpriteRenderer>();
        if (srDownArm == null || srDownArm.sprite == null) return;

        var tex = PickTexForHand(downArm);
        if (tex == null) return;

        var src = srDownArm.sprite;
        float ppu = src.pixelsPerUnit;
        // Normalises the source pivot, e.g. pivot (16,8) on a 32x16 rect gives (0.5,0.5). With the
        // same ppu, the overlay lines up with the limb sprite. A zero-size rect falls back to
        // centre.
        Vector2 pivotNorm = (src.rect.width > 0f && src.rect.height > 0f)
            ? new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height)
            : new Vector2(0.5f, 0.5f);

        var sprite = Sprite.Create(tex,
            new Rect(0, 0, tex.width, tex.height),
            pivotNorm, ppu);

        var go = new GameObject(OverlayGoName);
        // Parented without keeping world position, with an identity local transform, so the
        // overlay follows the hand exactly.
        go.transform.SetParent(downArm.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingLayerID = srDownArm.sortingLayerID;
        // Sort order is based on armLimb, not the resolved hand.
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(srDownArm, armLimb);
        // Flips are copied once, so the overlay matches the limb's facing only at Apply time.
        sr.flipX = srDownArm.flipX;
        sr.flipY = srDownArm.flipY;
    }

    /// <summary>Remove a previously-applied Powergrip overlay. Idempotent.</summary>
    public static void Remove(Limb armLimb)
    {
        if (armLimb == null) return;
        var downArm = ResolveHand(armLimb);
        if (downArm == null) return;
        // Removes every child with the overlay name, not just the first.
        for (int c = downArm.transform.childCount - 1; c >= 0; c--)
        {
            var child = downArm.transform.GetChild(c);
            if (child != null && child.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    static Texture2D PickTexForHand(Limb handLimb)
    {
        string name = handLimb.gameObject.name ?? "";
        // Case-insensitive suffix, e.g. "HandF" or "handb".
        bool isF = name.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool isB = name.EndsWith("B", StringComparison.OrdinalIgnoreCase);
        // Fall back across textures rather than returning null: a hand that is
        // neither F nor B and has only one texture loaded would otherwise be
        // skipped entirely.
        if (isF) return FrontTex ?? BackTex;
        if (isB) return BackTex ?? FrontTex;
        return FrontTex ?? BackTex;
    }

    static Limb ResolveHand(Limb armLimb)
    {
        // The first hand-named limb in the downstream chain; the arm itself
        // when there is none.
        Limb hand = armLimb;
        foreach (var l in ProstheticLimb.GetDownstreamChain(armLimb))
        {
            if (l == null) continue;
            if (l.gameObject.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hand = l;
                break;
            }
        }
        return hand;
    }
}
