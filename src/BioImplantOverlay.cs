/*
 * Draws bio-implant art for upper-arm and thigh limbs in two places: a sprite child layered over
 * the limb's own SpriteRenderer, and a UI Image laid over a limb's wound view. The art is assigned
 * from outside through static fields, and each view picks arm or thigh art from the limb's
 * GameObject name. Apply always clears earlier overlays before building a new one, and Refresh
 * reuses or hides one named child instead of creating duplicates. A Harmony prefix on Limb's
 * Dismember drops a limb's bio augments and then tears down its prosthetic chain before the
 * dismember goes ahead.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

internal static class BioImplantOverlay
{
    /// <summary>
    /// Apply creates overlay children under this name and Remove finds them by it, so both must use
    /// the same value.
    /// </summary>
    const string OverlayGoName = "BioImplantOverlay";

    /// <summary>
    /// A null texture means that limb kind gets no overlay, because PickTexFor returns it and Apply
    /// stops.
    /// </summary>
    public static Texture2D UpArmFTex;
    public static Texture2D UpArmBTex;
    public static Texture2D ThighFTex;
    public static Texture2D ThighBTex;

    /// <summary>
    /// Setter only: a null sprite keeps the previous texture, and only the sprite's whole texture
    /// is stored, so Apply draws the full texture rect rather than the sprite's own rect.
    /// </summary>
    public static Sprite UpArmFSprite { set { if (value != null) UpArmFTex = value.texture; } }
    public static Sprite UpArmBSprite { set { if (value != null) UpArmBTex = value.texture; } }
    public static Sprite ThighFSprite { set { if (value != null) ThighFTex = value.texture; } }
    public static Sprite ThighBSprite { set { if (value != null) ThighBTex = value.texture; } }

    public static void Apply(Limb rootLimb)
    {
        if (rootLimb == null) return;

        Texture2D tex = PickTexFor(rootLimb);
        if (tex == null) return;

        // This runs after the texture check, so a limb with no matching texture keeps any overlay
        // it already has; calling Apply again replaces the overlay instead of stacking another.
        Remove(rootLimb);

        SpriteRenderer parentSr = rootLimb.GetComponent<SpriteRenderer>();
        // At this point an old overlay is already gone, so a limb without a sprite ends up with no
        // overlay at all.
        if (parentSr == null || parentSr.sprite == null) return;

        Sprite srcSprite = parentSr.sprite;
        float ppu = srcSprite.pixelsPerUnit;
        // Sprite.Create takes the pivot as a fraction of the rect, so the pixel pivot is
        // normalized: a pivot of (16, 48) in a 32x64 rect becomes (0.5, 0.75). A zero-sized rect
        // falls back to the center.
        Vector2 pivotPx = (srcSprite.rect.width > 0f && srcSprite.rect.height > 0f)
            ? new Vector2(srcSprite.pivot.x / srcSprite.rect.width, srcSprite.pivot.y / srcSprite.rect.height)
            : new Vector2(0.5f, 0.5f);

        // Using the limb sprite's pixels-per-unit makes a texture with the same pixel size line up
        // at the same world scale as the limb.
        Sprite overlaySprite = Sprite.Create(tex,
            new Rect(0, 0, tex.width, tex.height), pivotPx, ppu);

        GameObject go = new GameObject(OverlayGoName);
        // Parenting with worldPositionStays false and an identity local transform keeps the
        // overlay moving, rotating and scaling with the limb.
        go.transform.SetParent(rootLimb.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = overlaySprite;
        sr.sortingLayerID = parentSr.sortingLayerID;
        // The overlay sits two orders above the limb sprite and copies its flips at creation time.
        sr.sortingOrder = parentSr.sortingOrder + 2;
        sr.flipX = parentSr.flipX;
        sr.flipY = parentSr.flipY;
    }

    /// <summary>
    /// Walks the children from last to first and destroys every child with the overlay name.
    /// Unity's Destroy takes effect at the end of the frame, so the objects still exist until then.
    /// </summary>
    public static void Remove(Limb rootLimb)
    {
        if (rootLimb == null) return;
        for (int i = rootLimb.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = rootLimb.transform.GetChild(i);
            if (child != null && child.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// An "F" suffix, in any case, selects the front texture; any other ending counts as back. For
    /// example, "UpArmF" gives UpArmFTex, "ThighB" gives ThighBTex, and "ForeArmF" gives null.
    /// </summary>
    static Texture2D PickTexFor(Limb rootLimb)
    {
        string go = rootLimb.gameObject.name ?? "";
        bool front = go.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool isArm = go.StartsWith("UpArm", StringComparison.OrdinalIgnoreCase);
        bool isThigh = go.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase);

        if (isArm) return front ? UpArmFTex : UpArmBTex;
        if (isThigh) return front ? ThighFTex : ThighBTex;
        return null;
    }

    /// <summary>
    /// Returns an order at least 2 above the host and 3 above the limb. With host 5 and limb 10
    /// this gives max(7, 13) = 13. A null host counts as 0, and with no limb renderer the result is
    /// the backing order + 3, which sits above the +2 overlay from Apply.
    /// </summary>
    public static int AugmentOverlayOrder(SpriteRenderer hostSr, Limb rootLimb)
    {
        int backing = hostSr != null ? hostSr.sortingOrder : 0;
        int botOrder = backing;
        if (rootLimb != null)
        {
            var sr = rootLimb.GetComponent<SpriteRenderer>();
            if (sr != null) botOrder = sr.sortingOrder;
        }
        return Math.Max(backing + 2, botOrder + 3);
    }
}

internal static class BioImplantWoundView
{
    const string ChildName = "bio_implant_woundview";

    /// <summary>
    /// Each augmented sprite falls back to the plain sprite of the same kind when it is null.
    /// </summary>
    public static Sprite ArmSprite;
    public static Sprite ThighSprite;
    public static Sprite ArmAugmentedSprite;
    public static Sprite ThighAugmentedSprite;

    /// <summary>
    /// A limb with no BioAugmentSlot, including a null limb, hides the view. A name starting with
    /// "Thigh" selects the thigh sprites; every other name uses the arm sprites.
    /// </summary>
    public static void Refresh(Limb limb, RectTransform rootRt)
    {
        if (rootRt == null) return;

        BioAugmentSlot slot = limb != null ? limb.GetComponent<BioAugmentSlot>() : null;
        if (slot == null) { Hide(rootRt); return; }

        string go = limb.gameObject.name ?? "";
        bool isThigh = go.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase);
        bool augmented = slot.HasAnyAugment();

        Sprite target;
        if (isThigh)
            target = augmented ? (ThighAugmentedSprite ?? ThighSprite) : ThighSprite;
        else
            target = augmented ? (ArmAugmentedSprite ?? ArmSprite) : ArmSprite;

        // For example, an unaugmented arm with ArmSprite unset hides the child.
        if (target == null) { Hide(rootRt); return; }

        var existing = rootRt.Find(ChildName);
        Image img;
        if (existing == null)
        {
            var go2 = new GameObject(ChildName, typeof(RectTransform));
            existing = go2.transform;
            existing.SetParent(rootRt, false);
            var rt = go2.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // Use the same size as the original wound image.
            rt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
            img = go2.AddComponent<Image>();
            // Turning raycastTarget off keeps the overlay from catching pointer events meant for
            // the wound UI below it.
            img.raycastTarget = false;
        }
        else
        {
            img = existing.GetComponent<Image>();
            var rt = existing.GetComponent<RectTransform>();
            // The size is synced again on every refresh, so it follows later changes to the
            // original wound size.
            if (rt != null) rt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
        }
        // A reused child without an Image leaves the view unchanged.
        if (img == null) return;

        // Always render on top of any prosthetic wound so visible when both.
        existing.SetAsLastSibling();

        if (img.sprite != target) img.sprite = target;
        // Hide only deactivates the child, so it is switched back on here.
        if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
        img.enabled = true;
    }

    /// <summary>
    /// Deactivates rather than destroys, so a later Refresh finds and reuses the same child.
    /// </summary>
    static void Hide(RectTransform rootRt)
    {
        var going = rootRt.Find(ChildName);
        if (going != null) going.gameObject.SetActive(false);
    }
}

/// <summary>
/// The method is patched by its name string, so renaming Dismember on Limb would leave this prefix
/// unattached.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Limb), "Dismember")]
class BioSlotDismemberPatch
{
    /// <summary>
    /// Runs before Dismember. Skips limbs already dismembered, so drops are not repeated, and a
    /// dismember an earlier prefix skipped; acts only on UpArm and Thigh limbs.
    /// </summary>
    static void Prefix(Limb __instance, bool __runOriginal)
    {
        if (__instance == null || __instance.dismembered || !__runOriginal) return;
        Body body = __instance.body;
        if (body == null) return;

        string go = __instance.gameObject.name ?? "";
        bool overlayLimb =
            go.StartsWith("UpArm", StringComparison.OrdinalIgnoreCase) ||
            go.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase);
        if (!overlayLimb) return;

        // Drop bio augments before the prosthetic chain is torn down.
        BioAugmentSlot bio = __instance.GetComponent<BioAugmentSlot>();
        if (bio != null) BioAugmentOps.DropAndClear(bio, __instance, body);

        // Teardown runs only when the limb resolves to a non-empty chain id; it runs whether or
        // not the limb had a bio slot.
        bool hasProsthetic =
            __instance.GetComponent<ProstheticLimb>() != null;
        string chainId = LimbChainUtil.GetChainId(__instance);
        if (!string.IsNullOrEmpty(chainId))
            ProstheticItemBlockPatch.TearDownChainProsthetics(body, chainId, hasProsthetic);
    }
}
