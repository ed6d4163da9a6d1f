using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The plug-in's rebindable keys, kept in PlayerPrefs per action the way the hotbar keeps its slot binds.
/// </summary>
internal static class ModKeyBindsMode
{
    private const string PrefPrefix = "ProstheticsMod_KeyBind_";
    private static readonly Dictionary<string, KeyCode> _binds = new Dictionary<string, KeyCode>();

    /// <summary>The saved key for an action, or def when none is saved.</summary>
    public static KeyCode ReadPref(string action, KeyCode def)
    {
        if (!_binds.TryGetValue(action, out var k)) { int v = PlayerPrefs.GetInt(PrefPrefix + action, -1); k = v < 0 ? KeyCode.None : (KeyCode)v; _binds[action] = k; }
        return k == KeyCode.None ? def : k;
    }

    public static void WritePref(string action, KeyCode kc)
    {
        _binds[action] = kc;
        PlayerPrefs.SetInt(PrefPrefix + action, (int)kc);
        PlayerPrefs.Save();
    }
}

internal static class HookKeyBind { public static KeyCode Key() => ModKeyBindsMode.ReadPref("hook", KeyCode.G); }
internal static class FlashlightKeyBind { public static KeyCode Key() => ModKeyBindsMode.ReadPref("flashlight", KeyCode.F); }
internal static class CyberneticsKeyBind { public static KeyCode Key() => ModKeyBindsMode.ReadPref("cybernetics", KeyCode.K); }
