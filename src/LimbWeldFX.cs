/*
 * Plays a short welding impact effect on a limb in two halves that can be triggered separately.
 * The UI half parents a glow and 14 sparks to the limb's image in WoundView, which it finds by the
 * limb's index in its body's limbs array. The world half attaches a fading point light to the limb
 * and spawns 12 sprite sparks at its position. Both halves use one radial dot sprite that is
 * generated on first use. Each spawned object carries a small component that advances its own
 * unscaled timer, fades alpha or intensity linearly, and destroys its GameObject when its life is
 * used up.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

/// <summary>
/// Welding impact FX: a flash and spark burst on the welded limb's image in the wound view,
/// plus a point light and sparks at the limb in the world. The eye flash is handled by
/// <see cref="FlashbangOverlay"/>.
/// </summary>
static class LimbWeldFX
{
    /// <summary>
    /// Soft round sprite shared by every UI and world effect; EnsureSprite builds it once and
    /// reuses it while it exists.
    /// </summary>
    static Sprite _dot;

    public static void PlayAt(Limb limb)
    {
        PlayUIOnlyAt(limb);
        PlayWorldOnlyAt(limb);
    }

    public static void PlayUIOnlyAt(Limb limb)
    {
        if (limb == null || limb.body == null) return;
        EnsureSprite();

        if (WoundView.view == null || WoundView.view.limbImages == null) return;
        // IndexOf gives -1 when the limb is not in its body's array, and the next check rejects
        // that as well as any index past the wound view's images.
        int limbIndex = System.Array.IndexOf(limb.body.limbs, limb);
        if (limbIndex < 0 || limbIndex >= WoundView.view.limbImages.Length) return;
        var img = WoundView.view.limbImages[limbIndex];
        if (img == null) return;
        var parent = img.rectTransform;

        SpawnLimbFlash(parent);
        SpawnSparkBurst(parent);
    }

    public static void PlayWorldOnlyAt(Limb limb)
    {
        if (limb == null || limb.body == null) return;
        EnsureSprite();
        SpawnWorldLight(limb);
        SpawnWorldSparkBurst(limb);
    }

    static void SpawnWorldLight(Limb limb)
    {
        var go = new GameObject("LimbWeldLight");
        // Parenting to the limb at zero offset makes the light follow the limb while it fades.
        go.transform.SetParent(limb.transform, false);
        go.transform.localPosition = Vector3.zero;
        var light      = go.AddComponent<Light2D>();
        light.lightType            = Light2D.LightType.Point;
        light.color                = new Color(1f, 0.9f, 0.55f, 1f);
        light.pointLightInnerRadius = 0.5f;
        light.pointLightOuterRadius = 6f;
        light.intensity            = 4f;
        // LightFade reads the starting intensity in Awake, so it is added only after intensity has
        // been set to 4.
        go.AddComponent<LightFade>().life = 0.75f;
    }

    static void SpawnWorldSparkBurst(Limb limb)
    {
        Vector3 pos = limb.transform.position;
        for (int i = 0; i < 12; i++)
        {
            var go = new GameObject("LimbWeldWorldSpark");
            go.transform.position   = pos;
            // The dot is 32 px at 32 pixels per unit, so it is one unit wide and these scales give
            // sparks 0.06 to 0.12 units across.
            go.transform.localScale = Vector3.one * Random.Range(0.06f, 0.12f);

            var sr        = go.AddComponent<SpriteRenderer>();
            sr.sprite     = _dot;
            // A coin flip picks amber or pale yellow for each spark.
            sr.color      = Random.value < 0.5f
                ? new Color(1f, 0.85f, 0.35f, 1f)
                : new Color(1f, 1f, 0.7f, 1f);

            // Render above the limb so the sparks are visible against its sprite.
            var limbSR    = limb.GetComponent<SpriteRenderer>();
            sr.sortingLayerName = limbSR != null ? limbSR.sortingLayerName : "Default";
            // Ten orders above the limb on the same layer; the fallback is layer Default at order
            // 0 when the limb has no SpriteRenderer.
            sr.sortingOrder     = (limbSR != null ? limbSR.sortingOrder : 0) + 10;

            var spark     = go.AddComponent<WorldSpark>();
            float angle   = Random.Range(0f, Mathf.PI * 2f);
            float speed   = Random.Range(2f, 4f);
            // A random direction on the unit circle times 2 to 4 units per second. WorldSpark then
            // adds a downward pull of 8 units/s².
            spark.velocity = new Vector2(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed);
            spark.life     = Random.Range(0.45f, 0.75f);
        }
    }

    static void EnsureSprite()
    {
        if (_dot != null) return;

        var tex         = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        tex.filterMode  = FilterMode.Bilinear;
        // Centering at 15.5 makes pixels 0 to 31 symmetric, and dividing by 16 maps the edge
        // midpoints to about 1.
        var center      = new Vector2(15.5f, 15.5f);
        var px          = new Color[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), center) / 16f;
                // Alpha falls off with a 1.5 power curve. The centre pixel (15,15) gives d ≈ 0.044
                // and a ≈ 0.93, pixel (0,15) gives d ≈ 0.97 and a ≈ 0.005, and the corners clamp
                // to 0.
                float a = Mathf.Pow(Mathf.Clamp01(1f - d), 1.5f);
                px[y * 32 + x] = new Color(1f, 1f, 1f, a);
            }
        tex.SetPixels(px);
        tex.Apply();

        // A centre pivot at 32 pixels per unit gives a one-unit sprite centred on its position.
        _dot = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
    }

    static void SpawnLimbFlash(RectTransform parent)
    {
        var go = new GameObject("LimbWeldFlash");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin        = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // An 80×80 glow centred on the limb image; UIFade removes it after 0.18 s.
        rt.sizeDelta        = new Vector2(80, 80);
        rt.anchoredPosition = Vector2.zero;

        var img             = go.AddComponent<Image>();
        img.sprite          = _dot;
        // The alpha of 0.85 matches the fixed 0.85 factor in UIFade, so the fade starts from this
        // value without a jump.
        img.color           = new Color(1f, 0.95f, 0.6f, 0.85f);
        img.raycastTarget   = false;

        var fade            = go.AddComponent<UIFade>();
        fade.life           = 0.18f;
    }

    static void SpawnSparkBurst(RectTransform parent)
    {
        for (int i = 0; i < 14; i++)
        {
            var go = new GameObject("LimbWeldSpark");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin        = rt.anchorMax = new Vector2(0.5f, 0.5f);
            float sz            = Random.Range(6f, 12f);
            rt.sizeDelta        = new Vector2(sz, sz);
            rt.anchoredPosition = Vector2.zero;

            var img             = go.AddComponent<Image>();
            img.sprite          = _dot;
            img.color           = Random.value < 0.5f
                ? new Color(1f, 0.85f, 0.35f, 1f)
                : new Color(1f, 1f, 0.7f, 1.0f);
            img.raycastTarget   = false;

            var spark           = go.AddComponent<UISpark>();
            float angle         = Random.Range(0f, Mathf.PI * 2f);
            // Speed is in anchored UI units per second; UISpark pulls it down by 500/s².
            float speed         = Random.Range(120f, 260f);
            spark.velocity      = new Vector2(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed);
            spark.life          = Random.Range(0.45f, 0.75f);
        }
    }

    public class UIFade : MonoBehaviour
    {
        public float life;
        float         t;
        void Update()
        {
            t += Time.unscaledDeltaTime;

            var img = GetComponent<Image>();
            if (img != null)
            {
                // Alpha is computed from elapsed time, not from the current alpha. Halfway through
                // a 0.18 s life it is 0.5 × 0.85 = 0.425.
                var c = img.color; c.a = Mathf.Clamp01(1f - t / life) * 0.85f;
                img.color = c;
            }

            if (t >= life) Destroy(gameObject);
        }
    }

    public class UISpark : MonoBehaviour
    {
        public Vector2 velocity;
        public float   life;
        float          t;
        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            t       += dt;
            // With this gravity, a spark launched straight up at 260 stops rising after 0.52 s,
            // close to the end of its life.
            velocity += Vector2.down * 500f * dt;

            var rt              = (RectTransform)transform;
            // The cast holds because SpawnSparkBurst gives every spark a RectTransform.
            rt.anchoredPosition += velocity * dt;

            var img             = GetComponent<Image>();
            if (img != null)
            {
                var c = img.color; c.a = Mathf.Clamp01(1f - t / life);
                img.color = c;
            }

            if (t >= life) Destroy(gameObject);
        }
    }

    public class WorldSpark : MonoBehaviour
    {
        public Vector2 velocity;
        public float   life;
        float          t;
        bool           detached;
        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            t       += dt;

            // Detach on the first frame so sparks keep flying in world space.
            if (!detached)
            {
                transform.SetParent(null, true);
                detached = true;
            }

            // World gravity is 8 units/s², far weaker than the UI sparks' 500 because world units
            // are much larger.
            velocity += Vector2.down * 8f * dt;
            transform.position += (Vector3)(velocity * dt);

            var sr = GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                var c = sr.color; c.a = Mathf.Clamp01(1f - t / life);
                sr.color = c;
            }

            if (t >= life) Destroy(gameObject);
        }
    }

    public class LightFade : MonoBehaviour
    {
        public float        life;
        float               t;
        float               startIntensity;
        Light2D             light;
        void Awake()
        {
            light = GetComponent<Light2D>();
            // Without a Light2D the timer still runs and the object is still destroyed.
            if (light != null) startIntensity = light.intensity;
        }
        void Update()
        {
            t += Time.unscaledDeltaTime;
            if (light != null)
                light.intensity = startIntensity * Mathf.Clamp01(1f - t / life);
            if (t >= life) Destroy(gameObject);
        }
    }
}
