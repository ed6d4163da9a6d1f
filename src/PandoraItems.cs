using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CUCoreLib.Registries;
using CUCoreLib.Data;

// ===================================================================================
// Pandora items:
//
//   • Cerebral Soup — drinkable; refreshes hydration and food, with mild sickness,
//     unhappiness and prion exposure.
//   • Cerebral Connectome (valuePerLiter 400, injectable, unobtainable) — works only when
//     injected into the head: grants INT levels; every 50 mL per syringe session is an
//     overdose (5 brain damage, a recipe, a Deus Est Machina restore attempt).
//   • Pandora's Box — visions with a sickness/brain cost, recharging over loops; the
//     second vision spends the box.
// ===================================================================================

// ---------------------------------------------------------------- Cerebral Soup liquids

internal static class PandoraLiquids
{
    public const string SoupId = "cerebralsoup";
    public const string ConnectomeId = "neuralconnectomes";

    /// <summary>valuePerLiter for Cerebral Connectome.</summary>
    public const float ConnectomeValuePerLiter = 400f;

    /// <summary>
    /// Converts 0–255 channels to 0–1 with full alpha.
    /// </summary>
    static Color Hex(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

    public static void Register()
    {
        // If registration throws, the failure is logged and PrionCure.Install is skipped.
        try
        {
            LiquidRegistry.Register(SoupId, new CustomLiquidInfo
            {
                name = ModLocale.Get("main", "cerebral_soup"),
                description = ModLocale.Get("main", "cerebral_soupdsc"),
                color = Hex(145, 145, 126),                    // grey
                valuePerLiter = 10f,
                injectable = false,
                healthUsable = false,
                onDrink = (ml, b) => CerebralSoupDrink.Apply(ml, b)
            });

            // Drinking connectome applies the soup's drink effect. Its own effect runs only
            // through onHealthUse.
            LiquidRegistry.Register(ConnectomeId, new CustomLiquidInfo
            {
                name = ModLocale.Get("main", "neural_connectomes"),
                description = ModLocale.Get("main", "neural_connectomesdsc"),
                color = Hex(60, 0, 255),                       // blue
                valuePerLiter = ConnectomeValuePerLiter,
                injectable = true,                             // syringe
                healthUsable = false,
                unobtainable = true,
                injectionSickness = 0f,
                onHealthUse = (ml, limb) => ConnectomeInjection.Apply(ml, limb),
                onDrink = (ml, b) => CerebralSoupDrink.Apply(ml, b)
            });

            ProstheticsPlugin.Log?.LogInfo(
                $"[Pandora] liquids registered: {SoupId} (0/L), {ConnectomeId} ({ConnectomeValuePerLiter}/L)");

            PrionCure.Install();
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning($"[Pandora] liquid registration failed: {e.GetType().Name}: {e.Message}");
        }
    }
}

// ----------------------------------------------- Soup drink effect

/// <summary>
/// Drinking the soup refreshes water and food and inflicts mild sickness, unhappiness and
/// prion exposure — no direct brain damage.
/// </summary>
internal static class CerebralSoupDrink
{
    public const float SicknessPerMl = 0.02f;
    public const float UnhappyPerMl  = 0.02f;
    public const float DrinkPerLitre = 50f;
    public const float FoodPerLitre = 50f;
    public const float WeightPerLitre = 4f;

    public static void Apply(float ml, Body body)
    {
        if (body == null || ml <= 0f) return;

        // Per-millilitre and per-litre rates are mixed. For example, 250 mL gives 0.25 L, so 12.5
        // drink, 12.5 food, 1 weight, 5 sickness and −5 happiness.
        float l = ml * 0.001f;
        body.Drink(l * DrinkPerLitre);
        body.Eat(l * FoodPerLitre, l * WeightPerLitre, 0);
        Vitals.Apply(body, 0f, ml * SicknessPerMl, 0f, -(ml * UnhappyPerMl), 0f, 0f);
        body.talker.EatBad();
        PrionDisease.Infect(body);
        ProstheticsPlugin.Log?.LogInfo($"[Soup] drank {ml:0.#} mL → prion exposure, no direct brain damage");
    }
}

// ----------------------------------------- Connectome injection + overdose

/// <summary>
/// Cerebral Connectome injected into the head grants INT levels; into any other limb it
/// only causes sickness and unhappiness. Every full 50 mL within one syringe session is an
/// overdose.
/// </summary>
internal static class ConnectomeInjection
{
    /// <summary>INT levels granted per 10 mL injected into the head, as a fraction of the
    /// body's INT range (maxINT − minINT).</summary>
    public const float LevelFractionPer10ml = 0.12f;

    /// <summary>Overdose threshold per session and its brain damage.</summary>
    public const float OverdoseThresholdMl = 50f;
    public const float OverdoseBrainDamage = 5f;

    public const float WrongLimbSicknessPerMl = 0.3f;
    public const float WrongLimbUnhappyPerMl = 0.2f;

    private static float _sessionMl;
    private static int _overdosesFired;

    public static void BeginSession()
    {
        _sessionMl = 0f;        // new syringe session — the dose count resets
        _overdosesFired = 0;
    }

    public static void Apply(float ml, Limb limb)
    {
        Body body = limb != null ? limb.body : null;
        if (body == null || ml <= 0f) return;

        // A non-head dose never adds to the session total, so it never counts toward an overdose.
        if (!limb.isHead)
        {
            Vitals.Apply(body, 0f, ml * WrongLimbSicknessPerMl, 0f, -(ml * WrongLimbUnhappyPerMl), 0f, 0f);
            ProstheticsPlugin.Log?.LogInfo($"[Connectomes] {ml:0.#} mL into a non-head limb — sickness only");
            return;
        }

        if (body.skills == null) return;

        // The INT range is clamped at 0. For example, a range of 10 with 25 mL gives 25/10 × 0.12
        // × 10 = 3 levels.
        float headLevels = Mathf.Max(0f, body.skills.maxINT - body.skills.minINT);
        float intLevels = ml / 10f * LevelFractionPer10ml * headLevels;
        if (intLevels > 0f) Vitals.Apply(body, 0f, 0f, 0f, 0f, intLevels, 0f);
        _sessionMl += ml;
        ProstheticsPlugin.Log?.LogInfo(
            $"[Connectomes] +{ml:0.#} mL (session {_sessionMl:0.#} mL) → {intLevels:0.#} int xp");

        // One overdose per threshold crossed this session.
        int totalToFire = Mathf.FloorToInt(_sessionMl / OverdoseThresholdMl);
        // A loop, not an if, so a single large dose that crosses several thresholds fires each
        // overdose.
        while (_overdosesFired < totalToFire)
        {
            _overdosesFired++;
            Overdose(body);
        }
    }

    private static void Overdose(Body body)
    {
        // A negative first argument is brain damage.
        Vitals.Apply(body, -OverdoseBrainDamage, 0f, 0f, 0f, 0f, 0f);
        GallanixMPBridge.RouteBodyFx(body, BodyFx.LobotomyFlash);

        CerebralExtractorRecipe.GrantRandomRecipe();
        DeusEstMachina.TryRestore(body, ModLocale.T("alert.deus_acknowledges"), $"connectome overdose");
        ProstheticsPlugin.Log?.LogInfo(
            $"[Connectomes] OVERDOSE #{_overdosesFired} at {_sessionMl:0.#} mL (-{OverdoseBrainDamage} brain)");
    }
}

// Value of the cerebral extractor and the Pandora's Box: base value plus the worth of the
// liquids inside, capped at 50.
[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.GetValue))]
static class ContentsNotConditionValuePatch
{
    static bool Prefix(ItemInfo __instance, Item item, ref int __result)
    {
        // Returning true leaves every other item to the stock value.
        if (item == null || __instance == null) return true;
        if (item.id != "cerebral_extractor" && item.id != "pandora_box") return true;

        float v = __instance.value;
        var stack = item.GetComponent<WaterContainerItem>();
        if (stack != null && stack.stack != null)
        {
            float contents = 0f;
            foreach (var ls in stack.stack)
            {
                if (ls == null) continue;
                if (Liquids.Registry != null && Liquids.Registry.TryGetValue(ls.liquidId, out LiquidType lt) && lt != null)
                    contents += ls.amount * 0.001f * lt.valuePerLiter;
            }

            // Only the contents are capped. At 400/L, 125 mL of connectome already reaches the 50
            // cap. The base value is added uncapped.
            v += Mathf.Min(contents, 50f);
        }

        __result = Mathf.RoundToInt(v);
        return false;
    }
}

// Session opener: starting a syringe minigame begins a new connectome dose session.
[HarmonyPatch(typeof(MinigameBase), nameof(MinigameBase.StartMinigame))]
static class ConnectomeInjectionSessionPatch
{
    static void Prefix(MinigameBase __instance, Minigame minigame)
    {
        if (__instance == null || __instance.currentMinigame != null) return; // a minigame is already running — keep the session
        if (minigame is SyringeMinigame) ConnectomeInjection.BeginSession();
    }
}

// ============================================================ Pandora's Box — uses

/// <summary>
/// Per-body vision state for the Box.
/// </summary>
internal class PandoraVisionState : MonoBehaviour
{
    /// <summary>Visions since the box was last spent.</summary>
    public int visions;
    /// <summary>Loop at the last vision; -1 = never.</summary>
    public int lastLoop = -1;
}

internal static class PandoraVision
{
    public const int MaxVisions = 2;
    public const int LoopsPerCharge = 2;
    public const float SicknessCost = 5f;
    public const float BrainCost = 3f;
    private const float VisionLineDelay = 6.2f;
    static string VisionLine => ModLocale.T("pandora.vision");
    static string DuneVisionLine => ModLocale.T("pandora.vision_dune");
    static string UnchargedLine => ModLocale.T("pandora.uncharged");

    public static PandoraVisionState Get(Body b)
        => b != null ? b.GetComponent<PandoraVisionState>() : null;

    static PandoraVisionState Ensure(Body b)
        => b.GetComponent<PandoraVisionState>() ?? b.gameObject.AddComponent<PandoraVisionState>();

    /// <summary>
    /// Without a world, the loop is taken as 1.
    /// </summary>
    static int CurrentLoop()
        => WorldGeneration.world != null ? StructureRarityPatch.CurrentLoop(WorldGeneration.world) : 1;

    /// <summary>0 = charged and ready.</summary>
    public static int LoopsUntilCharged(PandoraVisionState st)
    {
        if (st == null || st.lastLoop < 0) return 0;
        // For example, lastLoop 3 at loop 4 gives 1 loop to wait, and at loop 5 it gives 0.
        return Mathf.Max(0, st.lastLoop + LoopsPerCharge - CurrentLoop());
    }

    /// <summary>Uses the Box: uncharged, the body only says so; charged, it grants a vision
    /// at a sickness and brain cost and the servitor promise. The last vision spends the
    /// Box.</summary>
    public static void Use(Body body, Item box)
    {
        if (body == null || box == null) return;
        // Clients never change vision state themselves.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;

        var st = Ensure(body);
        // An uncharged use changes no state and has no cost.
        if (LoopsUntilCharged(st) > 0)
        {
            GallanixMPBridge.SayOwn(body, UnchargedLine, announce: true);
            return;
        }

        st.visions++;
        // Stamped on every vision, the first included, so the second vision needs LoopsPerCharge
        // loops to pass.
        st.lastLoop = CurrentLoop();
        body.sicknessAmount += SicknessCost;
        body.brainHealth -= BrainCost;
        GallanixMPBridge.RouteBodyFx(body, BodyFx.LobotomyFlash);
        SayAfter(body, CharacterVoice.Pick(body, VisionLine, DuneVisionLine, null), VisionLineDelay);
        ServitorPromise.Grant();
        ProstheticsPlugin.Log?.LogInfo($"[Pandora] vision {st.visions}/{MaxVisions} on {body.name} (loop {st.lastLoop})");

        // The count is reset before crumbling, so the synced state after a spent box reads 0.
        if (st.visions >= MaxVisions)
        {
            // Visions reset: the box crumbles.
            st.visions = 0;
            Crumble(body, box);
        }
        GallanixMPBridge.SendPandoraVisionState(body);
    }

    public static void SayAfter(Body body, string line, float delay)
    {
        ProstheticsPlugin p = ProstheticsPlugin.Instance;
        // A coroutine cannot start on an inactive plugin, so the line is said at once instead.
        if (p == null || !p.isActiveAndEnabled)
        {
            GallanixMPBridge.SayOwn(body, line, announce: true);
            return;
        }
        p.StartCoroutine(SayAfterCo(body, line, delay));
    }

    static System.Collections.IEnumerator SayAfterCo(Body body, string line, float delay)
    {
        // Real time, so the delay holds while the game is paused.
        yield return new WaitForSecondsRealtime(delay);
        // The body may have died or been destroyed during the delay.
        if (body != null && body.alive)
            GallanixMPBridge.SayOwn(body, line, announce: true);
    }

    // The Box is spent: sound + effect, then the item is removed from play.
    static void Crumble(Body body, Item box)
    {
        Vector3 at = box.transform.position;
        Sound.Play("scrapmetal", at, false, true, null, 1f, 0.6f, false, false);
        GallanixMPBridge.RouteBodyFx(body, BodyFx.PandoraBoxSpent);

        // The network removal goes out before the local drop and destroy.
        GallanixMPBridge.SendDestroyItemAndUnregisterLocal(box);
        if (GallanixMPBridge.IsBodyLocal(body)) body.DropItem(box); // unequip it if carried
        Object.Destroy(box.gameObject);
        ProstheticsPlugin.Log?.LogInfo("[Pandora] box spent after its last vision");
    }

    // ------------------------------------------------ state sync

    /// <summary>Applies a received or loaded vision state to the body.</summary>
    public static void RemoteApplyState(Body body, int visions, int lastLoop)
    {
        if (body == null) return;
        var st = Ensure(body);
        // Clamped to 0 or 1: reaching MaxVisions spends the box and resets the count, so a stored
        // count is never 2.
        st.visions = Mathf.Clamp(visions, 0, MaxVisions - 1);
        st.lastLoop = lastLoop;
    }

    // ------------------------------------------------ save surface

    /// <summary>The Box's charge line for the local player's body.</summary>
    public static string ChargeLine()
    {
        var st = Get(PlayerCamera.main != null ? PlayerCamera.main.body : null);
        // This is the number of visions left before the box crumbles, not the number used.
        int used = MaxVisions - (st != null ? st.visions : 0);
        int wait = LoopsUntilCharged(st);
        return wait > 0
            ? ModLocale.F(wait == 1 ? "pandora.charge_dormant_one" : "pandora.charge_dormant", used, MaxVisions, wait)
            : ModLocale.F("pandora.charge_humming", used, MaxVisions);
    }

    /// <summary>Save lines: "--PANDORA--" then "{visions}:{lastLoop}". Nothing is written
    /// for a body that never used the Box.</summary>
    public static void AppendSaveLines(Body body, System.Collections.Generic.List<string> lines)
    {
        var st = Get(body);
        // lastLoop -1 marks a body that never used the box.
        if (st == null || st.lastLoop < 0) return; // never used — nothing to carry
        lines.Add("--PANDORA--");
        lines.Add(string.Format("{0}:{1}", st.visions, st.lastLoop));
    }

    public static void ApplyLoadLines(Body body, string[] lines)
    {
        if (body == null || lines == null) return;
        int i = -1;
        for (int j = 0; j < lines.Length; j++)
        {
            if (lines[j] != null && lines[j].Trim() == "--PANDORA--") { i = j; break; }
        }
        // Only the first marker is read, and it needs a following line.
        if (i < 0 || i + 1 >= lines.Length) return;
        string[] parts = lines[i + 1].Trim().Split(':');
        // A malformed line leaves the state as it was.
        if (parts.Length < 2 || !int.TryParse(parts[0], out int visions)
            || !int.TryParse(parts[1], out int lastLoop)) return;
        RemoteApplyState(body, visions, lastLoop);
        ProstheticsPlugin.Log?.LogInfo($"[Pandora] vision state restored: visions={visions} lastLoop={lastLoop}");
        // The loaded state is rebroadcast so other peers match it.
        GallanixMPBridge.SendPandoraVisionState(body);
    }
}

/// <summary>
/// Servitor's promise — a PlayerPrefs flag, granted by a Pandora vision and consumed
/// when it is used up.
/// </summary>
internal static class ServitorPromise
{
    public const string StructureId = "prosthetics_augmentstorage";
    public const int JungleDepth = 4;

    private const string Key = "prosthetics.servitor.promise";

    /// <summary>
    /// PlayerPrefs persist on the machine across runs and outside the save file. Any read error
    /// counts as no promise.
    /// </summary>
    public static bool Held
    {
        get
        {
            try { return PlayerPrefs.GetInt(Key, 0) != 0; }
            catch { return false; }
        }
    }

    public static void Grant()
    {
        try { PlayerPrefs.SetInt(Key, 1); PlayerPrefs.Save(); }
        catch { }
    }

    public static void Consume()
    {
        try { PlayerPrefs.SetInt(Key, 0); PlayerPrefs.Save(); }
        catch { }
    }
}
