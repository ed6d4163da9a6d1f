using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Adds a blind-detection overlay. While blind (eye gone, a blindfold worn, or
/// mind wiped) and with the trap-detect mod implanted, a soft glowing marker
/// pulses at every active trap's position, as a private heads-up nobody else
/// sees. Each marker is centered on the trap (using the per-trap TrapGlow data),
/// projected to the screen and sized by the world->screen scale, so it stays
/// aligned with the object at any zoom.
/// </summary>
public class TrapBlindOverlay : MonoBehaviour
{
    /// <summary>
    /// Static, so registered glows and their markers carry across scene loads along with the
    /// overlay object.
    /// </summary>
    private static TrapBlindOverlay _instance;
    private static readonly List<TrapGlow> _glows = new List<TrapGlow>();
    private static readonly Dictionary<TrapGlow, Image> _markers = new Dictionary<TrapGlow, Image>();
    private Canvas _canvas;
    private static Sprite _markerSprite;

    public static void Register(TrapGlow g)
    {
        Ensure();
        // Creates the overlay on first use. Null and duplicate registrations are ignored, so a
        // glow is listed at most once.
        if (g != null && !_glows.Contains(g)) _glows.Add(g);
    }

    public static void Unregister(TrapGlow g)
    {
        _glows.Remove(g);
        if (_markers.TryGetValue(g, out Image img))
        {
            if (img != null) Destroy(img.gameObject);
            _markers.Remove(g);
        }
    }

    private static void Ensure()
    {
        if (_instance != null && _instance._canvas != null) return;
        var go = new GameObject("TrapBlindOverlay");
        // The overlay survives scene loads; Ensure rebuilds it only if the object or its canvas
        // has been destroyed.
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<TrapBlindOverlay>();
        _instance._canvas = go.AddComponent<Canvas>();
        _instance._canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the markers above canvases with a lower order.
        _instance._canvas.sortingOrder = 32000;
        var scaler = go.AddComponent<CanvasScaler>();
        // Constant pixel size keeps sizeDelta and position in raw screen pixels, the same unit
        // pxPerWorldUnit produces.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        var raycaster = go.AddComponent<GraphicRaycaster>();
        // Markers never take input; this matches raycastTarget = false on each image.
        raycaster.enabled = false;
    }

    private static Sprite MarkerSprite()
    {
        if (_markerSprite != null) return _markerSprite;
        int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        // A center of 31.5 sits between the middle pixels, so the disc is symmetric on a 64-pixel
        // grid.
        var center = new Vector2(size / 2f - 0.5f, size / 2f - 0.5f);
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // d is the distance as a fraction of the 32-pixel radius: 1 at the edge, above 1
                // in the corners, where alpha clamps to 0. At d = 0.5, alpha is 0.5^1.5 ≈ 0.35.
                float d = Vector2.Distance(new Vector2(x, y), center) / (size / 2f);
                // White disc with a soft radial falloff; tinted per marker.
                float a = Mathf.Pow(Mathf.Clamp01(1f - d), 1.5f);
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        tex.SetPixels(px);
        tex.Apply();
        _markerSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        return _markerSprite;
    }

    private Image GetOrCreateMarker(TrapGlow g)
    {
        // Reuses the marker unless its image was destroyed, in which case a new one replaces the
        // entry.
        if (_markers.TryGetValue(g, out Image img) && img != null) return img;
        var go = new GameObject("TrapBlindMarker");
        go.transform.SetParent(_canvas.transform, false);
        var rt = go.AddComponent<RectTransform>();
        img = go.AddComponent<Image>();
        img.sprite = MarkerSprite();
        img.raycastTarget = false;
        _markers[g] = img;
        return img;
    }

    private void LateUpdate()
    {
        var cam = PlayerCamera.main;
        Body body = cam != null ? cam.body : null;
        bool interested = false;
        if (body != null)
        {
            bool mindWiped = body.mindWipe != null && body.mindWipe.active;
            // Blindness here also counts one missing eye and a mind wipe, unlike the vision boost
            // patch.
            bool blind = body.eyeGone || body.GetWearable("blindfold") != null || mindWiped;
            BrainChip chip = body.GetComponent<BrainChip>();
            bool hasMod = chip != null && chip.HasMod("neuromod_trapdetect");
            interested = blind && hasMod;
        }

        if (!interested)
        {
            // Markers are only hidden, not destroyed, so they reappear at once when blindness
            // returns. The reverse loop keeps RemoveAt from skipping entries.
            for (int i = _glows.Count - 1; i >= 0; i--)
            {
                var g = _glows[i];
                if (g == null) { _glows.RemoveAt(i); continue; }
                if (_markers.TryGetValue(g, out Image img) && img != null) img.enabled = false;
            }
            return;
        }

        var cam2 = Camera.main;
        // Pulse: one smooth rise and fall per cycle.
        const float cycle = 1.4f; // cycles per second
        float phase = Mathf.Repeat(Time.time * cycle, 1f);
        // Sine over half a turn rises 0→1→0. The 0.4 power keeps it near full for longer: at phase
        // 0.1, sin is 0.31 and the pulse is 0.63.
        float pulse = Mathf.Pow(Mathf.Sin(phase * Mathf.PI), 0.4f);

        // Screen pixels per world unit for an ORTHOGRAPHIC camera; 0 otherwise.
        float pxPerWorldUnit = (cam2 != null && cam2.orthographic && cam2.orthographicSize > 0f)
            ? (Screen.height / (2f * cam2.orthographicSize)) : 0f;

        for (int i = _glows.Count - 1; i >= 0; i--)
        {
            var g = _glows[i];
            if (g == null) { _glows.RemoveAt(i); continue; }
            if (cam2 == null) { if (_markers.TryGetValue(g, out Image off) && off != null) off.enabled = false; continue; }

            Vector3 world = g.transform.position + g.lightWorldOffset;
            Vector3 sp = cam2.WorldToScreenPoint(world);
            // A negative z means the point is behind the camera, so the marker is hidden.
            if (sp.z < 0f) { if (_markers.TryGetValue(g, out Image im) && im != null) im.enabled = false; continue; }

            Image img = GetOrCreateMarker(g);
            img.enabled = true;
            Color c = g.tint;
            // The tint's own alpha is dropped, and alpha pulses between 0.18 and 0.48.
            img.color = new Color(c.r, c.g, c.b, 0.18f + 0.30f * pulse);
            // With an orthographic size of 5 at 1080 pixels high, there are 108 px per unit, so an
            // outer radius of 1.5 gives 324 px. A perspective camera gives 0.
            float diameter = 2f * g.outerRadius * pxPerWorldUnit;
            img.rectTransform.sizeDelta = new Vector2(diameter, diameter);
            img.rectTransform.position = sp;
        }
    }
}
