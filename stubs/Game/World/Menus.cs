// Stand-in for the game's settings menu, localisation (Locale, UILocalizer), key bindings (KeyBinds) and platform layer (SteamManager): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMenu : MonoBehaviour
{
    public List<Button> buttons = new List<Button>();
    public RectTransform content;
    public Sprite buttonOpen, buttonClosed;
    List<GameObject> spawnedSettings = new List<GameObject>();

    void Awake()
    {
        content = new GameObject("Content").AddComponent<RectTransform>();
        content.SetParent(transform, false);
        var row = new GameObject("Tabs").AddComponent<RectTransform>();
        row.SetParent(transform, false);
        foreach (var name in new[] { "General", "Controls" })
        {
            var tab = new GameObject(name, typeof(RectTransform));
            tab.transform.SetParent(row, false);
            tab.AddComponent<Image>();
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            label.transform.SetParent(tab.transform, false);
            label.text = name;
            tab.AddComponent<UILocalizer>().key = name.ToLowerInvariant();
            buttons.Add(tab.AddComponent<Button>());
        }
        // The game's setting-row prefabs (Resources "Special/GameSetting<Kind>"): a label, then the control (a slider also shows its value).
        foreach (var (kind, control) in new[] { ("Dropdown", typeof(TMPro.TMP_Dropdown)), ("Float", typeof(Slider)), ("Bool", typeof(Toggle)), ("Input", typeof(Button)) })
        {
            if (Resources.Load<GameObject>("Special/GameSetting" + kind) != null) continue;
            var prefab = new GameObject("GameSetting" + kind, typeof(RectTransform));
            prefab.SetActive(false);
            DontDestroyOnLoad(prefab);
            ((RectTransform)prefab.transform).sizeDelta = new Vector2(0f, 40f);
            var c = new GameObject("Control", typeof(RectTransform), control);
            new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(prefab.transform, false);
            c.transform.SetParent(prefab.transform, false);
            if (kind == "Float" || kind == "Input")
                new GameObject("Value", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(kind == "Float" ? prefab.transform : c.transform, false);
            Resources.Add("Special/GameSetting" + kind, prefab);
        }
    }

    // Opens on the first tab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        spawnedSettings.Clear();
        for (int i = 0; i < buttons.Count; i++)
        {
            var img = buttons[i].GetComponent<Image>();
            if (img != null) img.sprite = i == 0 ? buttonOpen : buttonClosed;
        }
    }
}

// The game's text table: item names, other UI lines and characters' speech pools; mods add to it.
public static class Locale
{
    public static Dictionary<string, string> items = new Dictionary<string, string>();
    public static Dictionary<string, string> other = new Dictionary<string, string>();
    public static Dictionary<string, List<string>> characters = new Dictionary<string, List<string>>
    {
        ["murderregret"] = new List<string> { "No... I didn't mean to do that." },   // said by one who has just killed
    };

    public static string GetItem(string id)
        => id != null && items.TryGetValue(id, out var s) ? s : !string.IsNullOrEmpty(Item.GetItem(id)?.fullName) ? Item.GetItem(id).fullName : id;

    public static string GetOther(string key) => key != null && other.TryGetValue(key, out var s) ? s : key;

    // The lines a character may say for a key (a missing key gives the key itself).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<string> GetCharacter(string str)
        => str != null && characters.TryGetValue(str, out var l) ? new List<string>(l) : new List<string> { str };

    // The lines for a key said by one of the traders (key + number, else the shared key).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<string> GetCharacter(string str, int chr)
        => str != null && characters.TryGetValue(str + chr, out var l) ? new List<string>(l) : GetCharacter(str);
}

public class UILocalizer : MonoBehaviour
{
    public string key;
    public bool upper = true;
    public string text;

    void Start() { text = Locale.GetOther(key); if (upper && text != null) text = text.ToUpperInvariant(); }
}

public static class KeyBinds
{
    public static Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        { "pause", KeyCode.Escape }, { "woundview", KeyCode.Tab }, { "craft", KeyCode.C }, { "console", KeyCode.BackQuote },
    };

    public static KeyCode GetBind(string name)
        => (KeyCode)PlayerPrefs.GetInt("bind_" + name, binds.TryGetValue(name, out var k) ? (int)k : 0);
}

public class SteamManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryUnlockAchievement(string type, bool force)
    {
        Debug.Log("achievement unlocked: " + type);
    }
}
