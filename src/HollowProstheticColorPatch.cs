using HarmonyLib;
using UnityEngine;

// While the player's mind is wiped, each powered prosthetic eye socket brings
// back a share of colour in the main screen pass.
[HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
internal class HollowProstheticColorPatch
{
    private const float ColorPerEye = 0.5f;

    /// <summary>
    /// Smoothed across frames; shared by all PlayerCamera instances.
    /// </summary>
    private static float _color;

    private static void Postfix(PlayerCamera __instance)
    {
        if (__instance == null || __instance.mainScreenPass == null) return;

        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        bool hollow = body != null && body.mindWipe != null && body.mindWipe.active;
        if (!hollow)
        {
            // Reset so the colour fades in from zero at the next wipe.
            _color = 0f;
            return;
        }

        // Limb 0 is the head limb (see ProstheticEye).
        int sockets = 0;
        ProstheticEye eye = body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null
            ? body.limbs[0].GetComponent<ProstheticEye>() : null;
        if (eye != null) sockets = eye.SocketsPowered;
        // One powered socket gives 0.5 and two give 1.0, clamped to 0–1.
        float target = Mathf.Clamp01(ColorPerEye * sockets);

        // Eases toward the target at rate 4 per second. At 60 fps each frame closes about 6.7% of
        // the gap.
        _color = Mathf.Lerp(_color, target, Time.deltaTime * 4f);
        // Below this the screen values are left untouched.
        if (_color <= 0.001f) return;

        float blood = body.bloodVolume * 0.01f;
        // bloodVolume 100 becomes 1. The blood amount is blended from 0 up to that by _color.
        __instance.mainScreenPass.SetFloat("_BloodAmount", Mathf.Lerp(0f, blood, _color));

        // Reads the value already on the material and adds up to 0.7 on top.
        float stamina = __instance.mainScreenPass.GetFloat("_Stamina");
        __instance.mainScreenPass.SetFloat("_Stamina",
            stamina + 0.7f * _color);
    }
}

// Scan state is session-scoped: clear it when a new run starts.
[HarmonyPatch(typeof(PreRunScript), "Start")]
internal class ScannedRegistryResetPatch
{
    private static void Postfix()
    {
        ScannedRegistry.Clear();
        ProstheticsLoadOnReady.ResetMpData();
    }
}
