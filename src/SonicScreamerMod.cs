/*
 * Runs a limited-charge neuromod that, on activation, pushes nearby spiders away, draws an
 * expanding ring pulse and plays a scream. Charges live in a static map keyed by Body: OnInstall
 * seeds it from the chip's condition, Activate spends one and removes the mod at zero, and OnEject
 * turns what is left back into condition on a dropped chip. The scream, ring and spider-restore
 * coroutines run on one lazily made runner object that survives scene loads. Init must run first
 * to find the audio file, and the ring sprite and the clip are each built once and cached.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

public static class SonicScreamerMod {
    /// <summary>
    /// This is the charge count of a fresh chip, and the divisor that converts charges to and from
    /// item condition.
    /// </summary>
    public const int MaxUses = 3;
    /// <summary>
    /// An entry is added on install and removed on eject or when the last charge is spent.
    /// </summary>
    private static Dictionary<Body, int>    _uses    = new Dictionary<Body, int>();
    private static string                   _audioPath = null;
    private static AudioClip                _cached    = null;
    private static SonicScreamerRunner      _runner    = null;
    private static Sprite                   _ringSprite = null;

    public static void OnInstall(Body body, Item item = null) {
        if (body == null) return;
        // A condition under 0.999 marks a used chip: 0.67 gives round(2.01) = 2 charges, and the
        // clamp keeps even condition 0 at one charge.
        int uses = MaxUses;
        // Ejecting drops the chip with its condition scaled to the
        // remaining charges; installing it again resumes at that count.
        if (item != null && item.condition < 0.999f)
            uses = Mathf.Clamp(Mathf.RoundToInt(item.condition * MaxUses), 1, MaxUses);
        _uses[body] = uses;
    }

    /// <summary>
    /// Falls back to MaxUses when the body has no entry.
    /// </summary>
    public static int GetUses(Body body) =>
        body != null && _uses.TryGetValue(body, out int u) ? u : MaxUses;

    /// <summary>
    /// Clamps to 0..MaxUses, and a null body is ignored.
    /// </summary>
    public static void RestoreUses(Body body, int uses) {
        if (body != null) _uses[body] = Mathf.Clamp(uses, 0, MaxUses);
    }

    /// <summary>
    /// EjectBrainChip override. The chip drops back with its remaining
    /// charges carried as condition (charges / MaxUses), and is picked
    /// up by the body. In multiplayer a client asks the host to drop it.
    /// </summary>
    public static void OnEject(Body body) {
        if (body == null) return;

        // A body with no entry counts as one charge; the entry is removed before either branch, so
        // the body holds no charges afterwards.
        int uses = _uses.TryGetValue(body, out int u) ? u : 1;
        _uses.Remove(body);

        // For example, 2 charges give 0.667, which OnInstall maps back to 2.
        float cond = uses / (float)MaxUses;
        // Off the server the drop is requested through the bridge, and nothing is spawned locally.
        if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.IsServer()) {
            GallanixMPBridge.SendChipEjectDrop(body, "neuromod_sonicscreamer", cond);
            return;
        }

        // On the host or in single player, the chip is spawned at the body and handed straight
        // back to it.
        var go = ProstheticsSpawn.Create(
            "neuromod_sonicscreamer", body.transform.position, 0f);
        if (go != null) {
            var item = go.GetComponent<Item>();
            if (item != null) {
                item.condition = cond;
                body.AutoPickUpItem(item);
            }
        }
    }

    // ── Runner ────────────────────────────────────────────────────

    private static SonicScreamerRunner Runner {
        // The runner is recreated if its object was destroyed, since Unity's null check reports
        // destroyed objects as null.
        get {
            if (_runner == null) {
                var go = new GameObject("SonicScreamerRunner");
                GameObject.DontDestroyOnLoad(go);
                _runner = go.AddComponent<SonicScreamerRunner>();
            }
            return _runner;
        }
    }

    // ── Audio ─────────────────────────────────────────────────────

    public static void Init(string dllDir) {
        // The .ogg file is tried before the .wav, and the first one that exists wins; if neither
        // exists, Activate skips the scream.
        string[] exts = { ".ogg", ".wav" };
        string baseNoExt = System.IO.Path.Combine(dllDir, "prosthetics", "augments",
            "sonic_screamer", "sonic_screamer");
        foreach (var ext in exts) {
            string p = baseNoExt + ext;
            if (System.IO.File.Exists(p)) { _audioPath = p; break; }
        }
        if (_audioPath == null)
            ProstheticsPlugin.Log.LogWarning(
                "sonic screamer: no audio file found in prosthetics/augments/sonic_screamer/");
    }

    // ── Activate ──────────────────────────────────────────────────

    public static void Activate(Body body) {
        var brainChip = body?.GetComponent<BrainChip>();
        if (brainChip == null) return;
        // A chip on cooldown does nothing, and no charge is spent.
        if (!ChipCooldown.IsReady("neuromod_sonicscreamer")) return;

        // Decrement / consume one charge.
        int uses = _uses.TryGetValue(body, out int u) ? u : 1;
        // A body without an entry is taken as having one charge, so its first activation removes
        // the mod.
        uses--;
        if (uses <= 0) {
            _uses.Remove(body);
            brainChip.RemoveMod("neuromod_sonicscreamer");
        } else {
            _uses[body] = uses;
        }

        // The effect centres on the first limb, falling back to the body's position.
        Limb   limb     = body.limbs != null && body.limbs.Length > 0 ? body.limbs[0] : null;
        Vector2 center  = limb != null ? (Vector2)limb.transform.position
                                       : (Vector2)body.transform.position;

        // ── Freeze spiders ─────────────────────────────────────────
        var spiderSnaps = new List<(SpiderHandler handler, float origHealth)>();
        foreach (var spider in GameObject.FindObjectsOfType<SpiderHandler>()) {
            if (spider == null) continue;
            // Only spiders within 25 units of the centre are affected.
            if (Vector2.Distance((Vector2)spider.transform.position, center) > 25f) continue;

            spiderSnaps.Add((spider, spider.retreatHealth));
            // The original retreatHealth is saved so RestoreRetreat can put it back; the target is
            // set 15 units directly away from the centre.
            spider.retreatHealth = float.MaxValue;

            Vector2 away = ((Vector2)spider.transform.position - center).normalized;
            spider.target = (Vector2)spider.transform.position + away * 15f;
        }
        // After 2 seconds, each spider that still exists gets its saved retreatHealth back.
        if (spiderSnaps.Count > 0)
            Runner.StartCoroutine(RestoreRetreat(spiderSnaps, 2f));

        // ── Shockwave ──────────────────────────────────────────────
        var limbSpr   = limb?.GetComponent<SpriteRenderer>();
        // The ring sits one order below the head's sprite on the same layer; without a sprite,
        // both values default to 0.
        int sortOrder = limbSpr != null ? limbSpr.sortingOrder - 1 : 0;
        int sortLayer = limbSpr != null ? limbSpr.sortingLayerID   : 0;
        SpawnShockwave(limb?.transform, sortLayer, sortOrder);

        // ── Scream ────────────────────────────────────────────────
        if (_audioPath != null)
            Runner.StartCoroutine(LoadAndPlay(_audioPath));

        // Start the cooldown before sending the chip state.
        ChipCooldown.Start("neuromod_sonicscreamer", 3.0f);

        // With the bridge enabled, the body's chip state is sent after the charges and the
        // cooldown have been updated.
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendChipState(body);
    }

    /// <summary>
    /// Reuses the cached clip; otherwise it loads the file through a file URI, choosing the decoder
    /// from the extension.
    /// </summary>
    private static System.Collections.IEnumerator LoadAndPlay(string filePath) {
        var clip = _cached;
        if (clip == null) {
            string ext  = System.IO.Path.GetExtension(filePath).ToLower();
            AudioType at = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            // Backslashes become forward slashes so that Windows paths form a valid file URI.
            string uri  = "file://" + filePath.Replace('\\', '/');

            var www = new UnityEngine.Networking.UnityWebRequest(uri);
            www.downloadHandler = new UnityEngine.Networking.DownloadHandlerAudioClip(uri, at);
            yield return www.SendWebRequest();

            // A failed load logs the error and caches nothing, so the next activation tries again.
            if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success) {
                ProstheticsPlugin.Log.LogWarning(
                    "sonic screamer audio load failed: " + www.error);
                www.Dispose();
                yield break;
            }
            clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(www);
            www.Dispose();
            _cached = clip;
        }

        // Each scream gets its own scene-surviving source, which is destroyed half a second after
        // the clip ends.
        var go  = new GameObject("ScreamerAudio");
        GameObject.DontDestroyOnLoad(go);
        var src    = go.AddComponent<AudioSource>();
        src.clip   = clip;
        src.volume = ModAudioSettings.GameplayVolume;
        src.Play();
        GameObject.Destroy(go, clip.length + 0.5f);

        ProstheticsPlugin.Log.LogInfo("sonic screamer: playing");
    }

    // ── Shockwave ─────────────────────────────────────────────────

    private static Sprite GetRingSprite() {
        // Built once as a 128x128 texture whose alpha forms a ring between 78% and 100% of the
        // radius.
        if (_ringSprite != null) return _ringSprite;
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[128 * 128];
        float half = 64f;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++) {
                float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                // Alpha follows half a sine across the band: zero at both edges and full at d =
                // 0.89.
                float a = (d > 0.78f && d <= 1.0f)
                    ? Mathf.Sin((d - 0.78f) / 0.22f * Mathf.PI)
                    : 0f;
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        // At 128 pixels per unit the sprite is one world unit wide, so localScale equals the
        // ring's diameter.
        _ringSprite = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
        return _ringSprite;
    }

    private static void SpawnShockwave(Transform follow, int sortLayer, int sortOrder) {
        // The three rings start at 0, 0.05 and 0.09 seconds, each with a smaller radius and a
        // shorter life, and all share a faint cyan tint.
        var tint = new Color(0.55f, 0.9f, 1f, 0.08f);
        Runner.StartCoroutine(RingPulse(follow, 0f,    11f,  0.37f, tint, sortLayer, sortOrder));
        Runner.StartCoroutine(RingPulse(follow, 0.05f, 8f,   0.30f, tint, sortLayer, sortOrder));
        Runner.StartCoroutine(RingPulse(follow, 0.09f, 5.5f, 0.25f, tint, sortLayer, sortOrder));
    }

    private static System.Collections.IEnumerator RingPulse(
        Transform follow, float delay, float maxRadius, float dur,
        Color tint, int sortLayer, int sortOrder) {

        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        var go = new GameObject("SonicRing");
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite         = GetRingSprite();
        sr.sortingLayerID = sortLayer;
        sr.sortingOrder   = sortOrder;

        float t = 0f;
        while (t < dur) {
            // The ring follows the head each frame; once the transform is null it stops moving,
            // and it stays at the origin if it never had one.
            if (follow != null)
                go.transform.position = new Vector3(follow.position.x, follow.position.y, 0f);

            float frac = t / dur;
            // This is an ease-out quadratic: at frac 0.5, ease is 0.75, so an 11-radius ring is
            // 16.5 units across while its alpha has fallen to half.
            float ease = 1f - (1f - frac) * (1f - frac);
            float diam = maxRadius * 2f * ease;
            go.transform.localScale = new Vector3(diam, diam, 1f);
            sr.color = new Color(tint.r, tint.g, tint.b, tint.a * (1f - frac));

            // Time is added after drawing, so the first frame shows size zero and the loop ends
            // once dur has passed.
            t += Time.deltaTime;
            yield return null;
        }

        GameObject.Destroy(go);
    }

    private static System.Collections.IEnumerator RestoreRetreat(
        List<(SpiderHandler handler, float origHealth)> targets, float delay) {
        yield return new WaitForSeconds(delay);
        // Spiders destroyed during the delay are skipped.
        foreach (var (handler, orig) in targets)
            if (handler != null) handler.retreatHealth = orig;
    }
}
