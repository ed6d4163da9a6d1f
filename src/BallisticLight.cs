/*
 * Keeps one point light, found by its child name, on the UpTorso limb in step with the ballistic
 * augment slot. The light is hidden when the slot is missing or inactive, or when the torso is
 * dismembered. Otherwise it is created once and reused on later calls. Each call blends its colour
 * toward the flash colour by the body's strongest flash, and sets its brightness from slot energy
 * or flash, whichever is higher.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Two-tone upper-torso light for the Ballistic Protection augment: the active
/// colour while idle, blending to the flash colour when a hit lands.
/// </summary>
internal static class BallisticLight
{
    private const string GoName = "BallisticLight";

    public static void Refresh(Body body)
    {
        Limb upTorso = body?.LimbByName("UpTorso");
        if (upTorso == null) return;
        TorsoAugmentSlots slots = upTorso.GetComponent<TorsoAugmentSlots>();
        int slot = slots != null ? slots.SlotOf("augment_ballistic") : -1;
        bool on = slot >= 0 && slots.active[slot] && !upTorso.dismembered;
        Transform t = upTorso.transform.Find(GoName);
        if (!on)
        {
            // The light is only deactivated, never destroyed, so the lookup above finds and reuses
            // it when the augment turns back on.
            if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
            return;
        }
        Light2D light;
        if (t == null)
        {
            GameObject go = new GameObject(GoName);
            go.transform.SetParent(upTorso.transform, false);
            go.transform.localPosition = Vector3.zero;
            light = go.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;
            light.color = BallisticTuning.ActiveLightColor;
            light.pointLightInnerRadius = 0.15f;
            light.pointLightOuterRadius = 2.3f;
            t = go.transform;
        }
        else light = t.GetComponent<Light2D>();
        if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
        if (light != null)
        {
            float flash = BallisticOverlay.MaxFlash(body);
            light.color = Color.Lerp(BallisticTuning.ActiveLightColor, BallisticTuning.FlashLightColor, flash);
            // Energy at or below 0.1 maps to 0 and 1.0 maps to 1. For example, energy 0.55 gives
            // 0.5, so intensity is 1.0 unless 2×flash is larger (flash 0.8 gives 1.6).
            float poweredT = Mathf.Clamp01((slots.energy[slot] - 0.1f) / 0.9f);
            light.intensity = Mathf.Max(2f * poweredT, 2f * flash);
        }
    }
}
