/*
 * Shows a full-screen tinted overlay for the local player's body when it has no eye protection.
 * The overlay jumps to a peak alpha and then fades linearly to zero over five seconds of unscaled
 * time. The public entry points differ only in which checks run before they reach FlashNow:
 * PlayVisual adds a distance test, PlayFlashLocal checks protection alone, and
 * PlayFlashUnconditional checks nothing. Ensure builds the overlay object on first use, keeps it
 * across scene loads and reuses it, and each new flash restarts the fade from its peak.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Full-screen flash when a welder's arc is close enough to dazzle the local player.
/// The colour (white or black) and peak brightness come from the weld flash settings,
/// and the flash fades out linearly.
///
///   PlayFlashLocal()  — flash the local player unless their eyes are protected
///   PlayVisual(pos)   — flash the local player if unprotected and near the weld position
/// </summary>
public class FlashbangOverlay : MonoBehaviour
{
    /// <summary>
    /// Shared instance; Ensure rebuilds it when it or its canvas has been destroyed.
    /// </summary>
    static FlashbangOverlay _instance;

    Canvas _canvas;
    Image  _white;

    const float FadeDuration = 5f;
    const float WeldFlashRadius = 4f;

    // ── eye-protection scan ──────────────────────────────────────────────────
    public static bool IsProtected(Body body)
    {
        // A null body counts as protected, so WouldFlash returns false before it reads
        // body.transform when there is no local body.
        if (body == null)         return true;
        if (body.bothEyesGone)    return true;

        // The head is taken to be limbs[0], and a prosthetic eye with at least one socket
        // installed there protects the body.
        Limb head = body.limbs != null && body.limbs.Length > 0 ? body.limbs[0] : null;
        var eye = head != null ? head.GetComponent<ProstheticEye>() : null;
        if (eye != null && eye.SocketsInstalled > 0)
            return true; // an installed eye socket protects

        if (body.HasWearable("safetyglasses"))     return true;
        if (body.HasWearable("autozoomgoggles"))   return true;
        if (body.HasWearable("welding_goggles"))   return true;
        if (body.HasWearable("blindfold"))         return true;

        return false;
    }

    public static bool WouldFlash(Body body, Vector2 weldPos)
    {
        if (IsProtected(body)) return false;
        Vector2 bodyPos = body.transform.position;
        // Compares squared distance to the squared radius of 16. A body 3 units right and 3 units
        // up of the weld gives 18, so there is no flash, while an offset of 2 and 3 gives 13 and
        // flashes.
        return (bodyPos - weldPos).sqrMagnitude <= WeldFlashRadius * WeldFlashRadius;
    }

    public static void PlayVisual(Vector2 weldPos)
    {
        if (WouldFlash(PlayerCamera.main?.body, weldPos))
            FlashNow();
    }

    public static void PlayFlashLocal()
    {
        if (IsProtected(PlayerCamera.main?.body)) return;
        FlashNow();
    }

    /// Flash without checking eye protection.
    public static void PlayFlashUnconditional() => FlashNow();

    static void FlashNow()
    {
        Ensure();
        // Stopping first keeps two fades from writing the same image, and a repeat flash restarts
        // at full peak.
        _instance.StopAllCoroutines();
        _instance.StartCoroutine(_instance.FadeRoutine());
    }

    static void Ensure()
    {
        if (_instance != null && _instance._canvas != null) return;

        var go = new GameObject("ProstheticFlashbangOverlay");
        DontDestroyOnLoad(go);
        _instance         = go.AddComponent<FlashbangOverlay>();

        _instance._canvas = go.AddComponent<Canvas>();
        _instance._canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
        // The high sort order draws the flash above overlay canvases with a lower order. The
        // disabled raycaster and raycastTarget false keep it from taking pointer input.
        _instance._canvas.sortingOrder = 32000;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        var raycaster = go.AddComponent<GraphicRaycaster>();
        raycaster.enabled = false;

        var whiteGo = new GameObject("Flash");
        whiteGo.transform.SetParent(_instance._canvas.transform, false);
        var rt = whiteGo.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Full-stretch anchors with zero offsets make the image cover the whole canvas.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        _instance._white = whiteGo.AddComponent<Image>();
        _instance._white.color = new Color(1f, 1f, 1f, 0f);
        _instance._white.raycastTarget = false;
    }

    IEnumerator FadeRoutine()
    {
        float rgb = WeldFlashSettings.UseBlack ? 0f : 1f;
        float peak = WeldFlashSettings.Brightness;

        float t = 0f;
        _white.color = new Color(rgb, rgb, rgb, peak);

        while (t < FadeDuration)
        {
            // Unscaled time keeps the fade running at real-time speed when timeScale is slowed or
            // zero. At t = 2.5 the alpha is 0.5 × peak.
            t += Time.unscaledDeltaTime;
            float a = Mathf.Clamp01(1f - t / FadeDuration) * peak;
            _white.color = new Color(rgb, rgb, rgb, a);
            yield return null;
        }

        // Leaves the image at exactly zero alpha, whatever the last frame's step was.
        _white.color = new Color(rgb, rgb, rgb, 0f);
    }
}
