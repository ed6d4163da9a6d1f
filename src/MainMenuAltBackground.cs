using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The alternate main-menu background, on while AltMenuSettings.Enabled: a dark backdrop on its
/// own canvas behind the menu, shown in place of the game's MenuBackground. Applied at each menu
/// start and at once when the settings toggle changes.
/// </summary>
internal static class MainMenuAltBackground
{
    private const string RootName = "MenuBackground";
    private static PreRunScript _menu;
    private static GameObject _alt;
    private static GameObject _gameBg;

    public static void OnMenuStart(PreRunScript menu)
    {
        _menu = menu;
        _alt = null;
        _gameBg = null;
        // FindObjectsOfTypeAll also finds the background while hidden; only scene objects count.
        foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            if (t.name == RootName && t.gameObject.scene.IsValid()) { _gameBg = t.gameObject; break; }
        Apply(AltMenuSettings.Enabled);
    }

    /// <summary>
    /// Toggled outside the menu (during a run), there is nothing to change until the next menu start.
    /// </summary>
    public static void OnToggle(bool on) => Apply(on);

    private static void Apply(bool on)
    {
        if (_menu == null) return;
        if (on && _alt == null)
        {
            _alt = new GameObject("ProstheticsAltMenuBackground", typeof(RectTransform));
            _alt.transform.SetParent(_menu.transform, false);
            var canvas = _alt.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A negative order draws it under the menu's own canvases.
            canvas.sortingOrder = -100;
            var img = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            img.transform.SetParent(_alt.transform, false);
            var rt = (RectTransform)img.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var image = img.GetComponent<Image>();
            image.color = new Color(0.02f, 0.05f, 0.03f, 1f);
            image.raycastTarget = false;
        }
        if (_alt != null) _alt.SetActive(on);
        if (_gameBg != null) _gameBg.SetActive(!on);
        ProstheticsPlugin.Log?.LogInfo("[AltMenu] background " + (on ? "alternate" : "default"));
    }
}
