using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Prion state in the player's save lines, after a "--PRION--" sentinel.
/// One line persists stage, the stage timer (seconds into the 7-minute stage
/// clock) and the tick timer (seconds into the current stage's countdown to
/// its next tick).
/// </summary>
internal static class PrionSave
{
    private const string Sentinel = "--PRION--";

    public static void AppendSaveLines(Body body, List<string> lines)
    {
        var pd = PrionDisease.Get(body);
        // A healthy body writes no sentinel at all.
        if (pd == null || pd.Stage <= 0) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        lines.Add(Sentinel);
        // For example "2:125.50:30.00". Invariant culture keeps '.' as the decimal mark, so
        // splitting on ':' holds in any locale.
        lines.Add($"{pd.Stage}:{pd.StageTimer.ToString("F2", inv)}:{pd.TickTimer.ToString("F2", inv)}");
    }

    public static void ApplyLoadLines(Body body, string[] lines)
    {
        if (body == null || lines == null) return;
        int i = -1;
        for (int j = 0; j < lines.Length; j++)
            if (lines[j] != null && lines[j].Trim() == Sentinel) { i = j; break; }
        if (i < 0 || i + 1 >= lines.Length) return;

        string[] s = lines[i + 1].Trim().Split(':');
        // A bad or non-positive stage restores nothing and leaves any current infection as it is.
        if (s.Length < 1 || !int.TryParse(s[0], out int stage) || stage <= 0) return;
        float stageTimer = 0f, tickTimer = 0f;
        var ns = System.Globalization.NumberStyles.Float;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A missing or unparsable timer stays 0, since TryParse writes 0 on failure.
        if (s.Length > 1) float.TryParse(s[1], ns, inv, out stageTimer);
        if (s.Length > 2) float.TryParse(s[2], ns, inv, out tickTimer);
        PrionDisease.Restore(body, stage, stageTimer, tickTimer);
        // Online, the restored infection is also sent to the peers.
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendPrionRestore(body);
    }
}
