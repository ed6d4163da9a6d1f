using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads and caches the SFX the skill minigames use — torch hiss, laser
/// cut, the welding loop. Clips load async from this mod's
/// prosthetics/minigames/welding/ on first use; until they arrive
/// every play request plays nothing.
/// </summary>
public static class WeldingAudio
{
    private static readonly Dictionary<string, string>    _paths = new Dictionary<string, string>();
    private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

    public static void Register(string dllDir)
    {
        string dir = Path.Combine(dllDir, "prosthetics", "minigames", "welding");
        // Only .ogg files are looked up; missing ones are left unregistered.
        Add("torch",   Path.Combine(dir, "torch.ogg"));
        Add("laser",   Path.Combine(dir, "laser.ogg"));
        Add("welding", Path.Combine(dir, "welding.ogg"));
    }

    private static void Add(string key, string path)
    {
        if (File.Exists(path)) _paths[key] = path;
    }

    private static void Get(string key, Action<AudioClip> onReady)
    {
        // A cached clip calls back at once. Otherwise the callback runs after the load, or never
        // if the key is unregistered or there is no camera.
        if (_clips.TryGetValue(key, out var cached)) { onReady(cached); return; }
        if (!_paths.TryGetValue(key, out var path))  return;
        PlayerCamera pc = PlayerCamera.main;
        if (pc == null) return;
        // Requests made before the first load finishes each start their own load.
        pc.StartCoroutine(Load(key, path, onReady));
    }

    private static IEnumerator Load(string key, string path, Action<AudioClip> onReady)
    {
        string uri = "file://" + path.Replace('\\', '/');
        var www = new UnityWebRequest(uri);
        // Every clip is decoded as OGG Vorbis.
        www.downloadHandler = new DownloadHandlerAudioClip(uri, AudioType.OGGVORBIS);
        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success) {
            AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
            if (clip != null) { _clips[key] = clip; onReady(clip); }
        }
        www.Dispose();
    }

    // Looping source on the host, started once the clip is loaded.
    public static void StartLoop(Transform host, string key, float volume)
    {
        Get(key, clip => {
            // The host may have been destroyed by the time the clip arrives.
            if (host == null || clip == null) return;
            // Each call adds another AudioSource, so two calls give two loops playing together.
            var src  = host.gameObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // Gameplay volume is applied once, when the source is created.
            src.volume = volume * ModAudioSettings.GameplayVolume;
            src.playOnAwake = false;
            src.Play();
        });
    }

    // Like StartLoop, but the looping source is handed to the caller
    // unplayed once the clip loads, so the caller decides when to play it.
    public static void PrepareLoop(Transform host, string key, float volume,
                                   Action<AudioSource> onReady)
    {
        Get(key, clip => {
            if (host == null || clip == null) return;
            var src  = host.gameObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.volume = volume * ModAudioSettings.GameplayVolume;
            src.playOnAwake = false;
            // onReady never runs if the host is gone or the clip never loads.
            onReady(src);
        });
    }
}
