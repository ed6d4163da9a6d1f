/*
 * Adds a child sprite with a Powersteps texture to a leg's thigh limb, matching the thigh sprite's
 * pivot, pixels per unit, sorting layer and flips. Remove finds the overlay by its fixed child
 * name. Apply clears earlier overlays first, so repeated calls don't stack them.
 */
using System;
using UnityEngine;

// Powersteps overlay placed on the thigh limb of a leg, with an F/B texture
// picked from the limb's name.
internal static class PowerstepsThighOverlay
{
    public static Texture2D FrontTex;
    public static Texture2D BackTex;

    // Child name shared by Apply and Remove.
    const string OverlayGoName = "PowerstepsThighOverlay";

    public static Sprite FrontSprite { set { if (value != null) FrontTex = value.texture; } }
    public static Sprite BackSprite { set { if (value != null) BackTex = value.texture; } }

    public static void Apply(Limb hostLimb)
    {
        if (hostLimb == null) return;
        if (FrontTex == null && BackTex == null) return;

        // Falls back to the host limb when no thigh is resolved; Remove resolves the same way, so
        // both act on the same limb.
        var thighLimb = LimbChainUtil.ResolveThighLimb(hostLimb) ?? hostLimb;
        // Runs before the sprite checks, so a thigh with no sprite loses its old overlay and gets
        // no new one.
        Remove(hostLimb);

        var srThigh = thighLimb.GetComponent<SpriteRenderer>();
        if (srThigh == null || srThigh.sprite == null) return;

        var tex = PickTexFor(thighLimb);
        if (tex == null) return;

        var src = srThigh.sprite;
        float ppu = src.pixelsPerUnit;
        // Sprite.pivot is in pixels; dividing by the rect size gives the 0–1 pivot Sprite.Create
        // takes, e.g. pivot (16, 48) in a 32×64 rect gives (0.5, 0.75). A zero-size rect uses the
        // centre.
        Vector2 pivotNorm = (src.rect.width > 0f && src.rect.height > 0f)
            ? new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height)
            : new Vector2(0.5f, 0.5f);
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivotNorm, ppu);

        var go = new GameObject(OverlayGoName);
        go.transform.SetParent(thighLimb.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingLayerID = srThigh.sortingLayerID;
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(srThigh, thighLimb);
        sr.flipX = srThigh.flipX;
        sr.flipY = srThigh.flipY;
    }

    public static void Remove(Limb hostLimb)
    {
        if (hostLimb == null) return;
        var thighLimb = LimbChainUtil.ResolveThighLimb(hostLimb) ?? hostLimb;
        // Walks children from last to first and destroys every child with the overlay name, so
        // duplicates are cleared too.
        for (int c = thighLimb.transform.childCount - 1; c >= 0; c--)
        {
            var child = thighLimb.transform.GetChild(c);
            if (child != null && child.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    static Texture2D PickTexFor(Limb thighLimb)
    {
        string name = thighLimb.gameObject.name ?? "";
        bool isF = name.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool isB = name.EndsWith("B", StringComparison.OrdinalIgnoreCase);
        // A name ending in F prefers the front texture and B the back; any other name takes front.
        // A missing texture falls back to the other.
        if (isF) return FrontTex ?? BackTex;
        if (isB) return BackTex ?? FrontTex;
        return FrontTex ?? BackTex;
    }
}
