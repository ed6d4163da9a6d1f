/*
 * Sets up the prosthetics multiplayer bridge. Init registers host-side and client-side message
 * handlers through OnServer and OnClient, then uses Harmony to patch methods of the Together
 * multiplayer assembly that it finds by reflection. Each patch is applied only when its target is
 * found. Each step records a "label=ok" or "label=MISS" entry through Bind, and one summary line
 * is logged at the end. Init also subscribes to player join and leave events. The file's two
 * request paths, item condition drain and trader-corpse damage, follow one pattern: the client
 * sends only a sync id and an amount, and the host checks them and makes the write that its next
 * snapshot carries to everyone.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

/// <summary>
/// Multiplayer bridge for prosthetics. Built on the upstream CasualtiesMP
/// sync paths and the Together API helpers exposed for external mods.
/// </summary>
internal static partial class GallanixMPBridge
{
    /// <summary>
    /// Registers every handler first and patches second. Nothing here checks for a second call, so
    /// calling it twice would subscribe the join and leave handlers again and append a second set
    /// of Bind entries.
    /// </summary>
    private static void Init()
    {
        // ---- Client -> host messages ----
        OnServer(MSG_CLIENT_APPLY, ServerReceive_Apply);
        // Every feature uses separate MSG_CLIENT_* and MSG_SERVER_* ids: ServerReceive_* handlers
        // run on the host for client requests, and ClientReceive_* handlers run on clients for
        // host broadcasts.
        OnServer(MSG_CLIENT_BREAK, ServerReceive_Break);
        OnServer(MSG_CLIENT_EYE_STATE, ServerReceive_EyeState);
        OnServer(MSG_CLIENT_EYE_GONE, ServerReceive_EyeGone);
        OnServer(MSG_CLIENT_REMOVE_CLEAN, ServerReceive_RemoveClean);

        // ---- Host -> client messages ----
        OnClient(MSG_SERVER_APPLY, ClientReceive_Apply);
        OnClient(MSG_SERVER_BREAK, ClientReceive_Break);
        OnClient(MSG_SERVER_EYE_STATE, ClientReceive_EyeState);
        OnClient(MSG_SERVER_EYE_GONE, ClientReceive_EyeGone);
        OnClient(MSG_SERVER_REMOVE_CLEAN, ClientReceive_RemoveClean);
        OnClient(MSG_SERVER_LAYER_OMEN, ClientReceive_LayerOmen);

        // Native install has handlers in both directions. Challenge apply and disable-brainmods
        // have only a client handler here, so only the host ever sends them.
        OnServer(MSG_CLIENT_NATIVE_INSTALL, ServerReceive_NativeInstall);
        OnClient(MSG_SERVER_NATIVE_INSTALL, ClientReceive_NativeInstall);
        OnClient(MSG_SERVER_CHALLENGE_APPLY, ClientReceive_Challenge);
        OnClient(MSG_SERVER_DISABLE_BRAINMODS, ClientReceive_DisableBrainMods);

        OnServer(MSG_CLIENT_WELD_FLASH, ServerReceive_WeldFlash);
        OnClient(MSG_SERVER_WELD_FLASH, ClientReceive_WeldFlash);

        // Restore-eye has no client-to-host handler registered in this method.
        OnClient(MSG_SERVER_RESTORE_EYE, ClientReceive_RestoreEye);

        // ---- Cybernetics-in-MP (strict host authority) ----
        OnServer(MSG_CLIENT_CHIP_STATE, ServerReceive_ChipState);
        OnServer(MSG_CLIENT_HOOK_MOD, ServerReceive_HookMod);
        OnServer(MSG_CLIENT_HOOK_ROPE, ServerReceive_HookRope);
        OnServer(MSG_CLIENT_CHIP_EJECT_DROP, ServerReceive_ChipEjectDrop);
        OnServer(MSG_CLIENT_REMOVE_EYE_SOCKET, ServerReceive_RemoveEyeSocket);
        OnServer(MSG_CLIENT_HOOK_COND, ServerReceive_HookCondition);
        OnServer(MSG_CLIENT_DESTROY_ITEM, ServerReceive_DestroyItem);
        OnServer(MSG_CLIENT_HAND_MOD, ServerReceive_HandMod);
        OnServer(MSG_CLIENT_HAND_COND, ServerReceive_HandCondition);
        OnServer(MSG_CLIENT_FW_MOD, ServerReceive_FwMod);
        OnServer(MSG_CLIENT_FW_COND, ServerReceive_FwCondition);
        OnServer(MSG_CLIENT_FW_ACTIVE, ServerReceive_FwActive);
        OnServer(MSG_CLIENT_HK_MOD, ServerReceive_HkMod);
        OnServer(MSG_CLIENT_HK_COND, ServerReceive_HkCondition);
        OnServer(MSG_CLIENT_BIO_SLOT, ServerReceive_BioSlot);
        OnServer(MSG_CLIENT_PS_MOD, ServerReceive_PsMod);
        OnServer(MSG_CLIENT_PS_COND, ServerReceive_PsCondition);
        OnServer(MSG_CLIENT_PS_ACTIVE, ServerReceive_PsActive);
        OnServer(MSG_CLIENT_AUGMENT_EJECT_DROP, ServerReceive_AugmentEjectDrop);
        // These client handlers receive the host's rebroadcasts of the chip, hook, hand, Fw, Hk
        // and bio-slot requests registered just above, plus several host-only pushes.
        OnClient(MSG_SERVER_CHIP_STATE, ClientReceive_ChipState);
        OnClient(MSG_SERVER_DEUS, ClientReceive_Deus);
        OnClient(MSG_SERVER_BODY_FX, ClientReceive_BodyFx);
        OnClient(MSG_SERVER_PANDORA_VISION, ClientReceive_PandoraVision);
        OnClient(MSG_SERVER_PRION, ClientReceive_Prion);
        OnClient(MSG_SERVER_HOOK_MOD, ClientReceive_HookMod);
        OnClient(MSG_SERVER_HOOK_ROPE, ClientReceive_HookRope);
        // The RESTORE_* ids are host-to-client only; none of them has a client-to-host counterpart
        // in this method.
        OnClient(MSG_SERVER_RESTORE_CHIP, ClientReceive_RestoreChip);
        OnClient(MSG_SERVER_RESTORE_HOOK, ClientReceive_RestoreHook);
        OnClient(MSG_SERVER_HOOK_COND, ClientReceive_HookCondition);
        OnClient(MSG_SERVER_HAND_MOD, ClientReceive_HandMod);
        OnClient(MSG_SERVER_HAND_COND, ClientReceive_HandCondition);
        OnClient(MSG_SERVER_FW_MOD, ClientReceive_FwMod);
        OnClient(MSG_SERVER_FW_COND, ClientReceive_FwCondition);
        OnClient(MSG_SERVER_FW_ACTIVE, ClientReceive_FwActive);
        OnClient(MSG_SERVER_HK_MOD, ClientReceive_HkMod);
        OnClient(MSG_SERVER_HK_COND, ClientReceive_HkCondition);
        OnClient(MSG_SERVER_BIO_SLOT, ClientReceive_BioSlot);

        // ---- Exo-suit torso fuel + ballistic armour ----
        OnServer(MSG_CLIENT_TORSO_STATE, ServerReceive_TorsoState);
        OnClient(MSG_SERVER_TORSO_STATE, ClientReceive_TorsoState);
        OnServer(MSG_CLIENT_BALLISTIC_FLASH, ServerReceive_BallisticFlash);
        OnClient(MSG_SERVER_BALLISTIC_FLASH, ClientReceive_BallisticFlash);
        // These Ps client handlers and the RESTORE_* handlers below sit under the exo-suit
        // heading, but they pair with the Ps server handlers registered in the cybernetics block.
        OnClient(MSG_SERVER_PS_MOD, ClientReceive_PsMod);
        OnClient(MSG_SERVER_PS_COND, ClientReceive_PsCondition);
        OnClient(MSG_SERVER_PS_ACTIVE, ClientReceive_PsActive);
        OnClient(MSG_SERVER_RESTORE_HAND_MOD, ClientReceive_RestoreHandMod);
        OnClient(MSG_SERVER_RESTORE_FW_MOD, ClientReceive_RestoreFwMod);
        OnClient(MSG_SERVER_RESTORE_FW_ACTIVE, ClientReceive_RestoreFwActive);
        OnClient(MSG_SERVER_RESTORE_HK_MOD, ClientReceive_RestoreHkMod);
        OnClient(MSG_SERVER_RESTORE_PS_MOD, ClientReceive_RestorePsMod);
        OnClient(MSG_SERVER_RESTORE_PS_ACTIVE, ClientReceive_RestorePsActive);

        // ---- Time Masters: slip-time aura ----
        OnServer(MSG_CLIENT_TM_MOD, ServerReceive_TmMod);
        OnServer(MSG_CLIENT_TM_COND, ServerReceive_TmCondition);
        OnServer(MSG_CLIENT_TM_ACTIVE, ServerReceive_TmActive);
        OnClient(MSG_SERVER_TM_MOD, ClientReceive_TmMod);
        OnClient(MSG_SERVER_TM_COND, ClientReceive_TmCondition);
        OnClient(MSG_SERVER_TM_ACTIVE, ClientReceive_TmActive);
        OnClient(MSG_SERVER_RESTORE_TM_MOD, ClientReceive_RestoreTmMod);
        OnClient(MSG_SERVER_RESTORE_TM_ACTIVE, ClientReceive_RestoreTmActive);

        // ---- MedScan ----
        OnServer(MSG_CLIENT_SCAN_ITEM, ServerReceive_ScanItem);
        OnClient(MSG_SERVER_SCAN_ITEM, ClientReceive_ScanItem);

        // ---- Hacking ----
        OnServer(MSG_CLIENT_HACK_OPENABLE, ServerReceive_HackOpenable);
        OnServer(MSG_CLIENT_HACK_BIOTERMINAL, ServerReceive_HackBioTerminal);
        OnServer(MSG_CLIENT_HACK_SCRAPEATER, ServerReceive_HackScrapEater);

        // ---- Titanium ----
        OnClient(MSG_SERVER_WELD_EVENT, ClientReceive_WeldEvent);

        // ---- Crafting / patch ----
        OnServer(MSG_CLIENT_TITANIUM_CRAFT, ServerReceive_TitaniumCraft);
        OnServer(MSG_CLIENT_WELD_REPAIR, ServerReceive_WeldRepair);
        OnServer(MSG_CLIENT_PROSTHESIS_PATCH, ServerReceive_ProsthesisPatch);
        OnServer(MSG_CLIENT_WELD_EVENT, ServerReceive_WeldEvent);
        OnServer(MSG_CLIENT_WELD_STATS, ServerReceive_WeldStats);
        OnServer(MSG_CLIENT_STOMP, ServerReceive_Stomp);

        // ---- Surgeon / orderly NPCs ----
        OnServer(MSG_CLIENT_SURGERY_USE, ServerReceive_SurgeryUse);
        OnClient(MSG_SERVER_SURGERY_STATE, ClientReceive_SurgeryState);
        OnServer(MSG_CLIENT_SURGERY_HEAL, ServerReceive_SurgeryHeal);
        OnServer(MSG_CLIENT_SURGERY_REPAIR, ServerReceive_SurgeryRepair);
        OnServer(MSG_CLIENT_SURGERY_SAY, ServerReceive_SurgerySay);
        OnClient(MSG_SERVER_SURGERY_SAY, ClientReceive_SurgerySay);

        // ---- Cybersurgeon crate lockpick ----
        OnServer(MSG_CLIENT_CRATE_UNLOCK, ServerReceive_CrateUnlock);

        // ---- DEUS / body FX / Pandora's promise / corpse bodies ----
        OnServer(MSG_CLIENT_VITALS, ServerReceive_Vitals);
        OnServer(MSG_CLIENT_DEUS, ServerReceive_Deus);
        OnServer(MSG_CLIENT_DEUS_VOICE, ServerReceive_DeusVoice);
        OnServer(MSG_CLIENT_BODY_FX, ServerReceive_BodyFx);
        OnServer(MSG_CLIENT_PRION, ServerReceive_Prion);
        OnServer(MSG_CLIENT_CAPSULE_OPENED, ServerReceive_CapsuleOpened);
        OnServer(MSG_CLIENT_PANDORA_PROMISE, ServerReceive_PandoraPromise);
        OnServer(MSG_CLIENT_CORPSE_EXTRACT, ServerReceive_CorpseExtract);
        OnServer(MSG_CLIENT_ADD_LIQUID, ServerReceive_AddLiquid);
        OnServer(MSG_CLIENT_PRION_SYMPTOM, ServerReceive_PrionSymptom);

        // The receivers for the two routed writes defined at the end of this file: item condition
        // drain and trader-corpse damage.
        OnServer(MSG_CLIENT_ITEM_DRAIN, ServerReceive_ItemDrain);
        OnServer(MSG_CLIENT_TRADER_CORPSE_DMG, ServerReceive_TraderCorpseDamage);

        // ============================================================
        //  Swap Together's gates for hook support.
        // ============================================================
        var harmony = new Harmony("com.FernwickProsthetics.krokmp");

        // The lookup uses public static flags, so it returns null if the method is missing or has
        // a different visibility. The patch is then skipped and Bind records MISS.
        var dispTarget = typeof(Together.PlayerCamera_ApplyWoundItem_MultiplayerPatch)
            .GetMethod("ForceApplyWoundItem", BindingFlags.Public | BindingFlags.Static);
        if (dispTarget != null)
        {
            // A prefix and a postfix bracket the upstream ForceApplyWoundItem, so this code runs
            // both before and after the original body.
            harmony.Patch(dispTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(ForceApplyWoundItem_Prefix), BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(ForceApplyWoundItem_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        // The label only reports whether the target was found; a failed Patch call would throw
        // instead of reaching this line.
        Bind("ForceApplyWoundItem", dispTarget != null);

        var checksTarget = typeof(Together.PlayerCamera_ApplyWoundItem_MultiplayerPatch)
            .GetMethod("DoApplyWoundItemChecks", BindingFlags.Public | BindingFlags.Static);
        if (checksTarget != null)
        {
            // Harmony runs the transpiler during this Patch call, so _woundGateSwapped can be read
            // right after it.
            harmony.Patch(checksTarget,
                transpiler: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(WoundItemChecks_Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        // Reports ok only when the target exists and _woundGateSwapped is true after patching. A
        // transpiler pass that ran but left the flag false still shows MISS.
        Bind("WoundItemProstheticGate", checksTarget != null && _woundGateSwapped);

        // ============================================================
        //  Native prosthetic install sync.
        // ============================================================
        var encodeTarget = AccessTools.Method(typeof(Together.FullgameWorldCompat), "EncodeProsthetic", new[] { typeof(Limb) });
        // Both lookups name exact parameter types, (Limb) and (Limb, byte), so another overload
        // with a different signature is not picked up.
        var applyKindTarget = AccessTools.Method(typeof(Together.FullgameWorldCompat), "ApplyProstheticKind", new[] { typeof(Limb), typeof(byte) });

        // The two patches are applied independently, so one can be active while the other is
        // missing.
        if (encodeTarget != null)
            harmony.Patch(encodeTarget,
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(EncodeProsthetic_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        if (applyKindTarget != null)
            harmony.Patch(applyKindTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(ApplyProstheticKind_Prefix), BindingFlags.NonPublic | BindingFlags.Static)));

        // Needs both targets, so a half-applied encode/apply pair is reported as MISS even though
        // one patch is live.
        Bind("NativeProstheticSync", encodeTarget != null && applyKindTarget != null);

        // ============================================================
        //  Per-owner attack damage.
        // ============================================================
        var attackTarget = AccessTools.Method(typeof(Together.Body_Attack_MultiplayerPatch), "CalculateAttackPower");
        // The postfix runs after upstream CalculateAttackPower and can change its result.
        if (attackTarget != null)
            harmony.Patch(attackTarget,
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(CalculateAttackPower_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        Bind("RemoteAttackPower", attackTarget != null);

        // ============================================================
        //  Mood penalty patches.
        // ============================================================
        Bind("MoodPenaltyInRadius", PatchMoodPenalty(harmony,
            typeof(Together.YOU_SHOULD_KILL_YOURSELF_NOOOW).GetMethod("DoMoodPenaltyInRadius", BindingFlags.Public | BindingFlags.Static),
            "MoodPenalty_Prefix", "MoodPenalty_Postfix",
            "DoMoodPenaltyInRadius (trader death + self-harm witnesses)"));
        // PatchMoodPenalty returns a success flag that Bind records. It gets the prefix and
        // postfix as method names in strings, plus a description text.
        Bind("CorpseSlowUpdate", PatchMoodPenalty(harmony,
            AccessTools.Method(typeof(Together.CorpseScriptMultiplayerRewrite), "SlowUpdate"),
            "MoodPenalty_Prefix", "MoodPenalty_Postfix",
            "corpse SlowUpdate"));

        // Broadcast our supplements to anyone who joins later.
        Together.ScavPlayer.OnPlayerJoined += OnPlayerJoined_Snapshot;
        // The join handler is kept as a named static method so the same delegate is used for each
        // subscription.
        ProstheticsPlugin.Log?.LogInfo("[Snapshot] subscribed to ScavPlayer.OnPlayerJoined");

        // The leave handler is subscribed right after the join one; both stay attached for the
        // rest of the process, since nothing here unsubscribes them.
        Together.ScavPlayer.OnPlayerLeft += RejoinRestore_OnPlayerLeft;
        ProstheticsPlugin.Log?.LogInfo("[RejoinRestore] subscribed to ScavPlayer.OnPlayerLeft");

        // Mirror supplement health between clients.
        var limbApplyTarget = AccessTools.Method(typeof(Together.CharacterLimbHealthState), "Apply", new[] { typeof(Limb) });
        // Only the Apply(Limb) overload is patched.
        if (limbApplyTarget != null)
        {
            harmony.Patch(limbApplyTarget,
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(CharacterLimbHealthState_Apply_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        Bind("LimbHealthApply", limbApplyTarget != null);

        // ---- Hide the Together HUD while a cybernetics panel is open ----
        var renderTarget = AccessTools.Method(typeof(Together.Multiplayer), "_GUI_RenderMainGUI");
        // A Harmony prefix that returns false skips the original method, so the whole upstream
        // main GUI render is skipped while the panel is open.
        if (renderTarget != null)
            harmony.Patch(renderTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(SuppressMpHudWhilePanelOpen), BindingFlags.NonPublic | BindingFlags.Static)));
        Bind("MpHud", renderTarget != null);

        // The prefix on NewGO(GameObject) can stop objects from being registered with the network
        // registry.
        var newGoTarget = AccessTools.Method(typeof(Together.NetObjectRegistry), "NewGO", new[] { typeof(GameObject) });
        if (newGoTarget != null)
            harmony.Patch(newGoTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(NewGO_SkipNetworkIgnored), BindingFlags.NonPublic | BindingFlags.Static)));
        Bind("NewGOIgnore", newGoTarget != null);

        // ============================================================
        //  Titanium: cost swap
        // ============================================================
        var tryMakeTarget = AccessTools.Method(typeof(Together.PlayerCamera_TryCraft_MultiplayerPatch), "Recipe_TryMake");
        // The prefix runs before upstream Recipe_TryMake, ahead of any cost check the upstream
        // method makes.
        if (tryMakeTarget != null)
            harmony.Patch(tryMakeTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(TitaniumCraft_TryMake_Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        Bind("RecipeTryMake", tryMakeTarget != null);

        // ============================================================
        //  Amputation tools
        // ============================================================
        Together.Item_DoAmputate_MultiplayerPatch.ItemsThatCanAmputate.Add("bonesaw");
        // Both tool ids are added each time Init runs.
        Together.Item_DoAmputate_MultiplayerPatch.ItemsThatCanAmputate.Add("makeshiftbonesaw");
        // Only "bonesaw" is checked, so the label says nothing about "makeshiftbonesaw".
        Bind("AmputateItems", Together.Item_DoAmputate_MultiplayerPatch.ItemsThatCanAmputate.Contains("bonesaw"));

        // The nested session type is resolved once and reused for the Init and FixedUpdate lookups
        // below.
        var sessType = typeof(Together.MinigameMPManager.DislocationMinigameSession);
        // ItemSync is found by name in the assembly that holds NetBody, not through typeof. If it
        // is not found, the method lookup also yields null and the patch is skipped.
        var tooSpentTarget = AccessTools.Method(typeof(Together.NetBody).Assembly.GetType("Together.ItemSync"), "TooSpentToUse");
        if (tooSpentTarget != null)
            harmony.Patch(tooSpentTarget,
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(TooSpentToUse_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
        Bind("TooSpentToUse", tooSpentTarget != null);

        var dislocationGateTarget = AccessTools.Method(typeof(Together.DislocationMinigame_CheckForHit_MultiplayerPatch), "LimitBoneLocationForMP");
        // One HarmonyMethod for the transpiler is shared by all three targets in the loop.
        var dislocationHelper = new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(DislocationFinishSpot_Transpiler), BindingFlags.NonPublic | BindingFlags.Static));

        // Targets that did not resolve are null and are skipped one by one, so the other patches
        // still go in.
        foreach (var m in new[]
        {
            AccessTools.Method(sessType, "Init"),
            AccessTools.Method(sessType, "FixedUpdate"),
            dislocationGateTarget,
        })
        {
            if (m != null)
                harmony.Patch(m, transpiler: dislocationHelper);
        }

        // FixedUpdate is resolved again because it also takes a prefix; it then carries both this
        // prefix and the transpiler above.
        var dislocationUpdateTarget = AccessTools.Method(sessType, "FixedUpdate");
        if (dislocationUpdateTarget != null)
            harmony.Patch(dislocationUpdateTarget,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(nameof(DislocationSessionDamping_Prefix), BindingFlags.NonPublic | BindingFlags.Static)));

        // Reports ok only when _dislocationCallsSwapped has reached at least 3 after the
        // transpiler passes above.
        Bind("ProstheticDislocation", _dislocationCallsSwapped >= 3);

        // No patch goes here; this only checks that the method exists. The ?. turns a missing
        // CombatStuff type into null, which is reported as MISS.
        var dm = typeof(Together.NetBody).Assembly
            .GetType("Together.CombatStuff")?.GetMethod("BetterDismember", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        Bind("BetterDismember", dm != null);
        // The same existence-only check for the health-sync method, with the same null handling
        // for a missing type.
        var hs = typeof(Together.NetBody).Assembly
            .GetType("Together.MedicalSync")?.GetMethod("Server_QueueSendCharacterHealth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        Bind("HealthSync", hs != null);

        // Wiring summary.
        ProstheticsPlugin.Log?.LogInfo(
            $"[MP] Together bindings: msgs={_msgRegistered}/{_msgRegistered + _msgFailed} {string.Join(" ", _bindings)}");
    }

    /// <summary>
    /// Entries are only appended, so the summary lists labels in call order; a label bound twice
    /// appears twice.
    /// </summary>
    private static void Bind(string label, bool ok) => _bindings.Add(label + "=" + (ok ? "ok" : "MISS"));

    // =================================================================
    //  Gates for UI patches
    // =================================================================

    /// <summary>
    /// Returns false (skipping upstream's render) while the cybernetics panel
    /// is open. Applied as a prefix on Multiplayer._GUI_RenderMainGUI.
    /// </summary>
    private static bool SuppressMpHudWhilePanelOpen()
    {
        // Used as a bool prefix: true lets the upstream render run, and false while
        // CyberneticsUIController.IsOpen skips it.
        return !CyberneticsUIController.IsOpen;
    }

    // ================================================================
    //  Shared drain wire — shared by every limb
    //
    // Every limb caps health by draining its hosting item's Item.condition, and
    // only the host may write Item fields; a client's local drain is reverted
    // when the authoritative ITEM_DATA snapshot lands. The client therefore
    // sends the drain here, and the host applies it.
    // ================================================================

    public static void RouteItemDrain(Item item, float amount)
    {
        // Drains of zero or less are dropped before any networking is touched.
        if (!ProstheticsPlugin.GallanixEnabled || item == null || amount <= 0f) return;
        RouteItemDrain_Impl(item, amount);
    }

    /// <summary>
    /// Kept out of line so the Together types used here are only resolved when this body first
    /// runs. That happens after the GallanixEnabled check in the caller has passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RouteItemDrain_Impl(Item item, float amount)
    {
        // Does nothing with no session running or on the host; only a connected client sends the
        // request.
        if (!Together.Net.IsRunning || Together.Net.IsServer) return;

        // No SyncInfo means no Item sync for it, so the host could never apply
        // the drain and the client's condition change would stand alone.
        Together.SyncInfo info;
        if (!Together.NetObjectRegistry.TryGetSyncInfo(item.gameObject, out info)) return;

        // Payload order is sync id (ushort), then amount (float); ServerReceive_ItemDrain must
        // read them in the same order. The id is narrowed to ushort here and widened back to
        // knetid on the host.
        var w = Writer(MSG_CLIENT_ITEM_DRAIN);
        w.Put((ushort)info.syncId);
        w.Put(amount);
        // ReliableOrdered delivers each drain once, in send order, so repeated drains from one
        // client add up on the host.
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Together.Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_ItemDrain(Together.knetid sender, ref NetDataReader r)
    {
        // Reads in the order RouteItemDrain_Impl wrote.
        ushort syncId = r.GetUShort();
        float amount = r.GetFloat();
        // Only amounts in (0, 1] are applied; anything else is dropped without a reply.
        if (amount <= 0f || amount > 1f) return;

        Together.SyncInfo info;
        // A sync id that is unknown or whose GameObject has been destroyed is ignored.
        if (!Together.NetObjectRegistry.TryGetSyncInfo((Together.knetid)syncId, out info) || info.go == null) return;

        Item it = info.go.GetComponent<Item>();
        // Condition is clamped at zero. For example, condition 0.1 drained by 0.25 becomes 0
        // rather than -0.15.
        if (it != null) it.condition = Mathf.Max(0f, it.condition - amount);
    }

    // ================================================================
    //  Distance-scaled trader-corpse damage — host-authoritative
    //
    // BuildingEntity.health is a sync var the host owns outright, so a client
    // writing it locally is overwritten by the next snapshot and the corpse
    // never loses a point. The extractor must ask the host to subtract it.
    // ================================================================

    public static void RouteTraderCorpseDamage(BuildingEntity be, float damage)
    {
        // Written as !(damage > 0f) so that NaN is rejected along with zero and negative values.
        if (!ProstheticsPlugin.GallanixEnabled || be == null || !(damage > 0f)) return;
        RouteTraderCorpseDamage_Impl(be, damage);
    }

    /// <summary>
    /// Kept out of line for the same reason as RouteItemDrain_Impl. Together types are resolved
    /// only after the caller's GallanixEnabled check passes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RouteTraderCorpseDamage_Impl(BuildingEntity be, float damage)
    {
        // Only a connected client sends; on the host or with no session this is a no-op.
        if (!Together.Net.IsRunning || Together.Net.IsServer) return;

        Together.SyncInfo info;
        // An unregistered corpse has no sync id to send, so the request is dropped and a warning
        // is logged.
        if (!Together.NetObjectRegistry.TryGetSyncInfo(be.gameObject, out info))
        {
            ProstheticsPlugin.Log?.LogWarning(
                "[Extractor] trader corpse is not network-registered — the host can't be told it was drained");
            return;
        }

        // Payload is sync id (ushort), then damage (float), read back in this order by
        // ServerReceive_TraderCorpseDamage.
        var w = Writer(MSG_CLIENT_TRADER_CORPSE_DMG);
        w.Put((ushort)info.syncId);
        w.Put(damage);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Together.Net.Client_Send(ref m, ref w);
    }

    /// <summary>
    /// Checks the request in steps: damage value, known sync id, trader component, live
    /// BuildingEntity. Only then does it write health.
    /// </summary>
    private static void ServerReceive_TraderCorpseDamage(Together.knetid sender, ref NetDataReader r)
    {
        ushort syncId = r.GetUShort();
        float damage = r.GetFloat();
        // The same NaN-safe positive check as the sender. The host does not trust that the client
        // ran it.
        if (!(damage > 0f)) return;

        Together.SyncInfo info;
        if (!Together.NetObjectRegistry.TryGetSyncInfo((Together.knetid)syncId, out info) || info.go == null) return;

        // Only the trader body is extractable; anything else is a spoofed id.
        if (info.go.GetComponent<TraderScript>() == null) return;

        // A missing BuildingEntity, or health already at or below zero, ends the request with no
        // write.
        BuildingEntity be = info.go.GetComponent<BuildingEntity>();
        if (be == null || be.health <= 0f) return;

        // Health is clamped to zero instead of going negative. For example, health 30 with damage
        // 45 becomes 0, and health 30 with damage 10 becomes 20.
        be.health = damage >= be.health ? 0f : be.health - damage;
    }
}
