using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Equipped-chip HOTBAR. One shared row anchored to a chosen screen edge, showing only the registered
/// slots currently present on the player's Body. Slot order is first-availability: a slot is appended when
/// it appears and removed (the bar closes around it) when it goes away.
///
/// Default keybinds are fixed by position: number row 4-9 for the first six slots (keypad 0-9 for the first
/// ten in keypad mode), then overflow keys. Clicking a slot rebinds it; rebinds persist per slot id.
/// Shown as small corner labels.
///
/// Auto-off: while the Body is unconscious or asleep, active slots not flagged
/// <see cref="SlotDef.keepWhenIncapacitated"/> are toggled off once through their own activate action,
/// and remembered until consciousness returns.
/// </summary>
public class CyberneticsHotbar : MonoBehaviour
{
    /// <summary>Which edge of the screen the hotbar anchors to. Persisted across sessions.</summary>
    public enum HotbarPos { Bottom, Top, Left, Right }

    /// <summary>One hotbar slot registered by a chip pipeline.</summary>
    public struct SlotDef
    {
        public string id;
        public Sprite icon;
        public Func<Body, bool> isPresent;
        public Action<Body> activate;
        public Func<Body, bool> isActive;
        public bool safeRemove;
        public Action<Body> onEject;
        public bool keepWhenIncapacitated;
        public bool allowWhenIncapacitated;
        public string sideLabel;
        public Func<Body, float> cooldown;
    }

    private const string PrefKey = "ProstheticsMod_HotbarPos";

    /// <summary>All registered slots, in registration order. Filled via <see cref="Register"/>.</summary>
    public static readonly List<SlotDef> Registry = new List<SlotDef>();

    /// <summary>Current bar position (side). Settable via <see cref="SetPosition"/>, persists.</summary>
    public static HotbarPos Position = (HotbarPos)PlayerPrefs.GetInt(PrefKey, (int)HotbarPos.Bottom);
    private static CyberneticsHotbar _instance;
    private const string KeypadPrefKey = "ProstheticsMod_HotbarKeypad";
    private const string BindPrefPrefix = "ProstheticsMod_HotbarBind_";

    /// <summary>Keypad mode (persists). Default off.</summary>
    public static bool UseKeypad = PlayerPrefs.GetInt(KeypadPrefKey, 0) != 0;

    /// <summary>Persisted rebind overrides (slot id -> KeyCode the player bound it to).</summary>
    private static readonly Dictionary<string, KeyCode> _overrides = new Dictionary<string, KeyCode>();
    private static KeyCode[] _allKeys;
    private static KeyCode[] AllKeys => _allKeys ?? (_allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode)));

    // ---- in-game rebind (click a slot, press a key) ------------------------
    private string _listeningId;          // id being rebound, or null
    private int _listenStartFrame;
    private GameObject _rebindPopup;     // dim fullscreen backdrop + panel while listening
    private bool _pausedByRebind;

    // Keybind-setting panel styling, harvested from the game's own input-box prefab at popup-build time.
    private static Sprite _kbSprite;                 // Special/GameSettingInput panel border sprite
    private static Image.Type _kbType = Image.Type.Sliced;
    private static Color _kbColor = Color.white;
    private static TMP_FontAsset _kbFont;
    private static bool _kbResolved;

    private GameObject _root;

    /// <summary>Resolve (once) the game's keybind-panel border + font by instantiating one disposable
    /// instance of the game's own input-box prefab (Special/GameSettingInput) and
    /// copying its border sprite (frame child) + TMP font. If the utility fails, the popup falls back
    /// to the original pixel green panel — never a hard failure.</summary>
    private static void ResolveKeybindStyle(Transform tempParent)
    {
        // The flag is set before the attempt, so a failed harvest is not retried on every popup
        // and the fallback panel is used from then on.
        if (_kbResolved) return;
        _kbResolved = true;
        GameObject temp = null;
        try
        {
            temp = Utils.Create("Special/GameSettingInput", tempParent);
            if (temp == null) return;
            // Border: the Frame child (childIdx 1) carries a plain Image + Button (outline color).
            Image border = null;
            if (temp.transform.childCount > 1)
            {
                Transform frame = temp.transform.GetChild(1);
                var btn = frame.GetComponent<Button>();
                // The Button's target graphic is preferred because it carries the outline colour.
                // The Frame's own Image is the fallback.
                border = (btn != null ? btn.targetGraphic as Image : null) ?? frame.GetComponent<Image>();
            }
            // Last resort: the first Image anywhere in the instance, the root included.
            if (border == null) border = temp.GetComponentInChildren<Image>();
            if (border != null)
            {
                _kbSprite = border.sprite; _kbType = border.type; _kbColor = border.color;
            }
            var tmp = temp.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null && tmp.font != null) _kbFont = tmp.font;
        }
        catch (Exception e) { ProstheticsPlugin.Log?.LogWarning("[Hotbar] keybind style harvest failed: " + e.Message); }
        finally { if (temp != null) UnityEngine.Object.Destroy(temp); }
    }

    private void BeginRebind(string id)
    {
        // Only one rebind at a time. Clicks on other slots are ignored until this one ends.
        if (_listeningId != null) return;
        _listeningId = id;
        _listenStartFrame = Time.frameCount; // ignore the click press itself
        _pausedByRebind = false;
        // Pause the game while rebinding (the game's own PauseHandler; clear it on exit/destroy).
        if (PauseHandler.main != null && !PauseHandler.paused) { PauseHandler.main.isPaused = true; _pausedByRebind = true; }
        BuildRebindPopup(id);
        PlayerCamera.PlayUISound("miniClick", 1f);
    }

    private void EndRebind()
    {
        _listeningId = null;
        if (_pausedByRebind && PauseHandler.main != null) PauseHandler.main.isPaused = false;
        _pausedByRebind = false;
        if (_rebindPopup != null) { Destroy(_rebindPopup); _rebindPopup = null; }
        RefreshLabels();
    }

    private void BuildRebindPopup(string id)
    {
        if (_rebindPopup != null) { Destroy(_rebindPopup); _rebindPopup = null; }

        // Fullscreen popup on its own canvas so it overlays everything else.
        var go = new GameObject("HotbarRebindPopup", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sort order puts this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 31000;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A 0.5 match blends width and height scaling. At 3840x2160 the scale is 2, so the 700x240
        // panel draws at 1400x480.
        scaler.matchWidthOrHeight = 0.5f;

        // Full-screen dim backdrop FIRST so the panel children render above it.
        var dimGo = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
        dimGo.transform.SetParent(go.transform, false);
        var dim = (RectTransform)dimGo.transform;
        dim.anchorMin = Vector2.zero; dim.anchorMax = Vector2.one; dim.offsetMin = Vector2.zero; dim.offsetMax = Vector2.zero;
        // The near-opaque backdrop stays a raycast target, so it takes the clicks over the popup's
        // area.
        dimGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.94f);

        // Harvest the game's own input-box border sprite + font once (disposable prefab instance).
        ResolveKeybindStyle(go.transform);

        // Panel = the game's own prefab border image, 700x240.
        var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
        panelGo.transform.SetParent(go.transform, false);
        var panelRt = (RectTransform)panelGo.transform;
        panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(700f, 240f);
        var panelImg = panelGo.GetComponent<Image>();
        // Content goes into the border image itself, or in the fallback into the inset Inner, so
        // it sits inside the 3px outline.
        Transform panelInner = panelGo.transform;           // where icon/text children live
        if (_kbSprite != null)
        {
            panelImg.sprite = _kbSprite;
            panelImg.type = _kbType;
            panelImg.color = _kbColor;
        }
        else
        {
            // Fallback: original lime outline + dark pixel fill.
            panelImg.color = new Color(0f, 1f, 0.3f, 1f);
            var innerBg = new GameObject("Inner", typeof(RectTransform), typeof(Image));
            innerBg.transform.SetParent(panelGo.transform, false);
            var irt = (RectTransform)innerBg.transform;
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
            irt.offsetMin = new Vector2(3f, 3f); irt.offsetMax = new Vector2(-3f, -3f);
            innerBg.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.05f, 1f);
            panelInner = innerBg.transform;
        }

        // This slot's own icon (taken from the registry) above the prompt.
        Sprite slotIcon = null;
        // The first registered def with this id supplies the icon. An unknown id gives no icon.
        foreach (var sd in Registry) if (sd.id == id) { slotIcon = sd.icon; break; }
        if (slotIcon != null)
        {
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(panelInner, false);
            var irt = (RectTransform)iconGo.transform;
            irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 1f);
            irt.pivot = new Vector2(0.5f, 1f);
            irt.sizeDelta = new Vector2(48f, 48f);
            irt.anchoredPosition = new Vector2(0f, -18f);
            var iconImg = iconGo.GetComponent<Image>();
            iconImg.sprite = slotIcon; iconImg.preserveAspect = true; iconImg.raycastTarget = false;
        }

        var textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        textGo.transform.SetParent(panelInner, false);
        var trt = (RectTransform)textGo.transform;
        trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
        // The top 72 px are reserved for the icon (18 offset + 48 size + 6 spare). That leaves a
        // 652x144 text area.
        trt.offsetMin = new Vector2(24f, 24f); trt.offsetMax = new Vector2(-24f, -72f);
        var tmp = textGo.GetComponent<TextMeshProUGUI>();
        if (_kbFont != null) tmp.font = _kbFont;
        tmp.text = ModLocale.T("ui.hotbar_bind_prompt");
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.fontSize = 30f; tmp.color = Color.white; tmp.raycastTarget = false;

        _rebindPopup = go;
    }

    private void HandleRebindListen()
    {
        // BeginRebind runs from a click in the same frame, so nothing is captured until a later
        // frame.
        if (Time.frameCount <= _listenStartFrame) return;
        // Escape cancels and keeps the old binding. The loop below also skips it, so Escape can
        // never be bound.
        if (Input.GetKeyDown(KeyCode.Escape)) { EndRebind(); return; }
        foreach (var k in AllKeys)
        {
            if (k == KeyCode.None || k == KeyCode.Escape) continue;
            // Mouse buttons are skipped so the click that opened the popup is not recorded as the
            // key. Joystick button codes are not filtered and can be bound.
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue; // keyboard only
            if (!Input.GetKeyDown(k)) continue;
            // If several keys go down in the same frame, the first one in KeyCode order wins.
            SetOverride(_listeningId, k);
            PlayerCamera.PlayUISound("miniClick", 1f);
            EndRebind();
            break;
        }
    }

    /// <summary>Reset all rebinds back to the defaults (clears persisted ids too).</summary>
    public static void ResetOverrides()
    {
        // Only ids registered right now are deleted from PlayerPrefs. The cache is cleared
        // entirely, so later lookups re-read prefs.
        foreach (var s in Registry) if (!string.IsNullOrEmpty(s.id)) PlayerPrefs.DeleteKey(BindPrefPrefix + s.id);
        PlayerPrefs.Save();
        _overrides.Clear();
        // A pending rebind loses its "..." label. The popup and any pause it set are not touched
        // here.
        if (_instance != null) { _instance._listeningId = null; _instance.RefreshLabels(); }
    }


    // ---- auto-off suppression ----
    private readonly List<string> _autoOffSuppress = new List<string>();

    /// <summary>
    /// A chip pipeline registers a hotbar slot. This is the ONLY way a chip gets onto the bar, and the
    /// def's <c>id</c> is its PERSISTENT identity, never its index.
    /// Slots added, removed, or swapped mid-session each just grow / shrink / reorder this
    /// single persistent row in place.
    /// </summary>
    public static void Register(SlotDef def) => Registry.Add(def);

    public static CyberneticsHotbar Instance => _instance;

    // =====================================================================
    //  POSITION CYCLE
    // =====================================================================
    /// <summary>Set the hotbar position and re-anchor live. Persists to PlayerPrefs.</summary>
    public static void SetPosition(HotbarPos p)
    {
        Position = p;
        PlayerPrefs.SetInt(PrefKey, (int)p);
        PlayerPrefs.Save();
        _instance?.ApplyLayout();
    }

    // =====================================================================
    //  KEYBIND RESOLUTION
    // =====================================================================
    private static bool IsVertical(HotbarPos p) => p == HotbarPos.Left || p == HotbarPos.Right;

    /// <summary>Toggle keypad mode. Persists. Rebuilds so the slot labels follow the new mode.</summary>
    public static void SetUseKeypad(bool on)
    {
        UseKeypad = on;
        PlayerPrefs.SetInt(KeypadPrefKey, on ? 1 : 0);
        PlayerPrefs.Save();
        // A rebuild, not just a relabel, so every label is recreated from the new mode's defaults.
        _instance?.RebuildSlots();
    }

    /// <summary>Keybind for global slot index idx, respecting number-row vs keypad mode. No binding past overflow.</summary>
    private static bool SlotBinding(int idx, out KeyCode key, out string label)
    {
        // The number row offers six keys (4-9) and the keypad offers ten (0-9).
        int numerics = UseKeypad ? 10 : 6; // numeric row 4-9 or keypad 0-9
        if (idx < numerics)
        {
            // This relies on Alpha0..Alpha9 and Keypad0..Keypad9 being contiguous. For example,
            // idx 2 gives Alpha6, labelled "6", or Keypad2, labelled "2".
            key = UseKeypad ? (KeyCode)((int)KeyCode.Keypad0 + idx) : (KeyCode)((int)KeyCode.Alpha4 + idx);
            label = UseKeypad ? idx.ToString() : (idx + 4).ToString(); // numeric slot idx 0..5 -> label 4..9
            return true;
        }
        var overflow = UseKeypad ? OverflowKeypad : OverflowRow;
        int oi = idx - numerics;
        // The number row covers 6 + 9 = 15 slots and the keypad 10 + 4 = 14. Later slots get no
        // key and an empty label.
        if (oi < overflow.Length) { key = overflow[oi].key; label = overflow[oi].label; return true; }
        key = KeyCode.None; label = "";
        return false;
    }

    private static readonly (KeyCode key, string label)[] OverflowRow = {
        (KeyCode.Alpha0, "0"), (KeyCode.Minus, "-"), (KeyCode.Equals, "="),
        (KeyCode.LeftBracket, "["), (KeyCode.RightBracket, "]"), (KeyCode.Backslash, "\\"),
        (KeyCode.Semicolon, ";"), (KeyCode.Quote, "'"), (KeyCode.Period, ".")
    };
    private static readonly (KeyCode key, string label)[] OverflowKeypad = {
        (KeyCode.KeypadPeriod, "."), (KeyCode.KeypadMultiply, "*"), (KeyCode.KeypadMinus, "-"), (KeyCode.KeypadPlus, "+")
    };

    /// <summary>Persisted override key for a slot id, or None if it has not been rebound.</summary>
    private static KeyCode GetOverride(string id)
    {
        if (string.IsNullOrEmpty(id)) return KeyCode.None;
        // A missing pref is cached as None, so PlayerPrefs is read at most once per id until the
        // cache is cleared. The -1 default marks "never bound".
        if (!_overrides.TryGetValue(id, out var k)) { int v = PlayerPrefs.GetInt(BindPrefPrefix + id, -1); k = v < 0 ? KeyCode.None : (KeyCode)v; _overrides[id] = k; }
        return k;
    }
    private static void SetOverride(string id, KeyCode k)
    {
        if (string.IsNullOrEmpty(id)) return;
        // The cache and the pref are written together, so GetOverride never sees a stale value.
        _overrides[id] = k;
        PlayerPrefs.SetInt(BindPrefPrefix + id, (int)k);
        PlayerPrefs.Save();
    }

    /// <summary>Effective key for a slot: override if bound, else the default keybind.</summary>
    private static bool EffectiveBinding(int idx, string id, out KeyCode key, out string label)
    {
        var ov = GetOverride(id);
        // An override is tied to the id, not the position, so a rebound slot keeps its key when
        // the bar reorders. Unbound slots take the default for their current position.
        if (ov != KeyCode.None) { key = ov; label = KeyGlyph(ov); return true; }
        return SlotBinding(idx, out key, out label);
    }

    /// <summary>Short corner label for a bound key (matches the hard-coded overflow/keypad letters).</summary>
    private static string KeyGlyph(KeyCode k)
    {
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - (int)KeyCode.Alpha0).ToString();
        if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return ((int)k - (int)KeyCode.Keypad0).ToString();
        if (k >= KeyCode.A && k <= KeyCode.Z) return k.ToString();
        switch (k)
        {
            case KeyCode.Minus: return "-";
            case KeyCode.Equals: return "=";
            case KeyCode.LeftBracket: return "[";
            case KeyCode.RightBracket: return "]";
            case KeyCode.Backslash: return "\\";
            case KeyCode.Semicolon: return ";";
            case KeyCode.Quote: return "'";
            case KeyCode.Comma: return ",";
            case KeyCode.Period: return ".";
            case KeyCode.Slash: return "/";
            case KeyCode.BackQuote: return "`";
            case KeyCode.KeypadPeriod: return ".";
            case KeyCode.KeypadMultiply: return "*";
            case KeyCode.KeypadDivide: return "/";
            case KeyCode.KeypadMinus: return "-";
            case KeyCode.KeypadPlus: return "+";
            case KeyCode.KeypadEnter: return "\u23CE";
            case KeyCode.Return: return "\u23CE";
            case KeyCode.Space: return "SP";
            case KeyCode.Tab: return "TB";
            case KeyCode.LeftShift: case KeyCode.RightShift: return "SH";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "CT";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "AL";
            // Other keys are cut to three characters, so "F12" stays "F12" and "PageUp" becomes
            // "Pag".
            default: { var s = k.ToString(); return s.Length <= 3 ? s : s.Substring(0, 3); }
        }
    }

    // =====================================================================
    //  SLOT BUILD
    // =====================================================================
    // Minimal pixel UI: black core + colored border (green = active, dark gray = inactive).
    private static readonly Color ColBorderActive = new Color(0f, 1f, 0.3f, 1f);
    private static readonly Color ColBorderInactive = new Color(0.18f, 0.18f, 0.18f, 1f);
    private static readonly Color ColInnerBg = new Color(0.03f, 0.03f, 0.03f, 1f);

    // Per-slot UI cache: just enough to yank state each Update tick.
    private class SlotUI
    {
        public SlotDef def;
        public GameObject go;
        public Image border;
        public Image iconImg;
        public TextMeshProUGUI numTxt;
        public Image cooldownOverlay; // radial fill: remaining cooldown, shrinks clockwise
    }

    private readonly List<SlotUI> _slots = new List<SlotUI>();

    /// <summary>Wrapper that forwards a left-click on a slot to the hotbar to start a rebind.</summary>
    private class HotbarSlotClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        public CyberneticsHotbar bar; public string id;
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && bar != null) bar.BeginRebind(id);
        }
    }

    // ---- plug-and-play backbone ------------------------------------------
    // One persistent shared row. _equipOrder tracks an EARLIEST-FIRST SEQUENCE over ALL
    // registered slot ids in their order of FIRST availability:
    //   - an id is appended the frame it first appears as present;
    //   - the id stays put while it remains present, even as ids before or after it appear/vanish;
    //   - when an id disappears, it's removed and every later id shifts
    //     forward by one position (compact: "on the left = earlier to the hotbar").
    // The order is derived from the registry every Update.
    private readonly List<string> _equipOrder = new List<string>();

    // =====================================================================
    //  PER-FRAME LOGIC
    // =====================================================================
    private void Awake()
    {
        // The last instance to wake becomes the shared one. OnDestroy only clears it if it still
        // points here.
        _instance = this;
    }

    private void OnDestroy()
    {
        // The component can be destroyed while a rebind is pending.
        if (_pausedByRebind && PauseHandler.main != null) PauseHandler.main.isPaused = false; // don't leave the game frozen
        if (_rebindPopup != null) Destroy(_rebindPopup);
        if (_instance == this) _instance = null;
    }

    private void Update()
    {
        // TryBuild is retried every frame until the main canvas exists.
        if (_root == null) TryBuild();
        if (_root == null) return;

        // PlayerCamera.main.body is the player's avatar.
        Body b = PlayerCamera.main?.body;
        // Without a player body or limbs, the bar is hidden and no slot logic runs.
        if (b == null || b.limbs == null)
        {
            _root.SetActive(false);
            return;
        }

        // Auto-off: player lost consciousness (or fell asleep) while a chip is on.
        // Toggle it off via its own activate action and remember it until consciousness
        // returns so it isn't toggled again every frame.
        bool _hbIncap = !b.conscious || b.sleeping;

        if (_hbIncap)
        {
            foreach (var sd in Registry)
            {
                // Slots flagged keepWhenIncapacitated, and slots with no isActive or activate, are
                // never touched here.
                if (sd.keepWhenIncapacitated) continue;
                if (sd.isActive == null || sd.activate == null) continue;
                // Once an id is listed, it is left alone until consciousness returns, even if it
                // turns active again in the meantime.
                if (_autoOffSuppress.Contains(sd.id)) continue;
                if (!sd.isActive(b)) continue;
                // The id is recorded even when activate throws, so a failing action is not retried
                // every frame.
                try { sd.activate(b); } catch { /* fall through: marked off anyway */ }
                _autoOffSuppress.Add(sd.id);
            }
        }
        else if (_autoOffSuppress.Count > 0) _autoOffSuppress.Clear();

        // ---- plug-and-play backbone: derive the first-availability SEQUENCE every tick ----
        var present = new List<string>();
        // present is in registration order. An id whose isPresent is null never appears.
        foreach (var sd in Registry) if (sd.isPresent != null && sd.isPresent(b)) present.Add(sd.id);
        // Remove an unavailable id (compress left); registration order preserved otherwise.
        bool seqChanged = false;
        // Walk backwards so RemoveAt does not skip the entry that slides into the freed index. For
        // example, with [a,b,c], if b vanishes the order becomes [a,c], and c's default key moves
        // from 6 to 5.
        for (int qi = _equipOrder.Count - 1; qi >= 0; qi--)
            if (!present.Contains(_equipOrder[qi])) { _equipOrder.RemoveAt(qi); seqChanged = true; }
        // Append available ids not already known (earlier-to-appear -> to the left).
        foreach (var sd in Registry)
            if (present.Contains(sd.id) && !_equipOrder.Contains(sd.id)) { _equipOrder.Add(sd.id); seqChanged = true; }
        // Rebuild slot dims/layout only on an actual sequence change.
        if (seqChanged) RebuildSlots();



        // An open game UI only blocks key activation. Visibility is decided by the blocking check
        // below.
        bool cam = ProstheticEye.IsAnyGameUIOpen();
        bool blocking = IsHotbarBlockingUIOpen();
        bool anySlot = _slots.Count > 0;
        // The bar is hidden when no slot is present or a blocking UI is open.
        _root.SetActive(anySlot && !blocking);
        if (!anySlot || blocking)
        {
            if (_listeningId != null) EndRebind(); // don't leave a rebind armed under a hidden UI
            return;
        }

        if (_listeningId != null)
        {
            HandleRebindListen();
            // While listening, cooldown overlays and borders are not updated either.
            return; // no activation while binding; labels show "..."
        }

        // Per-slot active highlight + keybind handling.
        float _hbBreath = 1f;
        for (int i = 0; i < _slots.Count; i++)
        {
            var sui = _slots[i];
            bool active = sui.def.isActive != null && sui.def.isActive(b);
            sui.border.color = active
                ? new Color(ColBorderActive.r, ColBorderActive.g, ColBorderActive.b, _hbBreath)
                : ColBorderInactive;
            // Native cooldown radial: per-def fraction when the pipeline gives one,
            // else the generic chip registry. Shrinks clockwise from the top.
            if (sui.cooldownOverlay != null)
            {
                // Only the per-def value is clamped here. Below 0.001 the overlay is hidden, so a
                // tiny remainder shows nothing.
                float frac = sui.def.cooldown != null ? Mathf.Clamp01(sui.def.cooldown(b)) : ChipCooldown.GetNormalized(sui.def.id);
                bool isCooling = frac > 0.001f;
                sui.cooldownOverlay.enabled = isCooling;
                sui.cooldownOverlay.fillAmount = frac;
            }

            // Keybind
            if (_listeningId == null && !cam && EffectiveBinding(i, sui.def.id, out var sk, out _))
            {
                if (Input.GetKeyDown(sk))
                {
                    // Fires the slot's own action; blocked while incapacitated unless the slot allows it.
                    if ((b.conscious && !b.sleeping) || sui.def.allowWhenIncapacitated)
                        sui.def.activate?.Invoke(b);
                }
            }
        }
    }

    /// <summary>UI-only modal guard. Hotbar hides under console, wound view, crafting, trade,
    /// death, minigames and the cybernetics panel.</summary>
    private static bool IsHotbarBlockingUIOpen()
    {
        if (ConsoleScript.instance != null && ConsoleScript.instance.active) return true;
        var pc = PlayerCamera.main;
        if (pc != null)
        {
            if (pc.woundView != null && pc.woundView.activeSelf) return true;
            if (pc.craftingPanel != null && pc.craftingPanel.activeSelf) return true;
            if (pc.tradeMenu != null && pc.tradeMenu.activeSelf) return true;
            if (pc.didDeathScreen) return true;
            if (pc.body != null && !pc.body.alive) return true;
        }
        if (MinigameBase.main != null && MinigameBase.main.currentMinigame != null) return true;
        if (CyberneticsUIController.IsOpen) return true;
        return false;
    }

    private void TryBuild()
    {
        Canvas uiCanvas = PlayerCamera.main?.mainCanvas;
        if (uiCanvas == null) return;

        _root = new GameObject("CyberHotbar", typeof(RectTransform));
        _root.transform.SetParent(uiCanvas.transform, false);
        // A nested Canvas plus GraphicRaycaster lets the slots receive clicks. The root starts
        // hidden until Update decides.
        _root.AddComponent<Canvas>();
        _root.AddComponent<GraphicRaycaster>();
        _root.SetActive(false);

        ApplyLayout();
    }

    /// <summary>Anchor the prebuilt root strip to the chosen screen side and relayout slots.</summary>
    public void ApplyLayout()
    {
        if (_root == null) return;
        var rt = _root.GetComponent<RectTransform>();
        switch (Position)
        {
            case HotbarPos.Top:
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // Top and Bottom sit 12 px from their edge. Left sits 12 px in and 130 px down
                // from the top. Right sits 56 px in and 20 px down.
                rt.anchoredPosition = new Vector2(0f, -EdgePad);
                break;
            case HotbarPos.Left:
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(EdgePad, -LeftPadY);
                break;
            case HotbarPos.Right:
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(-RightPadX, -RightPadY);
                break;
            default: // Bottom
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, EdgePad);
                break;
        }
        RebuildSlots();
    }

    private const float SlotSize = 44f;
    private const float Gap = 6f;
    private const float EdgePad = 12f;
    private const float LeftPadY = 130f;
    private const float RightPadX = 56f;
    private const float RightPadY = 20f;

    private void RebuildSlots()
    {
        foreach (var s in _slots) { if (s.go != null) Destroy(s.go); }
        _slots.Clear();
        if (_root == null) return;

        // REAL ORDER = earliest-first sequence (equip order) over all registered slots.
        var ordered = new List<SlotDef>();
        // Display order follows _equipOrder, not registration order.
        foreach (var qid in _equipOrder)
            foreach (var sd in Registry) if (sd.id == qid) { ordered.Add(sd); break; }

        bool vertical = IsVertical(Position);
        // For example, 3 slots give 3*44 + 2*6 = 144. With no slots the length is 0.
        float totalLong = ordered.Count * SlotSize + Mathf.Max(0, ordered.Count - 1) * Gap;
        var rt = _root.GetComponent<RectTransform>();
        rt.sizeDelta = vertical ? new Vector2(SlotSize, totalLong) : new Vector2(totalLong, SlotSize);

        // This is the centre of the first slot relative to the root centre. With 144, it is 72 -
        // 22 = 50, so slots sit at -50, 0 and 50.
        float halfLong = totalLong * 0.5f - SlotSize * 0.5f;
        if (vertical)
        {
            // Long axis = Y. Ascending global index runs top to bottom.
            float y = halfLong;
            for (int i = 0; i < ordered.Count; i++)
            {
                var slot = BuildSlot(ordered[i], i, 0f, y, vertical: true);
                _slots.Add(slot);
                y -= (SlotSize + Gap);
            }
        }
        else
        {
            // Long axis = X. Ascending global index runs left to right.
            float x = -halfLong;
            for (int i = 0; i < ordered.Count; i++)
            {
                var slot = BuildSlot(ordered[i], i, x, 0f, vertical: false);
                _slots.Add(slot);
                x += (SlotSize + Gap);
            }
        }
        // a rebuild recreates the labels from the bindings, so restore the "..." of a pending rebind
        if (_listeningId != null) RefreshLabels();
    }

    private SlotUI BuildSlot(SlotDef def, int idx, float xPos, float yPos, bool vertical)
    {
        var go = new GameObject("HotbarSlot" + idx, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(_root.transform, false);
        var border = go.GetComponent<Image>();
        border.color = ColBorderInactive;

        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(xPos, yPos);
        rt.sizeDelta = new Vector2(SlotSize, SlotSize);

        // Click anywhere on the slot to start a rebind.
        var click = go.AddComponent<HotbarSlotClick>();
        // The click carries the id, not the index, so the rebind targets the same slot after a
        // reorder.
        click.bar = this; click.id = def.id;

        // Inner black core (2px inset, keeps border intact).
        var bgGo = new GameObject("Bg", typeof(RectTransform), typeof(Image));
        bgGo.transform.SetParent(go.transform, false);
        bgGo.GetComponent<Image>().color = ColInnerBg;
        var bgRt = bgGo.GetComponent<RectTransform>();
        bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
        // A 2px inset leaves the border Image visible as the frame.
        bgRt.offsetMin = new Vector2(2, 2); bgRt.offsetMax = new Vector2(-2, -2);

        // Icon on top of the core. preserveAspect so wide icons aren't squashed.
        Image iconImg = null;
        if (def.icon != null)
        {
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(bgGo.transform, false);
            iconImg = iconGo.GetComponent<Image>();
            iconImg.sprite = def.icon;
            iconImg.preserveAspect = true;
            var iRt = iconGo.GetComponent<RectTransform>();
            iRt.anchorMin = Vector2.zero; iRt.anchorMax = Vector2.one;
            iRt.offsetMin = new Vector2(5, 5); iRt.offsetMax = new Vector2(-5, -5);
        }

        // Corner number — bottom-right, white, tiny.
        var numGo = new GameObject("Num", typeof(RectTransform), typeof(TextMeshProUGUI));
        numGo.transform.SetParent(go.transform, false);
        var numTxt = numGo.GetComponent<TextMeshProUGUI>();
        // Label comes from this slot's EFFECTIVE binding (override or index default).
        EffectiveBinding(idx, def.id, out KeyCode effKey, out string label);
        numTxt.text = label;
        numTxt.color = Color.white;
        numTxt.fontSize = 8f;
        numTxt.fontStyle = FontStyles.Bold;
        numTxt.alignment = TextAlignmentOptions.BottomRight;
        // Overflow keeps two-letter glyphs like "SH" from wrapping inside the 44px slot.
        numTxt.overflowMode = TextOverflowModes.Overflow;
        var nRt = numGo.GetComponent<RectTransform>();
        nRt.anchorMin = Vector2.zero; nRt.anchorMax = Vector2.one;
        nRt.offsetMin = new Vector2(0, 2); nRt.offsetMax = new Vector2(-3, 0);

        // Optional side label, bottom-LEFT corner.
        if (!string.IsNullOrEmpty(def.sideLabel))
        {
            var sideGo = new GameObject("Side", typeof(RectTransform), typeof(TextMeshProUGUI));
            sideGo.transform.SetParent(go.transform, false);
            var sideTxt = sideGo.GetComponent<TextMeshProUGUI>();
            sideTxt.text = def.sideLabel;
            sideTxt.color = Color.white;
            sideTxt.fontSize = 6f;
            sideTxt.fontStyle = FontStyles.Bold;
            sideTxt.alignment = TextAlignmentOptions.BottomLeft;
            sideTxt.overflowMode = TextOverflowModes.Overflow;
            var sRt = sideGo.GetComponent<RectTransform>();
            sRt.anchorMin = Vector2.zero; sRt.anchorMax = Vector2.one;
            sRt.offsetMin = new Vector2(3, 2); sRt.offsetMax = new Vector2(0, 0);
        }

        // Cooldown radial overlay over the icon: a white 1x1 sprite inside a Filled Radial360
        // Image, hidden when the chip is ready. fillAmount = remaining fraction (shrinks clockwise,
        // starting at the top). Sprite is built ONCE here; toggled enabled/fillAmount in Update.
        var cdTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        cdTex.SetPixel(0, 0, Color.white);
        cdTex.Apply();
        var cdSprite = Sprite.Create(cdTex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        var cdGo = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
        cdGo.transform.SetParent(bgGo.transform, false);
        var cdImg = cdGo.GetComponent<Image>();
        cdImg.sprite = cdSprite;
        // Tinted markedly lighter than the black core so the thin sweeping wedge stays visible against it.
        cdImg.color = new Color(1f, 1f, 1f, 0.55f);
        cdImg.type = Image.Type.Filled;
        cdImg.fillMethod = Image.FillMethod.Radial360;
        cdImg.fillOrigin = (int)Image.Origin360.Top; // start at the top edge, sweep clockwise
        cdImg.fillClockwise = true;
        cdImg.fillAmount = 0f;
        cdImg.enabled = false;
        var cdRt = cdGo.GetComponent<RectTransform>();
        cdRt.anchorMin = Vector2.zero; cdRt.anchorMax = Vector2.one;
        cdRt.offsetMin = Vector2.zero; cdRt.offsetMax = Vector2.zero;

        return new SlotUI { def = def, go = go, border = border, iconImg = iconImg, numTxt = numTxt, cooldownOverlay = cdImg };
    }

    // ---- in-game rebind (click a slot, press a key) ------------------------
    private void RefreshLabels()
    {
        for (int i = 0; i < _slots.Count; i++)
        {
            var s = _slots[i];
            if (s.numTxt == null) continue;
            // The slot being rebound shows "..." instead of its key.
            if (_listeningId == s.def.id) { s.numTxt.text = "..."; continue; }
            EffectiveBinding(i, s.def.id, out _, out string lbl);
            s.numTxt.text = lbl;
        }
    }
}
