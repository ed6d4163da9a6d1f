using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Update check. Asks CheckUrl for the latest version (the reply is the plain version text, e.g.
/// "1.1.6"), compares it with ProstheticsVersion.Current, and puts a button on the main menu whose
/// popup shows the result and, when a newer version exists, opens the mod page. The settings
/// tab's status row polls _state.
/// </summary>
internal static class NexusUpdater
{
    internal enum State { Idle, Checking, UpToDate, Outdated, Error }

    /// <summary>
    /// Where the latest version is asked: a setting kept in PlayerPrefs. Empty by default: nothing
    /// is asked and the check ends as Error.
    /// </summary>
    private const string CheckUrlKey = "prosthetics.updateurl";
    internal static string CheckUrl => PlayerPrefs.GetString(CheckUrlKey, "");
    /// <summary>
    /// The mod page the Update buttons open: the update server's page, the check address without its
    /// file name. Empty while no address is set: nothing opens.
    /// </summary>
    internal static string PageUrl => CheckUrl.Substring(0, CheckUrl.LastIndexOf('/') + 1);

    internal static State _state = State.Idle;
    internal static string _latestVersion;
    internal static GameObject _menuButton;
    internal static GameObject _popup;
    private static TextMeshProUGUI _popupText;
    private static GameObject _popupUpdate;

    public static void AttachToMenu(PreRunScript menu)
    {
        if (menu == null) return;
        // The button lives under the menu, so a reloaded menu builds a new one.
        if (_menuButton == null) Build(menu.transform);
        // The check runs once per process. A check cut off with its menu (still Checking) starts
        // again on the next menu.
        if (_state == State.Idle || _state == State.Checking) menu.StartCoroutine(Check());
        Refresh();
    }

    public static void OpenNexus()
    {
        if (!string.IsNullOrEmpty(PageUrl)) Application.OpenURL(PageUrl);
    }

    private static IEnumerator Check()
    {
        _state = State.Checking;
        Refresh();
        string latest = null;
        if (!string.IsNullOrEmpty(CheckUrl))
        {
            using UnityWebRequest www = new UnityWebRequest(CheckUrl) { downloadHandler = new DownloadHandlerBuffer() };
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success) latest = www.downloadHandler.text?.Trim();
        }
        // Compared as dotted numbers, so 1.1.10 is newer than 1.1.9. No reply or an unreadable
        // one is an error.
        if (Version.TryParse(latest, out Version v) && Version.TryParse(ProstheticsVersion.Current, out Version cur))
        {
            _latestVersion = latest;
            _state = v > cur ? State.Outdated : State.UpToDate;
        }
        else _state = State.Error;
        ProstheticsPlugin.Log?.LogInfo("[Update] " + _state + (latest != null ? " (latest " + latest + ", this " + ProstheticsVersion.Current + ")" : ""));
        Refresh();
    }

    private static void Refresh()
    {
        if (_popupText == null) return;
        _popupText.text = _state == State.UpToDate ? ModLocale.T("menu.up_to_date")
            : _state == State.Outdated ? ModLocale.F("settings.new_version", _latestVersion)
            : _state == State.Error ? ModLocale.T("settings.unreachable")
            : ModLocale.T("menu.checking");
        if (_popupUpdate != null) _popupUpdate.SetActive(_state == State.Outdated);
    }

    // A canvas under the menu: the button in the bottom-right corner, the popup above it.
    private static void Build(Transform menu)
    {
        var root = new GameObject("ProstheticsUpdater", typeof(RectTransform));
        root.transform.SetParent(menu, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500;
        root.AddComponent<GraphicRaycaster>();

        _menuButton = MakeButton(root.transform, "UpdaterButton", ModLocale.T("menu.title"), new Color(0.1f, 0.1f, 0.12f, 1f),
            () => { _popup.SetActive(!_popup.activeSelf); PlayerCamera.PlayUISound("miniClick", 1f); });
        Place(_menuButton, new Vector2(160, 36), new Vector2(-10, 10));

        _popup = new GameObject("UpdaterPopup", typeof(RectTransform), typeof(Image));
        _popup.transform.SetParent(root.transform, false);
        _popup.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.9f);
        Place(_popup, new Vector2(320, 110), new Vector2(-10, 56));
        var tGo = new GameObject("Status", typeof(RectTransform), typeof(TextMeshProUGUI));
        tGo.transform.SetParent(_popup.transform, false);
        var trt = (RectTransform)tGo.transform;
        trt.anchorMin = new Vector2(0, 0.45f); trt.anchorMax = Vector2.one;
        trt.offsetMin = new Vector2(10, 0); trt.offsetMax = new Vector2(-10, -6);
        _popupText = tGo.GetComponent<TextMeshProUGUI>();
        _popupText.fontSize = 16; _popupText.color = Color.white;
        _popupText.alignment = TextAlignmentOptions.Center;
        _popupUpdate = MakeButton(_popup.transform, "UpdateButton", ModLocale.T("menu.update"), new Color(0.15f, 0.7f, 0.25f, 1f), OpenNexus);
        Place(_popupUpdate, new Vector2(140, 36), new Vector2(-90, 8));
        _popup.SetActive(false);
    }

    private static GameObject MakeButton(Transform parent, string name, string label, Color color, UnityAction onClick)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        var lGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        lGo.transform.SetParent(go.transform, false);
        var lrt = (RectTransform)lGo.transform;
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = lrt.offsetMax = Vector2.zero;
        var lt = lGo.GetComponent<TextMeshProUGUI>();
        lt.text = label; lt.color = Color.white; lt.fontSize = 16;
        lt.alignment = TextAlignmentOptions.Center;
        lt.raycastTarget = false;
        go.GetComponent<Button>().onClick.AddListener(onClick);
        return go;
    }

    // Anchored and pivoted bottom-right, so pos is the inset from that corner.
    private static void Place(GameObject go, Vector2 size, Vector2 pos)
    {
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1, 0);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
    }
}
