using System.Collections.Generic;

public class ProstheticKind
{
    public string id;
    public float muscleStartHp;
    public float skinStartHp;
    public bool allowsTools;
    public float legSpeedMultiplier;
    public int breakShrapnel;
    public string[] breakDropItems;
    public string spriteSubfolder = null;
    public float damageMultiplier = 0f;
    public float buoyancyDelta = 0f;
}
public static class ProstheticKinds
{
    public const string DefaultId = "scrap";
    public static readonly Dictionary<string, ProstheticKind> Registry = new Dictionary<string, ProstheticKind>();

    /// <summary>
    /// Null or unknown ids return the "scrap" kind, which must already be registered or the indexer
    /// throws KeyNotFoundException.
    /// </summary>
    public static ProstheticKind Get(string id)
        => (id != null && Registry.TryGetValue(id, out var k)) ? k : Registry[DefaultId];
}
