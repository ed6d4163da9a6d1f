/// <summary>
/// Names effects as byte codes, and PlayLocal turns a code into flashes, stings, threat music or
/// localized alerts on the local player's camera. Any other value does nothing.
/// </summary>
internal static class BodyFx
{
    /// <summary>
    /// Each constant is a case label in PlayLocal, so the values must stay distinct or the switch
    /// fails to compile.
    /// </summary>
    public const byte LobotomyFlash = 1;
    public const byte DeusRebirth = 2;
    public const byte DeusFlashQuick = 3;
    public const byte DeusFlashLong = 4;
    /// <summary>Threat-music cue with an alert.</summary>
    public const byte AlarmCue = 5;
    /// <summary>PRION's Burden successfully healed.</summary>
    public const byte PrionCured = 6;
    /// <summary>Grey Precursor reservoir has refined.</summary>
    public const byte ReservoirRefined = 7;
    /// <summary>Intelligence has degraded.</summary>
    public const byte IntDegraded = 8;
    /// <summary>DEUS EST MACHINA Mindwipe absorption completed.</summary>
    public const byte DeusMindwipeAbsorbed = 9;
    /// <summary>The reliquary has been spent.</summary>
    public const byte PandoraBoxSpent = 10;

    /// <summary>
    /// Run the requested visual/audio effect on the local player.
    /// </summary>
    public static void PlayLocal(byte fx)
    {
        // Values outside 1–10, including 0, match no case and return silently.
        switch (fx)
        {
            case LobotomyFlash:
                GallanixMPBridge.FlashBrainLocal();
                break;
            case DeusRebirth:
                DeusEstMachina.PlayRebirthVisuals();
                break;
            case DeusFlashQuick:
                DeusEstMachina.FlashImage(0.8f);
                break;
            // The long flash passes 6 to FlashImage, where the quick one passes 0.8, and it adds
            // the cancel sting.
            case DeusFlashLong:
                DeusEstMachina.FlashImage(6f);
                DeusEstMachina.PlayCancelSting();
                break;
            case AlarmCue:
                {
                    // Every alert case does nothing when there is no main camera.
                    PlayerCamera cam = PlayerCamera.main;
                    if (cam != null)
                    {
                        // The threat theme and music time are set before the alert is raised.
                        cam.currentThreatTheme = 12;
                        cam.threatMusicTime = 14f;
                        cam.DoAlert(ModLocale.T("alert.something_heard_that"), false);
                    }
                    break;
                }
            case PrionCured:
                {
                    PlayerCamera cam = PlayerCamera.main;
                    if (cam != null) cam.DoAlert(ModLocale.T("alert.the_prions_are_cured"), false);
                    break;
                }
            case DeusMindwipeAbsorbed:
                // With no main camera this passes a null body, and CompleteMindwipeAbsorption
                // decides how to handle that.
                DeusEstMachina.CompleteMindwipeAbsorption(PlayerCamera.main?.body);
                break;
            case PandoraBoxSpent:
                {
                    PlayerCamera cam = PlayerCamera.main;
                    if (cam != null) cam.DoAlert(ModLocale.T("alert.the_reliquary_falls_silent_and_crumbles"), false);
                    break;
                }
            case IntDegraded:
                {
                    PlayerCamera cam = PlayerCamera.main;
                    if (cam != null) cam.DoAlert(ModLocale.T("alert.intelligence_degraded"), false);
                    break;
                }
            case ReservoirRefined:
                {
                    PlayerCamera cam = PlayerCamera.main;
                    if (cam != null) cam.DoAlert(ModLocale.T("alert.the_reservoir_has_refined"), false);
                    break;
                }
        }
    }
}
