using CUCoreLib.Helpers;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

// Regeneration augment. Healed amounts are accumulated per body by the
// heal-rate swaps below and charge is debited from them in Body.Update.
// Active = manual toggle.
public static class RegenTuning
{
    public const float MuscleHealPerSec = 8f;
    public const float SkinHealPerSec   = 8f;
    public const float MinChargeToHeal = 0.2f;
    public const float BoneHealBoost = 2f;
    public const float DislocationHealBoost = 2f;
    public const float InfectionClearPerSec = 30f;
    public const float InternalBleedHealPerSec = 0.5f;
    public const float InternalBleedDrainPerUnit = 0.005f;
    public const float DrainPerHP = 0.001f;
    public const float WeightLossPerSec = 0.02f;
    public const float GrayscaleFadeSeconds = 60f;
    // The host pushes the torso slot state on a fixed cadence (and on every
    // toggle transition).
    public const float SyncInterval = 3f;
    public static readonly Vector3 GrayscaleLuma = new Vector3(0.299f, 0.587f, 0.114f);
}

public static class RegenRules
{
    /// <summary>
    /// Returns -1 when there are no slots or no regen augment. Every caller checks for &gt;= 0
    /// before indexing active or energy.
    /// </summary>
    public static int Slot(TorsoAugmentSlots s) => s != null ? s.SlotOf("augment_regen") : -1;

    public static bool HasRegen(Body body) => Slot(TorsoAugmentOps.Get(body)) >= 0;

    // Toggled on, regardless of the remaining charge.
    public static bool IsActive(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        return slot >= 0 && s.active[slot];
    }

    // Active healing: toggled on AND still has at least a floor of charge.
    public static bool ActiveWithEnergy(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        return slot >= 0 && s.active[slot] && s.energy[slot] >= 0.005f;
    }

    // Passive suppression: off, with the charge at or below 0.2.
    public static bool PassiveRegenSuppressed(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        // Bodies without regen get false here, so they keep normal healing.
        return slot >= 0 && !s.active[slot] && s.energy[slot] <= RegenTuning.MinChargeToHeal;
    }

    public static void Toggle(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        if (slot < 0) return;
        if (!s.active[slot])
        {
            // Refusing to switch on leaves the state unchanged and sends no sync.
            if (s.energy[slot] < 0.005f)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.regeneration_charge_too_low_needs_at"), false);
                return;
            }
            s.active[slot] = true;
            AugmentSfx.Play("regen_on");
        }
        else { s.active[slot] = false; AugmentSfx.Play("regen_off"); }
        GallanixMPBridge.SendTorsoState(body);
    }

    public static void Deplete(Body body, TorsoAugmentSlots s, int sl)
    {
        s.active[sl] = false;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.regeneration_depleted"), false);
        AugmentSfx.Play("regen_off");
        GallanixMPBridge.SendTorsoState(body);
    }

    // --- per-body heal accumulator (filled by the heal-rate swaps, drained
    //     once per Body.Update) ---
    private static readonly Dictionary<Body, float> _healed = new();

    public static void AddHealed(Body body, float amt)
    {
        // Non-positive amounts are ignored, so the running total is never negative.
        if (body == null || amt <= 0f) return;
        _healed.TryGetValue(body, out float t);
        _healed[body] = t + amt;
    }

    public static float TakeHealed(Body body)
    {
        if (body == null) return 0f;
        _healed.TryGetValue(body, out float t);
        // Nothing is written for zero, so a body that never healed gets no entry.
        if (t != 0f) _healed[body] = 0f;
        return t;
    }

    // Active regen clears infection on biological limbs and flags it for
    // display.
    public static void ClearInfections(Body body)
    {
        if (body?.limbs == null) return;
        float dt = Time.deltaTime;
        // A zero or negative step, as when the game is paused, changes nothing.
        if (dt <= 0f) return;
        var showInfection = PlayerCamera.main != null ? PlayerCamera.main.showInfection : null;
        for (int i = 0; i < body.limbs.Length; i++)
        {
            var limb = body.limbs[i];
            if (limb == null || limb.dismembered) continue;
            // A head counts as biological even if it carries a ProstheticLimb. The same rule is
            // used at every site in this file.
            if (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null) continue;
            // Infection left over on a limb whose infected flag is already clear is still drained.
            if (!limb.infected && limb.infectionAmount <= 0f) continue;
            if (limb.infected && showInfection != null && i < showInfection.Length) showInfection[i] = true;
            // At 30 per second an infection amount of 90 clears in 3 s.
            limb.infectionAmount = Mathf.Max(0f, limb.infectionAmount - RegenTuning.InfectionClearPerSec * dt);
            if (limb.infectionAmount <= 0f) limb.infected = false;
        }
    }

    // Dislocation/bone healing accelerated by reaching the timers directly.
    // Gated behind healed skin. Biological limbs only.
    public static void AccelerateInjuries(Body body)
    {
        if (body?.limbs == null) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        // Scaled by the run's healing-rate setting.
        float runMul = ModRunSettings.Float("healingrate", 1f);
        foreach (var limb in body.limbs)
        {
            if (limb == null || limb.dismembered) continue;
            if (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null) continue;
            // Skin heals only once muscle reaches its cap, so bones and dislocations speed up only
            // after muscle is at 50 and skin is at 100.
            if (limb.skinHealth < 100f) continue;
            if (limb.dislocated)
            {
                limb.dislocationTimer -= dt * Limb.dislocationHealSpeed * runMul;
                // The dislocated check makes UnDislocate run only once per dislocation.
                if (limb.dislocationTimer <= 0f) limb.UnDislocate();
            }
            if (limb.broken)
            {
                limb.boneHealTimer -= dt * Limb.boneHealSpeed * runMul;
                if (limb.boneHealTimer <= 0f) limb.MendBone();
            }
        }
    }

    // Internal bleeding heals while the torso is otherwise fully healed;
    // returns the charge cost of the amount healed.
    public static float HealInternalBleeding(Body body)
    {
        if (body == null || body.internalBleeding <= 0f) return 0f;
        var torso = TorsoAugmentOps.TorsoLimb(body);
        if (torso == null) return 0f;
        // while the torso is busy it keeps bleeding (wounds need quiet to close).
        if (torso.broken || torso.dislocated || torso.infected) return 0f;
        if (torso.muscleHealth < 100f || torso.skinHealth < 100f) return 0f;
        float before = body.internalBleeding;
        body.internalBleeding = Mathf.Max(0f, before - RegenTuning.InternalBleedHealPerSec * Time.deltaTime);
        // Returns the charge cost, not the amount healed. Healing 2 units of bleeding costs 2 *
        // 0.005 = 0.01 charge.
        return (before - body.internalBleeding) * RegenTuning.InternalBleedDrainPerUnit;
    }

    // A limb has something to heal = unhealed tissue (skin/muscle), a broken
    // bone, a dislocation, an active infection (or leftover infection
    // fraction), or internal bleeding (torso only). Prosthetics and dismembered
    // limbs are excluded.
    public static bool IsLimbHealing(Limb limb, Body body)
    {
        if (limb == null || limb.dismembered) return false;
        if (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null) return false;
        if (limb.skinHealth < 100f) return true;
        // Muscle is compared against its cap, so a broken limb at 50 muscle still counts as
        // healing through the broken check.
        if (limb.muscleHealth < MuscleCap(limb)) return true;
        if (limb.broken || limb.dislocated) return true;
        if (limb.infected || limb.infectionAmount > 0f) return true;
        if (body != null && body.internalBleeding > 0f && limb == TorsoAugmentOps.TorsoLimb(body)) return true;
        return false;
    }

    // Broken or dislocated limbs cap muscle at 50.
    public static float MuscleCap(Limb limb) =>
        (limb.broken || limb.dislocated) ? 50f : 100f;

    // While off, healing stops once the charge is at or below 0.2;
    // otherwise the vanilla rate applies.
    private static float OffRate(TorsoAugmentSlots s, int sl, float baseRate) =>
        s.energy[sl] <= RegenTuning.MinChargeToHeal ? 0f : baseRate;

    // Replaces Limb.MuscleHealRate / Limb.SkinHealRate with a deltaTime-scaled
    // active amount, keeping the original amount whenever regen doesn't apply.
    public static float MuscleHealFor(Limb limb)
    {
        float orig = limb.MuscleHealRate; // evaluate exactly once per call
        if (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null) return orig;
        Body body = limb.body;
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        if (slot < 0) return orig;
        if (!s.active[slot]) return OffRate(s, slot, orig);
        // Toggled on but under the floor returns 0 rather than the vanilla rate. The Body.Update
        // postfix switches the augment off on the next drain.
        if (s.energy[slot] < 0.005f) return 0f;
        float cap = MuscleCap(limb);
        // Nothing is billed at the cap, so a fully healed limb drains no charge.
        if (limb.muscleHealth >= cap) return 0f;
        float active = RegenTuning.MuscleHealPerSec * Time.deltaTime;
        // Only the part up to the cap is billed. The full step is still returned. For example,
        // muscle at 47 with a cap of 50 and an 8 * 0.5 = 4 step bills 3.
        AddHealed(body, Mathf.Min(active, cap - limb.muscleHealth));
        return active;
    }

    public static float SkinHealFor(Limb limb)
    {
        float orig = limb.SkinHealRate;
        if (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null) return orig;
        Body body = limb.body;
        var s = TorsoAugmentOps.Get(body);
        int slot = Slot(s);
        if (slot < 0) return orig;
        if (!s.active[slot]) return OffRate(s, slot, orig);
        if (s.energy[slot] < 0.005f) return 0f;
        // skin waits until muscle reaches its cap.
        if (limb.muscleHealth < MuscleCap(limb)) return 0f;
        float active = RegenTuning.SkinHealPerSec * Time.deltaTime;
        // The Max keeps skin above 100 from producing a negative amount.
        AddHealed(body, Mathf.Min(active, Mathf.Max(0f, 100f - limb.skinHealth)));
        return active;
    }
}

// Rewrites each of the two heal-rate getter call sites inside Limb.Update into
// our deltaTime-scaled versions.
[HarmonyPatch(typeof(Limb), "Update")]
static class RegenHealGatePatch
{
    /// <summary>
    /// Each swapped call keeps its stack shape: the getter pops the Limb and pushes a float, and
    /// MuscleHealFor/SkinHealFor take that same Limb and return a float. The opcode becomes Call
    /// because the targets are static.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getMuscle = AccessTools.PropertyGetter(typeof(Limb), "MuscleHealRate");
        MethodInfo getSkin = AccessTools.PropertyGetter(typeof(Limb), "SkinHealRate");
        MethodInfo muscleFor = AccessTools.Method(typeof(RegenRules), "MuscleHealFor");
        MethodInfo skinFor = AccessTools.Method(typeof(RegenRules), "SkinHealFor");
        int swapped = 0;
        foreach (var code in instructions)
        {
            // A missing getter is simply never matched. The count check below then logs it.
            if (getMuscle != null && code.Calls(getMuscle))
            {
                code.opcode = OpCodes.Call;
                code.operand = muscleFor;
                swapped++;
            }
            else if (getSkin != null && code.Calls(getSkin))
            {
                code.opcode = OpCodes.Call;
                code.operand = skinFor;
                swapped++;
            }
            yield return code;
        }
        // The count is checked only after every instruction has been yielded, so a mismatch still
        // ships the partial swap and only logs a warning.
        if (swapped != 2)
            ProstheticsPlugin.Log?.LogWarning(
                $"RegenHealGatePatch: expected 2 heal-rate call sites, swapped {swapped}");
    }
}

[HarmonyPatch(typeof(Body), "Update")]
class RegenUpdatePatch
{
    /// <summary>
    /// A single timer is shared, but only the player body ever reaches it.
    /// </summary>
    private static float _syncTimer;

    static void Postfix(Body __instance)
    {
        if (__instance == null) return;
        // Grayscale overlay: runs for every body.
        RegenOverlay.Refresh(__instance);
        if (__instance != PlayerCamera.main?.body)
        {
            // every other body's accumulator is drained too, or it grows
            // unbounded.
            RegenRules.TakeHealed(__instance);
            return;
        }

        RegenWoundStatus.Refresh(__instance);
        var s = TorsoAugmentOps.Get(__instance);
        int slot = RegenRules.Slot(s);
        bool active = slot >= 0 && s.active[slot];
        // The sound follows the toggle only, not the charge.
        RegenLoopSound.SetActive(active);
        // The accumulator is drained every frame, before the gate below, so healing recorded on an
        // inactive or depleted frame is never billed later.
        float healed = RegenRules.TakeHealed(__instance);
        if (!active || s.energy[slot] < 0.005f)
        {
            // The periodic sync starts counting again from zero after reactivation.
            _syncTimer = 0f;
            return;
        }

        // Infections and injuries are cleared first so that HealInternalBleeding sees this frame's
        // results on the torso.
        RegenRules.ClearInfections(__instance);
        RegenRules.AccelerateInjuries(__instance);
        // For example, two limbs each healing 8 * 0.016 = 0.128 give healed = 0.256 and a drain of
        // 0.000256.
        float drain = healed * RegenTuning.DrainPerHP
            + RegenRules.HealInternalBleeding(__instance);
        // Weight is lost only on frames that cost charge, so a fully healed body keeps its weight.
        // At 0.02 per second that is 1 unit per 50 s of healing.
        if (drain > 0f)
        {
            s.energy[slot] = Mathf.Max(0f, s.energy[slot] - drain);
            __instance.weightOffset = Mathf.Clamp(
                __instance.weightOffset - Time.deltaTime * RegenTuning.WeightLossPerSec,
                -80f, 100f);
            if (s.energy[slot] < 0.005f)
            {
                RegenRules.Deplete(__instance, s, slot);
                _syncTimer = 0f;
                return;
            }
        }

        // toggle transitions already send promptly; this catches charge that
        // moves without its own event (see SyncInterval).
        if (!ProstheticsPlugin.GallanixEnabled) return;
        _syncTimer += Time.deltaTime;
        if (_syncTimer >= RegenTuning.SyncInterval)
        {
            _syncTimer = 0f;
            GallanixMPBridge.SendTorsoState(__instance);
        }
    }
}

// Grayscale overlay copies on every biological limb and tail renderer of a
// body with Regeneration installed. After a fresh install the copies fade in
// over GrayscaleFadeSeconds. Purely local.
public static class RegenOverlay
{
    /// <summary>
    /// This name is also listed in TailRenderersUtil.OverlayNames, which keeps tail copies from
    /// getting copies of their own.
    /// </summary>
    private const string GrayGo = "RegenGrayscale";
    // per-source-sprite grayscale cache.
    private static readonly Dictionary<Sprite, Sprite> _grayCache = new();
    // bodies that currently carry overlay copies, so a body without regen
    // skips the cleanup scan.
    private static readonly Dictionary<Body, bool> _painted = new();

    public static void Refresh(Body body)
    {
        if (body?.limbs == null) return;
        bool on = RegenRules.HasRegen(body);
        if (!on)
        {
            if (_painted.ContainsKey(body)) // painted but regen just lost -> remove copies
            {
                RemoveAll(body);
                _painted.Remove(body);
                _fade.Remove(body);
            }
            return; // unpainted body skips the scan entirely (the common case)
        }
        float current = _fade.TryGetValue(body, out var f) ? f : 1f;
        // The fade moves dt / 60 per frame, so going from 0 to 1 takes 60 s. A body that was never
        // marked starts at 1, fully gray, with no fade.
        _fade[body] = Mathf.MoveTowards(current, 1f, Time.deltaTime / RegenTuning.GrayscaleFadeSeconds);
        _painted[body] = true;
        foreach (var limb in body.limbs)
        {
            if (limb == null) continue;
            // Hide on dismemberment and on prosthetics: only attached
            // biological limbs (or the head) get a grayscale copy.
            bool show = !limb.dismembered
                && (limb.isHead || limb.GetComponent<ProstheticLimb>() == null);
            // EnsureCopy returns early when a copy already exists, so calling it every frame adds
            // at most one child per renderer.
            if (show) EnsureCopy(limb.GetComponent<SpriteRenderer>(), body);
            else RemoveFrom(limb.transform); // detached limb: stop rendering copies
        }
        foreach (var tail in TailRenderersUtil.Get(body))
            EnsureCopy(tail, body);
    }

    private static void RemoveAll(Body body)
    {
        if (body?.limbs != null)
            foreach (var limb in body.limbs)
                if (limb != null) RemoveFrom(limb.transform);
        foreach (var tail in TailRenderersUtil.Get(body))
            RemoveFrom(tail.transform);
    }

    private static void EnsureCopy(SpriteRenderer source, Body body)
    {
        if (source == null || source.sprite == null) return;
        if (source.transform.Find(GrayGo) != null) return;
        var go = new GameObject(GrayGo);
        // With worldPositionStays false the copy sits at the source's local origin and follows its
        // transform.
        go.transform.SetParent(source.transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        var state = go.AddComponent<RegenGrayscaleState>();
        state.sr = sr;
        state.source = source;
        state.body = body;
    }

    // Builds (and caches) a luma-grayscale copy of a sprite's texture region
    // via a GPU blit and ReadPixels; null on failure.
    public static Sprite GrayscaleOf(Sprite src)
    {
        if (src == null) return null;
        // A null entry left by a failed build falls through here and is built again on the next
        // call.
        if (_grayCache.TryGetValue(src, out var cached) && cached != null) return cached;
        try
        {
            var tex = src.texture;
            if (tex == null) return null;
            var rect = src.textureRect;
            int w = Mathf.CeilToInt(rect.width);
            int h = Mathf.CeilToInt(rect.height);
            if (w <= 0 || h <= 0) return null;
            // Blitting into a render target lets ReadPixels read the sprite without the source
            // texture being CPU-readable.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Only the sprite's rect within its texture is read, and it lands at the origin of the
            // w x h result.
            result.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            var pixels = result.GetPixels();
            var luma = RegenTuning.GrayscaleLuma;
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                float l = p.r * luma.x + p.g * luma.y + p.b * luma.z;
                pixels[i] = new Color(l, l, l, p.a);
            }
            result.SetPixels(pixels);
            result.Apply(false);
            result.filterMode = FilterMode.Point;
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // Sprite.Create takes a normalized pivot. A pivot of (16, 8) in a 32 x 16 rect becomes
            // (0.5, 0.5).
            var pivotN = new Vector2(src.pivot.x / rect.width, src.pivot.y / rect.height);
            var copy = Sprite.Create(result, new Rect(0, 0, w, h), pivotN, src.pixelsPerUnit);
            _grayCache[src] = copy;
            return copy;
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning($"RegenOverlay.GrayscaleOf failed: {e.Message}");
            _grayCache[src] = null;
            return null;
        }
    }

    private static void RemoveFrom(Transform host)
    {
        if (host == null) return;
        var found = host.Find(GrayGo);
        if (found != null) Object.Destroy(found.gameObject);
    }

    private static readonly Dictionary<Body, float> _fade = new();
    public static void MarkFreshInstall(Body body)
    {
        if (body != null)
            _fade[body] = 0f;
    }
    // Overlay opacity: 0 = invisible (colored), 1 = fully gray. Untracked
    // bodies are 1; a fresh install resets to 0 and fades in over 60s.
    public static float FadeFor(Body body)
        => body != null && _fade.TryGetValue(body, out var f) ? f : 1f;
}

public class RegenGrayscaleState : MonoBehaviour
{
    public SpriteRenderer sr;
    public SpriteRenderer source;
    public Body body;
    private Sprite _lastSrcSprite;
    private void Update()
    {
        if (sr == null) return;
        if (source == null) { Object.Destroy(gameObject); return; }
        if (source.sprite == null) { sr.enabled = false; return; }
        // The sprite is rebuilt only when the source sprite changes. Animation frames hit the
        // cache.
        if (source.sprite != _lastSrcSprite)
        {
            _lastSrcSprite = source.sprite;
            sr.sprite = RegenOverlay.GrayscaleOf(source.sprite);
        }
        sr.enabled = sr.sprite != null && source.enabled;
        if (source.sharedMaterial != null && sr.sharedMaterial != source.sharedMaterial)
            sr.sharedMaterial = source.sharedMaterial; // match vanilla's material
        sr.sortingLayerID = source.sortingLayerID;
        // The + 1 draws the copy just above its source.
        sr.sortingOrder = source.sortingOrder + 1;
        sr.flipX = source.flipX;
        sr.flipY = source.flipY;
        float fade = RegenOverlay.FadeFor(body);
        // A white tint is used because the pixels are already gray. Only the alpha carries the
        // fade.
        sr.color = new Color(1f, 1f, 1f, fade);
    }
}

// Looping sound while Regeneration is active, loaded from
// augment_recovery/loop.ogg (or loop.wav) beside the plugin. No file =
// complete silence, no error.
internal static class RegenLoopSound
{
    private const float Volume = 0.6f;
    private static string _path;
    private static AudioClip _clip;
    private static bool _loading;
    private static bool _wantPlaying;
    private static AudioSource _src;

    public static void Register(string dllDir)
    {
        // .ogg is checked first and wins when both files exist.
        string dir = System.IO.Path.Combine(dllDir, "prosthetics", "augments", "augment_recovery");
        foreach (string ext in new[] { ".ogg", ".wav" })
        {
            string p = System.IO.Path.Combine(dir, "loop" + ext);
            if (System.IO.File.Exists(p)) { _path = p; break; }
        }
    }

    public static void SetActive(bool playing)
    {
        _wantPlaying = playing;
        // The coroutine needs a MonoBehaviour host and starts only once at a time. After a failed
        // load _clip stays null, so the next SetActive(true) tries again.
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
        // Until the clip has loaded this does nothing. Load calls Apply again afterwards with the
        // latest wanted state.
        if (_clip == null) return;
        if (_src == null)
        {
            var go = new GameObject("RegenLoopSound");
            // DontDestroyOnLoad keeps the source through scene changes.
            Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            _src.clip = _clip; _src.loop = true; _src.volume = Volume;
            _src.playOnAwake = false;
        }
        // The volume is applied again on every call, so gameplay volume changes take effect while
        // the loop plays.
        _src.volume = Volume * ModAudioSettings.GameplayVolume;
        if (_wantPlaying) { if (!_src.isPlaying) _src.Play(); }
        else { if (_src.isPlaying) _src.Stop(); }
    }

    private static System.Collections.IEnumerator Load()
    {
        string ext = System.IO.Path.GetExtension(_path).ToLower();
        AudioType type = ext == ".ogg" ? UnityEngine.AudioType.OGGVORBIS : UnityEngine.AudioType.WAV;
        // Backslashes are replaced so a Windows path forms a valid file URI.
        string uri = "file://" + _path.Replace('\\', '/');
        var www = new UnityEngine.Networking.UnityWebRequest(uri);
        www.downloadHandler = new UnityEngine.Networking.DownloadHandlerAudioClip(uri, type);
        yield return www.SendWebRequest();
        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            _clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
        www.Dispose();
        _loading = false;
        Apply();
    }
}

public static class TailRenderersUtil
{
    // Renderers under the body's tail plus any TailScript renderers parented
    // under the body.
    public static System.Collections.Generic.List<SpriteRenderer> Get(Body body)
    {
        var outList = new System.Collections.Generic.List<SpriteRenderer>();
        if (body == null) return outList;
        if (body.tail != null) Collect(body.tail, outList);
        foreach (var tail in body.GetComponentsInChildren<TailScript>(true))
        {
            if (tail != null) Collect(tail.transform, outList);
        }
        return outList;
    }

    // Skip our own overlay copies so they aren't given copies of their own.
    private static readonly string[] OverlayNames = { "RegenGrayscale", "RegenStatus", "BallisticSheen", "BallisticShine", "BallisticMaskRoot" };

    private static void Collect(Transform root, System.Collections.Generic.List<SpriteRenderer> outp)
    {
        foreach (var r in root.GetComponentsInChildren<SpriteRenderer>(true))
            if (r != null
                && System.Array.IndexOf(OverlayNames, r.gameObject.name) < 0
                && !outp.Contains(r))
                outp.Add(r);
    }
}

// Regeneration wound status icon. Loads status.png from the augment_recovery
// folder and shows it over every healing limb. Purely local, like the
// grayscale overlay. Sprite == null if the file is missing.
public static class RegenStatusSprite
{
    private static Sprite _sprite;
    private static bool _tried;
    private static string _dir;
    public const string ImageName = "RegenStatusWound";

    public static void Init(string dllDir)
    {
        _dir = System.IO.Path.Combine(dllDir, "prosthetics", "augments", "augment_recovery");
    }

    public static Sprite Get()
    {
        // The load is attempted once only. A missing or broken file leaves the sprite null for the
        // rest of the session.
        if (_sprite != null || _tried) return _sprite;
        _tried = true;
        if (string.IsNullOrEmpty(_dir)) return null;
        string path = System.IO.Path.Combine(_dir, "status.png");
        if (!System.IO.File.Exists(path)) return null;
        try
        {
            var tex = new Texture2D(2, 2);
            // LoadImage resizes the 2 x 2 placeholder to the image's size.
            ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path));
            tex.filterMode = FilterMode.Point;
            // pixels-per-unit = width, so the sprite is one unit wide.
            _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                    new Vector2(0.5f, 0.5f), tex.width);
            _sprite.name = ImageName;
        }
        catch (System.Exception e) { ProstheticsPlugin.Log?.LogWarning($"Regen status.png load failed: {e.Message}"); }
        return _sprite;
    }
}

public static class RegenWoundStatus
{
    public static void Refresh(Body body)
    {
        var wv = WoundView.view;
        if (wv == null || body?.limbs == null || wv.limbImages == null) return;
        if (!RegenRules.ActiveWithEnergy(body)) return; // off, or depleted
        var sprite = RegenStatusSprite.Get();
        if (sprite == null) return;
        foreach (var limb in body.limbs)
        {
            if (limb == null || limb.dismembered) continue;
            if (!RegenRules.IsLimbHealing(limb, body)) continue;
            // HasIcon also returns true when the limb has no image slot, so nothing is added
            // there.
            if (HasIcon(wv, body, limb)) continue;
            wv.AddImageToLimb(limb, sprite, false,
                new WoundView.LimbCondition(x => !StillHealing(x, body)));
        }
    }

    // LimbCondition doesn't receive the Body, so capture it. Hides as soon
    // as the limb needs nothing: regen off/depleted, limb fully healed, or
    // limb gone.
    private static bool StillHealing(Limb x, Body body)
        => x != null && RegenRules.ActiveWithEnergy(body) && RegenRules.IsLimbHealing(x, body);

    private static bool HasIcon(WoundView wv, Body body, Limb limb)
    {
        // Limb order in body.limbs is used as the index into limbImages.
        int idx = System.Array.IndexOf(body.limbs, limb);
        if (idx < 0 || idx >= wv.limbImages.Length || wv.limbImages[idx] == null) return true;
        var rt = wv.limbImages[idx].rectTransform;
        for (int i = 0; i < rt.childCount; i++)
            if (rt.GetChild(i).name == RegenStatusSprite.ImageName) return true;
        return false;
    }
}

// Stops all augment loops and sound effects when a run starts.
[HarmonyPatch(typeof(PreRunScript), "Start")]
static class AugmentSoundStopPatch
{
    static void Postfix()
    {
        RtgLoopSound.SetActive(false);
        RegenLoopSound.SetActive(false);
        BallisticLoopSound.SetActive(false);
        TsLoopSound.SetActive(false);
        AugmentSfx.StopAll();
    }
}
