// Shared sim caps + TS.Target. Change once, SP/MP agree.
public static class TsTuning {
    public const float Target = 37f;

    public const float StabiliseRatePerSec = 0.3f;
    public const float DrainPerSec = 0.025f;
    /// <summary>
    /// At this rate, correcting 12 degrees costs 0.1 charge, ten times DrainPerSec.
    /// </summary>
    public const float DrainPerDegreeCorrected = 0.008333334f;

    public const float LowChargeThreshold = 0.20f;

    public const float CoolingPerSec = 0.03f;
    /// <summary>
    /// The floor sits 10 degrees below Target, and FeverCap sits 7 above it.
    /// </summary>
    public const float CoolFloor = 27f;

    public const float FeverCap = 44f;
    public const float ExertionHeatMult = 3f;

    /// <summary>
    /// Seconds between syncs.
    /// </summary>
    public const float SyncInterval = 3f;
}
