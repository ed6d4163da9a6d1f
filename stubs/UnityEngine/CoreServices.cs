// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Messages go to standard output with a "Warning: ", "Error: " or "Exception: " prefix, unlike
    /// Unity, which sends them to its Console window and the player log.
    /// </summary>
    public static class Debug
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        internal static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    /// <summary>
    /// Time moves only when Advance is called, by a fixed 0.02 s per frame, unlike Unity, where
    /// deltaTime follows the real frame time. The unscaled and "realtime" clocks here count
    /// simulated frames, not wall-clock time.
    /// </summary>
    public static class Time
    {
        const float Step = 0.02f;
        static double s_unscaled, s_time;
        public static float time => (float)s_time;
        internal static bool Reached(float at) => s_time >= at - 1e-5;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime => Step * timeScale;
        public static float unscaledDeltaTime => Step;
        public static float fixedDeltaTime { get; set; } = Step;
        public static float unscaledTime => (float)s_unscaled;
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static int frameCount { get; private set; }
        internal static void Advance() { s_time += deltaTime; s_unscaled += Step; frameCount++; }
    }

    public static class Application
    {
        static string s_path = Path.Combine(Path.GetTempPath(), "unity-persistent");
        /// <summary>Settable by the host and tests; PlayerPrefs are kept in a file here.</summary>
        public static string persistentDataPath { get => s_path; set { s_path = value; PlayerPrefs.s_loadedFrom = null; } }
        /// <summary>Logs the address; opens nothing.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    /// <summary>
    /// Values go to a tab-separated text file under persistentDataPath, unlike Unity, which uses
    /// per-platform storage. Nothing is written until Save is called, and changing
    /// persistentDataPath reloads from the new file.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new();
        internal static string s_loadedFrom;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, object> Values
        {
            get
            {
                if (s_loadedFrom == FilePath) return s_values;
                s_loadedFrom = FilePath; s_values.Clear();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        var p = line.Split('\t'); if (p.Length != 3) continue;
                        var k = Uri.UnescapeDataString(p[1]); var v = Uri.UnescapeDataString(p[2]);
                        s_values[k] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : v;
                    }
                return s_values;
            }
        }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string t ? t : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(kv => (kv.Value is int ? "i" : kv.Value is float ? "f" : "s") + "\t" + Uri.EscapeDataString(kv.Key) + "\t" +
                Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
        }
    }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_tapped = new();
        static HashSet<KeyCode> s_cur = new(), s_prev = new();
        /// <summary>Host: presses a key for the next frame only.</summary>
        public static void Tap(KeyCode key) => s_tapped.Add(key);
        /// <summary>Host: lets go of a key held down before (a drag's mouse button): the next frame sees only its release.</summary>
        public static void Release(KeyCode key) => s_cur.Add(key);
        /// <summary>
        /// This is set by the host here, unlike Unity, where mousePosition is read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        internal static void BeginFrame() { s_prev = s_cur; s_cur = new HashSet<KeyCode>(s_held); s_cur.UnionWith(s_tapped); s_tapped.Clear(); }
        public static bool GetKeyDown(KeyCode key) => s_cur.Contains(key) && !s_prev.Contains(key);
        public static bool GetMouseButtonUp(int button) => !s_cur.Contains(KeyCode.Mouse0 + button) && s_prev.Contains(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        /// <summary>
        /// Screen width and height are settable and start at 1920×1080 here, unlike Unity, where
        /// they are read-only and report the real display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        /// <summary>
        /// This does nothing, unlike Unity, which changes the cursor image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public struct LayerMask
    {
        // Unity's built-in layers plus the game's named layers.
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Ground", "Item" };
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        /// <summary>
        /// Layer names come from the fixed table above, unlike Unity, which reads the project's
        /// layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_assets = new();
        /// <summary>Host/game stand-in: registers an asset under a Resources path.</summary>
        public static void Add(string path, Object asset) => s_assets[path] = asset;
        /// <summary>
        /// Only assets registered through Add can be found, unlike Unity, which loads from
        /// Resources folders.
        /// </summary>
        public static Object Load(string path) => s_assets.TryGetValue(path, out var a) && a ? a : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        internal static bool IsAsset(Object o) => s_assets.ContainsValue(o);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.Live<T>(true).Concat(s_assets.Values.OfType<T>()).Distinct().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is ignored here, unlike Unity, which uses it to order script callbacks.
        /// </summary>
        public DefaultExecutionOrder(int order) { }
    }
}
