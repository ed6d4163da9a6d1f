/*
 * Harmony postfixes run after game methods to change the blind player's view and to tag trap
 * objects, and the file also holds the radial progress image used while scanning. The vision
 * postfix runs after the camera sets its shader values and only ever lowers _EyeDamage, so it
 * overrides what the game wrote in that call. Each trap postfix passes its object to
 * TrapGlowHelper, which adds a TrapGlow only when none exists, so patches on methods that run
 * often do not stack components. ScanOverlay is built under a parent RectTransform, advanced with
 * SetProgress and removed with Destroy.
 */
using HarmonyLib;
using UnityEngine;

// TRAP BLIND-DETECT: two parts.
//   1) Vision boost: when both eyes are gone or a blindfold is worn and the
//      trap-detect mod is implanted, the screen shader's _EyeDamage is capped
//      at 1.88 so the view is not fully dark.
//   2) Trap glow: a TrapGlow component is attached to every trap type.
using UnityEngine.UI;

[HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
internal class TrapDetectVisionBoostPatch
{
    private const float BlindCapWithDetect = 1.88f;

    private static void Postfix(PlayerCamera __instance)
    {
        Body body = __instance != null ? __instance.body : null;
        if (body == null || __instance.damagePass == null) return;
        // Blind means both eyes lost or something worn as a blindfold; losing one eye alone
        // returns early here.
        bool blind = body.bothEyesGone || body.GetWearable("blindfold") != null;
        if (!blind) return;
        // Comparing against true makes a missing BrainChip (a null result) exit the same way as a
        // chip without the mod.
        if (body.GetComponent<BrainChip>()?.HasMod("neuromod_trapdetect") != true) return;
        float eyeDamage = __instance.damagePass.GetFloat("_EyeDamage");
        // Only lowers the value: 2.5 becomes 1.88, while 1.2 is kept, so lighter eye damage still
        // shows as the game set it.
        if (eyeDamage > BlindCapWithDetect) __instance.damagePass.SetFloat("_EyeDamage", BlindCapWithDetect);
    }
}

/// <summary>
/// Every trap postfix uses this, so a GameObject that already has a TrapGlow never gets a second
/// one from these patches.
/// </summary>
internal static class TrapGlowHelper
{
    public static void Attach(GameObject go)
    {
        if (go.GetComponent<TrapGlow>() == null) go.AddComponent<TrapGlow>();
    }

    /// <summary>
    /// The tint is written on every call, so the latest caller's colour wins even when the
    /// component already existed.
    /// </summary>
    public static void Attach(GameObject go, Color tint)
    {
        TrapGlow glow = go.GetComponent<TrapGlow>();
        if (glow == null) glow = go.AddComponent<TrapGlow>();
        glow.tint = tint;
    }
}

[HarmonyPatch(typeof(BearTrap), "Start")]
internal class BearTrapGlowPatch
{
    private static void Postfix(BearTrap __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(MineScript), "Awake")]
internal class MineScriptGlowPatch
{
    private static void Postfix(MineScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

/// <summary>
/// OnWillRenderObject and Update run again and again, so these patches rely on Attach finding the
/// existing component after the first call.
/// </summary>
[HarmonyPatch(typeof(GunmineScript), "OnWillRenderObject")]
internal class GunmineScriptGlowPatch
{
    private static void Postfix(GunmineScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(SpikeStabberScript), "Start")]
internal class SpikeStabberGlowPatch
{
    private static void Postfix(SpikeStabberScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(TurretScript), "Start")]
internal class TurretScriptGlowPatch
{
    private static void Postfix(TurretScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(BarbedFence), "Update")]
internal class BarbedFenceGlowPatch
{
    private static void Postfix(BarbedFence __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(CoilScript), "Awake")]
internal class CoilScriptGlowPatch
{
    private static void Postfix(CoilScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(JumpPadScript), "Start")]
internal class JumpPadScriptGlowPatch
{
    private static void Postfix(JumpPadScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(SawbladeScript), "OnWillRenderObject")]
internal class SawbladeScriptGlowPatch
{
    private static void Postfix(SawbladeScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(SoundCannon), "Update")]
internal class SoundCannonGlowPatch
{
    private static void Postfix(SoundCannon __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

[HarmonyPatch(typeof(RadioactiveObject), "Update")]
internal class RadioactiveObjectGlowPatch
{
    /// <summary>
    /// Radioactive objects are the only ones given a tint here; the other traps keep TrapGlow's
    /// default tint.
    /// </summary>
    private static readonly Color RadTint = new Color(0.25f, 1f, 0.35f, 1f);

    private static void Postfix(RadioactiveObject __instance) => TrapGlowHelper.Attach(__instance.gameObject, RadTint);
}

// Sweeps a bright-green radial fill clockwise over the item in the holding
// slot. Created by the chip, destroyed on cancel/complete.
public class ScanOverlay
{
    /// <summary>
    /// Shared by all overlays: the first constructor call builds a 1x1 white sprite and later ones
    /// reuse it, so the Image colour alone sets the hue.
    /// </summary>
    private static Sprite _whiteSprite;
    private GameObject _go;
    private Image _img;

    public ScanOverlay(RectTransform parent)
    {
        if (_whiteSprite == null)
        {
            var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            _whiteSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        }

        _go = new GameObject("ScanOverlay", typeof(RectTransform), typeof(Image));
        _go.transform.SetParent(parent, false);
        _img = _go.GetComponent<Image>();
        _img.sprite = _whiteSprite;
        _img.color = new Color(0f, 1f, 0.3f, 0.55f);
        // Radial fill from the top, clockwise, starting at zero so nothing shows until
        // SetProgress; a value of 0.25 fills the top-right quarter.
        _img.type = Image.Type.Filled;
        _img.fillMethod = Image.FillMethod.Radial360;
        _img.fillOrigin = (int)Image.Origin360.Top;
        _img.fillClockwise = true;
        _img.fillAmount = 0f;
        // Not a raycast target, so the overlay does not catch clicks meant for the slot beneath
        // it.
        _img.raycastTarget = false;
        var rt = (RectTransform)_go.transform;
        // Anchors at the parent's corners with zero offsets stretch the overlay to cover the
        // parent's rect exactly.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    public void SetProgress(float t01)
    {
        // Clamping means an overshooting timer, such as 3.1 / 3, still shows a full circle; after
        // Destroy, _img is null and the call does nothing.
        if (_img != null) _img.fillAmount = Mathf.Clamp01(t01);
    }

    public void Destroy()
    {
        if (_go != null) UnityEngine.Object.Destroy(_go);
        // Clearing both references turns later Destroy and SetProgress calls into no-ops.
        _go = null;
        _img = null;
    }
}
