using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One-shot SFX for our augment/neuromod activate moments. Loads the
/// clip once and plays it on a transient GameObject (auto-destroys
/// after the clip + a small pad).
///
/// USAGE
///   At startup:      AugmentSfx.Register(key, dllDir, augmentFolder, filename);
///   At the moment:   AugmentSfx.Play(key);
///
/// File lookup matches SonicScreamerMod's pattern — .ogg then .wav,
/// stem <filename> inside the same augment folder.
/// </summary>
public static class AugmentSfx
{
    private static readonly Dictionary<string, string>     _paths  = new Dictionary<string, string>();
    private static readonly Dictionary<string, AudioClip>  _cached = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Every spawned object is kept here for StopAll; entries stay until StopAll clears them.
    /// </summary>
    private static readonly List<GameObject>               _live   = new List<GameObject>();

    // Stop every augment SFX instantly.
    public static void StopAll()
    {
        // Entries already destroyed by their timer compare equal to null and are skipped.
        foreach (var g in _live) if (g != null) Object.Destroy(g);
        _live.Clear();
    }

    /// <summary>
    /// Register a clip key with the on-disk path. Falls back to
    /// nothing if the file isn't there — Play() becomes a silent
    /// no-op so missing audio never blocks gameplay.
    /// </summary>
    public static void Register(string key, string dllDir, string augmentFolder, string filename)
    {
        string[] exts = { ".ogg", ".wav" };
        string dir = Path.Combine(dllDir, "prosthetics", "augments", augmentFolder);
        foreach (var ext in exts) {
            string p = Path.Combine(dir, filename + ext);
            // The first existing extension wins. A key with no file is never registered, so Play
            // returns for it.
            if (File.Exists(p)) { _paths[key] = p; break; }
        }
    }

    /// <summary>
    /// Fire-and-forget one-shot. Safe to call even if Register()
    /// never found the file (silent no-op).
    /// </summary>
    public static void Play(string key)
    {
        if (!_paths.TryGetValue(key, out string path)) return;
        // Coroutines run on the player camera; with no camera, nothing plays.
        PlayerCamera pc = PlayerCamera.main;
        if (pc == null) return;
        pc.StartCoroutine(LoadAndPlay(key, path));
    }

    private static IEnumerator LoadAndPlay(string key, string path)
    {
        AudioClip clip;
        // A cached clip that has been destroyed compares equal to null and is loaded again.
        if (!_cached.TryGetValue(key, out clip) || clip == null)
        {
            string ext = Path.GetExtension(path).ToLower();
            AudioType at = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            string uri = "file://" + path.Replace('\\', '/');

            var www = new UnityWebRequest(uri);
            www.downloadHandler = new DownloadHandlerAudioClip(uri, at);
            yield return www.SendWebRequest();

            // A failed load caches nothing, so the next Play tries again.
            if (www.result != UnityWebRequest.Result.Success) {
                www.Dispose();
                yield break;
            }
            clip = DownloadHandlerAudioClip.GetContent(www);
            www.Dispose();
            _cached[key] = clip;
        }

        var go  = new GameObject("AugmentSfx_" + key);
        Object.DontDestroyOnLoad(go);
        var src    = go.AddComponent<AudioSource>();
        src.clip   = clip;
        src.volume = ModAudioSettings.GameplayVolume;
        src.Play();
        _live.Add(go);
        Object.Destroy(go, clip.length + 0.5f);
    }
}
