/// <summary>
/// Groups trader-reaction constants: threat weights per scrap limb and per eye, reputation penalty
/// and bonuses for limb kinds, two integer shock counts and a damage multiplier, all inlined into
/// callers at compile time.
/// </summary>
internal static class TraderReactionTuning {
    public const float ScrapThreatPerLimb = 0.10f;

    public const float EyeThreatEach = 0.4f;
    public const float ScrapRepPenalty = 15f;
    public const float EyeRepBonus = +30f;
    public const float TitaniumRepBonus = +15f;
    public const float RtgRepBonus = +30f;
    public const float JawRepBonusDune = 25f;
    public const float WoodRepBonusTrader1 = 10f;

    public const int Trader1ShockEyes = 2;
    public const int Trader1ShockScrap = 3;

    public const float ScrapTraderDamageMult = 0.5f;
}
