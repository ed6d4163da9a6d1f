using UnityEngine;

// Opt-in "alt menu" toggle, stored in PlayerPrefs; off by default.
public static class AltMenuSettings
{
    private const string Key = "prosthetics.altmenu";
    private static int _enabled = -1; // -1 = not loaded

    public static bool Enabled
    {
        get
        {
            // Read once and cached. A missing key reads as 0, which is off, and any non-zero int
            // is on.
            if (_enabled < 0) _enabled = PlayerPrefs.GetInt(Key, 0);
            return _enabled != 0;
        }
        set
        {
            _enabled = value ? 1 : 0;
            PlayerPrefs.SetInt(Key, _enabled);
            PlayerPrefs.Save();
        }
    }
}
