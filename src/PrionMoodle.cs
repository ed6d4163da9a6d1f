using CUCoreLib.Data;
using UnityEngine;

/// <summary>
/// "Prion Disease: Early/Advanced/Severe" badge. <see cref="PrionDisease.StageOf"/> decides the
/// stage; this class only reports it.
/// </summary>
internal static class PrionMoodle
{
    public static StatusMoodleDefinition Build(Body body)
    {
        if (body == null || !body.alive) return null;
        int stage = PrionDisease.StageOf(body);
        // Stage 0 or below means no disease, and no badge is shown.
        if (stage <= 0) return null;

        // Any stage of 3 or more reads as severe, 2 as advanced and 1 as early.
        string name  = stage >= 3 ? ModLocale.T("moodle.prion_severe") : stage == 2 ? ModLocale.T("moodle.prion_advanced") : ModLocale.T("moodle.prion_early");
        string dsc   = stage >= 3 ? ModLocale.T("moodle.prion_severe_dsc") : stage == 2 ? ModLocale.T("moodle.prion_advanced_dsc") : ModLocale.T("moodle.prion_early_dsc");

        // Critical needs stage exactly 3, while Important takes any stage from 3 up. At stage 4
        // the badge is severe and Important but not Critical.
        return new StatusMoodleDefinition
        {
            Intensity       = stage,          // the stage is used directly as the intensity
            Icon            = WetMoodleIcons.PrionIconId(stage),
            Name            = name,
            Description     = dsc,
            Critical        = stage == 3,
            ChippedOnly     = true,
            Important       = stage >= 3
        };
    }
}
