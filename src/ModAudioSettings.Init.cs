/*
 * Keeps the gameplay and UI mod volumes, each loaded from PlayerPrefs on its first get and cached
 * in a static field. A set clamps the value to 0..1, updates the cache and saves to disk at once.
 */
using UnityEngine;

public static class ModAudioSettings
{
    private const string GameplayKey = "prosthetics.modvol.gameplay";
    private const string UiKey = "prosthetics.modvol.ui";

    /// <summary>
    /// -1 means not loaded yet. Every cached value is clamped to 0..1, so it cannot read as
    /// negative once loaded.
    /// </summary>
    private static float _gameplay = -1f;
    private static float _ui = -1f;

    public static float GameplayVolume
    {
        get
        {
            if (_gameplay < 0f)
                _gameplay = Mathf.Clamp01(PlayerPrefs.GetFloat(GameplayKey, 1f));
            return _gameplay;
        }
        set
        {
            _gameplay = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(GameplayKey, _gameplay);
            PlayerPrefs.Save();
        }
    }

    public static float UiVolume
    {
        get
        {
            if (_ui < 0f)
                _ui = Mathf.Clamp01(PlayerPrefs.GetFloat(UiKey, 1f));
            return _ui;
        }
        set
        {
            _ui = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(UiKey, _ui);
            PlayerPrefs.Save();
        }
    }
}
