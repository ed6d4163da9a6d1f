/*
 * Treadmill thigh textures, supplied through the sprite setters, are turned into a child sprite
 * layered over a leg's thigh renderer. Apply resolves the thigh, removes any earlier overlay, and
 * builds not-charging and charging sprites that share the thigh sprite's pivot and
 * pixels-per-unit. When the two sprites differ, it attaches TreadmillOverlayState, which swaps
 * between them each frame by asking TreadmillRules whether the leg is charging. Remove finds
 * overlays by their GameObject name.
 */
using UnityEngine;

/// <summary>
/// Draws the treadmill texture over the thigh sprite, swapping to the
/// charging texture while the leg is charging.
/// </summary>
internal static class TreadmillThighOverlay
{
    public static Texture2D FrontNotChargingTex;
    public static Texture2D FrontChargingTex;
    public static Texture2D BackNotChargingTex;
    public static Texture2D BackChargingTex;

    private const string OverlayGoName = "TreadmillThighOverlay";

    public static Sprite FrontSprite
    {
        // Null sprites are ignored, keeping any texture set earlier. FrontSprite and
        // FrontNotChargingSprite write the same field, as do BackSprite and BackNotChargingSprite,
        // so the later assignment wins.
        set { if (value != null) FrontNotChargingTex = value.texture; }
    }

    public static Sprite BackSprite
    {
        set { if (value != null) BackNotChargingTex = value.texture; }
    }

    public static Sprite FrontNotChargingSprite
    {
        set { if (value != null) FrontNotChargingTex = value.texture; }
    }

    public static Sprite FrontChargingSprite
    {
        set { if (value != null) FrontChargingTex = value.texture; }
    }

    public static Sprite BackNotChargingSprite
    {
        set { if (value != null) BackNotChargingTex = value.texture; }
    }

    public static Sprite BackChargingSprite
    {
        set { if (value != null) BackChargingTex = value.texture; }
    }

    public static bool HasAnyTex =>
        FrontNotChargingTex != null || FrontChargingTex != null
        || BackNotChargingTex != null || BackChargingTex != null;

    public static void Apply(Limb hostLimb)
    {
        if (hostLimb == null || !HasAnyTex) return;
        Limb thigh = LimbChainUtil.ResolveThighLimb(hostLimb) ?? hostLimb;
        // Any existing overlay is removed first so that repeated Apply calls do not stack copies.
        Remove(hostLimb);

        SpriteRenderer hostRenderer = thigh.GetComponent<SpriteRenderer>();
        if (hostRenderer == null || hostRenderer.sprite == null) return;

        PickTexFor(thigh, out Texture2D notChargingTex, out Texture2D chargingTex);
        Texture2D anyTex = notChargingTex ?? chargingTex;
        if (anyTex == null) return;

        Sprite hostSprite = hostRenderer.sprite;
        float ppu = hostSprite.pixelsPerUnit;
        // The host pivot is converted from pixels to the 0–1 form Sprite.Create expects: a pivot
        // of (16, 8) in a 32 × 64 rect becomes (0.5, 0.125). An empty rect falls back to the
        // centre.
        Vector2 pivot = hostSprite.rect.width > 0f && hostSprite.rect.height > 0f
            ? new Vector2(hostSprite.pivot.x / hostSprite.rect.width, hostSprite.pivot.y / hostSprite.rect.height)
            : new Vector2(0.5f, 0.5f);

        Sprite MakeSprite(Texture2D t) =>
            t == null ? null : Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), pivot, ppu);

        // Each state falls back to the other's texture, so a single texture yields a static
        // overlay.
        Sprite notChargingSprite = MakeSprite(notChargingTex) ?? MakeSprite(chargingTex);
        Sprite chargingSprite = MakeSprite(chargingTex) ?? notChargingSprite;

        GameObject go = new GameObject(OverlayGoName);
        go.transform.SetParent(thigh.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = notChargingSprite;
        sr.sortingLayerID = hostRenderer.sortingLayerID;
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(hostRenderer, thigh);
        sr.flipX = hostRenderer.flipX;
        sr.flipY = hostRenderer.flipY;

        // When both sprites are the same, no state component is added and the overlay never
        // changes.
        if (chargingSprite != notChargingSprite)
        {
            TreadmillOverlayState state = go.AddComponent<TreadmillOverlayState>();
            // The state checks the limb passed in, not the resolved thigh.
            state.thighLimb = hostLimb;
            state.sr = sr;
            state.notCharging = notChargingSprite;
            state.charging = chargingSprite;
        }
    }

    public static void Remove(Limb hostLimb)
    {
        if (hostLimb == null) return;
        Limb thigh = LimbChainUtil.ResolveThighLimb(hostLimb) ?? hostLimb;
        // Every child with the overlay name is destroyed, which also clears duplicates.
        for (int i = thigh.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = thigh.transform.GetChild(i);
            if (child != null && child.gameObject.name == OverlayGoName)
                Object.Destroy(child.gameObject);
        }
    }

    /// <summary>Back thighs (name ending in "B") prefer the back textures.</summary>
    private static void PickTexFor(Limb thighLimb, out Texture2D notCharging, out Texture2D charging)
    {
        string name = thighLimb.gameObject.name ?? "";
        bool back = name.EndsWith("B", System.StringComparison.OrdinalIgnoreCase);
        if (back)
        {
            notCharging = BackNotChargingTex ?? FrontNotChargingTex;
            // Charging falls back to the other side's charging texture, then to the not-charging
            // texture chosen for this side.
            charging = BackChargingTex ?? FrontChargingTex ?? notCharging;
        }
        else
        {
            notCharging = FrontNotChargingTex ?? BackNotChargingTex;
            charging = FrontChargingTex ?? BackChargingTex ?? notCharging;
        }
    }
}

internal class TreadmillOverlayState : MonoBehaviour
{
    public Limb thighLimb;
    public SpriteRenderer sr;
    public Sprite notCharging;
    public Sprite charging;

    private void Update()
    {
        if (sr == null || thighLimb == null) return;
        Sprite wanted = TreadmillRules.IsLegCharging(thighLimb) ? charging : notCharging;
        // The sprite is reassigned only when it changes, and a null choice leaves the current one
        // in place.
        if (wanted != null && sr.sprite != wanted) sr.sprite = wanted;
    }
}
