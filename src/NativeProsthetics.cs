using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The mod's prosthetic kinds as native limb prosthetics: the limb's prostheticInfo.itemId
/// carries the "prosthetic_" prefix plus the kind id.
/// </summary>
internal static class NativeProsthetics
{
    /// <summary>
    /// Every ownership test and the save rebuild key on this prefix. Changing it orphans limbs that
    /// are already saved.
    /// </summary>
    public const string IdPrefix = "prosthetic_";

    public static string NativeId(string kindId) { return IdPrefix + kindId; }

    public static bool IsOurs(Limb.ProstheticInfo info)
    {
        // The hasProsthetic check matters: a leftover itemId on a limb without a prosthetic does
        // not count as ours.
        return info.hasProsthetic && info.itemId != null && info.itemId.StartsWith(IdPrefix, StringComparison.Ordinal);
    }

    public static bool IsOurs(Limb limb)
    {
        return limb != null && IsOurs(limb.prostheticInfo);
    }

    // Hides the vanilla prosthetic overlay on the limb's material.
    public static void HideVanillaOverlay(Limb limb)
    {
        // If the private field lookup fails, this silently does nothing.
        Material mat = limb != null ? MatField?.GetValue(limb) as Material : null;
        if (mat != null) mat.SetFloat("_OverlayVis", 0f);
    }

    /// <summary>
    /// Only the segment root carries a drop id, so severing drops one item per prosthesis. Non-root
    /// segments get "", which NativeEmptyDropGuard swallows.
    /// </summary>
    public static Limb.ProstheticInfo Build(ProstheticKind kind, bool isRoot)
    {
        return new Limb.ProstheticInfo
        {
            hasProsthetic = true, itemId = NativeId(kind.id),
            forceChange = 0f, armorChange = 0f,
            destroyItem = isRoot ? DestroyItemFor(kind.id) : "",      // severing drop (see NativeEmptyDropGuard)
            appearancePath = "", maxHoles = MaxHolesFor(kind.id),
            r = 1f, g = 1f, b = 1f                                    // NativeBaseColorPatch sets the colour
        };
    }

    /// <summary>
    /// Unknown kinds drop scrapmetal and get 16 holes.
    /// </summary>
    private static string DestroyItemFor(string kindId)
    {
        switch (kindId)
        {
            case "wood": return "woodscraps";
            case "titanium": return "titaniumsheet";
            default: return "scrapmetal";
        }
    }

    private static int MaxHolesFor(string kindId)
    {
        switch (kindId)
        {
            case "wood": return 10;
            case "titanium": return 20;
            default: return 16;
        }
    }

    // FieldInfo cache. Limb.mat is private.
    private static readonly FieldInfo MatField = AccessTools.Field(typeof(Limb), "mat");
}

/// <summary>
/// Vanilla's prosthetic value applier. For our limbs: only store the info and hide the
/// vanilla overlay, skipping vanilla's own handling.
/// </summary>
[HarmonyPatch(typeof(Limb), "ApplyProstheticValues")]
internal static class NativeApplyValuesPatch
{
    /// <summary>
    /// For our limbs, vanilla ApplyProstheticValues is skipped entirely. Other prostheses run the
    /// original.
    /// </summary>
    private static bool Prefix(Limb __instance, Limb.ProstheticInfo prosthetic)
    {
        if (!NativeProsthetics.IsOurs(prosthetic)) return true;
        __instance.prostheticInfo = prosthetic;
        Material mat = MatField?.GetValue(__instance) as Material;
        if (mat != null) mat.SetFloat("_OverlayVis", 0f);
        return false;
    }

    // FieldInfo cache.
    private static readonly FieldInfo MatField = AccessTools.Field(typeof(Limb), "mat");
}

/// <summary>
/// Severing drops the prostheticInfo.destroyItem id through Utils.Create. Non-root segments
/// carry no drop id, so an empty id creates nothing instead of going to vanilla.
/// </summary>
[HarmonyPatch(typeof(Utils), "Create", new System.Type[] { typeof(string), typeof(UnityEngine.Vector2), typeof(float) })]
internal static class NativeEmptyDropGuard
{
    // This applies to every call of this Utils.Create overload, not only severing. A null or empty
    // id yields a null result with nothing created.
    private static bool Prefix(string id, ref GameObject __result)
    {
        if (!string.IsNullOrEmpty(id)) return true;
        __result = null;
        return false;
    }
}

/// <summary>
/// A titanium limb without muscle is not dismembered: its muscle is set back to 1 instead.
/// Otherwise the limb being dismembered is kept in Current for the duration of the call.
/// </summary>
[HarmonyPatch(typeof(Limb), "Dismember")]
internal static class NativeTitaniumNoWearDismemberPatch
{
    /// <summary>
    /// This fires on each call while the titanium limb's muscle is at or below zero, so the limb is
    /// never dismembered that way.
    /// </summary>
    private static bool Prefix(Limb __instance)
    {
        if (__instance == null) return true;
        if (__instance.muscleHealth <= 0f && !__instance.isHead)
        {
            ProstheticLimb pLimb = __instance.GetComponent<ProstheticLimb>();
            if (pLimb != null && pLimb.kindId == "titanium") { __instance.muscleHealth = 1f; return false; }
        }
        if (!__instance.dismembered) Current = __instance;
        return true;
    }

    /// <summary>
    /// A Finalizer runs whether Dismember returned, was skipped or threw, so Current never outlives
    /// the call.
    /// </summary>
    private static void Finalizer() { Current = null; }
    public static Limb Current;
}

// GetBaseColor() overridden → prosthetic colour. Native types: uncolourable.
[HarmonyPatch(typeof(Limb), "GetBaseColor")]
internal static class NativeBaseColorPatch
{
    private static void Postfix(Limb __instance, ref Color __result)
    {
        // Our limbs report the r, g and b their info holds, opaque.
        Limb.ProstheticInfo info = __instance.prostheticInfo;
        if (NativeProsthetics.IsOurs(info)) __result = new Color(info.r, info.g, info.b, 1f);
    }
}

internal static class NativeProstheticRebuild
{
    /// <summary>Re-attaches ProstheticLimb to limbs the save flags as ours but that lack one.</summary>
    public static int Run(Body body)
    {
        if (body?.limbs == null) return 0;
        int converted = 0;
        foreach (Limb limb in body.limbs)
        {
            // Heads, severed limbs, limbs that are not ours and limbs that already have the
            // component are skipped.
            if (limb == null || limb.isHead || limb.dismembered) continue;
            if (!NativeProsthetics.IsOurs(limb) || limb.GetComponent<ProstheticLimb>() != null) continue;
            // Substring is safe because IsOurs proved the prefix. Kind ids missing from the
            // registry are left without a component.
            string kindId = limb.prostheticInfo.itemId.Substring(NativeProsthetics.IdPrefix.Length);
            if (!ProstheticKinds.Registry.ContainsKey(kindId)) continue;

            // Walk toward the heart across contiguous limbs with the same prosthetic to the segment root.
            Limb root = limb;
            // Each step moves to a strictly closer limb with the same itemId, so the walk ends.
            // The root may be the limb itself.
            bool stepped = true;
            while (stepped)
            {
                stepped = false;
                foreach (Limb other in root.connectedLimbs)
                {
                    if (other == null || other.dismembered) continue;
                    if (other.distanceToHeart >= root.distanceToHeart) continue;
                    if (other.prostheticInfo.hasProsthetic &&
                        other.prostheticInfo.itemId == limb.prostheticInfo.itemId) { root = other; stepped = true; break; }
                }
            }
            ProstheticLimb pLimb = limb.gameObject.AddComponent<ProstheticLimb>();
            pLimb.rootLimb = root;
            pLimb.kindId = kindId;
            pLimb.EnsureModSlotCount();
            converted++;
        }
        if (converted > 0)
            ProstheticsPlugin.Log?.LogWarning(string.Format(
                "[NativeRebuild] {0} limb(s) were flagged prosthetic by the save but missing from prosthetics.sv — rebuilt as plain {{kind}} limbs (augment slots, if any, are lost)", converted));
        return converted;
    }
}

/// <summary>
/// The prosthesis repair mini-game writes the repair directly onto the limb (muscle, bone
/// heal timer, mended bone) and drains the held tool. On a client the gain and the tool
/// drain are sent through the multiplayer bridge; on every side our own limb state follows
/// the repair.
/// </summary>
[HarmonyPatch(typeof(ProsthesisRepairMinigame), "Update")]
internal static class NativeRepairMinigameSyncPatch
{
    /// <summary>
    /// This snapshots the state before vanilla Update, so the Postfix can diff what this frame's
    /// repair changed.
    /// </summary>
    private static void Prefix(ProsthesisRepairMinigame __instance, out State __state)
    {
        Limb limb = LimbField?.GetValue(__instance) as Limb;
        Item item = MinigameBase.main != null ? MinigameBase.main.currentItem : null;
        __state = new State
        {
            muscle = limb != null ? limb.muscleHealth : 0f,
            bone = limb != null ? limb.boneHealTimer : 0f,
            broken = limb != null && limb.broken,
            cond = item != null ? item.condition : 0f
        };
    }

    private static void Postfix(ProsthesisRepairMinigame __instance, State __state)
    {
        Limb limb = LimbField?.GetValue(__instance) as Limb;
        if (limb == null) return;
        float muscleGain = limb.muscleHealth - __state.muscle;
        float boneGain = __state.bone - limb.boneHealTimer;          // boneHealTimer only drops
        bool mended = __state.broken && !limb.broken;
        // Only clients relay repairs, and only when something improved. The drain is the condition
        // before minus after, e.g. 0.8 → 0.75 sends 0.05. Gains are clamped at zero, and a mend
        // alone is enough to send.
        if (GallanixMPBridge.IsClient() && (muscleGain > 0f || boneGain > 0f || mended))
        {
            Item item = MinigameBase.main != null ? MinigameBase.main.currentItem : null;
            if (item != null) GallanixMPBridge.RouteItemDrain(item, __state.cond - item.condition);
            GallanixMPBridge.SendProsthesisPatch(limb, Mathf.Max(0f, muscleGain), Mathf.Max(0f, boneGain), mended);
        }
        // This runs on every side every frame, including frames with no gain.
        SyncOurs(limb, muscleGain);
    }

    private static void SyncOurs(Limb l, float gain)
    {
        if (!NativeProsthetics.IsOurs(l)) return;
        ProstheticLimb pLimb = l.GetComponent<ProstheticLimb>();
        if (pLimb == null) return;
        if (gain > 0f) pLimb.RepairSkin(gain);
        // The 99.9 tolerance absorbs float error, so a muscle at about 100 counts as fully
        // repaired.
        if (l.muscleHealth >= 99.9f) pLimb.RepairSkin(100f);           // fully repaired
        pLimb.RepairMuscle(0f);
    }

    /// <summary>The applying side: applies a relayed repair to the limb.</summary>
    public static void ApplyPatchCore(Limb l, float muscle, float bone, bool mended)
    {
        // This accepts any prosthetic limb. SyncOurs then limits our own state update to our
        // limbs.
        if (l == null || l.dismembered || !l.prostheticInfo.hasProsthetic) return;
        // Muscle is capped at 100, e.g. 95 + 10 gives 100.
        l.muscleHealth = Mathf.Min(100f, l.muscleHealth + muscle);
        if (bone > 0f) l.boneHealTimer -= bone;
        // The bone mends on the sender's flag, or when the timer has fallen below 5.
        if (l.broken && (mended || l.boneHealTimer < 5f))
            l.MendBone();
        SyncOurs(l, muscle);
    }

    private static readonly FieldInfo LimbField = AccessTools.Field(typeof(ProsthesisRepairMinigame), "limb");

    public struct State { public float muscle, bone, cond; public bool broken; }
}

/// <summary>
/// The game's own prosthesis items (peglimb, steelprosthesis, peo) and their limb info.
/// </summary>
internal static class VanillaProstheses
{
    public static bool Is(string id)
    {
        return id == "peglimb" || id == "steelprosthesis" || id == "peo";
    }

    public static bool TryGetInfo(string id, out Limb.ProstheticInfo info)
    {
        switch (id)
        {
            case "peglimb":
                info = Item.PegLimbInfo();
                return true;
            case "steelprosthesis":
                info = new Limb.ProstheticInfo
                {
                    hasProsthetic = true, itemId = "steelprosthesis", forceChange = 0f, armorChange = 0.2f,
                    destroyItem = "scrapmetal", appearancePath = "Sprites/steelprosthesisoverlay", maxHoles = 15,
                    r = 0.5f, g = 0.5f, b = 0.5f
                };
                return true;
            case "peo":
                info = new Limb.ProstheticInfo
                {
                    hasProsthetic = true, itemId = "peo", forceChange = 0.25f, armorChange = 0.6f,
                    destroyItem = "titaniumsheet", appearancePath = "Sprites/peooverlay", maxHoles = 20,
                    r = 0.361f, g = 0.729f, b = 0.729f
                };
                return true;
            default:
                info = default(Limb.ProstheticInfo);
                return false;
        }
    }
}

/// <summary>Removes the game's own prostheses from the loot pools when the setting asks for it.</summary>
[HarmonyPatch(typeof(ItemLootPool), "InitializePool")]
internal static class VanillaProsthesisLootStripPatch
{
    private static void Postfix()
    {
        // The setting is read only at pool initialisation. Stripped entries stay stripped until
        // InitializePool runs again.
        if (!VanillaProsthesisSpawnSettings.RemoveFromLoot) return;
        if (ItemLootPool.pool == null) return;
        foreach (var category in ItemLootPool.pool.Values)
            category.RemoveAll(id => VanillaProstheses.Is(id));
    }
}

/// <summary>
/// This catches any draw that still returns a vanilla prosthesis, e.g. when the setting was turned
/// on after the pool was built.
/// </summary>
[HarmonyPatch(typeof(ItemLootPool), "RandomFromPool")]
internal static class VanillaProsthesisLootRerollPatch
{
    private static void Postfix(string category, ref System.ValueTuple<string, ItemInfo> __result)
    {
        if (!VanillaProsthesisSpawnSettings.RemoveFromLoot) return;
        if (!VanillaProstheses.Is(__result.Item1)) return;
        List<string> chances;
        if (ItemLootPool.pool == null || !ItemLootPool.pool.TryGetValue(category, out chances)) return;
        // FindAll keeps repeated entries, so the surviving items keep their relative weight.
        List<string> surviving = chances.FindAll(id => !VanillaProstheses.Is(id));
        if (surviving.Count == 0) return;                              // nothing else in this category
        string pick = surviving[UnityEngine.Random.Range(0, surviving.Count)];
        // The ItemInfo is fetched again for the new id.
        __result = new System.ValueTuple<string, ItemInfo>(pick, Item.GetItem(pick));
    }
}
