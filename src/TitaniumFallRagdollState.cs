// Vanilla fall damage fallthrough.
internal static class TitaniumFallRagdollState {
    /// <summary>
    /// Each thread sees its own flag, which starts false on every thread.
    /// </summary>
    [System.ThreadStatic]
    public static bool InBodyCollision;
}
