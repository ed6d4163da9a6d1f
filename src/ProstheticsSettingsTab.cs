/*
 * Adds a settings tab to the game's SettingsMenu and builds that tab's page of controls. Inject
 * clones an existing tab button, rewires its click to ShowTab, relabels and restyles it, then
 * narrows every tab so the longer row fits the old span. ShowTab destroys the rows in the menu's
 * private spawned list, marks the tab open, and stacks new rows top-down in menu.content through
 * Place, using a running y that finally becomes the content height. Most rows come from game
 * prefabs via Utils.Create, with plain text rows as fallbacks; each control reads its value
 * through a getter delegate and writes through a setter. StatusRefresher and KeybindListener stay
 * on their rows after the build to follow the updater state and capture key presses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

// =============================================================================
// PROSTHETICS SETTINGS TAB
// * Clone an existing tab button - the clone is already parented correctly.
// * Clicking the tab clears the previously spawned rows and builds the page.
// =============================================================================
static class ProstheticsSettingsTab
{
    /// <summary>
    /// The clone is given this name, and Inject looks for it in menu.buttons so that a second call
    /// on the same menu adds no second tab.
    /// </summary>
    const string TabName = "ValsarelsProstheticsTabButton";
    static FieldInfo _spawnedField;
    /// <summary>
    /// Looks up the menu's non-public spawnedSettings field by reflection once, on first use, and
    /// caches it; ShowTab reads and replaces the list through it.
    /// </summary>
    static FieldInfo SpawnedField => _spawnedField ??=
        AccessTools.Field(typeof(SettingsMenu), "spawnedSettings");

    // ---- inject clone button from the first tab button --------------------
    public static void Inject(SettingsMenu menu)
    {
        // With an empty button list there is no tab to clone, so injection stops here instead of
        // failing on buttons[0].
        if (menu == null || menu.buttons == null || menu.buttons.Count == 0) return;
        // already injected?
        foreach (var b in menu.buttons)
            if (b != null && b.gameObject.name == TabName) return;

        // The guard above guarantees that index 0 exists, so the first tab serves as the template.
        var srcTab = menu.buttons[0].gameObject;
        // clone directly under the same tab-row parent → correct size/visibility
        var obj = UnityEngine.Object.Instantiate(srcTab, srcTab.transform.parent);
        obj.name = TabName;
        // Together with the Add to menu.buttons below, this keeps the clone last in both the
        // hierarchy and the list, which RedistributeTabs relies on when it treats index n-2 as the
        // last native tab.
        obj.transform.SetAsLastSibling();

        // replace the cloned click handler with our own.
        var ourBtn = obj.GetComponent<Button>();
        // A fresh event replaces the handlers copied from the source tab, so clicking the clone
        // cannot also open the source tab's page.
        ourBtn.onClick = new Button.ButtonClickedEvent();
        // The lambda captures both menu and ourBtn, so ShowTab can mark exactly this button as the
        // open tab.
        ourBtn.onClick.AddListener(() => ShowTab(menu, ourBtn));

        // localizer → our title
        foreach (var loc in obj.GetComponentsInChildren<UILocalizer>(true))
        {
            // Every localizer under the clone, inactive ones included, gets the title value as its
            // key, and upper-casing is switched off for each.
            loc.key = ModLocale.T("menu.title");
            loc.upper = false;
        }
        var txt = obj.GetComponentInChildren<TextMeshProUGUI>(true);
        // The first text component, including an inactive one, is also given the title text
        // directly.
        if (txt != null) txt.text = ModLocale.T("menu.title");
        // the clone may carry the source tab's tooltip; drop it.
        var ttip = obj.GetComponent<UITooltip>();
        if (ttip != null) UnityEngine.Object.Destroy(ttip);
        // same sprite treatment as the other closed tabs
        var img = obj.GetComponent<Image>();
        // If the menu has no closed-tab sprite, the clone keeps whatever sprite it copied from the
        // source tab.
        if (img != null && menu.buttonClosed != null) img.sprite = menu.buttonClosed;

        // Once added here, the clone is included in ShowTab's sprite loop and in the width math
        // below.
        menu.buttons.Add(ourBtn);
        RedistributeTabs(menu);
    }

    // after the clone the row has N buttons of fixed width, so it overflows
    // the panel. space them across the same span the original N-1 occupied.
    static void RedistributeTabs(SettingsMenu menu)
    {
        int n = menu.buttons.Count;
        if (n < 2) return;
        var first = (RectTransform)menu.buttons[0].transform;
        int lastIdx = n - 2; // skip our clone, which sits in the last slot
        var last = (RectTransform)menu.buttons[lastIdx].transform;
        // Takes the width from the laid-out rect, falls back to sizeDelta.x when the rect reports
        // under 1 unit, and leaves the row unchanged if both are under 1.
        float w = first.rect.width;
        if (w < 1f) w = Mathf.Abs(first.sizeDelta.x);
        if (w < 1f) return;
        float firstX = first.anchoredPosition.x;
        float lastX = last.anchoredPosition.x;
        // Worked example: with four native tabs 120 wide centred at x 60, 180, 300 and 420, left
        // is 0 and right is 480, so the span is 480.
        float left = firstX - w * 0.5f;
        float right = lastX + w * 0.5f;
        float span = right - left;
        if (span < 1f) return;
        // Continuing the example, n is 5, so newW = 480 / 5 = 96.
        float newW = span / n;
        float y = first.anchoredPosition.y;
        for (int i = 0; i < n; i++)
        {
            var rt = (RectTransform)menu.buttons[i].transform;
            rt.sizeDelta = new Vector2(newW, rt.sizeDelta.y);
            // Each tab is centred in its own slot: 48, 144, 240, 336 and 432 in the example. The
            // last one, the clone, ends at 480, the same edge the old last tab had.
            rt.anchoredPosition = new Vector2(left + (i + 0.5f) * newW, y);
        }
    }

    // click our tab to build the page from zero.
    static void ShowTab(SettingsMenu menu, Button ourTabButton)
    {
        // spawnedSettings is the menu's own list of page rows; if it is null, a new list is stored
        // back on the menu so that later rebuilds share it.
        var spawned = (List<GameObject>)SpawnedField.GetValue(menu);
        if (spawned == null)
        {
            spawned = new List<GameObject>();
            SpawnedField.SetValue(menu, spawned);
        }

        // Destroying every listed object removes the page shown before, including rows from an
        // earlier click on this tab; null entries are skipped.
        foreach (var go in spawned)
            if (go != null) UnityEngine.Object.Destroy(go);
        spawned.Clear();

        for (int i = 0; i < menu.buttons.Count; i++)
        {
            var img = menu.buttons[i].GetComponent<Image>();
            if (img == null) continue;
            // Only the clicked button gets the open sprite; every other entry in menu.buttons,
            // native tabs included, gets the closed one.
            img.sprite = menu.buttons[i] == ourTabButton
                ? menu.buttonOpen : menu.buttonClosed;
        }

        // y is the distance from the top of content already filled; each Place call moves it down
        // by one row's height.
        float y = 0;

        var title = BuildTextRow(menu.content,
            ModLocale.F("settings.header", "1.1.5"), 18, FontStyles.Bold);
        // BuildTextRow already gives the row a height of 36, so Place keeps it and the 36 here has
        // no effect.
        Place(title, ref y, 36);
        spawned.Add(title);

        // Update status row
        var statusRow = BuildStatusRow(menu.content, out var statusRefresher);
        // The refresher returned here is kept so that the status can be filled in at the end of
        // the method.
        Place(statusRow, ref y, 56);
        spawned.Add(statusRow);

        // Hotbar position dropdown
        var dropRow = BuildHotbarDropdownRow(menu.content);
        // Passing the row's own height means Place keeps the prefab's height, which is the same
        // thing AddRow does.
        if (dropRow != null) { Place(dropRow, ref y, dropRow.GetComponent<RectTransform>().sizeDelta.y); spawned.Add(dropRow); }

        // Controls
        AddRow(spawned, ref y, BuildBoolRow(menu.content,
            ModLocale.T("settings.keypad"),
            () => CyberneticsHotbar.UseKeypad,
            v => CyberneticsHotbar.SetUseKeypad(v)));

        // Reset button
        AddRow(spawned, ref y, BuildButtonRow(menu.content,
            ModLocale.T("settings.reset_hotbar"),
            ModLocale.T("settings.reset"),
            () => CyberneticsHotbar.ResetOverrides()));

        // Key binds: the same actions and defaults HookKeyBind, FlashlightKeyBind and CyberneticsKeyBind read.
        AddRow(spawned, ref y, BuildKeybindRow(menu.content, ModLocale.T("settings.key_hook"), "hook", KeyCode.G));
        // Each key row shows the binding stored for its action, or the given key if none is
        // stored, as read when the page is built.
        AddRow(spawned, ref y, BuildKeybindRow(menu.content, ModLocale.T("settings.key_flashlight"), "flashlight", KeyCode.F));
        AddRow(spawned, ref y, BuildKeybindRow(menu.content, ModLocale.T("settings.key_cybernetics"), "cybernetics", KeyCode.K));

        // Audio
        AddRow(spawned, ref y, BuildFloatSliderRow(menu.content,
            ModLocale.T("settings.gameplay_sounds"), 0f, 1f,
            () => ModAudioSettings.GameplayVolume,
            v => ModAudioSettings.GameplayVolume = v,
            Pct));
        // Both volume sliders run from 0 to 1 and show their value as a percentage through Pct.
        AddRow(spawned, ref y, BuildFloatSliderRow(menu.content,
            ModLocale.T("settings.ui_sounds"), 0f, 1f,
            () => ModAudioSettings.UiVolume,
            v => ModAudioSettings.UiVolume = v,
            Pct));

        // Welding light
        AddRow(spawned, ref y, BuildFloatSliderRow(menu.content,
            ModLocale.T("settings.weld_brightness"), 0f, 1f,
            () => WeldFlashSettings.Brightness,
            v => WeldFlashSettings.Brightness = v,
            Pct));
        // The toggle writes UseBlack as soon as it is clicked; no separate save step exists on
        // this page.
        AddRow(spawned, ref y, BuildBoolRow(menu.content,
            ModLocale.T("settings.weld_black"),
            () => WeldFlashSettings.UseBlack,
            v => WeldFlashSettings.UseBlack = v));

        // Alt-menu background toggle
        AddRow(spawned, ref y, BuildBoolRow(menu.content,
            ModLocale.T("settings.alt_menu"),
            () => AltMenuSettings.Enabled,
            v => { AltMenuSettings.Enabled = v; MainMenuAltBackground.OnToggle(v); }));

        // Credits hub — corner button.
        var creditsBtn = BuildCreditsCorner(menu);
        // The credits button is placed outside content and not stacked by Place, but it is put in
        // spawned so the next rebuild destroys it rather than adding a second copy.
        if (creditsBtn != null) spawned.Add(creditsBtn);

        // The content height becomes the sum of all placed row heights, so content is exactly as
        // tall as the stack.
        menu.content.sizeDelta = new Vector2(menu.content.sizeDelta.x, y);
        PlayerCamera.PlayUISound("miniClick", 1f);

        // fill status immediately if already known (no flicker on tab switch)
        if (statusRefresher != null) statusRefresher.RefreshNow();
    }

    /// <summary>
    /// Attached to the status row, so it exists only while that row does, and it keeps the label
    /// and Update button in step with NexusUpdater's state.
    /// </summary>
    internal class StatusRefresher : UnityEngine.MonoBehaviour
    {
        public TextMeshProUGUI statusLabel;
        public GameObject updateButton;
        /// <summary>
        /// Seeded with -1 cast to State so that the first Update sees a change and refreshes,
        /// unless the updater's state is itself -1.
        /// </summary>
        NexusUpdater.State _last = (NexusUpdater.State)(-1);
        void Update()
        {
            // Runs every frame while the row is alive, but calls RefreshNow only when the state
            // differs from the last one shown.
            if (NexusUpdater._state != _last) RefreshNow();
        }
        public void RefreshNow()
        {
            if (statusLabel == null) return;
            // The state is recorded before the switch, so a value with no case below counts as
            // seen and does not trigger a refresh on every frame.
            _last = NexusUpdater._state;
            switch (NexusUpdater._state)
            {
                // Idle shows the same checking text as Checking.
                case NexusUpdater.State.Idle:
                case NexusUpdater.State.Checking:
                    statusLabel.text = ModLocale.T("menu.checking");
                    statusLabel.color = Color.white;
                    if (updateButton != null) updateButton.SetActive(false);
                    break;
                case NexusUpdater.State.UpToDate:
                    statusLabel.text = ModLocale.T("menu.up_to_date");
                    statusLabel.color = new Color(0.4f, 1, 0.5f);
                    if (updateButton != null) updateButton.SetActive(false);
                    break;
                case NexusUpdater.State.Outdated:
                    // The latest version string from the updater is passed into the new_version
                    // text.
                    statusLabel.text = ModLocale.F("settings.new_version", NexusUpdater._latestVersion);
                    statusLabel.color = new Color(1f, 0.85f, 0.3f);
                    // Outdated is the only case that shows the button; every other case hides it.
                    if (updateButton != null) updateButton.SetActive(true);
                    break;
                case NexusUpdater.State.Error:
                    statusLabel.text = ModLocale.T("settings.unreachable");
                    statusLabel.color = new Color(1f, 0.5f, 0.5f);
                    if (updateButton != null) updateButton.SetActive(false);
                    break;
            }
        }
    }

    // -- generic row layout --------------------------------------------
    // stack a row below the previous ones and advance y by its height.
    static void Place(GameObject go, ref float y, float height)
    {
        var rt = go.GetComponent<RectTransform>();
        // A row with zero or negative height takes the given height; a row that already has a
        // height keeps its own.
        if (rt.sizeDelta.y <= 0f) rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
        // The pivot is centred and the anchor is the top edge, so the centre goes half a row below
        // y; for example, y = 36 and height 56 give -64, and y then becomes 92.
        rt.anchoredPosition = new Vector2(0f, -y - rt.sizeDelta.y * 0.5f);
        y += rt.sizeDelta.y;
    }

    static GameObject BuildTextRow(RectTransform parent, string text, float size, FontStyles style)
    {
        var go = new GameObject("ProstheticsTextRow", typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        // The anchors stretch across the top edge of the parent, and sizeDelta.x of 0 makes the
        // row exactly as wide as the parent.
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(0, 36);
        var t = go.GetComponent<TextMeshProUGUI>();
        t.text = text;
        t.color = Color.white;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = TextAlignmentOptions.Center;
        return go;
    }

    // Status row: status text + update button (hidden, shown if outdated)
    // Text box spans 0-55% of the row, button 60-100%.
    static GameObject BuildStatusRow(RectTransform parent, out StatusRefresher refresher)
    {
        var row = new GameObject("ProstheticsStatusRow", typeof(RectTransform));
        row.transform.SetParent(parent, false);
        var rrt = (RectTransform)row.transform;
        rrt.anchorMin = new Vector2(0, 1);
        rrt.anchorMax = new Vector2(1, 1);
        rrt.pivot = new Vector2(0.5f, 0.5f);
        // With stretched anchors, the -40 makes the row 40 units narrower than content, which is
        // 20 units in from each side.
        rrt.sizeDelta = new Vector2(-40, 56);

        // text
        var sGo = new GameObject("Status", typeof(RectTransform), typeof(TextMeshProUGUI));
        sGo.transform.SetParent(row.transform, false);
        var srt = (RectTransform)sGo.transform;
        srt.anchorMin = new Vector2(0, 0.5f); srt.anchorMax = new Vector2(0.55f, 0.5f);
        srt.pivot = new Vector2(0.5f, 0.5f);
        // With anchors at 0 and 0.55 and a zero width delta, the text spans exactly 55% of the
        // row, at a fixed height of 40.
        srt.sizeDelta = new Vector2(0, 40);
        srt.anchoredPosition = Vector2.zero;
        var t = sGo.GetComponent<TextMeshProUGUI>();
        t.fontSize = 16; t.fontStyle = FontStyles.Bold;
        t.alignment = TextAlignmentOptions.CaplineLeft;
        t.color = Color.white; t.text = ModLocale.T("menu.checking");

        // update button — right side, hidden by default, shows only on outdated.
        var bGo = new GameObject("UpdateButton", typeof(RectTransform), typeof(Image), typeof(Button));
        bGo.transform.SetParent(row.transform, false);
        var brt = (RectTransform)bGo.transform;
        brt.anchorMin = new Vector2(0.6f, 0.5f); brt.anchorMax = new Vector2(1f, 0.5f);
        brt.pivot = new Vector2(0.5f, 0.5f);
        brt.sizeDelta = new Vector2(0, 40);
        brt.anchoredPosition = Vector2.zero;
        var img = bGo.GetComponent<Image>();
        img.color = new Color(0.15f, 0.7f, 0.25f, 1);
        // label
        var lGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        lGo.transform.SetParent(bGo.transform, false);
        var lrt = (RectTransform)lGo.transform;
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = lrt.offsetMax = Vector2.zero;
        var lt = lGo.GetComponent<TextMeshProUGUI>();
        lt.text = ModLocale.T("menu.update");
        lt.color = Color.white;
        lt.fontSize = 16; lt.fontStyle = FontStyles.Bold;
        lt.alignment = TextAlignmentOptions.Center;
        // The label does not catch pointer hits, so clicks go to the button's own Image, which
        // serves as the raycast target.
        lt.raycastTarget = false;
        var btn = bGo.GetComponent<Button>();
        btn.onClick.AddListener(() => NexusUpdater.OpenNexus());
        // The button starts hidden; RefreshNow shows it only when the state is Outdated.
        bGo.SetActive(false);

        // The refresher is placed on the row, so it is destroyed together with the row when
        // ShowTab clears the spawned list.
        refresher = row.AddComponent<StatusRefresher>();
        refresher.statusLabel = t;
        refresher.updateButton = bGo;
        return row;
    }

    // Native game dropdown row (Special/GameSettingDropdown).
    static GameObject BuildHotbarDropdownRow(RectTransform parent)
    {
        GameObject go;
        // Both a thrown exception and a null result lead to the plain text fallback, so the page
        // still gets a hotbar row.
        try { go = Utils.Create("Special/GameSettingDropdown", parent); }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("Special/GameSettingDropdown not loadable, falling back: " + ex.Message);
            return BuildFallbackHotbarRow(parent);
        }
        if (go == null) return BuildFallbackHotbarRow(parent);

        // Relies on the prefab's child order, with the label at child 0; GetChild with an index
        // that does not exist throws.
        var label = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        if (label != null) label.text = ModLocale.T("settings.hotbar_position");

        // Dropdown component lives on the second child of the row.
        var drop = go.transform.GetChild(1).GetComponent<TMP_Dropdown>();
        if (drop != null)
        {
            // Removes whatever listeners the prefab came with, so that only the SetPosition
            // handler added below reacts to a change.
            drop.onValueChanged.RemoveAllListeners();
            drop.ClearOptions();
            // The option index and the HotbarPos value are converted into each other by plain
            // casts in both directions, so this order must match the enum's integer values; for
            // example, picking index 1 calls SetPosition((HotbarPos)1).
            drop.AddOptions(new List<string> { "Bottom", "Top", "Left", "Right" });
            // Setting the value without notify keeps the build itself from calling SetPosition.
            drop.SetValueWithoutNotify((int)CyberneticsHotbar.Position);
            drop.RefreshShownValue();
            drop.onValueChanged.AddListener(v => CyberneticsHotbar.SetPosition((CyberneticsHotbar.HotbarPos)v));
        }
        return go;
    }

    static void AddRow(List<GameObject> spawned, ref float y, GameObject row)
    {
        if (row == null) return;
        // Because the row's own height is passed, Place never resizes a row here, and null rows
        // from a builder are skipped.
        Place(row, ref y, row.GetComponent<RectTransform>().sizeDelta.y);
        spawned.Add(row);
    }

    // credits hub button - corner of the settings menu rather than
    // another tab in the row.
    static GameObject BuildCreditsCorner(SettingsMenu menu)
    {
        // anchored to the bottom-left of the content's parent.
        var parent = menu.content.parent as RectTransform ?? menu.content;
        var go = new GameObject("ProstheticsCreditsButton",
            typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(0, 0);
        rt.pivot = new Vector2(0, 0);
        rt.sizeDelta = new Vector2(150, 32);
        // Anchor and pivot are both bottom-left, so the 150x32 button's lower-left corner sits 10
        // units in from the left and bottom edges.
        rt.anchoredPosition = new Vector2(10, 10);

        var img = go.GetComponent<Image>();
        var btn = go.GetComponent<Button>();
        btn.targetGraphic = img;
        // With the menu's tab sprites available, the button looks like a closed tab and swaps
        // sprites on state changes; otherwise it is just a dark rectangle.
        if (menu.buttonClosed != null)
        {
            img.sprite = menu.buttonClosed;
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            // highlighted/pressed = open sprite, selected = closed sprite.
            btn.transition = Selectable.Transition.SpriteSwap;
            var st = btn.spriteState;
            st.highlightedSprite = menu.buttonOpen != null ? menu.buttonOpen : menu.buttonClosed;
            st.pressedSprite = menu.buttonOpen != null ? menu.buttonOpen : menu.buttonClosed;
            // Selected keeps the closed sprite, so the button does not keep looking open while it
            // holds focus after a click.
            st.selectedSprite = menu.buttonClosed;
            btn.spriteState = st;
        }
        else
        {
            // fallback: plain dark button.
            img.color = new Color(0.1f, 0.1f, 0.12f, 1);
        }

        // label
        var lGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        lGo.transform.SetParent(go.transform, false);
        var lrt = (RectTransform)lGo.transform;
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = lrt.offsetMax = Vector2.zero;
        var lt = lGo.GetComponent<TextMeshProUGUI>();
        // borrow the font from the native tab buttons
        var menuFont = GetMenuFont(menu);
        // If no tab label has a font, the label keeps TextMeshPro's default font.
        if (menuFont != null) lt.font = menuFont;
        lt.text = ModLocale.T("settings.credits");
        lt.color = Color.white;
        lt.fontSize = 18;
        lt.alignment = TextAlignmentOptions.Center;
        lt.raycastTarget = false;

        btn.onClick.AddListener(() => CreditsScreen.Show());
        return go;
    }

    // first font found on the settings menu's tab buttons.
    static TMP_FontAsset GetMenuFont(SettingsMenu menu)
    {
        if (menu.buttons != null)
        {
            foreach (var b in menu.buttons)
            {
                // The null-conditional skips null list entries, and inactive children are searched
                // too.
                var lbl = b?.GetComponentInChildren<TextMeshProUGUI>(true);
                if (lbl != null && lbl.font != null) return lbl.font;
            }
        }
        return null;
    }

    /// <summary>
    /// Example: 0.42 becomes 42 and is shown as "42%".
    /// </summary>
    static string Pct(float v) => Mathf.RoundToInt(v * 100).ToString() + "%";

    // native Special/GameSettingFloat (volume / sensitivity rows)
    static GameObject BuildFloatSliderRow(RectTransform parent, string label,
        float min, float max, Func<float> get, Action<float> set, Func<float, string> fmt)
    {
        GameObject go;
        try { go = Utils.Create("Special/GameSettingFloat", parent); }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("GameSettingFloat not loadable: " + ex.Message);
            // The fallback is a smaller text row with "(unavailable)" added, so the page layout
            // keeps going without a working control.
            return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);
        }
        if (go == null) return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);

        // child[0]=label text, child[1]=slider, child[2]=value text (if present)
        var labelTmp = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        if (labelTmp != null) labelTmp.text = label;

        var slider = go.transform.GetChild(1).GetComponent<Slider>();
        // The value text is optional: it is read only when the prefab has a third child, and every
        // later write checks it for null.
        TextMeshProUGUI valTmp = go.transform.childCount > 2
            ? go.transform.GetChild(2).GetComponent<TextMeshProUGUI>() : null;

        if (slider != null)
        {
            slider.onValueChanged.RemoveAllListeners();
            // The range is set before the value, so SetValueWithoutNotify below is clamped to
            // min..max rather than to the prefab's own range.
            slider.minValue = min;
            slider.maxValue = max;
            // Setting the value without notify keeps the build from calling set with the value it
            // just read.
            slider.SetValueWithoutNotify(get());
            if (valTmp != null) valTmp.text = fmt(get());
            // Each drag writes through the setter first and then updates the shown value with the
            // same formatter.
            slider.onValueChanged.AddListener(v =>
            {
                set(v);
                if (valTmp != null) valTmp.text = fmt(v);
            });
        }
        return go;
    }

    // native Special/GameSettingBool (Toggle)
    static GameObject BuildBoolRow(RectTransform parent, string label,
        Func<bool> get, Action<bool> set, string desc = null)
    {
        GameObject go;
        try { go = Utils.Create("Special/GameSettingBool", parent); }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("GameSettingBool not loadable: " + ex.Message);
            return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);
        }
        if (go == null) return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);

        // As with the other prefab rows, the label is assumed at child 0 and the control at child
        // 1.
        var lt = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        if (lt != null) lt.text = label;
        if (!string.IsNullOrEmpty(desc))
        {
            // add a tooltip on the label
            var labelGo = go.transform.GetChild(0).gameObject;
            var tt = labelGo.GetComponent<UITooltip>() ?? labelGo.AddComponent<UITooltip>();
            tt.skipLocale = true;
            tt.tipName = label;
            tt.tipDesc = desc;
        }
        var tog = go.transform.GetChild(1).GetComponent<Toggle>();
        if (tog != null)
        {
            tog.onValueChanged.RemoveAllListeners();
            // The toggle starts at the current value without firing, so building the page writes
            // nothing.
            tog.SetIsOnWithoutNotify(get());
            tog.onValueChanged.AddListener(v => set(v));
        }
        return go;
    }

    // label + button row (native Special/GameSettingInput)
    static GameObject BuildButtonRow(RectTransform parent, string label, string buttonText, Action onClick)
    {
        GameObject go;
        try { go = Utils.Create("Special/GameSettingInput", parent); }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("GameSettingInput not loadable: " + ex.Message);
            return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);
        }
        if (go == null) return BuildTextRow(parent, label + " (unavailable)", 14, FontStyles.Normal);

        var lt = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        if (lt != null) lt.text = label;
        var btn = go.transform.GetChild(1).GetComponent<Button>();
        if (btn != null)
        {
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null) txt.text = buttonText;
            btn.onClick.RemoveAllListeners();
            // The action is called only if it is non-null, and the click sound plays in either
            // case.
            btn.onClick.AddListener(() => { onClick?.Invoke(); PlayerCamera.PlayUISound("miniClick", 1f); });
        }
        return go;
    }

    // keybinding row: label + clickable button showing current key.
    // pressing the button changes it to the "press key" prompt, the next key you press gets saved to prefs.
    // escape cancels.
    static GameObject BuildKeybindRow(RectTransform parent, string label, string action, KeyCode def)
    {
        var row = new GameObject("KeybindRow_" + action, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        var rrt = (RectTransform)row.transform;
        rrt.anchorMin = new Vector2(0, 1); rrt.anchorMax = new Vector2(1, 1);
        rrt.pivot = new Vector2(0.5f, 0.5f);
        // The row is built by hand rather than from a prefab, 40 tall and inset 20 units on each
        // side, the same way as the status row.
        rrt.sizeDelta = new Vector2(-40, 40);

        var lGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        lGo.transform.SetParent(row.transform, false);
        var lrt = (RectTransform)lGo.transform;
        // The label takes 0–60% of the row width and the button 65–100%, leaving a gap between
        // them.
        lrt.anchorMin = new Vector2(0, 0.5f); lrt.anchorMax = new Vector2(0.6f, 0.5f);
        lrt.pivot = new Vector2(0.5f, 0.5f);
        lrt.sizeDelta = new Vector2(0, 32);
        lrt.anchoredPosition = Vector2.zero;
        var lt = lGo.GetComponent<TextMeshProUGUI>();
        lt.text = label; lt.color = Color.white;
        lt.fontSize = 14; lt.alignment = TextAlignmentOptions.CaplineLeft;

        var bGo = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
        bGo.transform.SetParent(row.transform, false);
        var brt = (RectTransform)bGo.transform;
        brt.anchorMin = new Vector2(0.65f, 0.5f); brt.anchorMax = new Vector2(1f, 0.5f);
        brt.pivot = new Vector2(0.5f, 0.5f);
        brt.sizeDelta = new Vector2(0, 32);
        brt.anchoredPosition = Vector2.zero;
        var img = bGo.GetComponent<Image>();
        img.color = new Color(0.2f, 0.2f, 0.25f, 1);

        var bLabel = new GameObject("BtnLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
        bLabel.transform.SetParent(bGo.transform, false);
        var blrt = (RectTransform)bLabel.transform;
        blrt.anchorMin = Vector2.zero; blrt.anchorMax = Vector2.one;
        blrt.offsetMin = blrt.offsetMax = Vector2.zero;
        var blt = bLabel.GetComponent<TextMeshProUGUI>();
        // The button shows the stored key for this action, or def if none is stored, as the
        // KeyCode enum name.
        blt.text = ModKeyBindsMode.ReadPref(action, def).ToString();
        blt.color = Color.white;
        blt.fontSize = 14; blt.alignment = TextAlignmentOptions.Center;
        blt.raycastTarget = false;

        // The listener sits on the button object and holds the action, the default key and the
        // label it needs to rewrite.
        var listener = bGo.AddComponent<KeybindListener>();
        listener.action = action;
        listener.defaultKey = def;
        listener.buttonLabel = blt;

        var btn = bGo.GetComponent<Button>();
        // A click only sets the listener to listening; the key itself is captured in a later
        // Update.
        btn.onClick.AddListener(listener.BeginListen);
        return row;
    }

    // fallback hotbar position row (when native dropdown prefab isn't available)
    static GameObject BuildFallbackHotbarRow(RectTransform parent)
    {
        // just a text indicator; no click functionality
        var go = new GameObject("HotbarRow", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(0, 40);
        // The text row is first made under parent and then moved into the 40-tall wrapper; because
        // worldPositionStays is false, its top-stretch anchors now apply to the wrapper.
        var txt = BuildTextRow(parent, ModLocale.T("settings.hotbar_position_fallback"), 14, FontStyles.Normal);
        txt.transform.SetParent(go.transform, false);
        return go;
    }

    // tiny MonoBehaviour that captures the next keypress and saves it to prefs.
    // lives on the Button GameObject so Update() can poll while listening.
    // escape cancels without rebinding.
    internal class KeybindListener : MonoBehaviour
    {
        public string action;
        public KeyCode defaultKey;
        public TMPro.TextMeshProUGUI buttonLabel;
        /// <summary>
        /// True between BeginListen and the next captured key or Escape; Update does nothing while
        /// it is false.
        /// </summary>
        bool _listening;
        int _listenStartFrame;

        public void BeginListen()
        {
            _listening = true;
            // Storing the frame number lets Update ignore every frame up to and including this
            // one, so input from the click that started listening is not taken as the new key.
            _listenStartFrame = UnityEngine.Time.frameCount;
            if (buttonLabel != null) buttonLabel.text = ModLocale.T("settings.press_key");
        }

        void Update()
        {
            if (!_listening) return;
            // skip the frame the user just clicked the button
            if (UnityEngine.Time.frameCount <= _listenStartFrame) return;

            // cancel
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                // Cancelling writes nothing and restores the label from the stored preference.
                _listening = false;
                if (buttonLabel != null)
                    buttonLabel.text = ModKeyBindsMode.ReadPref(action, defaultKey).ToString();
                return;
            }

            // poll every KeyCode.
            foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
            {
                // Escape is skipped here because it is handled above as cancel; None is never a
                // real key press.
                if (kc == KeyCode.None || kc == KeyCode.Escape) continue;
                // If several keys go down in the same frame, the first one in enum order wins.
                if (!UnityEngine.Input.GetKeyDown(kc)) continue;
                // mouse buttons are keycodes in the enum too.
                ModKeyBindsMode.WritePref(action, kc);
                _listening = false;
                if (buttonLabel != null)
                    buttonLabel.text = kc.ToString();
                PlayerCamera.PlayUISound("miniClick", 1f);
                return;
            }
        }
    }
}
