/*
 * Shows torso augment wound images as two UI Image children of a limb's HUD RectTransform: a base
 * picture chosen from the opened and filled slot counts, and an RTG picture when an RTG augment is
 * installed. Refresh hides both for anything other than an UpTorso limb with opened slots.
 * Otherwise it creates or reuses the children by name and moves them last among their siblings.
 * Hidden children are deactivated rather than destroyed, so the next refresh reuses them.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Wound sprites on the UpTorso HUD by opened and filled slot count, plus an RTG overlay.</summary>
internal static class TorsoWoundView
{
    const string ChildName = "torso_augment_woundview";
    const string RtgChildName = "torso_rtg_woundview";

    public static Sprite S1_0, S1_1, S2_0, S2_1, S2_2, S3_0, S3_1, S3_2, S3_3;
    public static Sprite RtgWound, RtgWoundActive;

    public static void Refresh(Limb limb, RectTransform rootRt)
    {
        if (rootRt == null) return;
        var name = limb != null ? limb.gameObject.name ?? "" : "";
        if (!name.StartsWith("UpTorso", System.StringComparison.OrdinalIgnoreCase))
        {
            Hide(rootRt);
            return;
        }
        var slots = limb.GetComponent<TorsoAugmentSlots>();
        if (slots == null || slots.opened <= 0)
        {
            Hide(rootRt);
            return;
        }

        // Pick returns null for opened counts outside 1 to 3, which hides the view.
        var sprite = Pick(slots.opened, slots.FilledCount());
        if (sprite == null) { Hide(rootRt); return; }

        var child = rootRt.Find(ChildName);
        Image img;
        if (child == null)
        {
            // A new child is centred on the root and sized by ProstheticWoundView.OriginalSizeOf;
            // raycastTarget is off so it takes no pointer events.
            var go = new GameObject(ChildName, typeof(RectTransform));
            child = go.transform;
            child.SetParent(rootRt, false);
            var crt = go.GetComponent<RectTransform>();
            crt.anchorMin = new Vector2(0.5f, 0.5f);
            crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
            img = go.AddComponent<Image>();
            img.raycastTarget = false;
        }
        else
        {
            img = child.GetComponent<Image>();
            var crt = child.GetComponent<RectTransform>();
            // The size is reapplied on reuse, so it follows OriginalSizeOf of the root on every
            // refresh.
            if (crt != null) crt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
        }
        if (img == null) return;
        // Moving the child last draws it above the root's other children; RefreshRtg runs
        // afterwards, so the RTG image ends up on top of the base wound.
        child.SetAsLastSibling();

        if (img.sprite != sprite) img.sprite = sprite;
        if (!child.gameObject.activeSelf) child.gameObject.SetActive(true);
        img.enabled = true;

        // The RTG image is refreshed only once the base image is in place; any early return above
        // skips it.
        RefreshRtg(slots, rootRt);
    }

    static void RefreshRtg(TorsoAugmentSlots slots, RectTransform rootRt)
    {
        int rtgSlot = slots.SlotOf("augment_rtg");
        // No RTG slot gives a null sprite; an installed RTG shows its active or idle image
        // according to the slot's active flag.
        Sprite rtgSprite = rtgSlot < 0 ? null
                         : slots.active[rtgSlot] ? RtgWoundActive : RtgWound;
        var child = rootRt.Find(RtgChildName);
        if (rtgSprite == null)
        {
            if (child != null && child.gameObject.activeSelf)
                child.gameObject.SetActive(false);
            return;
        }

        Image img;
        if (child == null)
        {
            var go = new GameObject(RtgChildName, typeof(RectTransform));
            child = go.transform;
            child.SetParent(rootRt, false);
            var crt = go.GetComponent<RectTransform>();
            crt.anchorMin = new Vector2(0.5f, 0.5f);
            crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
            img = go.AddComponent<Image>();
            img.raycastTarget = false;
        }
        else
        {
            img = child.GetComponent<Image>();
            var crt = child.GetComponent<RectTransform>();
            if (crt != null) crt.sizeDelta = ProstheticWoundView.OriginalSizeOf(rootRt);
        }
        if (img == null) return;
        child.SetAsLastSibling();

        if (img.sprite != rtgSprite) img.sprite = rtgSprite;
        if (!child.gameObject.activeSelf) child.gameObject.SetActive(true);
        img.enabled = true;
    }

    static Sprite Pick(int opened, int filled)
    {
        // A filled count at or above the opened count uses the full sprite: 3 opened with 2 filled
        // gives S3_2, with 3 filled gives S3_3, and 2 opened with 1 filled gives S2_1.
        return opened switch
        {
            1 => filled >= 1 ? S1_1 : S1_0,
            2 => filled >= 2 ? S2_2 : (filled == 1 ? S2_1 : S2_0),
            3 => filled >= 3 ? S3_3 : filled switch { 2 => S3_2, 1 => S3_1, _ => S3_0 },
            _ => null,
        };
    }

    static void Hide(RectTransform rootRt)
    {
        var child = rootRt.Find(ChildName);
        if (child != null) child.gameObject.SetActive(false);
        var rtg = rootRt.Find(RtgChildName);
        if (rtg != null) rtg.gameObject.SetActive(false);
    }
}
