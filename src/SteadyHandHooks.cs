/*
 * SteadyHandArmOverlay puts a front or back sprite as a child of an arm's hand limb, replacing any
 * earlier overlay. SteadyHandRuntime checks whether the local player holds a given item in a slot
 * whose chain carries a powered steadyhand augment. The Fire patch uses that test to halve
 * knockBack for the duration of the original Fire. Afterwards it restores knockBack and drains
 * capacitor condition for the shot.
 */
using HarmonyLib;
using System.IO;
using UnityEngine;

// =============================================================================
// SteadyHand (torso capacitor) — hooks.
// =============================================================================

/// <summary>
/// Arm overlay for SteadyHand: a FRONT and a BACK sprite drawn over the hand of a steady arm.
/// Chosen by the hand's GameObject suffix (F/B, see PickTexForHand) — never by spawn order.
/// </summary>
internal static class SteadyHandArmOverlay
{
    private const string OverlayGoName = "SteadyHandArmOverlay";

    /// <summary>
    /// Also set through the sprite setters, which keep only the sprite's texture and ignore null.
    /// </summary>
    public static Texture2D FrontTex, BackTex;
    public static Sprite FrontSprite { set { if (value != null) FrontTex = value.texture; } }
    public static Sprite BackSprite { set { if (value != null) BackTex = value.texture; } }

    public static void Apply(Limb armLimb)
    {
        if (armLimb == null) return;
        if (FrontTex == null && BackTex == null) return;
        // Falls back to the arm itself when no hand is found downstream.
        Limb handLimb = ResolveHand(armLimb);
        if (handLimb == null) return;

        // Removing first keeps repeated Apply calls from stacking overlays.
        Remove(armLimb);

        SpriteRenderer handSr = handLimb.GetComponent<SpriteRenderer>();
        if (handSr == null || handSr.sprite == null) return;

        Texture2D tex = PickTexForHand(handLimb);
        if (tex == null) return;

        Sprite vs = handSr.sprite; float ppu = vs.pixelsPerUnit;
        // Converts the hand sprite's pixel pivot to normalized form and reuses its PPU so the
        // overlay lines up. For example, (8,4) in a 16x8 rect gives (0.5,0.5); a zero-size rect
        // uses the centre.
        Vector2 pivot = vs.rect.width > 0f && vs.rect.height > 0f
            ? new Vector2(vs.pivot.x / vs.rect.width, vs.pivot.y / vs.rect.height)
            : new Vector2(0.5f, 0.5f);

        Sprite overlaySprite = Sprite.Create(tex,
            new Rect(0f, 0f, tex.width, tex.height), pivot, ppu);

        // Identity local transform, so the overlay follows the hand's position, rotation and
        // scale.
        GameObject go = new GameObject(OverlayGoName);
        go.transform.SetParent(handLimb.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = overlaySprite;
        sr.sortingLayerID = handSr.sortingLayerID;
        // Sorting layer and flips are copied from the hand; order comes from BioImplantOverlay.
        sr.sortingOrder = BioImplantOverlay.AugmentOverlayOrder(handSr, armLimb);
        sr.flipX = handSr.flipX;
        sr.flipY = handSr.flipY;
    }

    public static void Remove(Limb armLimb)
    {
        if (armLimb == null) return;
        Limb handLimb = ResolveHand(armLimb);
        if (handLimb == null) return;
        // Iterates backwards and removes every child with the overlay name.
        for (int ci = handLimb.transform.childCount - 1; ci >= 0; ci--)
        {
            Transform ch = handLimb.transform.GetChild(ci);
            if (ch != null && ch.gameObject.name == OverlayGoName)
                UnityEngine.Object.Destroy(ch.gameObject);
        }
    }

    /// <summary>Limb name ends F = FRONT, ends B = BACK, anything else = FRONT.</summary>
    private static Texture2D PickTexForHand(Limb handLimb)
    {
        string name = handLimb.gameObject.name ?? "";
        bool isFront = name.EndsWith("F", System.StringComparison.OrdinalIgnoreCase);
        bool isBack = name.EndsWith("B", System.StringComparison.OrdinalIgnoreCase);
        // A missing texture falls back to the other one.
        if (isFront) return FrontTex ?? BackTex;
        if (isBack) return BackTex ?? FrontTex;
        return FrontTex ?? BackTex;
    }

    private static Limb ResolveHand(Limb armLimb)
    {
        Limb handLimb = armLimb;
        // The first downstream limb whose name contains "Hand", ignoring case.
        foreach (Limb d in ProstheticLimb.GetDownstreamChain(armLimb))
            if (d != null && d.gameObject.name.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0)
            { handLimb = d; break; }
        return handLimb;
    }
}

/// <summary>Shared "is this weapon held steadily by a powered SteadyHand" test.</summary>
internal static class SteadyHandRuntime
{
    public static bool ArmHoldingHasPoweredSteadyHand(GunScript gun, out AugmentHandle host)
    {
        host = default;
        if (gun == null) return false;
        return ArmHoldingHasPoweredSteadyHandForHeldGo(gun.gameObject, out host);
    }

    public static bool ArmHoldingHasPoweredSteadyHandForHeldGo(GameObject heldGo, out AugmentHandle host)
    {
        host = default;
        if (heldGo == null) return false;
        // Only the local player's body is searched.
        Body body = PlayerCamera.main?.body;
        if (body == null || body.slots == null) return false;
        for (int si = 0; si < body.slots.Length; si++)
        {
            var slot = body.slots[si];
            if (slot == null || slot.transform == null) continue;
            if (slot.transform.childCount == 0) continue;
            // The held item is read as the slot transform's first child.
            Item item = slot.transform.GetChild(0).GetComponent<Item>();
            if (item == null || item.gameObject != heldGo) continue;
            AugmentHandle h = AugmentLookup.ForSlotChain(slot, "augment_steadyhand");
            if (h.IsValid && h.IsSteadyHandPowered()) { host = h; return true; }
            // The first slot holding the item decides; later slots are not checked.
            return false;
        }
        return false;
    }
}

/// <summary>SteadyHand: -50% recoil while powered; each shot drains 1 / max(1, 1.2 × battery max)
/// of the capacitor's condition. Both sides run Fire().</summary>
[HarmonyPatch(typeof(GunScript), "Fire")]
internal class SteadyHandRecoilPatch
{
    private static void Prefix(GunScript __instance, out float __state)
    {
        // Zero signals "not reduced". A gun whose knockBack is 0 or less leaves __state at or
        // below 0, so the postfix neither restores nor drains.
        __state = 0f;
        if (__instance == null) return;
        if (SteadyHandRuntime.ArmHoldingHasPoweredSteadyHand(__instance, out _))
        {
            __state = __instance.knockBack;
            __instance.knockBack *= 0.5f;
        }
    }

    private static void Postfix(GunScript __instance, float __state)
    {
        if (__instance == null) return;
        if (__state > 0f)
        {
            __instance.knockBack = __state;
            // Queried again to obtain the handle. The drain happens only if SteadyHand is still
            // powered.
            if (SteadyHandRuntime.ArmHoldingHasPoweredSteadyHand(__instance, out var host)
                && host.IsValid)
            {
                float max = host.GetBatteryMax("augment_steadyhand");
                // For example, a battery max of 10 gives 12 shots, so each shot removes 1/12 ≈
                // 0.083 condition. A max of 0 gives 1 shot, taking a full 1. Condition is clamped
                // at 0.
                float shots = Mathf.Max(1f, max * 1.2f);
                float newCond = Mathf.Max(0f, host.GetCondition("augment_steadyhand") - 1f / shots);
                host.SetConditionAndSync("augment_steadyhand", newCond, PlayerCamera.main?.body);
            }
        }
    }
}
