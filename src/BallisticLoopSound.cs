using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loop audio for the Ballistic Protection augment: a persistent AudioSource
/// bound to a clip loaded from loop.ogg or loop.wav in the mod's
/// augments/Ballistic Protection folder, started and stopped by the caller.
/// </summary>
internal static class BallisticLoopSound
{
    private const float Volume = 0.6f;

    private static string _path;
    private static AudioClip _clip;
    private static bool _loading;
    private static bool _wantPlaying;
    private static AudioSource _src;

    /// <summary>
    /// Stores the path of the loop file in the mod's augments/Ballistic
    /// Protection folder; the audio clip itself is loaded lazily on the first
    /// SetActive(true).
    /// </summary>
    public static void Register(string dllDir)
    {
        string folder = Path.Combine(dllDir, "prosthetics", "augments", "Ballistic Protection");
        // .ogg is preferred over .wav. If neither exists, _path stays null and SetActive never
        // loads anything.
        foreach (string ext in new[] { ".ogg", ".wav" })
        {
            string candidate = Path.Combine(folder, "loop" + ext);
            if (File.Exists(candidate)) { _path = candidate; break; }
        }
    }

    /// <summary>
    /// Starts (playing == true) or stops the loop; loading the clip the first
    /// time a start is requested.
    /// </summary>
    public static void SetActive(bool playing)
    {
        // The request is stored so that a load finishing later can start or stop the loop through
        // Apply.
        _wantPlaying = playing;
        // A static class cannot run coroutines, so the load borrows the player camera. With no
        // camera, nothing starts and the next SetActive(true) tries again.
        if (playing && _clip == null && !_loading && !string.IsNullOrEmpty(_path))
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
            GameObject go = new GameObject("BallisticLoopSound");
            // The loop object survives scene loads, so _src stays valid across them.
            Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            _src.clip = _clip;
            _src.loop = true;
            _src.volume = Volume;
            _src.playOnAwake = false;
        }
        // Volume is reapplied on each call so changes to the gameplay volume take effect.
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
        // Backslashes are turned into slashes to form a file URI for UnityWebRequest.
        string uri = "file://" + _path.Replace('\\', '/');
        UnityWebRequest www = new UnityWebRequest(uri);
        www.downloadHandler = new DownloadHandlerAudioClip(uri, type);
        yield return www.SendWebRequest();
        // On failure _clip stays null and _loading is cleared, so a later SetActive(true) retries
        // the load.
        if (www.result == UnityWebRequest.Result.Success)
            _clip = DownloadHandlerAudioClip.GetContent(www);
        www.Dispose();
        _loading = false;
        Apply();
    }
}
