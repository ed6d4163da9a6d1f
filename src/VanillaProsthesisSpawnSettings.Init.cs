/// <summary>
/// Loot removal of vanilla prostheses follows ProstheticModOnly.On, read on each access.
/// </summary>
public static class VanillaProsthesisSpawnSettings
{
    public static bool RemoveFromLoot => ProstheticModOnly.On;
}
