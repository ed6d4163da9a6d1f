/*
 * Each setting is loaded from PlayerPrefs on its first get and cached in a static field that
 * starts at -1. A set replaces the cache, clamps brightness to 0..1 and saves PlayerPrefs at once.
 */
using UnityEngine;

// Brightness and black-flash toggle for the weld flash, stored in PlayerPrefs.
public static class WeldFlashSettings
{
    private const string BrightnessKey = "prosthetics.weldflash.brightness";
    private const string BlackKey = "prosthetics.weldflash.black";

    private static float _brightness = -1f;
    private static int _black = -1; // -1 = not loaded

    public static float Brightness
    {
        get
        {
            // A stored 1.7 is clamped to 1, and a missing key gives 1.
            if (_brightness < 0f)
                _brightness = Mathf.Clamp01(PlayerPrefs.GetFloat(BrightnessKey, 1f));
            return _brightness;
        }
        set
        {
            _brightness = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(BrightnessKey, _brightness);
            PlayerPrefs.Save();
        }
    }

    public static bool UseBlack
    {
        get
        {
            // A missing key gives 0 (false), and any nonzero stored int reads as true.
            if (_black < 0) _black = PlayerPrefs.GetInt(BlackKey, 0);
            return _black != 0;
        }
        set
        {
            _black = value ? 1 : 0;
            PlayerPrefs.SetInt(BlackKey, _black);
            PlayerPrefs.Save();
        }
    }
}
