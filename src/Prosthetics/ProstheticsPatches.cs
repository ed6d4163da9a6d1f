/*
 * Implements two gameplay features as Harmony patches and helpers. The first is a torso
 * temperature stabiliser. Around Body.HandleBody it scales the temperature change through
 * TsExertion. After every Body.Update it refreshes a coloured Light2D on each body's torso. For
 * the local player it also toggles a loop sound, drains and depletes the augment slot, and sends
 * torso state to peers every 3 s. The second is a welding minigame: the player holds the tool and
 * traces a closed ring of segments around a limb's sprite, and each welded segment repairs or
 * mends the limb, drains the tool, and accrues heat, pain and mood that are flushed in batches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Prosthetics
{
    // ════════════════════════════════════════════════════════════════
    //  Torso temperature stabiliser: exertion heat scaling, a
    //  temperature glow at the torso, a loop sound while active, and
    //  periodic torso state sync to peers.
    // ════════════════════════════════════════════════════════════════

    // Captures the temperature before HandleBody and lets TsExertion
    // amplify the change it made.
    [HarmonyPatch(typeof(Body), "HandleBody", new Type[] { typeof(Painkillers) })]
    internal class TsMoveHeatPatch
    {
        // Temperature read in Prefix and consumed by the Postfix of the same HandleBody call; one
        // static is shared by all bodies, so it only holds between a matching Prefix and Postfix.
        private static float _t;

        private static void Prefix(Body __instance)
        {
            _t = __instance.temperature;
        }

        private static void Postfix(Body __instance)
        {
            // TsExertion receives the before and after temperatures and its result replaces what
            // HandleBody wrote, so only the change made by HandleBody is affected.
            __instance.temperature = TsExertion.Amplify(__instance, _t, __instance.temperature);
        }
    }

    [HarmonyPatch(typeof(Body), "Update")]
    internal class TsUpdatePatch
    {
        /// <summary>
        /// Shared across calls but only advanced for the local body; reset to zero whenever the
        /// augment is off or depleted, so each new active period waits a full 3 s before its first
        /// sync.
        /// </summary>
        private static float _syncTimer;

        private static void Postfix(Body __instance)
        {
            // Body.Update can destroy the body mid-frame.
            if (__instance == null) return;

            // The glow runs on every body.
            TsLight.Refresh(__instance);

            // Everything below (sound, depletion, peer sync) runs only for the body the main
            // camera follows; other bodies get only the glow.
            if (__instance != (PlayerCamera.main?.body)) return; // LOCAL only

            TorsoAugmentSlots ts = TorsoAugmentOps.Get(__instance);
            int i = TsRules.Slot(ts);
            // i is -1 when TsRules.Slot finds no slot, which also guards the ts.active index.
            bool on = i >= 0 && ts.active[i];
            TsLoopSound.SetActive(on);
            if (!on) { _syncTimer = 0f; return; }

            // Uses the same 0.005 energy floor as TsLight.Refresh, so the glow turns off in the
            // same frame the slot is depleted.
            if (ts.energy[i] < 0.005f)
            {
                TsRules.Deplete(__instance, ts, i);
                _syncTimer = 0f;
                return;
            }

            // Torso state syncs to peers every 3 s while active.
            if (!ProstheticsPlugin.GallanixEnabled) return;
            _syncTimer += Time.deltaTime;
            // Example: at 60 fps deltaTime is about 0.0167, so the timer reaches 3 after roughly
            // 180 frames, sends once, and starts again from zero.
            if (_syncTimer >= 3f) { _syncTimer = 0f; GallanixMPBridge.SendTorsoState(__instance); }
        }
    }

    /// <summary>Temperature glow under the augment — body below 37 = orange,
    /// above = blue, intensity scaled by |Δtemp|. One child Light2D on the
    /// torso limb, kept in sync from the body Update.</summary>
    internal static class TsLight
    {
        private const string GoName = "TsLight";
        /// <summary>
        /// Deviations of 0.3 K or less hide the light entirely; intensity ramps from MinIntensity
        /// at this point to MaxIntensity at FullDevAt.
        /// </summary>
        private const float Deadzone = 0.3f;     // K — below this, off
        private const float FullDevAt = 5f;      // K deviation = full glow
        private const float InnerRadius = 0.1f;
        private const float OuterRadius = 1.2f;
        private const float MinIntensity = 0.3f;
        private const float MaxIntensity = 0.85f;
        private static readonly Color Warming = new Color(1.0f, 0.45f, 0.10f, 1f);
        private static readonly Color Cooling = new Color(0.25f, 0.6f, 1.0f, 1f);

        /// <summary>Ensure + enable/disable + recolor based on the body's
        /// deviation from 37.</summary>
        public static void Refresh(Body body)
        {
            // Null-conditional so a null body returns early instead of throwing.
            Limb torso = body?.LimbByName("UpTorso");
            if (torso == null) return;
            var ts = torso.GetComponent<TorsoAugmentSlots>();
            int i = ts != null ? ts.SlotOf("augment_ts") : -1;
            // The light is lit only for an active, non-depleted augment_ts slot on a torso that is
            // still attached.
            bool on = i >= 0 && ts.active[i] && ts.energy[i] >= 0.005f && !torso.dismembered;
            float dev = on ? body.temperature - 37f : 0f;
            bool visible = on && Mathf.Abs(dev) > Deadzone;

            Transform existing = torso.transform.Find(GoName);
            // Hiding only deactivates the child, so a later refresh reuses the same Light2D
            // instead of creating another.
            if (!visible) { if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false); return; }

            Light2D light;
            if (existing == null)
            {
                // The child is found again later by name through transform.Find, so GoName must
                // stay unique among the torso's children.
                var go = new GameObject(GoName);
                go.transform.SetParent(torso.transform, false);
                go.transform.localPosition = Vector3.zero;
                light = go.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;
                light.pointLightInnerRadius = InnerRadius;
                light.pointLightOuterRadius = OuterRadius;
                existing = go.transform;
            }
            else light = existing.GetComponent<Light2D>();

            // Negative deviation (body below 37) picks the orange Warming colour; zero or above
            // picks blue Cooling.
            light.color = dev < 0 ? Warming : Cooling;
            // Example: |dev| = 2.65 gives InverseLerp(0.3, 5, 2.65) = 0.5, so intensity =
            // Lerp(0.3, 0.85, 0.5) = 0.575; deviations of 5 K or more clamp to 0.85.
            light.intensity = Mathf.Lerp(MinIntensity, MaxIntensity, Mathf.InverseLerp(Deadzone, FullDevAt, Mathf.Abs(dev)));
            if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
        }
    }

    /// <summary>The stabiliser's running loop, read from
    /// &lt;dll&gt;/prosthetics/augments/Temperature Stabiliser/loop.ogg (or .wav).
    /// Loaded once over file://; toggling on plays it through a 2D
    /// AudioSource, toggling off stops. No-op when the file is absent.</summary>
    internal static class TsLoopSound
    {
        private const float Volume = 0.6f;
        private static string _path;
        private static AudioClip _clip;
        /// <summary>
        /// Prevents a second load coroutine from starting while one is still in flight.
        /// </summary>
        private static bool _loading;
        /// <summary>
        /// Latest requested state; Apply honours it even when the clip finishes loading after
        /// several toggles.
        /// </summary>
        private static bool _wantPlaying;
        private static UnityEngine.AudioSource _src;

        public static void Register(string dllDir)
        {
            string dir = System.IO.Path.Combine(dllDir, "prosthetics", "augments", "Temperature Stabiliser");
            // .ogg is checked first, so it wins when both files exist; if neither exists _path
            // stays null and SetActive never loads anything.
            foreach (string ext in new[] { ".ogg", ".wav" })
            {
                string p = System.IO.Path.Combine(dir, "loop" + ext);
                if (System.IO.File.Exists(p)) { _path = p; break; }
            }
        }

        public static void SetActive(bool playing)
        {
            _wantPlaying = playing;
            // Loading starts only on the first request to play; the coroutine is hosted on the
            // main PlayerCamera, so with no camera the load waits for a later call.
            if (playing && _clip == null && !_loading && !string.IsNullOrEmpty(_path))
            {
                PlayerCamera cam = PlayerCamera.main;
                if (cam != null) { _loading = true; cam.StartCoroutine(Load()); }
            }
            // Runs immediately as well; before the clip exists it returns early, and Load calls it
            // again on completion.
            Apply();
        }

        private static void Apply()
        {
            // Until a clip has loaded every call is a no-op, which is how a missing or failed file
            // stays silent.
            if (_clip == null) return;
            if (_src == null)
            {
                var go = new GameObject("TsLoopSound");
                // Kept across scene loads, so one source is reused for the whole session.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _src = go.AddComponent<UnityEngine.AudioSource>();
                _src.clip = _clip; _src.loop = true; _src.volume = Volume; _src.playOnAwake = false;
            }
            // Volume is recomputed on every Apply, so changes to GameplayVolume take effect on the
            // next toggle or frame update.
            _src.volume = Volume * ModAudioSettings.GameplayVolume;
            if (_wantPlaying) { if (!_src.isPlaying) _src.Play(); }
            else { if (_src.isPlaying) _src.Stop(); }
        }

        private static System.Collections.IEnumerator Load()
        {
            // Extension decides the decoder; anything other than .ogg is treated as WAV, which
            // matches the two names Register looks for.
            string ext = System.IO.Path.GetExtension(_path).ToLower();
            UnityEngine.AudioType type = ext == ".ogg" ? UnityEngine.AudioType.OGGVORBIS : UnityEngine.AudioType.WAV;
            string uri = "file://" + _path.Replace('\\', '/');
            var www = new UnityEngine.Networking.UnityWebRequest(uri);
            www.downloadHandler = new UnityEngine.Networking.DownloadHandlerAudioClip(uri, type);
            yield return www.SendWebRequest();
            // On failure _clip stays null and _loading is cleared below, so a later
            // SetActive(true) retries the load.
            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                _clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
            www.Dispose();
            _loading = false;
            // Applies whatever state was requested while the load ran.
            Apply();
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  WELDING — trace the line around the limb while holding the
    //  tool; each welded segment repairs the limb (or advances the
    //  mend of a broken one). Torch or mini laser drill.
    // ════════════════════════════════════════════════════════════════
    public class WeldingMinigame : Minigame
    {
        public static Sprite TorchSprite;
        public static Sprite MiniLaserSprite;
        public static Sprite NodeSprite;

        private static readonly Color LineCold = new Color(0.32f, 0.34f, 0.38f, 0.9f);   // unwelded line
        private static readonly Color LineDone = new Color(1f, 0.85f, 0.15f, 1f);        // welded line
        private static readonly Color GlowColor = new Color(1f, 0.5f, 0.08f, 0.5f);      // behind-weld halo
        private static readonly Color TrailGood = new Color(1f, 0.88f, 0.3f, 0.9f);      // on-path draw
        private static readonly Color TrailBad = new Color(1f, 0.28f, 0.22f, 0.9f);      // off-path draw (fades)
        private static readonly Color ErrorSpark = new Color(1f, 0.3f, 0.2f, 1f);
        /// <summary>
        /// Distance in screen units from the nearest ring segment within which the hand counts as
        /// on the path.
        /// </summary>
        private const float OnPathTolerance = 21f;
        private const float LineThickness = 42f;
        /// <summary>
        /// Radius around the next ring vertex that the hand must reach to weld the segment leading
        /// to it.
        /// </summary>
        private const float VertexRadius = 52f;
        // Trail drawn while holding: on-path samples draw yellow, off-path
        // samples draw red segments that fade away.
        private const float TrailThickness = 5f;
        /// <summary>
        /// Minimum hand movement before another trail segment is laid, which limits how many trail
        /// images are created.
        /// </summary>
        private const float TrailMinDist = 9f;
        private const int MaxTrail = 500;               // safety cap per session
        private const float RedFadeTime = 0.25f;        // one red segment fades over 1/4 s
        private const float TempRisePerSec = 0.06f;
        private const float PassiveDrainPerSec = 0.006f;
        private const float OffPathDrainPerSec = 0.03f;
        private const float OffFlashStep = 3f;
        private const float OffFlashPain = 0.4f;
        private const float WeldFlashPain = 5f;
        private const float FlashMood = 0.02f;
        /// <summary>
        /// Heat, pain and mood are batched and sent at most every 0.2 s instead of every frame.
        /// </summary>
        private const float StatsFlushInterval = 0.2f;
        private const float LoopVolume = 0.25f;
        private const float DrawVolume = 0.7f;          // per-draw sfx

        private readonly Limb _limb;          // mend target (body part)
        private readonly Item _tool;          // tool whose condition is drained
        /// <summary>
        /// Split evenly over segments: each weld costs _drain / _segCount, and the same amount is
        /// the minimum condition needed to continue.
        /// </summary>
        private readonly float _drain;        // condition cost per FULL circuit
        private readonly Sprite _handSprite;
        private readonly string _loopKey;     // "torch" / "laser" loop sound pick
        private readonly float _loopVolume;
        private readonly int _segCount;
        private readonly float _perMuscle;
        private readonly float _perSkin;
        private readonly float _finishBonus;
        private UnityEngine.AudioSource _weldSrc;   // plays only while a line is being drawn

        private readonly List<Image> _segs = new List<Image>();
        private readonly List<Image> _redTrail = new List<Image>();
        private Transform _root;
        private Vector2[] _pts;
        private bool _started;
        /// <summary>
        /// Ring vertex chosen on the first on-path press; _cw and _ccw count the segments welded
        /// clockwise and counter-clockwise from it.
        /// </summary>
        private int _startIdx;
        private int _cw;
        private int _ccw;
        private Vector2 _lastTrail;
        private bool _hasTrail;
        private int _trailCount;
        private Vector2 _offAnchor;       // spark rate-limit anchor
        private bool _hasOffAnchor;
        /// <summary>
        /// Time spent fading the oldest red trail segment; reset whenever that segment is removed.
        /// </summary>
        private float _redFade;
        private static Sprite _softGlow;
        /// <summary>
        /// Amounts owed to the welder's own body (Minigame.game.body), sent by FlushStatsNow.
        /// </summary>
        private float _tempOwed, _painOwed, _moodOwed; // accrued locally, flushed periodically
        private float _statsTimer;

        // Pain/mood owed to the patient's body when it isn't the welder's.
        private float _patientPainOwed, _patientMoodOwed;

        /// <summary>True when the limb is broken and welding mends it.</summary>
        private bool Mending => _limb != null && _limb.broken;

        public Sprite HandSprite => _handSprite;

        public WeldingMinigame(Limb limb, Item tool, float drain)
        {
            _limb = limb; _tool = tool; _drain = drain;
            // Only the minilaserdrill id selects laser settings; any other tool, or none, uses
            // torch settings.
            bool laser = tool != null && tool.id == "minilaserdrill";
            _handSprite = laser && MiniLaserSprite != null ? MiniLaserSprite : TorchSprite;
            _loopKey = laser ? "laser" : "torch";
            _loopVolume = laser ? 1.5f : LoopVolume;
            // Repair per circuit is the same for both tools: laser 20 × 1 and torch 10 × 2 both
            // give 20 muscle and 20 skin, plus the finish bonus (20 or 35) when not mending.
            _segCount = laser ? 20 : 10;
            _perMuscle = laser ? 1f : 2f;
            _perSkin = laser ? 1f : 2f;
            _finishBonus = laser ? 20f : 35f;
        }

        public static void StartLocal(Limb limb, Item tool, float drain)
        {
            MinigameBase mg = MinigameBase.main;
            // Does nothing while another minigame is running, so starts never stack.
            if (mg == null || mg.currentMinigame != null) return;
            var m = new WeldingMinigame(limb, tool, drain);
            mg.handShakeForce = ModRunSettings.Float("minigamehandshake", 1f);

            if (tool != null)
            {
                mg.itemImage.enabled = true;
                mg.currentItem = tool;
                SpriteRenderer spr = tool.GetComponent<SpriteRenderer>();
                if (spr != null && spr.sprite != null)
                {
                    mg.itemImage.sprite = spr.sprite;
                    ((Graphic)mg.itemImage).rectTransform.sizeDelta =
                        PlayerCamera.ImageSizeDelta(spr.sprite.texture, 8f, 40f);
                }
            }
            else mg.itemImage.enabled = false;

            mg.guideText.text = Locale.GetOther(m.GuideLocaleString());
            // currentMinigame is assigned before Start so the minigame is registered when Start
            // builds its UI.
            mg.currentMinigame = m;
            m.Start();
            mg.UpdateHandSprite(true);
        }

        public override HandSpriteType HandType() => HandSpriteType.Torch;
        public override bool NeedsItem() => true;
        public override string GuideLocaleString() => "weldingMinigameGuide";

        public override void Start()
        {
            RectTransform container = Minigame.game.minigameScreen;
            var go = new GameObject("WeldingMinigame", typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(container, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Sibling index 0 places the whole welding UI behind the screen's other children.
            go.transform.SetSiblingIndex(0);
            _root = go.transform;
            Minigame.game.spawnedMiniGame = go.transform;

            // Limb backdrop, scaled to fit the screen.
            SpriteRenderer limbSpr = _limb != null ? _limb.GetComponent<SpriteRenderer>() : null;
            // Half-extents of the rectangle the ring follows; the ring is pushed 12 units further
            // out.
            float halfW = 130f, halfH = 300f;   // fallback if no sprite
            if (limbSpr != null && limbSpr.sprite != null)
            {
                Sprite limbSprite = limbSpr.sprite;
                float pxW = limbSprite.rect.width;
                float pxH = limbSprite.rect.height;
                const float targetH = 300f;
                const float maxH = 640f;
                // Scales so the width becomes 300 unless that would make the height exceed 640.
                // Example: a 100×200 px sprite gives fit = min(3, 3.2) = 3, so halfW = 150 and
                // halfH = 300. Max(1, …) avoids division by zero.
                float fit = Mathf.Min(targetH / Mathf.Max(1f, pxW), maxH / Mathf.Max(1f, pxH));
                halfW = pxW * fit * 0.5f;
                halfH = pxH * fit * 0.5f;

                var limbGo = new GameObject("Limb", typeof(RectTransform), typeof(Image));
                RectTransform limbRt = limbGo.GetComponent<RectTransform>();
                limbRt.SetParent(go.transform, false);
                limbRt.pivot = limbRt.anchorMin = limbRt.anchorMax = new Vector2(0.5f, 0.5f);
                limbRt.anchoredPosition = Vector2.zero;
                limbRt.sizeDelta = new Vector2(halfW * 2f, halfH * 2f);
                Image limbImg = limbGo.GetComponent<Image>();
                limbImg.sprite = limbSprite;
                limbImg.color = new Color(0.85f, 0.85f, 0.90f, 1f);
                limbImg.raycastTarget = false;
            }
            BuildBorderLine(go.transform, halfW + 12f, halfH + 12f);
            // Tool loop plays for the whole session; the draw loop prepared next is started and
            // stopped by Update.
            WeldingAudio.StartLoop(_root, _loopKey, _loopVolume);
            // Draw loop — silent at Start, plays only while a line is being drawn (see Update).
            WeldingAudio.PrepareLoop(_root, "welding", DrawVolume, s => _weldSrc = s);
        }

        /// <summary>Closed loop of _segCount points around the rectangle edge,
        /// spaced evenly over the perimeter.</summary>
        private void BuildBorderLine(Transform parent, float halfW, float halfH)
        {
            Vector2[] corners = {
                new Vector2(-halfW, +halfH), new Vector2(+halfW, +halfH),
                new Vector2(+halfW, -halfH), new Vector2(-halfW, -halfH),
            };
            // Sides follow the corner order: top, right, bottom, left.
            float[] sideLen = { 2f * halfW, 2f * halfH, 2f * halfW, 2f * halfH };
            float perimeter = sideLen[0] + sideLen[1] + sideLen[2] + sideLen[3];
            int[] perSide = new int[4];
            int total = 0;
            for (int s = 0; s < 4; s++)
            {
                // Each side gets vertices in proportion to its length and at least one. Example:
                // torch with halfW 142 and halfH 312 gives sides 284, 624, 284, 624 (perimeter
                // 1816), so 10 × 284/1816 = 1.56 rounds to 2 and 10 × 624/1816 = 3.44 rounds to 3,
                // for a total of 10.
                perSide[s] = Mathf.Max(1, Mathf.RoundToInt(_segCount * sideLen[s] / perimeter));
                total += perSide[s];
            }
            // Rounding up can overshoot; sides are decremented in turn (never below one) until the
            // total matches, with guard capping the attempts.
            for (int guard = 0; total > _segCount && guard < 100; guard++)
            {
                int longIdx = guard % 4;
                if (perSide[longIdx] > 1) { perSide[longIdx]--; total--; }
            }
            // Rounding down can undershoot; each extra vertex goes to the side whose current
            // spacing is longest.
            while (total < _segCount)
            {
                int longIdx = 0;
                for (int s = 1; s < 4; s++)
                    if (sideLen[s] / perSide[s] > sideLen[longIdx] / perSide[longIdx]) longIdx = s;
                perSide[longIdx]++; total++;
            }

            var pts = new List<Vector2>();
            for (int s = 0; s < 4; s++)
            {
                Vector2 a = corners[s], b = corners[(s + 1) % 4];
                for (int k = 0; k < perSide[s]; k++)
                    pts.Add(Vector2.Lerp(a, b, k / (float)perSide[s]));
            }
            _pts = pts.ToArray();

            for (int i = 0; i < _pts.Length; i++)
                _segs.Add(MakeSegment(parent, _pts[i], _pts[(i + 1) % _pts.Length], LineCold, LineThickness));
        }

        private static Image MakeSegment(Transform parent, Vector2 a, Vector2 b, Color color, float thickness)
        {
            var go = new GameObject("WeldSeg", typeof(RectTransform), typeof(Image));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            Vector2 diff = b - a;
            rt.anchoredPosition = (a + b) * 0.5f;
            // Length is at least the thickness, so very short segments still draw as squares; the
            // rect is rotated to the a→b angle.
            rt.sizeDelta = new Vector2(Mathf.Max(thickness, diff.magnitude), thickness);
            rt.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg);
            Image img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        // Glow behind a freshly welded segment, destroyed with the minigame.
        private void AddWeldGlow(Vector2 a, Vector2 b)
        {
            const float across = 68f;
            Vector2 diff = b - a;
            MakeGlow((a + b) * 0.5f, diff.magnitude, across, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg);
            MakeGlow(a, across, across, 0f);   // round blob at each end
            MakeGlow(b, across, across, 0f);
        }

        private void MakeGlow(Vector2 pos, float w, float h, float ang)
        {
            var go = new GameObject("WeldGlow", typeof(RectTransform), typeof(Image));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(_root, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(w, h);
            rt.localEulerAngles = new Vector3(0f, 0f, ang);
            Image img = go.GetComponent<Image>();
            img.sprite = SoftGlow();
            img.color = GlowColor;
            img.raycastTarget = false;
            rt.SetSiblingIndex(1);                   // above the backdrop, below the lines
        }

        // Round radial alpha-gradient sprite, built once.
        private static Sprite SoftGlow()
        {
            if (_softGlow != null) return _softGlow;
            var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // 23.5 is the midpoint between pixels 0 and 47, so the gradient is symmetric.
            const float c = 23.5f;                        // center of the 48px map
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float fx = (x - c) / c, fy = (y - c) / c;
                    // Alpha is the squared linear falloff: 1 at the centre, 0 at the inscribed
                    // circle's edge and beyond (corners clamp to 0).
                    float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, falloff * falloff));
                }
            tex.Apply();
            _softGlow = Sprite.Create(tex, new Rect(0f, 0f, 48f, 48f), new Vector2(0.5f, 0.5f), 1f);
            return _softGlow;
        }

        private void WeldSegment(int segIdx, int sparkVertexIdx)
        {
            // Callers pass unwrapped indices that can be negative or past the end; Wrap maps them
            // onto the ring.
            int seg = Wrap(segIdx);
            _segs[seg].color = LineDone;
            AddWeldGlow(_pts[seg], _pts[(seg + 1) % _pts.Length]);
            WeldSparkBurst.Spawn(_root, _pts[Wrap(sparkVertexIdx)]);
            bool mend = Mending;
            // When mending, muscle and skin gain is zero but the tool is still charged its
            // per-segment share.
            ProstheticsRepairSetup.WeldRepairTick(_limb, _tool,
                mend ? 0f : _perMuscle,
                mend ? 0f : _perSkin,
                _drain / _segCount);      // one full circuit = _drain
            // Broken limb → each weld adds 100/_segCount to the mend.
            if (mend) ProstheticsRepairSetup.WeldMendTick(_limb, 100f / _segCount);
            ProstheticsRepairSetup.WeldHitFX(_limb);
            AccumulateFlashPain(WeldFlashPain);
        }

        private void Complete()
        {
            // Owed stats are sent before ending, since no later Update will flush them.
            FlushStatsNow();
            // A mended limb ends without the finish bonus.
            if (Mending) { Minigame.game.EndMinigame(); return; }
            // Finish bonus goes to muscle and skin with no tool charge.
            ProstheticsRepairSetup.WeldRepairTick(_limb, null, _finishBonus, _finishBonus, 0f);
            Minigame.game.EndMinigame();
        }

        // Accrues pain and mood for the welder (unless protected) and for the
        // patient's body when it is someone else's.
        private void AccumulateFlashPain(float pain)
        {
            // Welder and patient are checked separately for protection; when they are the same
            // body only the welder accrual applies.
            if (!FlashbangOverlay.IsProtected(Minigame.game.body))   // the welder's own body
            {
                _painOwed += pain;
                _moodOwed += FlashMood;
                FlashbangOverlay.PlayFlashLocal();
            }
            Body pb = (_limb != null) ? _limb.body : null;
            if (pb != null && pb != Minigame.game.body && !FlashbangOverlay.IsProtected(pb))
            {
                _patientPainOwed += pain;
                _patientMoodOwed += FlashMood;
            }
        }

        private void FlushStats(float dt)
        {
            _statsTimer += dt;
            if (_statsTimer < StatsFlushInterval) return;
            _statsTimer = 0f;
            FlushStatsNow();
        }

        private void FlushStatsNow()
        {
            if (_tempOwed != 0f || _painOwed != 0f || _moodOwed != 0f)
            {
                // Sent in one call, then zeroed so nothing is applied twice.
                GallanixMPBridge.ApplyBodyStats(Minigame.game.body, _tempOwed, _painOwed, _moodOwed, 0f);
                _tempOwed = _painOwed = _moodOwed = 0f;
            }
            if (_patientPainOwed != 0f || _patientMoodOwed != 0f)
            {
                Body pb = (_limb != null) ? _limb.body : null;
                if (pb != null)
                {
                    GallanixMPBridge.ApplyBodyStats(pb, 0f, _patientPainOwed, _patientMoodOwed, 0f);
                    // The weld flash is routed to the patient body only in the same flush that
                    // carries the patient's pain.
                    GallanixMPBridge.RouteWeldFlash(pb);
                }
                // Cleared even when the limb has no body, so owed patient stats never build up.
                _patientPainOwed = _patientMoodOwed = 0f;
            }
        }

        /// <summary>
        /// Double modulo handles negatives: with n = 10, i = -1 gives (-1 + 10) % 10 = 9, and i =
        /// 23 gives 3.
        /// </summary>
        private int Wrap(int i) { int n = _pts.Length; return ((i % n) + n) % n; }

        private int NearestVertex(Vector2 p)
        {
            // Ties keep the lower index, because only a strictly closer vertex replaces best.
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < _pts.Length; i++)
            {
                float d = (p - _pts[i]).sqrMagnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        public override void Update(List<RaycastResult> uiCasts)
        {
            if (!Minigame.game.currentItem || _limb == null || _pts == null)
            { Minigame.game.EndMinigame(); return; }

            // Unscaled time keeps heat, drain and fading running regardless of Time.timeScale.
            float dt = Time.unscaledDeltaTime;

            // Welding generates body heat.
            _tempOwed += TempRisePerSec * dt;
            FlushStats(dt);

            // Passive drain applies every frame, even while the button is up; if it ends the
            // minigame, the rest of the frame is skipped.
            if (DrainAndMaybeCancel(PassiveDrainPerSec * dt)) return;
            FadeRedTrail(dt);

            // Draw sound plays only while the hand is pressed.
            bool drawing = Minigame.game.handClicking;
            if (_weldSrc != null)
            {
                if (drawing && !_weldSrc.isPlaying) _weldSrc.Play();
                else if (!drawing && _weldSrc.isPlaying) _weldSrc.Stop();
            }

            if (!drawing)
            {
                // Releasing the button ends the current trail.
                _hasTrail = false; _hasOffAnchor = false;
            }
            else
            {
                Vector2 hand = Minigame.game.handPos;
                float lineDist = MinDistToLine(hand);
                bool onPath = lineDist <= OnPathTolerance;

                DrawTrail(hand, onPath);

                if (!onPath)
                {
                    // Spark rate-limit: a new error spark only after the
                    // cursor moves OffFlashStep px from the last one.
                    if (!_hasOffAnchor) { _offAnchor = hand; _hasOffAnchor = true; }
                    else if ((hand - _offAnchor).sqrMagnitude >= OffFlashStep * OffFlashStep)
                    {
                        _offAnchor = hand;
                        WeldSparkBurst.Spawn(_root, hand, ErrorSpark);
                        AccumulateFlashPain(OffFlashPain);
                    }

                    // Off-path drain adds to the passive drain, and its cancel result is not
                    // needed since the frame ends here anyway.
                    DrainAndMaybeCancel(OffPathDrainPerSec * dt);
                }
                else
                {
                    // Getting back on the path resets the spark anchor, so the next off-path
                    // stretch sparks after 3 units of movement again.
                    _hasOffAnchor = false;
                    const float snap = VertexRadius * VertexRadius;
                    // The first on-path frame only fixes the start vertex; welding begins on a
                    // later frame.
                    if (!_started)
                    {
                        // anchor at whichever path vertex is closest to the
                        // first on-path hold, then work in BOTH directions
                        _startIdx = NearestVertex(hand);
                        _started = true;
                    }
                    else
                    {
                        // Extend CW while the hand is on the next CW vertex,
                        // extend CCW while it is on the next CCW vertex.
                        for (int guard = 0; _cw + _ccw < _segCount && guard++ <= _segCount
                             && (hand - _pts[Wrap(_startIdx + _cw + 1)]).sqrMagnitude <= snap; )
                        {
                            // Segment start+cw joins vertex start+cw to start+cw+1; sparks appear
                            // at the newly reached vertex.
                            WeldSegment(_startIdx + _cw, _startIdx + _cw + 1);
                            _cw++;
                            // Completes once every segment on the ring has been welded, counting
                            // both directions together.
                            if (_cw + _ccw >= _segCount) { Complete(); return; }
                        }
                        for (int guard = 0; _cw + _ccw < _segCount && guard++ <= _segCount
                             && (hand - _pts[Wrap(_startIdx - _ccw - 1)]).sqrMagnitude <= snap; )
                        {
                            // Going counter-clockwise the segment is the one starting at the new
                            // vertex start-ccw-1 and ending at start-ccw, so the segment index and
                            // the spark vertex are the same.
                            WeldSegment(_startIdx - _ccw - 1, _startIdx - _ccw - 1);
                            _ccw++;
                            if (_cw + _ccw >= _segCount) { Complete(); return; }
                        }
                    }
                }
            }
        }

        // Trail from the last sample to the hand: on-path = yellow,
        // off-path = red and queued to fade.
        private void DrawTrail(Vector2 hand, bool onPath)
        {
            // Once MaxTrail segments exist no more are drawn; fading red segments lower the count
            // again, but yellow ones stay.
            if (_trailCount >= MaxTrail) return;
            // First sample after a press only sets the anchor point.
            if (!_hasTrail) { _lastTrail = hand; _hasTrail = true; return; }
            if ((hand - _lastTrail).sqrMagnitude < TrailMinDist * TrailMinDist) return;
            Image seg = MakeSegment(_root, _lastTrail, hand, onPath ? TrailGood : TrailBad, TrailThickness);
            // Only red segments are queued for fading; yellow ones stay until the minigame UI is
            // destroyed.
            if (!onPath) _redTrail.Add(seg);
            _lastTrail = hand;
            _trailCount++;
        }

        private void FadeRedTrail(float dt)
        {
            // Red segments fade one at a time, oldest first, so a queue of N takes about N × 0.25
            // s to clear.
            if (_redTrail.Count == 0) { _redFade = 0f; return; }
            Image oldest = _redTrail[0];
            // An entry whose image has already been destroyed is dropped without a fade.
            if (oldest == null) { _redTrail.RemoveAt(0); _redFade = 0f; return; }
            _redFade += dt;
            // Example: 0.1 s into a fade, alpha = 1 − 0.1 / 0.25 = 0.6.
            float a = 1f - (_redFade / RedFadeTime);
            if (a <= 0f)
            {
                UnityEngine.Object.Destroy(oldest.gameObject);
                _redTrail.RemoveAt(0);
                _redFade = 0f;
                if (_trailCount > 0) _trailCount--;   // frees up trail budget again
            }
            else
            {
                Color c = oldest.color; c.a = a; oldest.color = c;
            }
        }

        // Drains the tool's condition; ends the minigame when it can't pay
        // for another segment.
        private bool DrainAndMaybeCancel(float amount)
        {
            // With no tool nothing is drained and the session never cancels this way.
            if (_tool == null) return false;
            _tool.condition = Mathf.Max(0f, _tool.condition - amount);
            // Cancels once the remaining condition can no longer pay for one more segment (_drain
            // / _segCount).
            if (_tool.condition < _drain / _segCount)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_too_low"), false);
                Minigame.game.EndMinigame();
                return true;
            }
            return false;
        }

        /// <summary>Minimum distance from point p to ANY of the path's line
        /// segments — the on-path tolerance reference.</summary>
        private float MinDistToLine(Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0; i < _pts.Length; i++)
            {
                float d = DistToSegment(p, _pts[i], _pts[(i + 1) % _pts.Length]);
                if (d < best) best = d;
            }
            return best;
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 diff = b - a;
            // t is the clamped projection of p onto a→b, so the nearest point lies on the segment;
            // Max(0.0001, …) avoids division by zero for a zero-length segment.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, diff) / Mathf.Max(0.0001f, diff.sqrMagnitude));
            return (p - (a + diff * t)).magnitude;
        }
    }
}
