/*
 * Keeps a per-body reached/charged state with a sacrifice counter, and uses Harmony patches so
 * that state changes how mindwipes, self-harm attempts, last stands and death-related mood losses
 * play out. The component sits on the Body's game object, and static helpers such as Get, Grant,
 * Recharge, TryRestore and RegisterSacrifice read and change it. After changing the state, these
 * helpers call Broadcast, and RemoteApplyState applies the triple that peers send back. The charge
 * is spent either by CompleteMindwipeAbsorption after a blocked mindwipe or by SpendIntoHollow
 * during a rebirth. Overlay images and audio come from the folder set in Init and are loaded ahead
 * by PreloadCo, with EnsureImages and the LoadThen coroutines as on-demand fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

// Deus est machina: the state granted on reaching the final mood bracket.
// While charged, a mindwipe is absorbed instead of taken: the body is healed
// and the charge is spent. A self-harm attempt is answered with a small mood
// gain at a little brain damage and a Solace grant. While reached, mood losses
// from seeing or breaking corpses and from trader deaths are undone. A charged
// last stand becomes a rebirth into a hollow. Three sacrifices while uncharged
// restore the charge.
internal class DeusEstMachina : MonoBehaviour
{
    public bool achieved;    // reached the final bracket (save-persisted)
    public bool charged;     // the answer slot is spendable
    /// <summary>
    /// Seconds between the periodic state re-sends in Update.
    /// </summary>
    const float SyncInterval = 3f;
    float _syncTimer;
    const float AbsorbGraceSeconds = 5f;
    /// <summary>
    /// The three Intercept values feed SelfHarmInterceptPatch: the brain damage is passed negated
    /// to Vitals.Apply, the mood gain goes through DeusSolace.RawMoodFor, and the cooldown is set
    /// on the SelfHarmer and also used as the Solace duration.
    /// </summary>
    public const float InterceptBrainDamage = 10f;
    public const float InterceptMoodGain = 40f;
    public const float InterceptCooldown = 300f;
    /// <summary>
    /// Sacrifices needed to restore a spent charge; ApplyLoadLines clamps a loaded count to one
    /// below it.
    /// </summary>
    public const int TradersPerRecharge = 3;
    public int sacrifices;
    public const float FlashFadeLong = 6f;
    public const float FlashFadeQuick = 0.8f;

    /// <summary>
    /// Starts far in the past so RecentlyAbsorbed is false until ArmAbsorbGrace first runs.
    /// </summary>
    float _absorbedAt = -999f;

    // Overlay and audio assets, loaded from the plugin's deus_est_machina folder.
    static string _dir;
    /// <summary>
    /// Slideshow frames for DeusSequence and random picks for FlashCo; when this is null or empty,
    /// both overlays do nothing.
    /// </summary>
    static Sprite[] _images;
    static Sprite _text;
    static AudioClip _clip;
    /// <summary>
    /// Set before the load starts, so the clip is requested at most once. A failed load is not
    /// retried, and PlayAudio then stays silent.
    /// </summary>
    static bool _clipRequested;
    /// <summary>
    /// Frames per second of unscaled time for the slideshow.
    /// </summary>
    const float SlideFps = 9f;
    /// <summary>
    /// ShowTime is the main phase in seconds. The text starts fading in at RevealStart (3 s) and
    /// reaches full at 6.7 s, while brightness falls to DarkFloor. At 0.25 alpha per second, the
    /// fade-out then takes 4 s.
    /// </summary>
    const float ShowTime = 6.7f;
    const float FadeInTime = 0.3f;
    const float FadeOutRate = 0.25f;
    const float RevealStart = 3f;
    const float DarkFloor = 0.25f;
    /// <summary>
    /// Shared guard between PreloadCo and EnsureImages, so the images are built once.
    /// </summary>
    static bool _imagesLoaded;
    static AudioClip _cancelClip;
    static bool _cancelRequested;

    // The reached state keeps horror at zero; the owner (or the server)
    // periodically re-sends the state to the other peers.
    void Update()
    {
        // The horror reset runs every frame on every peer that has the component, independent of
        // the sync below.
        Body body = GetComponent<Body>();
        if (achieved && body != null && body.horrifiedLevel != 0f) body.horrifiedLevel = 0f;
        if (!ProstheticsPlugin.GallanixEnabled) return;
        // Only the body's owner or the server re-sends, so other peers only receive.
        if (!GallanixMPBridge.IsBodyLocal(body) && !GallanixMPBridge.IsServer()) return;
        _syncTimer += Time.deltaTime;
        if (_syncTimer < SyncInterval) return;
        _syncTimer = 0f;
        // Passes false as the second argument, whereas Broadcast passes true for a body that isn't
        // local.
        GallanixMPBridge.SendDeusState(body, false);
    }
    /// <summary>
    /// Returns null for a null body or one without the component; every caller checks for that.
    /// </summary>
    public static DeusEstMachina Get(Body body) => body != null ? body.GetComponent<DeusEstMachina>() : null;
    public static bool IsAchieved(Body body) { var d = Get(body); return d != null && d.achieved; }
    public static bool IsChargedActive(Body body) { var d = Get(body); return d != null && d.achieved && d.charged; }

    // Marks the body as reached and (re)arms the charge.
    public static void Grant(Body body)
    {
        if (body == null) return;
        // Adds the component on first use and reuses it afterwards, so granting again only rearms
        // the charge.
        var d = body.GetComponent<DeusEstMachina>() ?? body.gameObject.AddComponent<DeusEstMachina>();
        d.achieved = true;
        Recharge(body);
    }
    // Sync the latest state to the other peers.
    public static void Broadcast(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        GallanixMPBridge.SendDeusState(body, !GallanixMPBridge.IsBodyLocal(body));
    }
    public static void RemoteApplyState(Body body, bool achieved, bool charged, int sacrifices)
    {
        if (body == null) return;
        // Avoids adding an empty component to a peer's body when the incoming state is all
        // defaults.
        if (!achieved && !charged && sacrifices == 0 && Get(body) == null) return;
        var d = body.GetComponent<DeusEstMachina>() ?? body.gameObject.AddComponent<DeusEstMachina>();
        // When the incoming state spends the charge, this arms the grace window. A mindwipe that
        // starts on this peer shortly after the charge was spent elsewhere is then still blocked.
        if (d.charged && !charged) d.ArmAbsorbGrace();
        d.achieved = achieved; d.charged = charged; d.sacrifices = sacrifices;
    }
    void ArmAbsorbGrace() => _absorbedAt = Time.realtimeSinceStartup;
    /// <summary>
    /// Uses real time since startup. Example: armed at 100.0 s, a check at 104.9 s gives 4.9 &lt;
    /// 5, so true; at 105.0 s it is false.
    /// </summary>
    bool RecentlyAbsorbed { get => Time.realtimeSinceStartup - _absorbedAt < 5.0f; }

    // A reached body blocks a mindwipe while charged, and for a short grace
    // after the charge was spent.
    public static bool BlocksMindwipe(Body body)
    {
        var d = Get(body);
        if (d == null || !d.achieved) return false;
        // Within this class, the grace is armed only by RemoteApplyState, so it covers a charge
        // spent on another peer.
        return d.charged || d.RecentlyAbsorbed;
    }
    public static void Recharge(Body body)
    {
        var d = Get(body);
        // Does nothing without an existing component, so new bodies must go through Grant.
        if (d == null) return;
        d.charged = true;
        // Removes any hollow left by a rebirth and clears the body's mindwipe reference, returning
        // the body to normal while charged.
        var hollow = body.GetComponent<MindwipeScript>();
        if (hollow != null) Destroy(hollow);
        body.mindWipe = null;
        Broadcast(body);
    }

    // Death-related mood losses are undone for a reached body.
    public static bool AbsolvesDeath(Body body) => IsAchieved(body);

    // Counts a sacrifice while uncharged; the first two raise an alert with the
    // remaining count, the third restores the charge.
    public static void RegisterSacrifice(Body body)
    {
        var d = Get(body);
        // Ignored while charged, so sacrifices only count toward restoring a spent charge.
        if (d == null || !d.achieved || d.charged) return;
        d.sacrifices++;
        // Example: the count goes 0→1 (alert shows 2 left), then 1→2 (1 left). On 2→3 the test
        // fails and TryRestore resets the count to 0 and recharges.
        if (d.sacrifices < TradersPerRecharge)
        {
            Broadcast(body);
            int remaining = TradersPerRecharge - d.sacrifices;
            PlayerCamera.main?.DoAlert(ModLocale.F("alert.deus_stirs", remaining), false);
            ProstheticsPlugin.Log?.LogInfo($"[Deus] sacrifice {d.sacrifices}/{TradersPerRecharge}");
        }
        else TryRestore(body, ModLocale.T("alert.deus_satisfied"), "ritual sacrifice");
    }

    // Restores a spent charge of a reached body.
    public static bool TryRestore(Body body, string alert, string reason)
    {
        var d = Get(body);
        // Returns false when there is nothing to restore, so callers can tell whether the alert
        // and effects fired.
        if (d == null || !d.achieved || d.charged) return false;
        d.sacrifices = 0;
        Recharge(body);
        GallanixMPBridge.RouteBodyFx(body, 3);
        // An empty or null alert suppresses the on-screen message; the log line is still written.
        if (!string.IsNullOrEmpty(alert)) PlayerCamera.main?.DoAlert(alert, false);
        ProstheticsPlugin.Log?.LogInfo("[Deus] recharged by " + reason);
        return true;
    }

    public static void PlayRebirthVisuals()
    {
        var cam = PlayerCamera.main;
        // The coroutine is hosted on the camera because this method is static. Without a camera
        // there is no overlay, but audio is still attempted.
        if (cam != null) cam.StartCoroutine(DeusSequence());
        PlayAudio();
    }

    public static void FlashImage(float fadeSeconds)
    {
        var cam = PlayerCamera.main;
        if (cam != null) cam.StartCoroutine(FlashCo(fadeSeconds));
    }

    static IEnumerator FlashCo(float fadeSeconds)
    {
        EnsureImages();
        // The image is drawn at full opacity for one frame, then fades. Example: with fadeSeconds
        // 0.8 at 60 fps, alpha drops about 0.021 per frame, about 48 frames in all. The 0.05 floor
        // turns a zero fade into 0.05 s instead of a division by zero.
        if (_images == null || _images.Length == 0) yield break;
        var cam = PlayerCamera.main;
        Transform parent = cam != null && cam.mainCanvas != null ? cam.mainCanvas.transform : null;
        var img = MakeFullscreenImage(parent, "DeusEstMachinaFlash", true);
        img.sprite = _images[UnityEngine.Random.Range(0, _images.Length)];
        img.color = Color.white;
        yield return null;
        float alpha = 1f;
        while (alpha > 0f)
        {
            alpha -= Time.unscaledDeltaTime / Mathf.Max(0.05f, fadeSeconds);
            img.color = new Color(1f, 1f, 1f, Mathf.Max(0f, alpha));
            yield return null;
        }
        Destroy(img.gameObject);
    }

    // Local player's happiness (x) and sickness (y) before a hooked call.
    static Vector2 Snapshot()
    {
        var body = PlayerCamera.main?.body;
        // Gives a zero vector without a local body; RestoreIfAbsolved then returns early for the
        // same reason.
        return body != null ? new Vector2(body.happiness, body.sicknessAmount) : Vector2.zero;
    }

    static void RestoreIfAbsolved(Vector2 before)
    {
        var body = PlayerCamera.main?.body;
        if (body == null || !AbsolvesDeath(body)) return;
        // Only losses are undone and gains are kept. Example: happiness 50 before and 42 after is
        // set back to 50, while 55 after stays 55. Sickness is treated the same way in the other
        // direction.
        if (body.happiness < before.x) body.happiness = before.x;
        if (body.sicknessAmount > before.y) body.sicknessAmount = before.y;
    }

    static void AbsorbMindwipe(Body body)
    {
        // A non-local body is not spent here; the request goes through
        // GallanixMPBridge.RouteBodyFx instead.
        if (GallanixMPBridge.IsBodyLocal(body)) CompleteMindwipeAbsorption(body);
        else GallanixMPBridge.RouteBodyFx(body, 9);
    }

    // Spends the charge on the owning side, at most once per debounce window.
    const float AbsorbDebounceSeconds = 2.0f;
    /// <summary>
    /// One static timestamp for all bodies, so a second absorption on any body within 2 seconds is
    /// ignored.
    /// </summary>
    static float _lastAbsorb = -999f;

    internal static void CompleteMindwipeAbsorption(Body body)
    {
        if (body == null) return;
        if (Time.realtimeSinceStartup - _lastAbsorb < AbsorbDebounceSeconds) return;
        // The window starts before the charged check, so even a call on an uncharged body opens
        // it.
        _lastAbsorb = Time.realtimeSinceStartup;
        var d = Get(body);
        // Returns quietly when already spent, for example during the grace window.
        if (d == null || !d.charged) return;
        d.charged = false;
        Broadcast(body);
        PlayRebirthVisuals();
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_machine_god_keeps_what_you"), false);
        ProstheticsPlugin.Log?.LogInfo("[Deus] mindwipe absorption paid — charge spent");
    }

    static void Rebirth(Body body)
    {
        // Healing comes first, then the charge is spent and the body turned hollow.
        RebirthHeal(body);
        SpendIntoHollow(body);
        GallanixMPBridge.RouteBodyFx(body, 2);
    }

    internal static void RebirthHeal(Body body)
    {
        // Values are either set outright, blended toward a target by Lerp, or scaled down.
        // Example: hunger 20 becomes Lerp(20, 100, 0.5) = 60. Internal bleeding keeps 5 % of its
        // value. Blood volume is raised to at least 50 but never lowered.
        body.brainHealth = UnityEngine.Random.Range(75f, 90f);
        body.hunger = Mathf.Lerp(body.hunger, 100f, 0.5f);
        body.thirst = Mathf.Lerp(body.thirst, 100f, 0.5f);
        body.weightOffset = Mathf.Lerp(body.weightOffset, 0f, 0.15f);
        body.sicknessAmount = Mathf.Lerp(body.sicknessAmount, 0f, 0.3f);
        body.bloodVolume = Mathf.Max(body.bloodVolume, 50f);
        body.heartRate = 120f;
        body.fibrillationProgress = 0f;
        body.bloodPressure = 135f;
        body.bloodVesselSize = 1f;
        body.bloodOxygen = 100f;
        body.bloodViscosity = 0f;
        body.strokeAmount = 0f;
        body.hasPulmonaryEmbolism = false;
        body.heartRatePressureOffset = 0f;
        body.respiratoryRate = 100f;
        body.septicShock *= 0.4f;
        body.happiness = 10f;
        body.venomCurrent = 0f;
        body.venomTotal = 0f;
        body.energy = 100f;
        body.antibioticImmunityTime = 120f;
        body.caffeinated = 200f;
        body.hemothorax *= 0.5f;
        body.temperature = 37f;
        body.radiationSickness *= 0.2f;
        body.internalBleeding *= 0.05f;
        body.clawHealth = Mathf.Max(body.clawHealth, 80f);
        if (body.limbs != null)
        {
            foreach (Limb limb in body.limbs)
            {
                if (limb == null) continue;
                limb.muscleHealth = Mathf.Lerp(limb.muscleHealth, 100f, 0.3f);
                limb.infectionAmount *= 0.05f;
                limb.bleedAmount *= 0.05f;
            }
        }
        // Opiate values are zeroed but the component is kept, while sleeping-pill and
        // antidepressant components are removed entirely.
        if (body.TryGetComponent<Painkillers>(out var painkillers))
        {
            painkillers.opiateAmount = 0f;
            painkillers.opiateTolerance = 0f;
            painkillers.opiateReception = 0f;
            painkillers.actualOpiateReception = 0f;
        }
        if (CoUtils.instance != null) CoUtils.instance.CancelAll();
        if (body.TryGetComponent<SleepingPills>(out var sleepingPills)) Destroy(sleepingPills);
        if (body.TryGetComponent<Antidepressants>(out var antidepressants)) Destroy(antidepressants);
    }

    internal static void SpendIntoHollow(Body body)
    {
        var d = Get(body);
        if (d != null)
        {
            // The charge is cleared even if the body hasn't reached the state; only the
            // component's presence is checked.
            d.charged = false;
            Broadcast(body);
        }
        var hollow = body.GetComponent<MindwipeScript>() ?? body.gameObject.AddComponent<MindwipeScript>();
        // Active is set right away, before the new component's Start runs. MindwipeInterceptPatch
        // therefore returns at its first check for this hollow.
        hollow.active = true;
        body.mindWipe = hollow;
    }

    // Full-screen slideshow that darkens while the text image fades in, then fades out.
    static IEnumerator DeusSequence()
    {
        // Timeline: the background fades in over 0.3 s and runs at full brightness with the text
        // hidden until 3 s. From 3 s to 6.7 s it darkens while the text appears; at 4.85 s, reveal
        // is 0.5 and brightness 0.625.
        EnsureImages();
        if (_images == null || _images.Length == 0) yield break;
        var cam = PlayerCamera.main;
        Transform parent = cam != null && cam.mainCanvas != null ? cam.mainCanvas.transform : null;
        var bg = MakeFullscreenImage(parent, "DeusEstMachinaOverlay", true);
        var text = _text != null ? MakeFullscreenImage(parent, "DeusEstMachinaText", false) : null;
        if (text != null)
        {
            text.sprite = _text;
            text.color = new Color(1f, 1f, 1f, 0f);
        }
        float t = 0f;
        while (t < ShowTime)
        {
            // The frame index comes from the global unscaled clock, not from t. Example: with 10
            // images at unscaledTime 12.3, floor(110.7) = 110 and 110 mod 10 = 0.
            bg.sprite = _images[(int)(Time.unscaledTime * SlideFps) % _images.Length];
            float fadeIn = Mathf.Clamp01(t / FadeInTime);
            // The 0.01 floor guards a zero-length reveal span.
            float reveal = Mathf.Clamp01((t - RevealStart) / Mathf.Max(0.01f, ShowTime - RevealStart));
            float bright = Mathf.Lerp(1f, DarkFloor, reveal);
            bg.color = new Color(bright, bright, bright, fadeIn);
            if (text != null) text.color = new Color(1f, 1f, 1f, reveal * fadeIn);
            t += Time.unscaledDeltaTime;
            yield return null;
        }
        float alpha = 1f;
        while (alpha > 0f)
        {
            bg.sprite = _images[(int)(Time.unscaledTime * SlideFps) % _images.Length];
            // Brightness stays at DarkFloor while both layers lose 0.25 alpha per second.
            alpha -= Time.unscaledDeltaTime * FadeOutRate;
            float a = Mathf.Max(0f, alpha);
            bg.color = new Color(DarkFloor, DarkFloor, DarkFloor, a);
            if (text != null) text.color = new Color(1f, 1f, 1f, a);
            yield return null;
        }
        Destroy(bg.gameObject);
        if (text != null) Destroy(text.gameObject);
    }

    static Image MakeFullscreenImage(Transform parent, string name, bool stretch)
    {
        // Zero anchors to one with zero offsets make it fill the parent. Being the last sibling
        // draws it on top, and turning off raycasts keeps it from catching clicks. Only the
        // background stretches; the text keeps its aspect.
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.SetAsLastSibling();
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var img = go.GetComponent<Image>();
        img.preserveAspect = !stretch;
        img.raycastTarget = false;
        return img;
    }

    static List<string> GatherImageFiles()
    {
        var files = new List<string>();
        try
        {
            if (_dir != null && Directory.Exists(_dir))
            {
                // Searches only the folder itself, so the wake_up subfolder's text image is not
                // part of the slideshow. Sorting case-insensitively gives a stable frame order.
                files.AddRange(Directory.GetFiles(_dir, "*.png"));
                files.AddRange(Directory.GetFiles(_dir, "*.jpg"));
                files.Sort(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception e)
        {
            // On an exception, whatever was already gathered is returned unsorted.
            ProstheticsPlugin.Log?.LogWarning("[Deus] listing images failed: " + e.Message);
        }
        return files;
    }

    static Sprite LoadSprite(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // The 2×2 texture is a placeholder that LoadImage resizes. On a decode failure it is
            // destroyed and null is returned.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                Destroy(tex);
                return null;
            }
            tex = Downscale(tex, ScreenMaxDim());
            // Marking the texture and sprite keeps them from being freed when unused assets are
            // unloaded between overlays.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
        catch (Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning("[Deus] load " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
    }

    static int ScreenMaxDim()
    {
        // Examples: 3840×2160 gives 3840, clamped to 2560; 1280×720 gives 1280; a zero size falls
        // back to 1920.
        int max = Mathf.Max(Screen.width, Screen.height);
        return Mathf.Clamp(max > 0 ? max : 1920, 1280, 2560);
    }

    static Texture2D Downscale(Texture2D src, int maxDim)
    {
        int w = src.width, h = src.height;
        // Apply with true makes the texture non-readable, freeing its CPU-side copy. The small
        // path returns the source itself.
        if (Mathf.Max(w, h) <= maxDim)
        {
            src.Apply(false, true);
            return src;
        }
        // Example: 4000×3000 with maxDim 2560 gives scale 0.64 and a 2560×1920 result.
        float scale = (float)maxDim / Mathf.Max(w, h);
        int nw = Mathf.Max(1, Mathf.RoundToInt(w * scale));
        int nh = Mathf.Max(1, Mathf.RoundToInt(h * scale));
        var rt = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var dst = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
            dst.ReadPixels(new Rect(0f, 0f, nw, nh), 0, 0);
            dst.Apply(false, true);
            return dst;
        }
        finally
        {
            // Restores the previous active render texture and always destroys the source, so
            // callers must use only the returned texture.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(src);
        }
    }

    static string TextPath => _dir != null ? Path.Combine(_dir, "wake_up", "text.png") : null;

    // Loads images and audio ahead of time, one image per frame.
    internal static IEnumerator PreloadCo()
    {
        // _imagesLoaded is set only after the loop. EnsureImages called mid-preload would
        // therefore load everything again at once.
        if (_imagesLoaded) yield break;
        var list = new List<Sprite>();
        foreach (string file in GatherImageFiles())
        {
            var s = LoadSprite(file);
            if (s != null) list.Add(s);
            yield return null;
        }
        _images = list.ToArray();
        _text = LoadSprite(TextPath);
        _imagesLoaded = true;
        if (_clip == null && !_clipRequested && _dir != null)
        {
            // Flags are set before the load, so PlayAudio and PlayCancelSting won't start a second
            // request meanwhile.
            _clipRequested = true;
            yield return LoadClip(Path.Combine(_dir, "deus_est_machina.mp3"));
        }
        if (_cancelClip == null && !_cancelRequested && _dir != null)
        {
            _cancelRequested = true;
            yield return LoadClipInto(CancelClipPath, c => _cancelClip = c);
        }
        // Loads the vignette resource and discards the result; any exception is swallowed.
        try { Resources.Load("Special/MindwipeVignette"); }
        catch { }
        WarmupTextures();
        ProstheticsPlugin.Log?.LogInfo($"[Deus] preloaded {_images.Length} images (text={_text != null}, audio={_clip != null})");
    }

    // Uploads the textures to the GPU once so the first overlay doesn't stall.
    static void WarmupTextures()
    {
        // Blits each texture into a tiny temporary target; errors are swallowed and the active
        // target is restored.
        var rt = RenderTexture.GetTemporary(4, 4, 0);
        var prev = RenderTexture.active;
        try
        {
            try
            {
                if (_images != null)
                    foreach (var s in _images)
                        if (s != null && s.texture != null) Graphics.Blit(s.texture, rt);
                if (_text != null && _text.texture != null) Graphics.Blit(_text.texture, rt);
            }
            catch { }
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    static void EnsureImages()
    {
        // Synchronous fallback with the same result as PreloadCo's image part, but without
        // per-frame yields.
        if (_imagesLoaded) return;
        var list = new List<Sprite>();
        foreach (string file in GatherImageFiles())
        {
            var s = LoadSprite(file);
            if (s != null) list.Add(s);
        }
        _images = list.ToArray();
        _text = LoadSprite(TextPath);
        _imagesLoaded = true;
    }

    static void PlayAudio()
    {
        if (_clip != null)
        {
            PlayClip(_clip);
            return;
        }
        var cam = PlayerCamera.main;
        // While a request is pending, or after one failed, the call plays nothing. Only the first
        // request's LoadThenPlay plays when loading ends.
        if (cam == null || _dir == null || _clipRequested) return;
        _clipRequested = true;
        cam.StartCoroutine(LoadThenPlay(Path.Combine(_dir, "deus_est_machina.mp3")));
    }

    static IEnumerator LoadClip(string path)
    {
        yield return LoadClipInto(path, c => _clip = c);
    }

    static IEnumerator LoadClipInto(string path, Action<AudioClip> assign)
    {
        if (!File.Exists(path)) yield break;
        // Builds a file URI with forward slashes and decodes it as MPEG.
        string uri = "file://" + path.Replace('\\', '/');
        var request = new UnityWebRequest(uri);
        request.downloadHandler = new DownloadHandlerAudioClip(uri, AudioType.MPEG);
        using (var www = request)
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                var clip = DownloadHandlerAudioClip.GetContent(www);
                if (clip != null)
                {
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    clip.LoadAudioData();
                }
                // Assigns only on a successful request, and may assign null if no clip came back.
                assign(clip);
            }
        }
    }

    static string CancelClipPath => _dir == null ? null : Path.Combine(_dir, "cancel_self_harm", "cancel_self_harm.mp3");

    public static void PlayCancelSting()
    {
        if (_cancelClip != null)
        {
            PlayClip(_cancelClip);
            return;
        }
        var cam = PlayerCamera.main;
        if (cam == null || _dir == null || _cancelRequested) return;
        _cancelRequested = true;
        cam.StartCoroutine(LoadThenPlayCancel());
    }

    static IEnumerator LoadThenPlayCancel()
    {
        yield return LoadClipInto(CancelClipPath, c => _cancelClip = c);
        if (_cancelClip != null) PlayClip(_cancelClip);
        else ProstheticsPlugin.Log?.LogWarning("[Deus] cancel_self_harm.mp3 not found at " + CancelClipPath);
    }

    static IEnumerator LoadThenPlay(string path)
    {
        yield return LoadClip(path);
        if (_clip != null) PlayClip(_clip);
    }

    static void PlayClip(AudioClip clip)
    {
        var go = new GameObject("DeusEstMachinaSfx");
        // Kept across scene loads so a scene change doesn't cut the sound, then destroyed half a
        // second after the clip ends.
        DontDestroyOnLoad(go);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 0f;
        source.volume = ModAudioSettings.GameplayVolume;
        source.Play();
        Destroy(go, clip.length + 0.5f);
    }

// Save block: "--DEUS--" then "achieved:charged:sacrifices".
    public static void AppendSaveLines(Body body, List<string> lines)
    {
        var d = Get(body);
        // Nothing is written unless reached, so a written first field is always 1. Example line:
        // "1:0:2".
        if (d == null || !d.achieved) return;
        lines.Add("--DEUS--");
        lines.Add($"{(d.achieved ? 1 : 0)}:{(d.charged ? 1 : 0)}:{d.sacrifices}");
    }

    public static void ApplyLoadLines(Body body, string[] lines)
    {
        if (body == null || lines == null) return;
        int idx = -1;
        // Uses the first marker only and reads the line after it.
        for (int i = 0; i < lines.Length; i++) if (lines[i] != null && lines[i].Trim() == "--DEUS--") { idx = i; break; }
        if (idx < 0 || idx + 1 >= lines.Length) return;
        var f = lines[idx + 1].Trim().Split(':');
        // Example: "1:1" gives reached and charged with 0 sacrifices, and "1:0:7" clamps to 2. A
        // first field other than 1, or a missing block, leaves any existing component untouched.
        if (f.Length < 2 || f[0] != "1") return;
        var d = body.GetComponent<DeusEstMachina>() ?? body.gameObject.AddComponent<DeusEstMachina>();
        d.achieved = true;
        d.charged = f[1] == "1";
        d.sacrifices = 0;
        if (f.Length > 2 && int.TryParse(f[2], out int s)) d.sacrifices = Mathf.Clamp(s, 0, 2);
        Broadcast(body);
    }

    public static void Init(string dllDir)
    {
        // The asset folder sits under the plugin directory in prosthetics/deus_est_machina.
        _dir = Path.Combine(dllDir, "prosthetics", "deus_est_machina");

        // Preloads the overlay images and audio.
        var host = new GameObject("DeusEstMachinaPreloader");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<DeusPreloader>();

        // Console command: grant/recharge the state. Targets a player by name on
        // an MP host; defaults to the local player.
        var assnameToIndices = new Dictionary<int, List<string>>() { { 0, ProstheticsConsoleCommandPatch._playerAutofill } };
        ConsoleCommandRegistry.Register(new CUCoreLib.Data.Command(
            "deusestmachina",
            "Grant/recharge the Deus est machina state (guaranteed resurrection). Optionally targets a player.",
            args =>
            {
                // The target comes from args[1]; without it, the local player is resolved.
                string target = args != null && args.Length > 1 ? args[1] : null;
                // The gate applies only when a target is named; a returned string denies the
                // command and is shown as an alert.
                if (!string.IsNullOrEmpty(target) && ProstheticsConsoleCommandPatch.MpGate() is string deny)
                { PlayerCamera.main?.DoAlert(deny, false); return; }
                var body = ProstheticsConsoleCommandPatch.ResolveTarget(target);
                if (body == null) return;
                Grant(body);
                ProstheticsPlugin.Log?.LogInfo($"[Deus] granted/recharged on {(target != null ? "'" + target + "'" : "the local player")}");
            },
            assnameToIndices,
            new (string, string)[] { ("string player", "Player to target (multiplayer host only; defaults to you)") }));
    }

    [HarmonyPatch(typeof(CorpseScript), "OnWillRenderObject")]
    static class CorpseSeenPatch
    {
        /// <summary>
        /// Harmony hands the prefix's __state to the postfix, so mood and sickness are undone
        /// around the call.
        /// </summary>
        static void Prefix(out Vector2 __state) { __state = Snapshot(); }
        static void Postfix(Vector2 __state) => RestoreIfAbsolved(__state);
    }

    [HarmonyPatch(typeof(CorpseScript), "OnDestroy")]
    static class CorpseBrokenPatch
    {
        static void Prefix(out Vector2 __state) { __state = Snapshot(); }
        static void Postfix(Vector2 __state) => RestoreIfAbsolved(__state);
    }

    // Undoes the mood, trauma and sickness cost of a trader's death for a reached player.
    [HarmonyPatch(typeof(TraderScript), "OnWillRenderObject")]
    static class TraderDeathPatch
    {
        static FieldInfo _flag;

        static void Prefix(TraderScript __instance, out Watch __state)
        {
            __state = new Watch();
            var body = PlayerCamera.main?.body;
            if (body == null) return;
            // Looked up by reflection on first use and cached for later calls.
            if (_flag == null) _flag = AccessTools.Field(typeof(TraderScript), "didDeathMoodDebuff");
            // The Watch object always exists, but Postfix acts only when a local body was present
            // here.
            __state.valid = true;
            __state.happiness = body.happiness;
            __state.trauma = body.traumaAmount;
            __state.sickness = body.sicknessAmount;
            __state.wasUndebuffed = _flag != null && !(bool)_flag.GetValue(__instance);
        }

        static void Postfix(TraderScript __instance, Watch __state)
        {
            if (__state == null || !__state.valid) return;
            var body = PlayerCamera.main?.body;
            if (body == null) return;
            if (!AbsolvesDeath(body)) return;
            // Unlike the corpse patches, trauma is also set back.
            if (body.happiness < __state.happiness) body.happiness = __state.happiness;
            if (body.traumaAmount > __state.trauma) body.traumaAmount = __state.trauma;
            if (body.sicknessAmount > __state.sickness) body.sicknessAmount = __state.sickness;
        }

        class Watch
        {
            public float happiness;
            public float trauma;
            public float sickness;
            public bool valid;
            public bool wasUndebuffed;
        }
    }

    // A charged body's self-harm attempt is answered instead of carried out.
    [HarmonyPatch(typeof(SelfHarmer), "AttemptHarm")]
    static class SelfHarmInterceptPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(SelfHarmer __instance)
        {
            var body = __instance != null ? __instance.GetComponent<Body>() : null;
            if (body == null) return true;
            if (!IsChargedActive(body)) return true;
            // Harming is cleared and the cooldown set on every peer, and returning false skips the
            // original attempt. The mood, brain damage and Solace are applied only for the local
            // body.
            __instance.harming = false;
            __instance.cooldownTime = InterceptCooldown;
            if (!GallanixMPBridge.IsBodyLocal(body)) return false;
            DeusVoice.Say(body, "prosthetics.deus.defiance");
            float mood = DeusSolace.RawMoodFor(body, InterceptMoodGain, out float solace);
            Vitals.Apply(body, -InterceptBrainDamage, 0f, 0f, mood, 0f, 0f);
            if (solace > 0f) DeusSolace.Grant(body, solace, InterceptCooldown);
            GallanixMPBridge.RouteBodyFx(body, 4);
            ProstheticsPlugin.Log?.LogInfo("[Deus] low-mood event intercepted");
            return false;
        }
    }

    // A blocked mindwipe still starts, but the body is healed and the charge spent.
    [HarmonyPatch(typeof(MindwipeScript), "Start")]
    static class MindwipeInterceptPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(MindwipeScript __instance)
        {
            // Always returns true so the original Start still runs. An already-active instance,
            // such as a hollow made by SpendIntoHollow, passes straight through.
            if (__instance == null || __instance.active) return true;
            var body = __instance.GetComponent<Body>();
            if (body == null || !BlocksMindwipe(body)) return true;
            __instance.active = true;
            body.mindWipe = __instance;
            // The heal is skipped when the bridge reports a client; the charge spend is routed
            // either way.
            if (!GallanixMPBridge.IsClient()) RebirthHeal(body);
            AbsorbMindwipe(body);
            ProstheticsPlugin.Log?.LogInfo("[Deus] mindwipe answered — healed, hollow, INT preserved");
            return true;
        }
    }

    // A reached body skips the last stand; while charged it is reborn into a hollow.
    [HarmonyPatch(typeof(Body), "TryLastStand")]
    static class TryLastStandPatch
    {
        static bool Prefix(Body __instance)
        {
            // On a client the last stand is always skipped. A reached but uncharged body also
            // skips it without a rebirth, and an unreached body runs the original.
            if (GallanixMPBridge.IsClient()) return false;
            if (!IsAchieved(__instance)) return true;
            var d = Get(__instance);
            if (d.charged) Rebirth(__instance);
            return false;
        }
    }
}
