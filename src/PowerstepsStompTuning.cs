// Powersteps stomp: stun, damage and drop gates.
internal static class PowerstepsStompTuning {
    public const float StunSeconds = 0.5f;
    /// <summary>
    /// Factors of 1 leave damage and fall speed unscaled.
    /// </summary>
    public const float DamageMultiplier = 1f;

    public const float MinDownSpeed = 1f;
    public const float StompCooldown = 0.4f;
    public const float MinDamage = 1f;
    public const float FallSpeedFactor = 1f;
}
