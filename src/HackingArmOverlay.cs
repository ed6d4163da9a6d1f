/*
 * Puts a hacking-arm texture over the hand of an arm limb, copying the hand sprite's
 * pixels-per-unit, normalized pivot, sorting layer and flips so the two line up. The setters keep
 * only each sprite's texture, and Apply builds a full-texture sprite on each call. The hand is
 * found by name in the limb's downstream chain, and the texture is chosen from that hand's name
 * suffix.
 */
using System;
using UnityEngine;

// Thin SpriteRenderer overlay child of a hand/arm limb — never paints the hand's own renderer.
// Rebuilds get fresh Sprite shells but reuse the cached textures.
internal static class HackingArmOverlay {
    public static Texture2D FrontTex;
    public static Texture2D BackTex;

    const string OverlayGoName = "HackingArmOverlay";

    public static Sprite FrontSprite { set { if (value != null) FrontTex = value.texture; } }
    public static Sprite BackSprite { set { if (value != null) BackTex = value.texture; } }

    /// <summary>Replaces any existing overlay on the resolved hand.</summary>
    public static void Apply(Limb armLimb) {
        if (armLimb == null) return;
        if (FrontTex == null && BackTex == null) return;

        var hand = ResolveHand(armLimb);
        if (hand == null) return;

        // Earlier overlays are cleared first so repeated Apply calls don't stack children.
        Remove(armLimb);

        var baseSr = hand.GetComponent<SpriteRenderer>();
        if (baseSr == null || baseSr.sprite == null) return;

        var tex = PickTexForHand(hand);
        if (tex == null) return;

        var baseSprite = baseSr.sprite;
        float ppu = baseSprite.pixelsPerUnit;
        Vector2 pivotNorm;
        // The pivot is normalized, so it still applies to a texture of another size: pivot (8, 4)
        // in a 16×16 rect gives (0.5, 0.25).
        if (baseSprite.rect.width > 0f && baseSprite.rect.height > 0f)
            pivotNorm = new Vector2(baseSprite.pivot.x / baseSprite.rect.width, baseSprite.pivot.y / baseSprite.rect.height);
        else
            pivotNorm = new Vector2(0.5f, 0.5f);

        var overlaySprite = Sprite.Create(tex,
            new Rect(0f, 0f, tex.width, tex.height),
            pivotNorm, ppu);

        var go = new GameObject(OverlayGoName);
        // A local identity transform under the hand makes the overlay follow the hand's position,
        // rotation and scale.
        go.transform.SetParent(hand.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = overlaySprite;
        sr.sortingLayerID = baseSr.sortingLayerID;
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(baseSr, armLimb);
        sr.flipX = baseSr.flipX;
        sr.flipY = baseSr.flipY;
    }

    public static void Remove(Limb armLimb) {
        if (armLimb == null) return;
        var hand = ResolveHand(armLimb);
        if (hand == null) return;

        // Every child with the overlay name is removed, which also covers duplicates.
        for (int i = hand.transform.childCount - 1; i >= 0; i--) {
            var child = hand.transform.GetChild(i);
            if (child != null && child.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    static Texture2D PickTexForHand(Limb handLimb) {
        var name = handLimb.gameObject.name ?? "";
        bool front = name.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool back = name.EndsWith("B", StringComparison.OrdinalIgnoreCase);
        // The suffix F or B is read ignoring case, and a missing texture falls back to the other
        // one, so HandB with only FrontTex uses FrontTex.
        if (front) return FrontTex ?? BackTex;
        if (back) return BackTex ?? FrontTex;
        return FrontTex ?? BackTex;
    }

    // First Hand-named limb in the arm's chain, else the arm itself.
    static Limb ResolveHand(Limb armLimb) {
        Limb hand = armLimb;
        foreach (var limb in ProstheticLimb.GetDownstreamChain(armLimb)) {
            // The match is a case-insensitive substring test, not an exact name.
            if (limb != null && limb.gameObject.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0) {
                hand = limb;
                break;
            }
        }
        return hand;
    }
}
