using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Per-limb state on the sheen clone: perlin shimmer, positional jitter and the hit flash. The hit
/// light is created lazily on the first flash.
/// </summary>
public class BallisticSheenState : MonoBehaviour
{
    public SpriteRenderer sr;
    public float FlashAmount { get { return _flash; } }

    private float _flash;
    private float _peakIntensity;
    private float _seed;
    private Light2D _light;

    /// <summary>
    /// Starts the limb's holo-flash, with a hit-light peak scaled by the
    /// soaked damage.
    /// </summary>
    public void Flash(float soaked)
    {
        _flash = 1f;
        // Soaked damage maps onto the light's peak. 0 or less gives 1.4, 20 gives 3.2, and 40 or
        // more gives 5.0.
        float soakedNorm = Mathf.Clamp01(soaked / Mathf.Max(0.01f, 40f));
        _peakIntensity = Mathf.Lerp(1.4f, 5.0f, soakedNorm);
        EnsureLight();
    }

    private void EnsureLight()
    {
        if (_light != null) return;
        GameObject go = new GameObject("BallisticHitLight");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        _light = go.AddComponent<Light2D>();
        _light.lightType = Light2D.LightType.Point;
        _light.color = BallisticTuning.FlashLightColor;
        _light.pointLightInnerRadius = 0.05f;
        _light.pointLightOuterRadius = 0.85f;
        _light.intensity = 0f;
        // The hit light starts dark; Update enables it only while a flash is decaying.
        _light.enabled = false;
    }

    // Each limb's noise gets its own seed so the clones of different limbs
    // don't shimmer in lockstep.
    private void Update()
    {
        if (sr == null) return;
        // The seed lies between 1 and 98 and is never 0, so 0 marks it as unset and it is drawn
        // only once.
        if (_seed == 0f) _seed = Random.value * 97f + 1f;

        // The flash decays over one second; while it lasts the random jitter
        // grows and the tint blends toward the flash colour.
        if (_flash > 0f) _flash = Mathf.Max(0f, _flash - Time.deltaTime / Mathf.Max(0.01f, 1f));

        Color c = _flash > 0f ? Color.Lerp(BallisticTuning.TintColor, BallisticTuning.FlashColor, _flash) : BallisticTuning.TintColor;

        // Jitter radius is 0.11 when idle and 0.22 at full flash. On about 15% of frames an extra
        // horizontal kick of up to ±0.15 is added, doubling at full flash.
        Vector2 offset = Random.insideUnitCircle * (0.11f * (1f + _flash));
        if (Random.value < 0.15f) offset.x += (Random.value - 0.5f) * 0.3f * (1f + _flash);
        transform.localPosition = new Vector3(offset.x, offset.y, 0f);

        // Alpha wanders between 0.5 and 1 at 14 noise units per second. On about 4% of frames it
        // is halved for a dropout, and the flash pulls it back toward solid.
        float perlin = Mathf.Lerp(0.5f, 1f, Mathf.PerlinNoise(Time.time * 14f, _seed));
        if (Random.value < 0.04f) perlin *= 0.5f;
        perlin = Mathf.Lerp(perlin, 1f, _flash);
        sr.color = new Color(c.r, c.g, c.b, c.a * perlin);

        if (_light != null)
        {
            bool on = _flash > 0f;
            if (_light.enabled != on) _light.enabled = on;
            if (on)
            {
                _light.intensity = _flash * _peakIntensity;
                Vector2 lightOff = Random.insideUnitCircle * (0.09f * _flash);
                _light.transform.localPosition = new Vector3(lightOff.x, lightOff.y, 0f);
            }
            else if (_light.transform.localPosition != Vector3.zero)
            {
                _light.transform.localPosition = Vector3.zero;
            }
        }
    }
}

/// <summary>
/// Drives the hairline shine moving over a limb's Ballistic sheen. The shine
/// sweeps from top to bottom over the host's sprite bounds, fading in and out
/// at both ends.
/// </summary>
public class BallisticSweepState : MonoBehaviour
{
    public SpriteRenderer hostSr;
    public SpriteRenderer shineSr;

    private float _phase;

    private void Update()
    {
        if (hostSr == null || shineSr == null) return;
        if (hostSr.sprite == null)
        {
            shineSr.enabled = false;
            return;
        }
        shineSr.enabled = true;

        Bounds b = hostSr.sprite.bounds;
        float top = b.max.y;
        float bottom = b.min.y;

        // One sweep takes 1.3 seconds; the phase wraps within 0 to 1.
        _phase += Time.deltaTime / Mathf.Max(0.05f, 1.3f);
        if (_phase >= 1f) _phase -= 1f;
        // The phase runs from the sprite's top (0) to its bottom (1).
        float y = Mathf.Lerp(top, bottom, _phase);

        float spriteWidth = shineSr.sprite.rect.width / shineSr.sprite.pixelsPerUnit;
        // The track is 18% wider than the host. With the generated line (1/3 unit wide) on a host
        // 1 unit wide, the x scale is 3.54. The height is 13% of the host.
        float trackWidth = spriteWidth > 0.0001f ? (b.size.x * 1.18f) / spriteWidth : 1f;
        float trackHeight = b.size.y * 0.13f;
        transform.localScale = new Vector3(trackWidth, trackHeight, 1f);
        transform.localPosition = new Vector3(b.center.x, y, 0f);

        // The shine fades over the first and last 12% of each sweep; at phase 0.06 it is at half
        // alpha.
        float fade = Mathf.Clamp01(Mathf.Min(_phase, 1f - _phase) / 0.12f);
        Color c = BallisticTuning.ShineColor;
        shineSr.color = new Color(c.r, c.g, c.b, c.a * fade);
    }
}
