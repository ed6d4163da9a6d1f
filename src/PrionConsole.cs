/*
 * Adds a "prion" console command that sets a body's prion stage, and wraps the existing "heal"
 * command so it also cures prions. Register parses the stage, passes a named target through
 * MpGate, resolves the target, calls PrionDisease.SetStage and then reports the resulting stage.
 * WrapHeal finds "heal" and replaces its action with one that runs the original first and then
 * cures prions, either on every PrionDisease component for "@a" or on a single resolved target. A
 * Harmony postfix on RegisterSpawnEntities triggers the wrap, and a static flag stops it from
 * being applied twice.
 */
using System;
using System.Collections.Generic;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Console commands: `prion 0..3 [player]` sets a player's prion stage
/// (0 cures); `heal` also cures prions (wrapped right after the vanilla
/// commands are registered).
/// </summary>
internal static class PrionConsole
{
    /// <summary>
    /// Set once heal is wrapped, so repeated WrapHeal calls don't wrap the already-wrapped action
    /// again.
    /// </summary>
    private static bool _healWrapped;

    /// <summary>Malformed/missing int stage is a warning, not an exception.</summary>
    public static void Register()
    {
        // Keys count arguments after the command name: 0 is the stage, 1 reuses the player list
        // from ProstheticsConsoleCommandPatch.
        var autofill = new Dictionary<int, List<string>>
        {
            { 0, new List<string> { "0", "1", "2", "3" } },
            { 1, ProstheticsConsoleCommandPatch._playerAutofill }
        };
        ConsoleCommandRegistry.Register(new Command(
            "prion", "Sets prion disease to a stage (0 cures, 1 early, 2 advanced, 3 severe). Optionally targets a player.",
            (string[] args) =>
            {
                // args[0] is the command name, so the stage is args[1]. A bare "prion" or "prion
                // abc" only warns. Out-of-range numbers like 7 pass here, and SetStage clamps them
                // to 3.
                if (args == null || args.Length < 2 || !int.TryParse(args[1], out int stage))
                {
                    ProstheticsPlugin.Log?.LogWarning("prion: expected a stage 0-3");
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.prion_player"));
                    return;
                }
                string targetArg = args.Length > 2 ? args[2] : null;
                // Only a named target goes through MpGate. A non-null string from it becomes the
                // alert, and the command stops.
                if (!string.IsNullOrEmpty(targetArg))
                {
                    string gate = ProstheticsConsoleCommandPatch.MpGate();
                    if (gate != null) { PlayerCamera.main?.DoAlert(gate); return; }
                }
                Body target = ProstheticsConsoleCommandPatch.ResolveTarget(targetArg);
                if (target == null) return;
                PrionDisease.SetStage(target, stage);
                // Reads the stage back so the log and alert show the clamped result. For example,
                // "prion -2" clamps to 0, cures, and shows the cleared alert.
                int now = PrionDisease.StageOf(target);
                ProstheticsPlugin.Log?.LogInfo(
                    $"[Prion] console set stage {now}" + (targetArg != null ? $" on '{targetArg}'" : " on the local player"));
                PlayerCamera.main?.DoAlert(now > 0 ? ModLocale.F("alert.prion_stage", now) : ModLocale.T("alert.prions_cleared"));
            },
            autofill, ("int stage", "0 cures, 1 early, 2 advanced, 3 severe"), ("string player", "Player to target (multiplayer host only; defaults to you)")));
    }

    /// <summary>Wrap `heal` so "heal", "heal player" and "heal @a" also
    /// cure prions. Must run after the vanilla commands are registered.</summary>
    public static void WrapHeal()
    {
        if (_healWrapped) return;
        Command heal = null;
        foreach (Command c in ConsoleScript.Commands)
            if (c != null && c.name == "heal") { heal = c; break; }
        // Returns without setting the flag when heal is missing, so a later call can still wrap
        // it.
        if (heal?.action == null) return;
        _healWrapped = true;

        Command.Action original = heal.action;
        heal.action = (string[] args) =>
        {
            // The original heal runs first, and the prion cure only adds to it.
            original(args);
            string targetArg = args != null && args.Length > 1 ? args[1] : null;
            // For "@a", every body whose PrionDisease is still active is cured, and passing
            // MaxStage clears all stages in one call.
            if (!string.IsNullOrEmpty(targetArg) && targetArg == "@a")
            {
                int cured = 0;
                foreach (PrionDisease pd in UnityEngine.Object.FindObjectsOfType<PrionDisease>())
                {
                    Body b = pd != null ? pd.GetComponent<Body>() : null;
                    if (b == null || !PrionDisease.Active(b)) continue;
                    PrionDisease.Cure(b, PrionDisease.MaxStage);
                    cured++;
                }
                if (cured > 0)
                    ProstheticsPlugin.Log?.LogInfo($"[Prion] heal @a cured {cured} infection(s)");
            }
            else
            {
                Body target = ProstheticsConsoleCommandPatch.ResolveTarget(targetArg);
                // Targets without an active infection are left untouched, and nothing is logged
                // for them.
                if (target != null && PrionDisease.Active(target))
                {
                    PrionDisease.Cure(target, PrionDisease.MaxStage);
                    ProstheticsPlugin.Log?.LogInfo(
                        $"[Prion] heal command cured the infection" + (string.IsNullOrEmpty(targetArg) ? "" : $" on '{targetArg}'"));
                }
            }
        };
        ProstheticsPlugin.Log?.LogInfo("[Prion] wrapped the 'heal' command so it also cures prions");
    }
}

/// <summary>
/// WrapHeal runs after ConsoleScript.RegisterSpawnEntities returns.
/// </summary>
[HarmonyPatch(typeof(ConsoleScript), "RegisterSpawnEntities")]
internal class PrionHealWrapPatch
{
    private static void Postfix() => PrionConsole.WrapHeal();
}
