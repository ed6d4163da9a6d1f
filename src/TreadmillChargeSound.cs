/*
 * A single looping AudioSource plays the treadmill charging clip for as long as callers keep
 * asking for it. Register finds the clip file. SetCharging records the request and starts a
 * one-off coroutine load on the player camera. Apply then matches the source to the request, and
 * Load calls Apply when it finishes, so a request made during loading still takes effect.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Looping sound played while the local player's treadmill legs charge.
/// The clip is loaded lazily from the mod folder on first use.
/// </summary>
internal static class TreadmillChargeSound
{
    private const float Volume = 0.25f;

    private static string _path;
    private static AudioClip _clip;
    private static bool _loading;
    private static bool _wantPlaying;
    private static AudioSource _src;

    public static void Register(string dllDir)
    {
        string dir = Path.Combine(dllDir, "prosthetics", "augments", "augment_treadmill");
        // .wav is checked before .ogg, so if both exist the wav is used. With neither, _path stays
        // null and no sound ever loads.
        foreach (string ext in new[] { ".wav", ".ogg" })
        {
            string file = Path.Combine(dir, "charging" + ext);
            if (File.Exists(file))
            {
                _path = file;
                break;
            }
        }
    }

    public static void SetCharging(bool charging)
    {
        _wantPlaying = charging;
        // _loading stops a second coroutine from starting. If no PlayerCamera exists yet, loading
        // is retried on a later call.
        if (charging && _clip == null && !_loading && !string.IsNullOrEmpty(_path))
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam != null)
            {
                _loading = true;
                cam.StartCoroutine(Load());
            }
        }
        Apply();
    }

    private static void Apply()
    {
        if (_clip == null) return;
        if (_src == null)
        {
            GameObject go = new GameObject("TreadmillChargeSound");
            // The source is created once and kept across scene loads.
            Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            _src.clip = _clip;
            _src.loop = true;
            _src.volume = Volume;
            _src.playOnAwake = false;
        }
        // Volume is recomputed on every Apply so that changes to GameplayVolume are picked up.
        _src.volume = Volume * ModAudioSettings.GameplayVolume;
        if (_wantPlaying)
        {
            if (!_src.isPlaying) _src.Play();
        }
        else
        {
            if (_src.isPlaying) _src.Stop();
        }
    }

    private static IEnumerator Load()
    {
        string ext = Path.GetExtension(_path).ToLower();
        AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
        string uri = "file://" + _path.Replace('\\', '/');
        UnityWebRequest www = new UnityWebRequest(uri);
        www.downloadHandler = new DownloadHandlerAudioClip(uri, type);
        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
            _clip = DownloadHandlerAudioClip.GetContent(www);
        www.Dispose();
        // _loading is cleared even on failure, leaving _clip null so the next SetCharging(true)
        // tries again.
        _loading = false;
        Apply();
    }
}
