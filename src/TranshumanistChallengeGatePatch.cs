using HarmonyLib;

// No TRANSHUMANIST achievement during wooden start or amputee runs.
[HarmonyPatch(typeof(SteamManager), nameof(SteamManager.TryUnlockAchievement))]
internal static class TranshumanistChallengeGatePatch {
    /// <summary>
    /// Returning false blocks the unlock. Every other achievement type passes through.
    /// </summary>
    private static bool Prefix(string type) {
        if (type != "TRANSHUMANIST") return true;
        return !ModRunSettings.Bool("woodenstart", false)
            && !ModRunSettings.Bool("amputee", false);
    }
}
