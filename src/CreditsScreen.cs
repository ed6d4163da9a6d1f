/*
 * Builds the credits overlay the first time Show is called and reuses it afterwards by switching
 * its GameObject on and off. Build creates a screen-space overlay canvas with a dark backdrop, two
 * localized text rows and a close button, and Text adds each centred TextMeshPro label. The one
 * static instance is kept across scene loads. Update only runs while the overlay is active, so
 * Escape closes it only while it is shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The credits overlay opened from the settings tab's corner button: a full-screen dim panel with
/// the title and the mod's name and version. The close button or Escape closes it; Show opens the
/// same overlay again.
/// </summary>
internal class CreditsScreen : MonoBehaviour
{
    /// <summary>
    /// Holds the single overlay so later Show calls reuse it. Unity's null check is also true after
    /// the object is destroyed, so Show then builds a new one.
    /// </summary>
    private static CreditsScreen _instance;

    public static void Show()
    {
        if (_instance == null) _instance = Build();
        // Build returns the overlay already active, so this line matters on the second and later
        // calls, after Close has hidden it.
        _instance.gameObject.SetActive(true);
        PlayerCamera.PlayUISound("miniClick", 1f);
    }

    private void Update()
    {
        // Update runs only while the GameObject is active, so Escape has no effect once the
        // overlay is hidden.
        if (Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    /// <summary>
    /// Hides the overlay without destroying it, so the next Show reuses the same objects.
    /// </summary>
    private void Close() => gameObject.SetActive(false);

    private static CreditsScreen Build()
    {
        var go = new GameObject("ProstheticsCredits", typeof(RectTransform), typeof(Image));
        // The overlay survives scene changes, which lets the static _instance stay valid between
        // scenes.
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the settings menu it is opened from.
        canvas.sortingOrder = 30000;
        go.AddComponent<GraphicRaycaster>();
        // Black at 0.92 alpha almost fully hides what is behind the overlay.
        go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.92f);
        // The component is added after the canvas exists so Build can return it, and the close
        // button's listener captures it below.
        var screen = go.AddComponent<CreditsScreen>();

        // Anchors are fractions of the screen: the title fills the band from 0.6 to 1 of the
        // height, and the header fills the band from 0.35 to 0.6.
        Text(go.transform, ModLocale.T("settings.credits"), 32, new Vector2(0, 0.6f), Vector2.one);
        Text(go.transform, ModLocale.F("settings.header", ProstheticsVersion.Current), 20, new Vector2(0, 0.35f), new Vector2(1, 0.6f));

        var bGo = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
        bGo.transform.SetParent(go.transform, false);
        var brt = (RectTransform)bGo.transform;
        // With anchorMin equal to anchorMax the button is pinned to one point at half the width
        // and a fifth of the height, so sizeDelta gives its absolute size of 120 by 36.
        brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0.2f);
        brt.sizeDelta = new Vector2(120, 36);
        bGo.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1);
        Text(bGo.transform, "X", 18, Vector2.zero, Vector2.one);
        // A click does the same as Escape and also plays the click sound.
        bGo.GetComponent<Button>().onClick.AddListener(() => { screen.Close(); PlayerCamera.PlayUISound("miniClick", 1f); });
        return screen;
    }

    private static void Text(Transform parent, string text, float size, Vector2 min, Vector2 max)
    {
        var tGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        tGo.transform.SetParent(parent, false);
        var rt = (RectTransform)tGo.transform;
        rt.anchorMin = min; rt.anchorMax = max;
        // Zero offsets make the label fill its anchor rectangle exactly, so the anchors alone set
        // its area.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var t = tGo.GetComponent<TextMeshProUGUI>();
        t.text = text; t.fontSize = size; t.color = Color.white;
        t.alignment = TextAlignmentOptions.Center;
        // The label does not take raycasts, so clicks over the "X" reach the button's Image
        // underneath.
        t.raycastTarget = false;
    }
}
