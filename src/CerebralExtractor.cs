/*
 * Registers a liquid-container item that fills with "cerebralsoup" from dead heads, turns a full
 * load into "neuralconnectomes" after a delay, and injects that through a syringe minigame. Using
 * it on a limb injects, enters a self-extraction pose or starts extraction from another player's
 * corpse head; using it in hand looks for the nearest dead trader, then a dead player corpse,
 * within reach of the hand. Deposits update the sprite, are batched to the network on clients and
 * trigger refining off-client, where a CerebralRefining marker keeps one refine running per item.
 * How much can still be taken from each corpse is held in a BrainExtractionBudget component on it.
 * Harmony patches register the item during item setup, keep its sprite in sync, skip the gun menu,
 * satisfy GunScript lookups in Body.HandleVisuals, drop the item from "gun" tag searches and force
 * the look position during extraction channels.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

internal static class CerebralExtractor
{
    /// <summary>
    /// Serves as the registry key, the item.id value every patch below compares against, and the
    /// asset folder name under prosthetics/tools.
    /// </summary>
    public const string Id = "cerebral_extractor";
    /// <summary>
    /// Refining starts once soup reaches Capacity minus 0.01, and refining then fills exactly
    /// Capacity of the refined liquid; injection delivers the minigame multiplier times this
    /// amount.
    /// </summary>
    public const float Capacity = 100f;
    public const int BaseValue = 35;
    /// <summary>
    /// Pixels per world unit for both sprites; TipReach divides the sprite width by it to get world
    /// units.
    /// </summary>
    public const float SpritePpu = 8f;
    public const float SlotRotation = -90f;
    /// <summary>
    /// A trader counts as dead for FindDeadTrader when its BuildingEntity health is below this
    /// value.
    /// </summary>
    public const float DeadThreshold = 200f;
    public const float SlowFactor = 3f;
    /// <summary>
    /// With SlowFactor 3 this works out to 1 - 1/3, about 0.667.
    /// </summary>
    public const float SuckingSlowdown = 1f - 1f / SlowFactor;
    public const float ConvertDelaySeconds = 1f;
    public const float DefaultYield = 50f;

    /// <summary>
    /// Used three ways here: skin damage on a harvested corpse head, the starting budget of a
    /// player corpse, and the self-extraction bank.
    /// </summary>
    public const float PlayerYield = 75f;

    public const float SuicideBankFraction = 0.75f;

    /// <summary>
    /// Normalized pivot shared by both sprites; TipReach treats 1 - x as the fraction of sprite
    /// width that lies beyond the grip.
    /// </summary>
    public static readonly Vector2 GripPivot = new Vector2(0.3689f, 0.3862f);
    /// <summary>
    /// Keyed by TraderScript.character; YieldFor falls back to DefaultYield for any other index.
    /// </summary>
    public static readonly Dictionary<int, float> YieldByCharacter = new Dictionary<int, float>
    {
        { 0, 55f }, { 1, 60f }, { 2, 45f }
    };

    /// <summary>
    /// Example: a 32-pixel-wide sprite gives (1 - 0.3689) * (32 / 8) ≈ 2.52 world units; before the
    /// empty sprite loads the reach is a flat 3.
    /// </summary>
    public static float TipReach =>
        EmptySprite != null ? (1f - GripPivot.x) * (EmptySprite.rect.width / SpritePpu) : 3f;

    public static float ExtractRange => TipReach;

    /// <summary>
    /// Extends 1.5 units past the extraction range, so it is always larger than ExtractRange.
    /// </summary>
    public static float LeashRange => TipReach + 1.5f;

    /// <summary>
    /// Reduces head skin by PlayerYield and muscle by DefaultYield, clamped at zero, then
    /// dismembers through the bridge; an already dismembered or missing head is left alone, so a
    /// repeated call does not amputate twice.
    /// </summary>
    public static void ApplyCorpseExtractionLocal(Body body)
    {
        Limb head = HeadLimbOf(body);
        if (head == null || head.dismembered) return;
        head.skinHealth = Mathf.Max(0f, head.skinHealth - PlayerYield);
        head.muscleHealth = Mathf.Max(0f, head.muscleHealth - DefaultYield);
        GallanixMPBridge.DismemberLimb(head);
        ProstheticsPlugin.Log?.LogInfo("[Extractor] dead player's head harvested and amputated");
    }

    /// <summary>
    /// Both stay null when their PNG is missing, which makes RefreshSprite do nothing.
    /// </summary>
    public static Sprite EmptySprite;
    public static Sprite ReadySprite;
    /// <summary>
    /// Both paths are null until Initialize sets _soundDir.
    /// </summary>
    public static string SuckingPath => _soundDir == null ? null : Path.Combine(_soundDir, "sucking.ogg");
    public static string CompletePath => _soundDir == null ? null : Path.Combine(_soundDir, "complete.ogg");

    /// <summary>
    /// Returns null with a warning when the file is absent; otherwise LoadImage replaces the
    /// initial 2x2 texture size with the image's, and point filtering keeps pixels unblended when
    /// scaled.
    /// </summary>
    static Sprite LoadSprite(string dir, string file, float ppu)
    {
        string path = Path.Combine(dir, file);
        if (!File.Exists(path))
        {
            ProstheticsPlugin.Log?.LogWarning($"CerebralExtractor: sprite missing at {path}");
            return null;
        }
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
        tex.filterMode = FilterMode.Point;
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), GripPivot, ppu);
    }

    /// <summary>
    /// RegisterItem passes whatever EmptySprite holds at the time, so the sprites need to be loaded
    /// by this call first for the registered icon to be set.
    /// </summary>
    public static void Initialize(string dllDir)
    {
        string baseDir = Path.Combine(Path.Combine(dllDir, "prosthetics"), Path.Combine("tools", Id));
        EmptySprite = LoadSprite(baseDir, "extractor_empty.png", SpritePpu);
        ReadySprite = LoadSprite(baseDir, "extractor_ready.png", SpritePpu);
        _soundDir = Path.Combine(baseDir, "sounds");
        ProstheticsPlugin.Log?.LogInfo($"CerebralExtractor assets: empty={EmptySprite != null} ready={ReadySprite != null} " +
            $"sucking={File.Exists(SuckingPath ?? "")} complete={File.Exists(CompletePath ?? "")}");
    }

    /// <summary>
    /// Runs from the Item.SetupItems postfix; the container starts empty and does not fill itself.
    /// </summary>
    internal static void RegisterItem()
    {
        var info = new LiquidItemInfo
        {
            capacity = Capacity,
            autoFill = false,
            defaultContents = new List<LiquidStack>()
        };
        info.category = "custom";
        info.slotRotation = SlotRotation;
        info.usable = true;
        info.usableWithLMB = true;
        info.usableOnLimb = true;
        // Using the item on a limb goes to UseOnLimb, while plain use (set on useAction below)
        // goes to TryBeginExtraction.
        info.useLimbAction = (limb, item) => UseOnLimb(limb, item);
        info.destroyAtZeroCondition = false;
        info.combineable = false;
        info.weight = 1.1f;
        info.scaleWeightWithCondition = false;
        info.value = BaseValue;
        info.rec = new Recognition(8);
        info.useAction = (body, item) => TryBeginExtraction(body, item);
        info.fullName = ModLocale.Get("main", Id);
        info.description = ModLocale.Get("main", "cerebral_extractordsc");
        info.rotSpeed = 0;
        // CerebralExtractorNotAFirearmPatch below removes this item from "gun" tag searches on
        // bodies.
        info.tags = "gun";
        info.SetTags();

        try
        {
            // The entry stored in Item.GlobalItems is read back after registering, and
            // destroyAtZeroCondition, slot rotation and usability are reapplied there; any
            // exception is only logged, so setup goes on without the item.
            ItemRegistry.Register(Id, info, EmptySprite, 1);
            if (Item.GlobalItems != null && Item.GlobalItems.TryGetValue(Id, out var set) && set != null)
            {
                if (set.destroyAtZeroCondition)
                {
                    set.destroyAtZeroCondition = false;
                    ProstheticsPlugin.Log?.LogInfo("CerebralExtractor: re-cleared destroyAtZeroCondition after smart defaults");
                }
                set.slotRotation = SlotRotation;
                set.usable = true;
                set.usableWithLMB = true;
            }
            ProstheticsPlugin.Log?.LogInfo($"CerebralExtractor: registered '{Id}'");
        }
        catch (System.Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning($"CerebralExtractor: register failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the trader's head transform when it has one, else the trader root; a null trader yields
    /// the origin.
    /// </summary>
    public static Vector2 HeadOf(TraderScript t)
    {
        if (t == null) return Vector2.zero;
        return t.head != null ? (Vector2)t.head.position : (Vector2)t.transform.position;
    }

    /// <summary>
    /// Returns the first non-null limb flagged isHead, or null when the body or its limb array is
    /// missing.
    /// </summary>
    public static Limb HeadLimbOf(Body body)
    {
        if (body?.limbs == null) return null;
        for (int i = 0; i < body.limbs.Length; i++)
            if (body.limbs[i] != null && body.limbs[i].isHead) return body.limbs[i];
        return null;
    }

    /// <summary>
    /// Position of the held slot when handSlot indexes a non-null slot, else the body's own
    /// position.
    /// </summary>
    public static Vector2 HandOf(Body b)
    {
        if (b == null) return Vector2.zero;
        var slots = b.slots;
        if (slots != null && b.handSlot >= 0 && b.handSlot < slots.Length && slots[b.handSlot] != null)
            return slots[b.handSlot].transform.position;
        return b.transform.position;
    }

    public static WaterContainerItem Container(Item item)
    {
        return item != null && item.TryGetComponent(out WaterContainerItem c) ? c : null;
    }

    /// <summary>
    /// Any positive amount of the refined liquid counts, whatever else the container holds.
    /// </summary>
    public static bool IsRefined(Item item)
    {
        WaterContainerItem c = Container(item);
        return c != null && c.AmountOf("neuralconnectomes") > 0f;
    }

    /// <summary>
    /// Makes RefreshSprite return at once if it is reached again while a refresh is still running.
    /// </summary>
    static bool _refreshing;

    /// <summary>
    /// Picks ReadySprite when refined, else EmptySprite; the renderer is assigned only on a change,
    /// but the icon override is set on every call that passes the guards.
    /// </summary>
    public static void RefreshSprite(Item item)
    {
        if (_refreshing) return;
        if (item == null || EmptySprite == null || ReadySprite == null) return;
        SpriteRenderer r = item.GetComponent<SpriteRenderer>();
        if (r == null) return;
        _refreshing = true;
        try
        {
            Sprite want = IsRefined(item) ? ReadySprite : EmptySprite;
            if (r.sprite != want) r.sprite = want;
            CUCoreLibIconOverride.Set(item, want);
        }
        finally
        {
            _refreshing = false;
        }
    }

    static void UseOnLimb(Limb limb, Item item)
    {
        if (limb == null || item == null) return;
        // Order matters: a refined reservoir always injects. Otherwise the player's own head comes
        // before another player's corpse head; it is the player's own only when that player uses it.
        if (IsRefined(item))
        {
            TryInject(limb, item);
        }
        else if (limb.isHead && limb.body == PlayerCamera.main?.body && limb.body == GallanixMPBridge.CurrentLimbItemUser())
        {
            TrySuicideExtraction(limb, item);
        }
        else if (limb.isHead && IsHarvestableCorpseHead(limb))
        {
            // The user passed here is whoever the bridge reports as using the item;
            // TryBeginCorpseExtraction stops unless that is the local player's body.
            TryBeginCorpseExtraction(limb, item, GallanixMPBridge.CurrentLimbItemUser());
        }
        else PlayerCamera.main?.DoAlert(ModLocale.T("alert.there_s_nothing_refined_in_the"), false);
    }

    public static float SuicideBankMl => PlayerYield;

    /// <summary>
    /// Caps the bank at the space left: with 30 mL free the yield is 30, with 200 free it is 75,
    /// and with no container it is 0.
    /// </summary>
    public static float SuicideYieldFor(WaterContainerItem c) =>
        c == null ? 0f : Mathf.Min(SuicideBankMl, c.SpaceLeft);

    static void TrySuicideExtraction(Limb head, Item item)
    {
        Body body = head.body;
        if (body == null) return;
        // Only one of the three extraction channels may run at a time.
        if (CerebralExtractionChannel.Active || SuicideExtractionChannel.Active || CorpseExtractionChannel.Active) return;
        WaterContainerItem c = Container(item);
        if (c == null) return;
        // Treats a reservoir within 0.01 mL of full as full.
        if (SuicideYieldFor(c) <= 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_full"), false);
            return;
        }
        ProstheticEye eye = head.GetComponent<ProstheticEye>();
        // Only both sockets installed blocks the extraction; one empty or missing socket lets it
        // proceed.
        if (eye != null && eye.sockets != null && eye.sockets.Length >= 2
            && eye.sockets[0] != null && eye.sockets[1] != null
            && eye.sockets[0].installed && eye.sockets[1].installed)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_prosthetic_eye_is_in_the"), false);
            return;
        }
        // TryBeginExtraction checks SuicideExtractionPose.TryCommit before anything else, so the
        // next plain use of the item acts on this pose.
        SuicideExtractionPose.Enter(body, head, item);
    }

    static void TryInject(Limb limb, Item item)
    {
        if (limb == null || item == null) return;
        Body user = GallanixMPBridge.CurrentLimbItemUser();
        // A use reported for another player's body is ignored; a null user still proceeds.
        if (user != null && user != PlayerCamera.main?.body) return;
        WaterContainerItem c = Container(item);
        if (c == null) return;
        if (!IsRefined(item))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.there_s_nothing_refined_in_the"), false);
            return;
        }
        if (!limb.isHead)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.it_has_to_go_into_the"), false);
            return;
        }
        ProstheticEye eye = limb.GetComponent<ProstheticEye>();
        if (eye != null && eye.sockets != null && eye.sockets.Length >= 2
            && eye.sockets[0] != null && eye.sockets[1] != null
            && eye.sockets[0].installed && eye.sockets[1].installed)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_prosthetic_eye_is_in_the"), false);
            return;
        }
        // The callback injects multiplier times Capacity, e.g. a multiplier of 0.5 injects 50.
        MinigameBase.main.StartMinigame(
            new SyringeMinigame((float mult) => { c.Inject(limb, mult * Capacity); }, limb, c.AverageColor()),
            item);
    }

    /// <summary>
    /// Checks run in order: local player, no channel running, pending pose commit, container
    /// present, not refined, space left, then target search and budget.
    /// </summary>
    static void TryBeginExtraction(Body body, Item item)
    {
        if (body == null || item == null) return;
        if (body != PlayerCamera.main?.body) return;
        if (CerebralExtractionChannel.Active || SuicideExtractionChannel.Active || CorpseExtractionChannel.Active) return;
        if (SuicideExtractionPose.TryCommit(body, item)) return;
        WaterContainerItem c = Container(item);
        if (c == null) return;

        if (IsRefined(item))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_already_refined"), false);
            return;
        }
        if (c.SpaceLeft <= 0f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_full"), false);
            return;
        }

        // Dead traders take priority; dead player corpses are only searched when no trader is in
        // range.
        TraderScript corpse = FindDeadTrader(HandOf(body), ExtractRange);
        if (corpse == null)
        {
            Body playerCorpse = GallanixMPBridge.FindDeadPlayerBodyNear(HandOf(body), ExtractRange);
            if (playerCorpse != null)
            {
                // If the corpse has no head limb, TryBeginCorpseExtraction returns without an
                // alert.
                TryBeginCorpseExtraction(HeadLimbOf(playerCorpse), item, body);
                return;
            }
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_here_to_extract_from"), false);
            return;
        }

        // The budget is created on first use, and its remaining amount is then set from YieldFor.
        var budget = BrainExtractionBudget.For(corpse);
        if (budget == null || budget.RemainingMl <= 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.there_s_nothing_left_in_this"), false);
            return;
        }

        CerebralExtractionChannel.Begin(body, item, corpse);
    }

    /// <summary>
    /// Compares squared distances and shrinks range2 to the best match, so only strictly nearer
    /// heads replace it; a head exactly at range is excluded, and every TraderScript in the scene
    /// is scanned on each call.
    /// </summary>
    static TraderScript FindDeadTrader(Vector2 pos, float range)
    {
        TraderScript best = null;
        float range2 = range * range;
        foreach (TraderScript h in Object.FindObjectsOfType<TraderScript>())
        {
            if (h == null) continue;
            BuildingEntity b = h.GetComponent<BuildingEntity>();
            // Traders without a BuildingEntity are never treated as dead.
            if (b == null || b.health >= DeadThreshold) continue;
            float d2 = (HeadOf(h) - pos).sqrMagnitude;
            if (d2 < range2) { range2 = d2; best = h; }
        }
        return best;
    }

    /// <summary>
    /// Requires an attached head on a body that is not alive, is not the local player's, and that
    /// the bridge reports as a player body.
    /// </summary>
    static bool IsHarvestableCorpseHead(Limb limb)
    {
        if (limb == null || !limb.isHead || limb.dismembered) return false;
        Body body = limb.body;
        if (body == null || body.alive) return false;
        if (body == PlayerCamera.main?.body) return false;
        return GallanixMPBridge.IsPlayerBody(body);
    }

    static void TryBeginCorpseExtraction(Limb head, Item item, Body user)
    {
        if (head == null || item == null || user == null) return;
        if (CerebralExtractionChannel.Active || SuicideExtractionChannel.Active || CorpseExtractionChannel.Active) return;
        if (user != PlayerCamera.main?.body) return;
        if (!IsHarvestableCorpseHead(head))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_here_to_extract_from"), false);
            return;
        }
        WaterContainerItem c = Container(item);
        if (c == null) return;
        if (IsRefined(item))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_already_refined"), false);
            return;
        }
        if (c.SpaceLeft <= 0f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_full"), false);
            return;
        }
        // Measured from the hand to the head; a distance exactly equal to ExtractRange still
        // passes here.
        if (Vector2.Distance(HandOf(user), head.transform.position) > ExtractRange)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.too_far_to_reach"), false);
            return;
        }
        // ForBody ties the budget to this body, so it refills to PlayerYield after the body is
        // alive again.
        var budget = BrainExtractionBudget.ForBody(head.body);
        if (budget == null || budget.RemainingMl <= 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.there_s_nothing_left_in_this"), false);
            return;
        }
        CorpseExtractionChannel.Begin(user, item, head);
    }

    /// <summary>
    /// A null trader maps to index -1 and so to DefaultYield; character 1 gives 60 mL. Each call
    /// writes a log line.
    /// </summary>
    public static float YieldFor(TraderScript t)
    {
        int ch = t != null ? t.character : -1;
        float ml = YieldByCharacter.TryGetValue(ch, out float v) ? v : DefaultYield;
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] trader character index {ch} -> {ml} mL cerebral soup");
        return ml;
    }

    /// <summary>
    /// The liquid is added locally first, then the sprite refreshed, the amount queued for clients
    /// to send, and refining tried, which only proceeds off-client.
    /// </summary>
    public static void Deposit(Item item, float ml)
    {
        WaterContainerItem c = Container(item);
        if (c == null) return;
        c.AddLiquid("cerebralsoup", ml);
        RefreshSprite(item);
        SoupRelay.Queue(item, ml);
        TryRefine(item);
    }

    /// <summary>
    /// Clients never start refining; the soup must reach 99.99 mL, and the CerebralRefining marker
    /// stops the per-frame watcher from starting a second coroutine.
    /// </summary>
    public static void TryRefine(Item item)
    {
        WaterContainerItem c = Container(item);
        if (c == null) return;
        if (GallanixMPBridge.IsClient()) return;
        if (c.AmountOf("cerebralsoup") < CerebralExtractor.Capacity - 0.01f) return;
        if (item.GetComponent<CerebralRefining>() != null) return;
        item.gameObject.AddComponent<CerebralRefining>();
        // The coroutine runs on the main PlayerCamera rather than on the item.
        PlayerCamera.main?.StartCoroutine(RefineCo(item));
    }

    /// <summary>
    /// Plays the completion sound first, then waits ConvertDelaySeconds before converting; if the
    /// item is destroyed meanwhile, Container returns null and the coroutine ends.
    /// </summary>
    static System.Collections.IEnumerator RefineCo(Item item)
    {
        ExtractorAudio.PlayOneShot(CompletePath,
            item != null ? item.transform.position : Vector3.zero);
        yield return new WaitForSeconds(ConvertDelaySeconds);
        WaterContainerItem c = Container(item);
        if (c == null) yield break;
        // Clearing the whole stack discards any other liquid too, leaving exactly Capacity of the
        // refined liquid.
        c.stack.Clear();
        c.AddLiquid("neuralconnectomes", CerebralExtractor.Capacity);
        RefreshSprite(item);
        CerebralRefining latch = item.GetComponent<CerebralRefining>();
        if (latch != null) Object.Destroy(latch);
        ProstheticsPlugin.Log?.LogInfo("[Extractor] soup refined into neural connectomes");
        Body holder = item.GetComponentInParent<Body>();
        GallanixMPBridge.RouteBodyFx(holder, 7);
    }

    static string _soundDir;
}

/// <summary>
/// Empty marker whose presence means a refine is already under way on this item.
/// </summary>
internal class CerebralRefining : MonoBehaviour { }

/// <summary>
/// On clients, batches soup deposits per item and sends one add-liquid message at most every 0.3 s;
/// deposits of 10 and 15 in one window go out as a single 25.
/// </summary>
internal class SoupRelay : MonoBehaviour
{
    const float FlushInterval = 0.3f;
    float _pending;
    float _timer;

    public static void Queue(Item item, float ml)
    {
        if (item == null || ml <= 0f) return;
        if (!GallanixMPBridge.IsClient()) return;
        SoupRelay relay = item.GetComponent<SoupRelay>() ?? item.gameObject.AddComponent<SoupRelay>();
        relay._pending += ml;
    }

    void Update()
    {
        // The timer only advances while something is pending, so a flush comes 0.3 s after the
        // first deposit of a batch.
        if (_pending <= 0f) return;
        _timer += Time.deltaTime;
        if (_timer < FlushInterval) return;
        Flush();
    }

    /// <summary>
    /// Sends whatever is still pending when the component is disabled, including before
    /// destruction.
    /// </summary>
    void OnDisable() => Flush();

    void Flush()
    {
        _timer = 0f;
        if (_pending <= 0f) return;
        float amt = _pending;
        // Pending is zeroed before sending so a later Flush cannot resend the same amount.
        _pending = 0f;
        Item item = GetComponent<Item>();
        if (item == null) return;
        GallanixMPBridge.SendAddLiquid(item, "cerebralsoup", amt);
    }
}

/// <summary>
/// Attached by the Item.Start postfix; every frame it re-syncs the sprite and checks whether
/// refining should start.
/// </summary>
internal class CerebralExtractorWatcher : MonoBehaviour
{
    Item _item;
    void Awake() => _item = GetComponent<Item>();
    void Update()
    {
        if (_item == null) return;
        CerebralExtractor.RefreshSprite(_item);
        CerebralExtractor.TryRefine(_item);
    }
}

internal class BrainExtractionBudget : MonoBehaviour
{
    /// <summary>
    /// -1 means not yet initialized; For and ForBody fill it on first use.
    /// </summary>
    public float RemainingMl = -1f;

    Body _body;

    void Update()
    {
        // Resets to -1 when the tracked body is alive again; traders never set _body, so their
        // budget never resets here.
        if (_body != null && _body.alive && RemainingMl >= 0f) RemainingMl = -1f;
    }

    public static BrainExtractionBudget For(TraderScript t)
    {
        if (t == null) return null;
        BrainExtractionBudget b = t.GetComponent<BrainExtractionBudget>() ?? t.gameObject.AddComponent<BrainExtractionBudget>();
        if (b.RemainingMl < 0f) b.RemainingMl = CerebralExtractor.YieldFor(t);
        return b;
    }

    public static BrainExtractionBudget ForBody(Body body)
    {
        if (body == null) return null;
        BrainExtractionBudget b = body.GetComponent<BrainExtractionBudget>() ?? body.gameObject.AddComponent<BrainExtractionBudget>();
        b._body = body;
        if (b.RemainingMl < 0f) b.RemainingMl = CerebralExtractor.PlayerYield;
        return b;
    }
}

[HarmonyPatch(typeof(Item), "Start")]
static class CerebralExtractorVisualPatch
{
    /// <summary>
    /// Runs for every item's Start; only this item gets its sprite set and a single watcher
    /// attached.
    /// </summary>
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.id != CerebralExtractor.Id) return;
        CerebralExtractor.RefreshSprite(__instance);
        if (__instance.GetComponent<CerebralExtractorWatcher>() == null)
            __instance.gameObject.AddComponent<CerebralExtractorWatcher>();
    }
}

[HarmonyPatch(typeof(Item), "SetupItems")]
static class CerebralExtractorSetupPatch
{
    /// <summary>
    /// Registers again on every SetupItems call, after the game builds its item table.
    /// </summary>
    static void Postfix() => CerebralExtractor.RegisterItem();
}

[HarmonyPatch]
static class CerebralExtractorVisualReassertPatch
{
    /// <summary>
    /// Returns the first ApplyCustomItemVisuals found under either type name, or null when neither
    /// exists.
    /// </summary>
    static MethodBase TargetMethod()
    {
        string[] names =
        {
            "CUCoreLib.Patches.ItemRegistryPatches",
            "CUCoreLib.Patches.ItemRegistryPatches+ItemStatsPatch"
        };
        foreach (string n in names)
        {
            System.Type t = AccessTools.TypeByName(n);
            if (t == null) continue;
            MethodInfo m = AccessTools.Method(t, "ApplyCustomItemVisuals");
            if (m != null) return m;
        }
        return null;
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch; a warning is logged instead.
    /// </summary>
    static bool Prepare()
    {
        bool ok = TargetMethod() != null;
        if (!ok)
            ProstheticsPlugin.Log?.LogWarning("[Extractor] ApplyCustomItemVisuals not found — a filled extractor may show the empty sprite after switching slots (CUCoreLib internals changed?)");
        return ok;
    }

    static void Postfix(Item item)
    {
        if (item != null && item.id == CerebralExtractor.Id)
            CerebralExtractor.RefreshSprite(item);
    }
}

[HarmonyPatch(typeof(PlayerCamera), "HandleGunMenu")]
static class CerebralExtractorGunMenuPatch
{
    static FieldInfo _gunMenu;

    /// <summary>
    /// Skips HandleGunMenu while this item is in hand and hides the gunMenu panel read through
    /// reflection; the field is looked up once and cached, and any error is swallowed while the
    /// original is still skipped.
    /// </summary>
    static bool Prefix(PlayerCamera __instance)
    {
        Body player = __instance != null ? __instance.body : null;
        if (player == null || !player.HoldingItem(player.handSlot)) return true;
        Item item = player.GetItem(player.handSlot);
        if (item == null || item.id != CerebralExtractor.Id) return true;
        try
        {
            if (_gunMenu == null) _gunMenu = AccessTools.Field(typeof(PlayerCamera), "gunMenu");
            GameObject panel = _gunMenu?.GetValue(__instance) as GameObject;
            if (panel != null && panel.activeSelf) panel.SetActive(false);
        }
        catch { }
        return false;
    }
}

[HarmonyPatch(typeof(Body), "HandleVisuals")]
static class GunTagWithoutGunScriptPatch
{
    /// <summary>
    /// Created once, hidden, not saved and inactive, so its own Unity callbacks never run.
    /// </summary>
    static GunScript _standIn;

    public static GunScript GetGunOrStandIn(Component c)
    {
        GunScript real = c.GetComponent<GunScript>();
        if (real != null) return real;
        if (_standIn == null)
        {
            GameObject go = new GameObject("prosthetics_gunscript_standin") { hideFlags = HideFlags.HideAndDontSave };
            go.SetActive(false);
            _standIn = go.AddComponent<GunScript>();
        }
        // Moved to the caller's position before each return so code reading its transform gets the
        // caller's location.
        _standIn.transform.position = c.transform.position;
        return _standIn;
    }

    /// <summary>
    /// Replaces each parameterless GetComponent&lt;GunScript&gt; call with a static call to
    /// GetGunOrStandIn; the component already on the stack becomes its argument and a GunScript is
    /// returned, so the stack stays balanced.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo helper = AccessTools.Method(typeof(GunTagWithoutGunScriptPatch), nameof(GetGunOrStandIn));
        int swapped = 0;
        foreach (CodeInstruction ci in instructions)
        {
            object operand = ci.operand;
            if (operand is MethodInfo mi && mi.Name == "GetComponent" && mi.IsGenericMethod
                && mi.GetGenericArguments()[0] == typeof(GunScript) && mi.GetParameters().Length == 0)
            {
                swapped++;
                yield return new CodeInstruction(OpCodes.Call, helper);
                continue;
            }
            yield return ci;
        }
        // Logs when no matching call was found, as nothing was replaced then.
        if (swapped == 0)
            ProstheticsPlugin.Log?.LogWarning("[GunStandIn] HandleVisuals GetComponent<GunScript> not found — extractor aim will NRE");
    }
}

[HarmonyPatch(typeof(Body), "FindByTagThorough")]
static class CerebralExtractorNotAFirearmPatch
{
    /// <summary>
    /// When a "gun" search on a body found this item, it takes the first other item carrying the
    /// tag in GetAllItemsThorough order, or reports nothing found.
    /// </summary>
    static void Postfix(Body __instance, string tag, ref Item it, ref bool __result)
    {
        if (!__result || tag != "gun" || it == null || it.id != CerebralExtractor.Id) return;
        foreach (Item candidate in __instance.GetAllItemsThorough())
        {
            if (candidate == null || candidate.id == CerebralExtractor.Id) continue;
            var st = candidate.Stats;
            if (st != null && st.HasTag(tag))
            {
                it = candidate;
                return;
            }
        }
        it = null;
        __result = false;
    }
}

[HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
static class CerebralExtractorForceAimPatch
{
    static void Postfix(PlayerCamera __instance)
    {
        // Applied after input handling so it overrides the player's aim; the cerebral channel
        // takes precedence over the corpse channel.
        Vector3? forced = CerebralExtractionChannel.ForcedLookPos ?? CorpseExtractionChannel.ForcedLookPos;
        if (forced.HasValue && __instance != null && __instance.body != null)
            __instance.body.targetLookPos = forced.Value;
    }
}
