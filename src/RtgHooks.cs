/*
 * After every Body.Update, the postfix refreshes the torso overlay and RTG glow light for any
 * body. Then, for the local player's body only, it drives the RTG: it toggles the loop sound,
 * charges cells through RtgRules, and accumulates heat and radiation that are flushed to
 * GallanixMPBridge.ApplyBodyStats in batches about every 0.4 seconds. When the slot is inactive,
 * or ChargeAll returns false, the accumulators reset; the latter also switches the slot off and
 * syncs. RtgLoopSound needs Register to find a file before SetActive can load it. A CheckDamage
 * prefix turns a badly damaged spent-fuel cask into one Damaged RTG item.
 */
using HarmonyLib;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// RTG (augment_rtg) — update hooks, glow light, loop sound and spent-fuel salvage.
/// </summary>
[HarmonyPatch(typeof(Body), "Update")]
internal class RtgUpdatePatch
{
    /// <summary>
    /// Radiation dose owed since the last flush. These four fields are static, so they are shared
    /// across bodies, but only the local player's body advances them.
    /// </summary>
    private static float _radOwed;
    /// <summary>
    /// Seconds since the last radiation flush.
    /// </summary>
    private static float _radTimer;
    /// <summary>
    /// Heat owed and seconds since the last heat flush, mirroring the radiation pair.
    /// </summary>
    private static float _heatOwed;
    private static float _heatTimer;

    private static void Postfix(Body __instance)
    {
        if (__instance == null) return;
        // These run for every body, before the ownership check, so other bodies' lights and
        // overlays update too.
        TorsoInWorldOverlay.Refresh(__instance);
        RtgLight.Refresh(__instance);

        // With no main camera the right side is null and the non-null instance compares false.
        bool ours = __instance == PlayerCamera.main?.body;
        if (!ours) return;

        TorsoAugmentSlots slots = TorsoAugmentOps.Get(__instance);
        // Negative when no RTG is installed, so powered stays false.
        int si = RtgRules.RtgSlot(slots);
        bool powered = si >= 0 && slots.active[si];

        RtgLoopSound.SetActive(powered);

        // Switched off or absent: pending doses are dropped so they do not carry into the next
        // powered period. An installed but inactive RTG still trickle-charges torso cells
        // passively.
        if (!powered)
        {
            _radOwed = 0f;
            _radTimer = 0f;
            _heatOwed = 0f;
            _heatTimer = 0f;
            if (si >= 0 && Time.deltaTime > 0f)
                RtgRules.ChargeTorsoCellsPassive(__instance, Time.deltaTime);
            return;
        }

        float dt = Time.deltaTime;
        // A zero deltaTime, as when paused, skips both charging and dose accrual.
        if (dt <= 0f) return;

        // A false result shuts the RTG off. The slot flag is cleared, torso state is sent through
        // the bridge, and the alert and sound play. Pending doses are discarded.
        if (!RtgRules.ChargeAll(__instance, dt))
        {
            slots.active[si] = false;
            GallanixMPBridge.SendTorsoState(__instance);
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.rtg_everything_charged"), false);
            AugmentSfx.Play("treadmill_off");
            _radOwed = 0f;
            _radTimer = 0f;
            _heatOwed = 0f;
            _heatTimer = 0f;
            return;
        }

        // Heat accrues at 0.03 per second, only while body temperature is below 40. At 60 fps each
        // frame adds about 0.0005, so a 0.4 s flush applies about 0.012.
        if (__instance.temperature < 40f)
            _heatOwed += 0.03f * dt;
        _heatTimer += dt;
        // The timer advances even when no heat accrued, so a flush with nothing owed just resets.
        // Overshoot past 0.4 s is not carried over.
        if (_heatTimer >= 0.4f)
        {
            if (_heatOwed > 0f)
                GallanixMPBridge.ApplyBodyStats(__instance, _heatOwed, 0f, 0f, 0f);
            _heatOwed = 0f;
            _heatTimer = 0f;
        }

        // Radiation accrues unconditionally at 0.125 per second, about 0.05 per 0.4 s flush, and
        // is passed as the fourth stat argument.
        _radOwed += 0.125f * dt;
        _radTimer += dt;
        if (_radTimer >= 0.4f)
        {
            if (_radOwed > 0f)
                GallanixMPBridge.ApplyBodyStats(__instance, 0f, 0f, 0f, _radOwed);
            _radOwed = 0f;
            _radTimer = 0f;
        }
    }
}

/// <summary>
/// Radiation-glow point light on the upper torso, refreshed per body: shown while the
/// RTG slot is active and the torso is attached, hidden otherwise.
/// </summary>
internal static class RtgLight
{
    private const string GoName = "RtgLight";

    public static void Refresh(Body body)
    {
        // Only the "UpTorso" limb hosts the light; a null body or missing torso ends here.
        Limb torso = body?.LimbByName("UpTorso");
        if (torso == null) return;

        TorsoAugmentSlots slots = torso.GetComponent<TorsoAugmentSlots>();
        int si = slots != null ? slots.SlotOf("augment_rtg") : -1;
        // A dismembered torso keeps its light off even with the slot active.
        bool on = si >= 0 && slots.active[si] && !torso.dismembered;

        // Looked up by name, so one light object per torso is created once and then reused.
        Transform tr = torso.transform.Find(GoName);
        if (!on)
        {
            // Hidden rather than destroyed, so reactivation needs no rebuild.
            if (tr != null && tr.gameObject.activeSelf)
                tr.gameObject.SetActive(false);
            return;
        }

        if (tr == null)
        {
            GameObject go = new GameObject(GoName);
            go.transform.SetParent(torso.transform, false);
            go.transform.localPosition = Vector3.zero;
            // Point light with inner radius 0.2, outer radius 3 and intensity 1.2, coloured from
            // RtgTuning.
            Light2D l = go.AddComponent<Light2D>();
            l.lightType = Light2D.LightType.Point;
            l.color = RtgTuning.LightColor;
            l.pointLightInnerRadius = 0.2f;
            l.pointLightOuterRadius = 3f;
            l.intensity = 1.2f;
            tr = go.transform;
        }
        if (!tr.gameObject.activeSelf)
            tr.gameObject.SetActive(true);
    }
}

/// <summary>Looping charging sound, played locally while the RTG is powered.</summary>
internal static class RtgLoopSound
{
    private const float Volume = 0.6f;
    /// <summary>
    /// Set by Register. While it is null or empty, SetActive never starts a load.
    /// </summary>
    private static string _path;
    private static AudioClip _clip;
    /// <summary>
    /// Prevents starting a second load coroutine while one is in flight.
    /// </summary>
    private static bool _loading;
    /// <summary>
    /// Latest requested state. Load's closing Apply uses it, so a stop requested during loading is
    /// honoured.
    /// </summary>
    private static bool _wantPlaying;
    /// <summary>
    /// Created lazily on a DontDestroyOnLoad holder, so it survives scene loads.
    /// </summary>
    private static AudioSource _src;

    public static void Register(string dllDir)
    {
        string dir = Path.Combine(dllDir, "prosthetics", "augments", "RTG");
        // .ogg is preferred; the first existing file wins.
        foreach (string ext in new[] { ".ogg", ".wav" })
        {
            string p = Path.Combine(dir, "loop" + ext);
            if (File.Exists(p)) { _path = p; break; }
        }
    }

    public static void SetActive(bool playing)
    {
        _wantPlaying = playing;
        // A load also needs a PlayerCamera to host the coroutine. A failed load leaves _clip null,
        // so a later SetActive(true) starts another load.
        if (playing && _clip == null && !_loading && !string.IsNullOrEmpty(_path))
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null)
            {
                _loading = true;
                cam.StartCoroutine(Load());
            }
        }
        Apply();
    }

    private static void Apply()
    {
        // Until the clip loads this does nothing; Load calls Apply again when it finishes.
        if (_clip == null) return;
        if (_src == null)
        {
            GameObject holder = new GameObject("RtgLoopSound");
            Object.DontDestroyOnLoad(holder);
            _src = holder.AddComponent<AudioSource>();
            _src.clip = _clip;
            _src.loop = true;
            _src.volume = Volume;
            _src.playOnAwake = false;
        }
        // Rescaled on every call so GameplayVolume changes take effect, e.g. 0.6 × 0.5 = 0.3.
        _src.volume = Volume * ModAudioSettings.GameplayVolume;
        if (_wantPlaying)
        {
            if (!_src.isPlaying) _src.Play();
        }
        else if (_src.isPlaying)
            _src.Stop();
    }

    private static System.Collections.IEnumerator Load()
    {
        string ext = Path.GetExtension(_path).ToLower();
        // Any extension other than .ogg is treated as WAV.
        AudioType type = ext == ".ogg"
            ? AudioType.OGGVORBIS : AudioType.WAV;
        // Backslashes become forward slashes to form a file URI.
        string uri = "file://" + _path.Replace('\\', '/');
        UnityEngine.Networking.UnityWebRequest www =
            new UnityEngine.Networking.UnityWebRequest(uri);
        www.downloadHandler =
            new UnityEngine.Networking.DownloadHandlerAudioClip(uri, type);
        yield return www.SendWebRequest();
        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            _clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
        // Disposed whatever the result. Clearing _loading before Apply lets a failed load be
        // retried.
        www.Dispose();
        _loading = false;
        Apply();
    }
}

/// <summary>Destroying a spent-fuel cask salvages it into a Damaged RTG. The cask hangs around as a
/// corpse, so CheckDamage's low-health state repeats — one drop guaranteed via a component marker.</summary>
[HarmonyPatch(typeof(BuildingEntity), "CheckDamage")]
internal class SpentFuelDropPatch
{
    private static void Prefix(BuildingEntity __instance)
    {
        // Only "spentfuel" buildings below 0.5 health qualify.
        if (__instance == null || __instance.id != "spentfuel") return;
        if (__instance.health >= 0.5f) return;
        if (__instance.GetComponent<SpentFuelSalvaged>() != null) return;
        __instance.gameObject.AddComponent<SpentFuelSalvaged>();
        // True when Gallanix is disabled or this side is not a client. The marker is added before
        // this check, so clients also mark the cask.
        bool hostLike = !(ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient());
        // MP clients only mark the cask; the drop is spawned by the host.
        if (!hostLike) return;

        // Spawned at the cask's position with a random rotation from 0 to 360 degrees.
        GameObject go = ProstheticsSpawn.Create("rtg_damaged", __instance.transform.position,
                                                Random.Range(0f, 360f));
        Item item = go != null ? go.GetComponent<Item>() : null;
        if (item != null)
        {
            Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
            // Tossed with horizontal speed from -5 to 5 and upward speed from 2 to 6.
            if (rb != null)
                rb.velocity = new Vector2(Random.Range(-5f, 5f), Random.Range(2f, 6f));
            item.SetCondition(1f);
        }
        ProstheticsPlugin.Log?.LogInfo("[SpentFuel] salvaged a Damaged RTG from a destroyed spent-fuel cask");
    }
}

/// <summary>Marker: this spent-fuel cask was already salvaged — prevents repeat drops.</summary>
internal class SpentFuelSalvaged : MonoBehaviour { }
