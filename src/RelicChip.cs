using System;
using System.Collections.Generic;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Strange relic brain chip. Dormant at full condition; once woken it decays over time, and each
/// use costs a quarter of its condition. A use below that cost crumbles the chip to dust.
/// </summary>
internal static class RelicChip
{
    public const string Id = "relic_brainchip";
    public const string Category = "relic";
    public static Sprite ChipSprite;
    public static void Initialize(string dllDir)
    {
        string chipPath = System.IO.Path.Combine(dllDir, "prosthetics", "augments", "relic_brainchip.png");
        if (!System.IO.File.Exists(chipPath))
        {
            ProstheticsPlugin.Log?.LogWarning("RelicChip: sprite missing at " + chipPath);
            // The hotbar slot is still registered without a sprite, with a null icon, so a seated
            // relic keeps its summon.
            RelicSummon.RegisterHotbar();
            return;
        }

        // The 2x2 size is only a starting size; LoadImage resizes the texture to match the PNG.
        Texture2D chip = new Texture2D(2, 2);
        ImageConversion.LoadImage(chip, System.IO.File.ReadAllBytes(chipPath));
        chip.filterMode = FilterMode.Point;
        // Pixels-per-unit equals the texture width, so the sprite is one world unit wide at any
        // resolution.
        ChipSprite = Sprite.Create(chip,
            new Rect(0f, 0f, chip.width, chip.height),
            new Vector2(0.5f, 0.5f), chip.width);
        ProstheticsPlugin.Log?.LogInfo($"RelicChip assets: chip={ChipSprite != null}");
        // Must run after ChipSprite is set, because the slot copies the icon value when it is
        // registered.
        RelicSummon.RegisterHotbar();
    }
    internal static void RegisterItem()
    {
        ItemInfo it = new ItemInfo
        {
            category = Category,
            rec = new Recognition(0),
            weight = 0.05f,
            value = 400,
            combineable = false,
            usable = true,
            destroyAtZeroCondition = false,
            scaleWeightWithCondition = false,
            usableOnLimb = false,
            useAction = (body, item) => UseCarried(body, item),
        };

        it.fullName = ModLocale.Get("main", "relic_brainchip");
        it.description = ModLocale.Get("main", "relic_brainchipdsc");
        it.rotSpeed = 0f;
        it.SetTags();
        try
        {
            ItemRegistry.Register(Id, it, ChipSprite, 1);
            // Re-apply: smart defaults may set destroyAtZeroCondition again.
            if (Item.GlobalItems != null && Item.GlobalItems.TryGetValue(Id, out ItemInfo live)
                && live != null && live.destroyAtZeroCondition)
            {
                live.destroyAtZeroCondition = false;
                ProstheticsPlugin.Log?.LogInfo("RelicChip: re-cleared destroyAtZeroCondition after smart defaults");
            }
            ProstheticsPlugin.Log?.LogInfo($"RelicChip: registered '{Id}' in category '{Category}'");
        }
        catch (Exception e) { ProstheticsPlugin.Log?.LogWarning("RelicChip: register failed: " + e.GetType().Name + ": " + e.Message); }
    }
    /// <summary>
    /// Only a chip at 0.999 or above is dormant. The first use drops it to 0.75, which wakes it and
    /// starts decay.
    /// </summary>
    public static bool IsWoken(Item item) => item != null && item.condition < 0.999f;
    /// <summary>
    /// Each use drains the item's own `condition`. Flooring at 0 keeps it off the
    /// destroyAtZeroCondition path; a use below the cost destroys the chip instead.
    /// </summary>
    public const float UseCost = 0.25f;
    /// <summary>
    /// With both multipliers at 1, decay drains a full chip in 12000 s, or 200 minutes.
    /// </summary>
    public const float DecayPerSecond = 1f / 12000f;
    private static void UseCarried(Body body, Item item)
    {
        if (item == null) return;
        // Nothing is spent unless the summon actually starts, so refused presses keep the chip's
        // condition.
        if (!RelicSummon.TryActivate(body)) return;

        // The summon has already started, so the crumbling use still delivers. Without decay a
        // full chip goes 1, 0.75, 0.5, 0.25, 0 and crumbles on the fifth use. Any decay that
        // leaves it under 0.25 makes the next use the crumbling one.
        if (item.condition < UseCost)
        {
            Sound.Play("zap", body.transform.position, false, true, null);
            if (body == PlayerCamera.main?.body) PlayerCamera.main.DoAlert(ModLocale.T("alert.the_relic_chip_crumbles_to_dust"), false);
            if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
            UnityEngine.Object.Destroy(item.gameObject);
        }
        else item.condition = Mathf.Max(0f, item.condition - UseCost);
    }
    //spawn System
    public static Item Spawn(Vector3 pos)
    {
        // MP clients never create the chip; only a server or a single-player game spawns it.
        if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.IsServer()) return null;
        GameObject go = ProstheticsSpawn.Create(Id, (Vector2)pos, 0f);
        if (go == null)
        {
            ProstheticsPlugin.Log?.LogWarning("RelicChip: spawn returned null — chip NOT created");
            return null;
        }
        return go.GetComponent<Item>();
    }
}

// Register right after vanilla SetupItems.
[HarmonyPatch(typeof(Item), nameof(Item.SetupItems))]
internal static class RelicChipSetupPatch
{
    /// <summary>
    /// Runs after vanilla SetupItems has built the item table that RegisterItem checks.
    /// </summary>
    static void Postfix() => RelicChip.RegisterItem();
}

/// <summary>
/// Timeless decay for a woken relic chip: rotSpeed is forced to 0, so vanilla HandleDecay never
/// drains it. After the vanilla decay runs, subtract a fixed per-second term scaled by the item's
/// decayMultiplier and WorldGeneration.globalDecayRate.
/// </summary>
[HarmonyPatch(typeof(Item), nameof(Item.HandleDecay))]
internal static class RelicChipDecayPatch
{
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.id != RelicChip.Id) return;
        // A dormant chip never decays, however long it lies around.
        if (!RelicChip.IsWoken(__instance)) return;
        float timelessDecay = RelicChip.DecayPerSecond * __instance.decayMultiplier * WorldGeneration.globalDecayRate;
        // Per frame the drop is DecayPerSecond times both multipliers times deltaTime, floored at
        // 0. At 60 fps with multipliers of 1 that is about 1.4e-6.
        __instance.condition = Mathf.Max(0f, __instance.condition - timelessDecay * Time.deltaTime);
    }
}

internal static class RelicChipInstall
{
    public static bool AlreadyInstalled(Body body)
    {
        var brainchip = body != null ? body.GetComponent<BrainChip>() : null;
        return brainchip != null && brainchip.relicInstalled;
    }
    public static void Install(Body body, Item item)
    {
        if (body == null) return;
        var brainchip = body.GetComponent<BrainChip>() ?? body.gameObject.AddComponent<BrainChip>();
        // A second relic is refused before anything changes, so the in-hand chip survives.
        if (brainchip.relicInstalled) { 
            ProstheticsPlugin.Log?.LogWarning("[Relic] install refused — already seated"); 
            return; 
        }
        brainchip.relicInstalled = true;
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendChipState(body);

        // Escape — grant on the spot (no prompt) and clear the world's chipless flag for the local player.
        DeusEstMachina.Grant(body);
        // The world flag is cleared only when the chip goes into the local player's body.
        if (WorldGeneration.unchipped && WorldGeneration.world != null && body == PlayerCamera.main?.body)
            WorldGeneration.world.SetUnchipped(false);   // the chipless burden is void the moment a chip is seated

        // Destroy the in-hand chip — send then delete.
        if (item != null)
        {
            if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
            UnityEngine.Object.Destroy(item.gameObject);
        }
        Sound.Play("zap", body.transform.position, false, true, null);
        if (CyberneticsUIController.IsOpen) CyberneticsUIController.Instance?.RebuildContent();
        ProstheticsPlugin.Log?.LogInfo("[Relic] seated — DeusEstMachina granted");
    }
}

/// <summary>
/// Relic-chip eligibility for the escape ending: every read of `WorldGeneration.unchipped` inside
/// EndLabScript's ScientistCutscene is swapped for "unchipped OR a relic is seated", so a relic
/// wearer takes the chipless branch of that cutscene.
/// </summary>
[HarmonyPatch]
internal static class RelicEscapeEndingPatch
{
    static System.Reflection.MethodBase TargetMethod()
    {
        // ScientistCutscene is a coroutine. Its body runs in MoveNext of a non-public nested type
        // whose name starts with the method name.
        foreach (var t in typeof(EndLabScript).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
            if (t.Name.StartsWith("<ScientistCutscene>")) return HarmonyLib.AccessTools.Method(t, "MoveNext");
        return null;
    }
    public static bool UnchippedOrRelic()
    {
        // With no camera or body the relic half is false, so only the world flag counts.
        return WorldGeneration.unchipped || RelicChipInstall.AlreadyInstalled(PlayerCamera.main?.body);
    }
    static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        // The getter and UnchippedOrRelic are both static, take no arguments and return bool, so
        // swapping the call operand leaves the IL stack unchanged.
        var getter = HarmonyLib.AccessTools.PropertyGetter(typeof(WorldGeneration), "unchipped");   // static bool WorldGeneration.unchipped
        var helper = HarmonyLib.AccessTools.Method(typeof(RelicEscapeEndingPatch), nameof(UnchippedOrRelic));
        int swapped = 0;
        foreach (var ci in instructions)
        {
            // Every read is swapped, not just the first, so all branches of the cutscene agree.
            if (getter != null && ci.Calls(getter)) { ci.operand = helper; swapped++; }
            yield return ci;
        }
        if (swapped == 0) ProstheticsPlugin.Log?.LogWarning("[RelicEscape] ScientistCutscene no longer reads WorldGeneration.unchipped — relic escape inactive");
    }
}

/// <summary>
/// Relic Chip summon: one press — black screen for ~1.5 s, then a servitor (surgery machine) and a
/// looted drill pod stand 3 tiles from the player on a platform laid on the floor, and the black
/// lifts. One cooldown = two biome layers entered (read via WorldGeneration.biomeDepth).
/// Inert on MP clients (server-only gameplay).
/// </summary>
internal static class RelicSummon
{
    public const string HotbarId = "relic_summon";
    // ---------------------------------------------------------------- cooldown

    private static int _lastDepth = int.MinValue;   // WorldGeneration.biomeDepth at last summon
    private const int LayerInterval = 2;
    public static int LayersRemaining
    {
        get
        {
            // int.MinValue marks no summon this run, which means no cooldown.
            if (_lastDepth == int.MinValue) return 0;
            // After a summon at depth 3, one layer remains at depth 4 and none at depth 5.
            // Cooldown01 then shows 0.5 and 0.
            int delta = Depth - _lastDepth;
            if (delta < 0) return 0;   // defensive: a never-descending depth value must never strand the cooldown
            return Mathf.Clamp(LayerInterval - delta, 0, LayerInterval);
        }
    }
    public static float Cooldown01(Body body) => LayersRemaining / (float)LayerInterval;

    // Hotbar slot: present while a relic chip is seated in the body's brain chip.
    public static void RegisterHotbar()
    {
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef
        {
            id = HotbarId,
            icon = RelicChip.ChipSprite,
            isPresent = body => RelicChipInstall.AlreadyInstalled(body),
            activate = body => TryActivate(body),
            isActive = body => false,                    // one-shot with zero duration — no held/pulsing state
            cooldown = Cooldown01,
            safeRemove = true,
        });
    }
    /// <summary>
    /// These statics outlive a run, so the cooldown stamp and the busy flag are both cleared at
    /// each run start.
    /// </summary>
    public static void ResetForNewRun() { _lastDepth = int.MinValue; _busy = false; }

    // ---------------------------------------------------------------- use

    private static bool _busy;

    private static int Depth => WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;

    /// <summary>No outcome = no cooldown burn: MP client, no world, generating, cutscene, busy, cooldown or no room.</summary>
    public static bool TryActivate(Body body)
    {
        // _busy holds from the press until the black lifts, so a second press in that window does
        // nothing.
        if (body == null || _busy) return false;
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) { PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_relic_won_t_answer_here"), false); return false; }

        var world = WorldGeneration.world;
        if (world == null || world.generatingWorld || world.cutsceneActive) return false;

        int remaining = LayersRemaining;
        if (remaining > 0)
        {
            PlayerCamera.main?.DoAlert(remaining == 1 ? ModLocale.T("alert.relic_recovering_one") : ModLocale.T("alert.relic_recovering_two"), false);
            return false;
        }

        // Both refusals return false, so the chip's condition and the cooldown stay untouched.
        if (!TryPlan(body, out Plan plan))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.there_s_no_room_for_anything"), false);
            return false;
        }

        // StartCoroutine runs Summon up to its first yield at once, so _busy and the cooldown
        // stamp are set before this returns true.
        ProstheticsPlugin.Instance.StartCoroutine(Summon(body, plan));
        return true; 
    }
    private struct Plan { public int dir; public float floorY, servNearX, servW, servH, podW, podH; }
    private const float BlackSeconds = 1.5f;
    private const float GapToServitor = 3f;   // design: "3 tiles from the player"
    private const float PocketPad = 1f;
    private const float VerticalTry = 8f;     // floor tries: same height, then ±8 tiles
    private const float EdgeMargin = 4f;      // keep the whole pocket off the world boundary (both sides)
    private const ushort Air = 0, FloorBlock = 3, Infinirock = 14;
    private static bool TryPlan(Body body, out Plan plan)
    {
        plan = default;
        WorldGeneration world = WorldGeneration.world;
        // A missing pod prefab fails the plan and shows the no-room alert.
        GameObject podPrefab = Resources.Load<GameObject>("drillpod");
        if (podPrefab == null) return false;
        Vector2 podSize = RendererSize(podPrefab);
        // Without the servitor sprite, a 7x6 footprint is assumed.
        Vector2 servSize = SurgeryMachine.SleepSprite != null
            ? (Vector2)SurgeryMachine.SleepSprite.bounds.size * 1f
            : new Vector2(7f, 6f);

        Vector2 origin = (Vector2)body.transform.position;

        // Floor height is taken from the Ground hit up to 6 units below the player.
        RaycastHit2D ray = Physics2D.Raycast(origin, Vector2.down, 6f, LayerMask.GetMask("Ground"));
        float acceptedY = ray ? ray.point.y : origin.y - BlackSeconds;

        // The side the player faces is tried first, then the other side.
        int dir = body.isRight ? 1 : -1;
        float footprint = servSize.x + podSize.x;
        float height = Mathf.Max(servSize.y, podSize.y);
        // Limits are symmetric about 0. With halfWidth 100, the pocket must stay within x of plus
        // or minus 96.
        float xMin = world.halfWidth - EdgeMargin, yMin = world.halfHeight - EdgeMargin;

        foreach (int d in new[] { dir, -dir })
        {
            // Each side tries the same height, then 8 above, then 8 below. That makes six
            // candidates, and the first fit wins.
            foreach (float climb in new[] { 0f, VerticalTry, -VerticalTry })
            {
                // Player at x 10 facing right, servitor 7 wide, pod 4 wide: the servitor edge is
                // at 13, the pod's far edge at 24, and the padded pocket spans 12 to 25.
                float servNearDist = origin.x + d * GapToServitor;
                float servFarDist = servNearDist + d * footprint;
                float floorY = acceptedY + climb;
                float xMinDist = Mathf.Min(servNearDist, servFarDist) - PocketPad;
                float xMaxDist = Mathf.Max(servNearDist, servFarDist) + PocketPad;
                float ceiling = floorY + height + PocketPad;
                // World-size contained in every axis.
                if (xMinDist < -xMin || xMaxDist > xMin) continue;
                if (floorY - PocketPad < -yMin || ceiling > yMin) continue;
                plan = new Plan { dir = d, floorY = floorY, servNearX = servNearDist, servW = servSize.x, servH = servSize.y, podW = podSize.x, podH = podSize.y };
                return true;
            }
        }
        return false;   // the relic is NOT spent
    }

    // Size in world units of all sprite renderers under the prefab, scaled by each one's lossyScale.
    private static Vector2 RendererSize(GameObject prefab)
    {
        // Inactive children count too, so a hidden part still widens the footprint.
        var sprs = prefab.GetComponentsInChildren<SpriteRenderer>(true);
        if (sprs.Length == 0) return new Vector2(4f, 6f);
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        foreach (var s in sprs)
        {
            if (s.sprite == null) continue;
            Bounds sb = s.sprite.bounds;
            Vector3 ls = s.transform.lossyScale;
            // Offsets are taken relative to the prefab root and scales are made absolute, so
            // mirrored parts still add positive size.
            Bounds local = new Bounds(s.transform.position - prefab.transform.position + sb.center,
                                      Vector3.Scale(sb.size, new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), 1f)));
            if (!any) { b = local; any = true; } else b.Encapsulate(local);
        }
        return any ? (Vector2)b.size : new Vector2(4f, 6f);
    }

    private static System.Collections.IEnumerator Summon(Body body, Plan plan)
    {
        _busy = true;
        GlobalDark dark = GlobalDark.main;
        if (dark != null) { dark.SetDarkAmount(1f); dark.SetStayDark(true); dark.Darken(); }   // held black
        Sound.Play("drillpoduse", UnityEngine.Vector2.zero, true, false, null, 1f, 1f, true, false);

        // A throw in Place is logged and the sequence carries on, so the black still lifts and
        // _busy is cleared.
        try { Place(plan); }
        catch (Exception e) { ProstheticsPlugin.Log?.LogError("[RelicSummon] placement failed: " + e); }
        // The cooldown is stamped whether or not placement succeeded.
        _lastDepth = Depth;   // layers descended

        // This is a realtime wait, so a timeScale of 0 does not stretch the black.
        yield return new WaitForSecondsRealtime(BlackSeconds);
        if (dark != null) dark.SetStayDark(false);
        _busy = false;
    }

    private static void Place(Plan plan)
    {
        WorldGeneration world = WorldGeneration.world;
        // Everything is derived from the planned anchor, not the player's feet.
        float servNear = plan.servNearX;
        // Recomputes TryPlan's pocket from the stored plan. Both formulas must stay identical, or
        // the carved pocket drifts away from the one that was checked.
        float servFar = servNear + plan.dir * (plan.servW + plan.podW);
        float xMinDist = Mathf.Min(servNear, servFar) - PocketPad;
        float xMaxDist = Mathf.Max(servNear, servFar) + PocketPad;
        float ceiling = plan.floorY + Mathf.Max(plan.servH, plan.podH) + PocketPad;

        // The row one unit below floorY is the platform row; every row above it up to the ceiling
        // is carved.
        Vector2Int min = world.WorldToBlockPos(new Vector2(xMinDist, plan.floorY - 1f));
        Vector2Int max = world.WorldToBlockPos(new Vector2(xMaxDist, ceiling));

        var pocketChunks = new HashSet<Vector2Int>();
        for (int x = min.x; x <= max.x; ++x)
            for (int y = min.y; y <= max.y; ++y)
            {
                var p = new Vector2Int(x, y);
                // Infinirock is never altered, in either the floor row or the carved rows.
                if (world.GetBlock(p) == Infinirock) continue;
                ushort id = y == min.y ? FloorBlock : Air;   // existing floor kept; blocks carved clean
                if (y == min.y && world.GetBlock(p) != Air) continue;   // keep the existing floor intact
                // NoUpdate defers chunk refreshes; each touched chunk is refreshed once after the
                // loop.
                world.SetBlockNoUpdate(p, id);
                pocketChunks.Add(new Vector2Int(x / WorldGeneration.CHUNKSIZE, y / WorldGeneration.CHUNKSIZE));
            }
        foreach (var c in pocketChunks)
            world.UpdateChunkClosest(new Vector2Int(c.x * WorldGeneration.CHUNKSIZE, c.y * WorldGeneration.CHUNKSIZE));

        // Machines on the platform: servitor nearer the player.
        float servX = servNear + plan.dir * (plan.servW * 0.5f);
        GameObject servitor = ProstheticsSpawn.Create("surgery_machine", new Vector2(servX, plan.floorY + plan.servH * 0.5f), 0f);
        // Abs keeps the flip pointing left even if the prefab's scale is already negative.
        if (servitor != null && plan.dir < 0) { var ls = servitor.transform.localScale; servitor.transform.localScale = new Vector3(-Mathf.Abs(ls.x), ls.y, ls.z); }   // face the player (right side = vanilla)
        // The pod's lowest renderer point is set onto the platform floor.
        float podX = servNear + plan.dir * (plan.servW + plan.podW * 0.5f);
        GameObject pod = Utils.Create("drillpod", new Vector2(podX, plan.floorY), 0f);
        if (pod != null)
        {
            float lowest = LowestRendererY(pod);
            // Shifting by floorY minus lowest puts the lowest sprite edge exactly on floorY,
            // whatever the prefab's pivot.
            pod.transform.position += new Vector3(0f, plan.floorY - lowest, 0f);
            WireToServitor(pod);
        }
        ProstheticsPlugin.Log?.LogInfo($"[RelicSummon] servitor + drill pod placed at x={servX:0.0}/{podX:0.0} y={plan.floorY:0.0}");
    }

    private static float LowestRendererY(GameObject go)
    {
        float lowest = float.MaxValue;
        foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>(true))
            if (sr.sprite != null) lowest = Mathf.Min(lowest, sr.bounds.min.y);
        return lowest == float.MaxValue ? go.transform.position.y : lowest;   // no renderers: leave the pod as-is
    }

    // The pod loses its own use/setup step: UsableObject destroyed, DrillPod disabled, and its
    // description replaced.
    private static void WireToServitor(GameObject pod)
    {
        UsableObject use = pod.GetComponent<UsableObject>();
        if (use != null) UnityEngine.Object.Destroy(use);
        DrillPod drill = pod.GetComponent<DrillPod>();
        if (drill != null) drill.enabled = false;
        BuildingEntity entity = pod.GetComponent<BuildingEntity>();
        if (entity != null)
        {
            entity.skipDescriptionSet = true;   // skip SetFullDescription, which would re-add the 'set up' prompt
            entity.description = ModLocale.Get("buildings", "relic_summon_poddsc");
        }
    }

    // ---------------------------------------------------------------- save/load

    // Stores the biome layer depth of the last summon.
    public static void AppendSaveLines(Body body, List<string> lines)
    {
        if (_lastDepth == int.MinValue) return;   // never summoned: nothing to save
        // Saved as two lines: the marker, then the depth as an integer.
        lines.Add("--RELICSUMMON--");
        lines.Add(_lastDepth.ToString());
    }

    public static void ApplyLoadLines(Body body, string[] lines)
    {
        if (lines == null) return;
        // The marker must have a line after it. The first parseable pair wins, and no match leaves
        // _lastDepth unchanged.
        for (int i = 0; i < lines.Length - 1; i++)
        {
            if (lines[i] != null && lines[i].Trim() == "--RELICSUMMON--" &&
                int.TryParse(lines[i + 1].Trim(), out int v)) { _lastDepth = v; return; }
        }
    }
}

/// <summary>ResetForNewRun trigger at the start of a run.</summary>
[HarmonyPatch(typeof(PreRunScript), "Start")]
internal static class RelicSummonRunResetPatch
{
    static void Postfix() => RelicSummon.ResetForNewRun();
}
