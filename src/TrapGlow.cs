using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// The trap-detect glow on one trap: a point light at the trap's centre, in tint, lit only for a
/// local player with the trap-detect mod. It also lists itself with TrapBlindOverlay, which draws
/// the same glow as a screen marker while that player is blind.
/// </summary>
public class TrapGlow : MonoBehaviour
{
    public Color tint = new Color(1f, 0.2f, 0.15f, 1f);
    public float outerRadius = 1.5f;
    /// <summary>
    /// From the trap's pivot to the centre of its sprite, in world units.
    /// </summary>
    public Vector3 lightWorldOffset;
    private Light2D _light;

    private void OnEnable() => TrapBlindOverlay.Register(this);
    private void OnDisable() => TrapBlindOverlay.Unregister(this);

    private void Start()
    {
        // The radius is the sprite's larger half-extent plus one unit; without a sprite the
        // defaults stay.
        SpriteRenderer sr = GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            lightWorldOffset = sr.bounds.center - transform.position;
            outerRadius = Mathf.Max(sr.bounds.extents.x, sr.bounds.extents.y) + 1f;
        }
        var go = new GameObject("TrapGlowLight");
        go.transform.SetParent(transform, false);
        go.transform.position = transform.position + lightWorldOffset;
        _light = go.AddComponent<Light2D>();
        _light.lightType = Light2D.LightType.Point;
        _light.pointLightInnerRadius = 0.2f;
        _light.pointLightOuterRadius = outerRadius;
        _light.intensity = 0.8f;
    }

    private void LateUpdate()
    {
        if (_light == null) return;
        // The tint is read every frame, since patches may set it after the glow is added.
        _light.color = tint;
        Body me = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        bool on = me != null && me.GetComponent<BrainChip>()?.HasMod("neuromod_trapdetect") == true;
        if (_light.enabled != on) _light.enabled = on;
    }
}
