/*
 * Captures a body's augmentation state into a RejoinSnapshot and later replays it, first onto the
 * host's new body for a rejoining player and then to that player's client as restore messages.
 * RejoinRestore_TryRestoreForJoiner looks up the snapshot by persistent id, runs
 * RejoinRestore_ApplyOnHost, and only then runs RejoinRestore_BroadcastToClient, whose torso
 * message reads the freshly restored host component. The same file relays scanned item ids through
 * the server and lets the server arbitrate hammering crafts for crafters with a titanium hand. A
 * client builds and consumes the craft list locally, then the server rebuilds that list from the
 * sent sync ids before spawning the result. It also forwards client hack successes to the server
 * by sync id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Together;

internal static partial class GallanixMPBridge
{
    /// <summary>Snapshot the body's augmentation state.</summary>
    private static RejoinSnapshot RejoinRestore_Capture(Body body)
    {
        // A null body or limb array gives null rather than an empty snapshot.
        if (body == null || body.limbs == null) return null;
        var s = new RejoinSnapshot();

        // Prosthetic limbs + mod slots.
        for (int limbIdx = 0; limbIdx < body.limbs.Length; limbIdx++)
        {
            Limb l = body.limbs[limbIdx];
            if (l == null) continue;
            ProstheticLimb p = l.GetComponent<ProstheticLimb>();
            // Only a prosthetic's root limb is recorded, so a prosthetic spanning several limbs
            // gives one entry.
            if (p == null || p.rootLimb != l) continue; // not the root limb
            // The root check above makes the index its own root, so rootIdx always equals limbIdx
            // here.
            int rootIdx = limbIdx; // already the root at this point
            var ls = new RejoinLimbSnap { limbIdx = limbIdx, rootIdx = rootIdx, kindId = p.kindId ?? "" };
            if (p.modSlots != null)
            {
                // Only the first two mod slots are captured, each only if non-empty. An empty slot
                // keeps a null id, and both RejoinRestore_ApplyModSlot and
                // RejoinRestore_SendModSlot skip null ids.
                if (p.modSlots.Length >= 1 && !string.IsNullOrEmpty(p.modSlots[0]))
                {
                    ls.modSlot0Id = p.modSlots[0];
                    // A missing condition entry defaults to 1, matching the join snapshot's
                    // default.
                    ls.modSlot0Cond = p.modConditions != null && p.modConditions.Length > 0 ? p.modConditions[0] : 1f;
                    ls.modSlot0BatT = p.modBatteryTypes != null && p.modBatteryTypes.Length > 0 ? p.modBatteryTypes[0] : "";
                    ls.modSlot0BatM = p.GetModBatteryMax(0);
                    ls.modSlot0Active = p.GetModActive(0);
                }
                if (p.modSlots.Length >= 2 && !string.IsNullOrEmpty(p.modSlots[1]))
                {
                    ls.modSlot1Id = p.modSlots[1];
                    ls.modSlot1Cond = p.modConditions != null && p.modConditions.Length > 1 ? p.modConditions[1] : 1f;
                    ls.modSlot1BatT = p.modBatteryTypes != null && p.modBatteryTypes.Length > 1 ? p.modBatteryTypes[1] : "";
                    ls.modSlot1BatM = p.GetModBatteryMax(1);
                    ls.modSlot1Active = p.GetModActive(1);
                }
            }
            s.limbs.Add(ls);
        }

        // Biological augments (BioAugmentSlot components).
        for (int limbIdx = 0; limbIdx < body.limbs.Length; limbIdx++)
        {
            Limb l = body.limbs[limbIdx];
            if (l == null) continue;
            BioAugmentSlot b = l.GetComponent<BioAugmentSlot>();
            if (b == null) continue;
            s.bios.Add(new RejoinBioSnap
            {
                limbIdx = limbIdx,
                modId = b.modId ?? "",
                condition = b.condition,
                batteryType = b.batteryType ?? "",
                batteryMax = b.batteryMax,
                modActive = b.modActive,
            });
        }

        // Eye augments (eyes + per-eye sockets).
        if (body.limbs.Length > 0)
        {
            // Index 0 is taken as the head, as in the join snapshot. The eye-loss flags are
            // recorded even when the head has no ProstheticEye.
            Limb head = body.limbs[0];
            ProstheticEye eye = head != null ? head.GetComponent<ProstheticEye>() : null;
            if (eye != null)
            {
                s.hasEye = true;
                // Exactly two sockets, 0 and 1, are stored as flat fields.
                s.s0i = eye.sockets[0].installed;
                s.s0bt = eye.sockets[0].batteryType ?? "";
                s.s0mc = eye.sockets[0].maxCharge;
                s.s0c = eye.sockets[0].condition;
                s.s1i = eye.sockets[1].installed;
                s.s1bt = eye.sockets[1].batteryType ?? "";
                s.s1mc = eye.sockets[1].maxCharge;
                s.s1c = eye.sockets[1].condition;
                s.flashlightMode = eye.flashlightMode;
                s.biologicalMissing = eye.biologicalMissing;
            }
            s.eyeGone = body.eyeGone;
            s.bothEyesGone = body.bothEyesGone;
        }

        // Brain-chip neuromods.
        BrainChip chip = body.GetComponent<BrainChip>();
        // The chip is captured only when a slot holds a mod or the relic is seated, the same rule
        // the join snapshot uses.
        if (chip != null && (!string.IsNullOrEmpty(chip.modSlots[0]) || !string.IsNullOrEmpty(chip.modSlots[1]) || chip.relicInstalled))
        {
            string dt = "-1", fx = "-1", go = "-1";
            if (HasNeuromod("neuromod_sandivistian"))
            {
                SandivistianWatcher w = body.GetComponent<SandivistianWatcher>();
                // The Sandivistian value is the watcher chip's condition, or 1 if there is none,
                // formatted with four decimals in invariant culture. For example, 0.5 becomes
                // "0.5000", and a comma decimal separator is never used.
                dt = (w?.Chip != null ? w.Chip.condition : 1f).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Each counter field stays "-1" unless its neuromod sits in one of the two slots.
            if (HasNeuromod("neuromod_sonicscreamer")) fx = SonicScreamerMod.GetUses(body).ToString();
            if (HasNeuromod("neuromod_adrenalinesurge")) go = AdrenalineSurgeMod.GetUses(body).ToString();
            s.hasChip = true;
            // The fields are slot0|slot1|sandivistian|screamer uses|surge uses|relic. For example,
            // a sonic screamer in slot 0 with 3 uses, an empty slot 1 and no relic gives
            // "neuromod_sonicscreamer||-1|3|-1|0".
            s.chipPayload = chip.modSlots[0] + "|" + chip.modSlots[1] + "|" + dt + "|" + fx + "|" + go + "|" + (chip.relicInstalled ? 1 : 0);
        }

        // Torso augmentation (UpTorso's slots component).
        TorsoAugmentSlots torso = body.LimbByName("UpTorso")?.GetComponent<TorsoAugmentSlots>();
        // An unopened torso leaves torsoOpened at its default, and both restore paths then skip
        // the torso.
        if (torso != null && torso.opened > 0)
        {
            s.torsoOpened = torso.opened;
            // A fixed three torso slots are copied, each null string stored as "".
            for (int i = 0; i < 3; i++)
            {
                s.torsoModId[i] = torso.modId[i] ?? "";
                s.torsoEnergy[i] = torso.energy[i];
                s.torsoActive[i] = torso.active[i];
                s.torsoBatType[i] = torso.batteryType[i] ?? "";
                s.torsoBatMax[i] = torso.batteryMax[i];
                s.torsoBatChg[i] = torso.batteryCharge[i];
            }
        }

        // Prion disease.
        PrionDisease pd = PrionDisease.Get(body);
        // The timers are saved along with the stage, so an infected body resumes mid-stage.
        if (pd != null && pd.Stage > 0)
        {
            s.prionStage = pd.Stage;
            s.prionStageTimer = pd.StageTimer;
            s.prionTickTimer = pd.TickTimer;
        }

        // Deus Est Machina.
        DeusEstMachina dm = DeusEstMachina.Get(body);
        // Deus state counts only if any of achieved, charged or a positive sacrifice count is
        // present.
        if (dm != null && (dm.achieved || dm.charged || dm.sacrifices > 0))
        {
            s.hasDeus = true;
            s.deusAchieved = dm.achieved;
            s.deusCharged = dm.charged;
            s.deusSacrifices = dm.sacrifices;
        }

        // Pandora's Vision.
        PandoraVisionState pv = PandoraVision.Get(body);
        // A lastLoop below 0 is treated as having no vision state.
        if (pv != null && pv.lastLoop >= 0)
        {
            s.hasPandora = true;
            s.pandoraVisions = pv.visions;
            s.pandoraLastLoop = pv.lastLoop;
        }

        return s;

        // This local function reads chip, and it is only called inside the branch where chip is
        // non-null.
        bool HasNeuromod(string id) => chip.modSlots[0] == id || chip.modSlots[1] == id;
    }

    /// <summary>Replay the rejoiner's saved snapshot onto the new body and
    /// send it to that player's client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool RejoinRestore_TryRestoreForJoiner(ScavPlayer plr)
    {
        if (plr == null) return false;
        // Snapshots are keyed by persistent id, so they can match a player across reconnects.
        string pid = plr.GetPersistentId();
        if (string.IsNullOrEmpty(pid)) return false;
        // Without a stored snapshot there is nothing to restore, and the method returns false.
        if (!_rejoinSnapshots.TryGetValue(pid, out RejoinSnapshot snap)) return false;

        Body body = plr.body;
        // The snapshot stays stored when the body or NetBody is not ready, so a later call can
        // still restore it.
        if (body == null)
        {
            ProstheticsPlugin.Log?.LogWarning($"[Rejoin] body still null for pid={pid} after delay — leaving snapshot in place");
            return false;
        }
        // The NetBody's netId addresses every message that the broadcast sends.
        NetBody netBody = NetReady(body);
        if (netBody == null)
        {
            ProstheticsPlugin.Log?.LogWarning($"[Rejoin] no NetBody for pid={pid}");
            return false;
        }
        // The snapshot is removed before it is applied, so the same snapshot is not replayed by a
        // later call even if applying throws.
        _rejoinSnapshots.Remove(pid);

        // The host is restored first, because the broadcast's torso message is built from the
        // host's live torso component.
        RejoinRestore_ApplyOnHost(body, snap);
        // netId is narrowed to 16 bits, as in the join snapshot.
        RejoinRestore_BroadcastToClient((ushort)netBody.netId, body, snap, plr.playerId);
        ProstheticsPlugin.Log?.LogInfo(
            $"[Rejoin] restored pid={pid} player={plr.playerName} limbs={snap.limbs.Count} bios={snap.bios.Count} "
            + $"eye={snap.hasEye} chip={snap.hasChip} torso={snap.torsoOpened} prion={snap.prionStage} deus={snap.deusAchieved}");
        return true;
    }

    /// <summary>Re-apply the snapshot server-side: limbs and their mods
    /// first, then bio slots, eyes, chip, torso and the remaining states.</summary>
    private static void RejoinRestore_ApplyOnHost(Body body, RejoinSnapshot snap)
    {
        foreach (var ls in snap.limbs)
        {
            // Stored indices are bounds-checked against the new body, which may have fewer limbs.
            if (ls.limbIdx < 0 || ls.limbIdx >= body.limbs.Length) continue;
            Limb limb = body.limbs[ls.limbIdx];
            if (limb == null) continue;
            // Indices 3 to 8 inclusive produce true, the same range the join snapshot sends as its
            // arm flag.
            bool isTorso = ls.limbIdx >= 3 && ls.limbIdx <= 8;
            // Mod slots can only be replayed onto a limb once this call has installed the
            // prosthetic on it.
            RemoteApplyProsthetic(body, ls.rootIdx, isTorso, ls.kindId, true);

            ProstheticLimb p = body.limbs[ls.rootIdx]?.GetComponent<ProstheticLimb>();
            if (p == null) continue;
            // limbIdx and rootIdx are equal for captured limbs, so the mod goes onto the
            // prosthetic just installed.
            RejoinRestore_ApplyModSlot(body, p, ls.limbIdx, 0, ls.modSlot0Id, ls.modSlot0Cond, ls.modSlot0BatT, ls.modSlot0BatM, ls.modSlot0Active);
            RejoinRestore_ApplyModSlot(body, p, ls.limbIdx, 1, ls.modSlot1Id, ls.modSlot1Cond, ls.modSlot1BatT, ls.modSlot1BatM, ls.modSlot1Active);
        }

        // Every captured bio slot is applied as installed, including those with an empty modId.
        foreach (var bs in snap.bios)
            ApplyBioSlotState(body, bs.limbIdx, true, bs.modId, bs.condition, bs.batteryType, bs.batteryMax, bs.modActive);

        // Socket state is applied first and eye loss after it, and eye loss is applied only if
        // either flag was set.
        if (snap.hasEye)
            RemoteApplyEyeState(body, snap.s0i, snap.s0bt, snap.s0mc, snap.s0c, snap.s1i, snap.s1bt, snap.s1mc, snap.s1c, snap.flashlightMode, snap.biologicalMissing);
        if (snap.eyeGone || snap.bothEyesGone)
            RemoteApplyEyeGone(body, snap.eyeGone, snap.bothEyesGone);

        if (snap.hasChip)
            RemoteApplyChipState(body, snap.chipPayload);

        if (snap.torsoOpened > 0)
            ApplyTorsoState(body, snap.torsoOpened, snap.torsoModId, snap.torsoEnergy, snap.torsoActive, snap.torsoBatType, snap.torsoBatMax, snap.torsoBatChg);

        if (snap.prionStage > 0)
            PrionDisease.RemoteApplyState(body, snap.prionStage, snap.prionStageTimer, snap.prionTickTimer);
        if (snap.hasDeus)
            DeusEstMachina.RemoteApplyState(body, snap.deusAchieved, snap.deusCharged, snap.deusSacrifices);
        if (snap.hasPandora)
            PandoraVision.RemoteApplyState(body, snap.pandoraVisions, snap.pandoraLastLoop);
    }

    /// <summary>Replay one saved mod. Steady Hand / Power Grip / Hacking /
    /// Powersteps / grappling hook go through their own apply paths; every
    /// other mod id is written straight into the limb's slot storage.</summary>
    private static void RejoinRestore_ApplyModSlot(Body body, ProstheticLimb p, int limbIdx, int slot, string modId, float cond, string batT, float batM, bool active)
    {
        if (string.IsNullOrEmpty(modId)) return;
        // A slot index beyond the prosthetic's slot array is ignored.
        if (p.modSlots == null || slot >= p.modSlots.Length) return;
        switch (modId)
        {
            // These cases use the mod's own apply method and return, so they never reach the
            // generic slot write below. Treadmill has no case here and takes the generic path.
            case "augment_steadyhand": ApplyHandModState(body, limbIdx, true, cond, batT, batM); return;
            case "augment_powergrip":
                ApplyFwModState(body, limbIdx, true, cond, batT, batM);
                // The active flag is replayed only for powergrip and powersteps in this switch.
                if (active) ApplyFwActive(body, limbIdx, true);
                return;
            case "augment_hacking": ApplyHkModState(body, limbIdx, true, cond, batT, batM); return;
            case "augment_powersteps":
                ApplyPsModState(body, limbIdx, true, cond, batT, batM);
                if (active) ApplyPsActive(body, limbIdx, true);
                return;
            case "grapplinghook":
                // Hook battery type and max are not replayed; "" and 0 are passed instead. The
                // visual is applied separately.
                ApplyHookModState(body, limbIdx, true, cond, "", 0f);
                RemoteHookVisual.Apply(body, limbIdx, true);
                return;
        }

        // For any other id the values go straight into the slot arrays. A null battery type is
        // stored as "", and the condition is clamped into 0..1, so 1.3 is stored as 1.
        p.modSlots[slot] = modId;
        p.SetModBatteryType(slot, batT ?? "");
        p.SetModBatteryMax(slot, batM);
        p.SetModCondition(slot, Mathf.Clamp01(cond));
        p.SetModActive(slot, active);
    }

    private static void RejoinRestore_BroadcastToClient(ushort netId, Body body, RejoinSnapshot snap, knetid clientId)
    {
        foreach (var ls in snap.limbs)
        {
            // Each message goes ReliableOrdered to this one client, so a limb's install message
            // reaches it before that limb's mod messages.
            bool isTorso = ls.limbIdx >= 3 && ls.limbIdx <= 8;
            var w = Writer(MSG_SERVER_APPLY);
            w.Put(netId); w.Put(ls.rootIdx); w.Put(isTorso); w.Put(ls.kindId ?? "", 0);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
            RejoinRestore_SendModSlot(netId, ls.limbIdx, ls.modSlot0Id, ls.modSlot0Cond, ls.modSlot0BatT, ls.modSlot0BatM, ls.modSlot0Active, clientId);
            RejoinRestore_SendModSlot(netId, ls.limbIdx, ls.modSlot1Id, ls.modSlot1Cond, ls.modSlot1BatT, ls.modSlot1BatM, ls.modSlot1Active, clientId);
        }

        foreach (var bs in snap.bios)
        {
            var w = Writer(MSG_SERVER_BIO_SLOT);
            // Bio slots are always sent with the installed flag true, matching the host-side
            // replay.
            w.Put(netId); w.Put(bs.limbIdx); w.Put(true); w.Put(bs.modId ?? "", 0);
            w.Put(bs.condition); w.Put(bs.batteryType ?? "", 0); w.Put(bs.batteryMax); w.Put(bs.modActive);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
        }

        if (snap.hasEye)
        {
            // This uses the restore-eye opcode with the full socket fields, not the eye-state
            // payload that the join snapshot writes.
            var w = Writer(MSG_SERVER_RESTORE_EYE);
            w.Put(netId);
            w.Put(snap.s0i); w.Put(snap.s0bt ?? "", 0); w.Put(snap.s0mc); w.Put(snap.s0c);
            w.Put(snap.s1i); w.Put(snap.s1bt ?? "", 0); w.Put(snap.s1mc); w.Put(snap.s1c);
            w.Put(snap.flashlightMode); w.Put(snap.biologicalMissing);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
        }
        if (snap.eyeGone || snap.bothEyesGone)
        {
            var w = Writer(MSG_SERVER_EYE_GONE);
            w.Put(netId); w.Put(snap.eyeGone); w.Put(snap.bothEyesGone);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
        }

        if (snap.hasChip)
        {
            var w = Writer(MSG_SERVER_RESTORE_CHIP);
            w.Put(netId); w.Put(snap.chipPayload ?? "", 0);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
        }

        if (snap.torsoOpened > 0)
        {
            // The torso payload comes from the host's component as restored, not from the snapshot
            // arrays, and nothing is sent if that component is missing.
            TorsoAugmentSlots torso = body.LimbByName("UpTorso")?.GetComponent<TorsoAugmentSlots>();
            if (torso != null)
            {
                var w = Writer(MSG_SERVER_TORSO_STATE);
                WriteTorso(w, netId, torso);
                {
                    DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
                    // Unlike the other messages here, the torso state goes to every client except
                    // the host rather than only to the joiner.
                    IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
                    Net.Server_SendToClients(ref dm, ref w, ref targets);
                }
            }
        }

        // These three are sent through their own helpers, which take the body rather than the
        // snapshot.
        if (snap.prionStage > 0) SendPrionRestore(body);
        if (snap.hasDeus) SendDeusState(body, true);
        if (snap.hasPandora) SendPandoraVisionState(body);
    }

    /// <summary>Client-side replay of one mod slot, via the matching
    /// per-module restore/active opcode.</summary>
    private static void RejoinRestore_SendModSlot(ushort netId, int limbIdx, string modId, float cond, string batT, float batM, bool active, knetid clientId)
    {
        // Empty slots send nothing.
        if (string.IsNullOrEmpty(modId)) return;
        string modMsg = null, activeMsg = null;
        switch (modId)
        {
            case "augment_steadyhand": modMsg = MSG_SERVER_RESTORE_HAND_MOD; break;
            case "augment_powergrip": modMsg = MSG_SERVER_RESTORE_FW_MOD; activeMsg = MSG_SERVER_RESTORE_FW_ACTIVE; break;
            case "augment_hacking": modMsg = MSG_SERVER_RESTORE_HK_MOD; break;
            case "augment_powersteps": modMsg = MSG_SERVER_RESTORE_PS_MOD; activeMsg = MSG_SERVER_RESTORE_PS_ACTIVE; break;
            case "augment_treadmill": modMsg = MSG_SERVER_RESTORE_TM_MOD; activeMsg = MSG_SERVER_RESTORE_TM_ACTIVE; break;
            // The hook message has its own layout, with no installed flag, and never sends an
            // activation message.
            case "grapplinghook":
                {
                    var hw = Writer(MSG_SERVER_RESTORE_HOOK);
                    hw.Put(netId); hw.Put(limbIdx); hw.Put(cond); hw.Put(batT ?? "", 0); hw.Put(batM);
                    { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref hw, ref clientId); }
                    return;
                }
            // Mod ids not listed here send nothing to the client.
            default: return;
        }
        {
            // The other mods share one layout: netId, limb, installed true, condition, battery
            // type and battery max.
            var w = Writer(modMsg);
            w.Put(netId); w.Put(limbIdx); w.Put(true);
            w.Put(cond); w.Put(batT ?? "", 0); w.Put(batM);
            { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref w, ref clientId); }
            // An activation message follows only for mods that have an active opcode and only when
            // active is set.
            if (activeMsg != null && active)
            {
                var fw = Writer(activeMsg);
                fw.Put(netId); fw.Put(limbIdx); fw.Put(true);
                { DeliveryMethod dm = DeliveryMethod.ReliableOrdered; Net.Server_SendTo(ref dm, ref fw, ref clientId); }
            }
        }
    }

    /// <summary>Shares a scanned item id: the server sends it to every
    /// client, a client sends it to the server. Flag-gated.</summary>
    public static void SendScannedItem(string id)
    {
        // When the feature flag is off, the call returns before the implementation method is
        // reached.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendScannedItem_Impl(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendScannedItem_Impl(string id)
    {
        if (!Net.IsRunning) return;
        if (string.IsNullOrEmpty(id)) return;
        // The server sends directly to every non-host client. A client instead sends to the
        // server, which stores the id and relays it.
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_SCAN_ITEM);
            w.Put(id, 0);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            var w = Writer(MSG_CLIENT_SCAN_ITEM);
            w.Put(id, 0);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }

    private static void ServerReceive_ScanItem(knetid senderClientId, ref NetDataReader reader)
    {
        // Empty ids are dropped before they are added or relayed.
        string id = reader.GetString();
        if (string.IsNullOrEmpty(id)) return;
        ScannedRegistry.Add(id);
        var w = Writer(MSG_SERVER_SCAN_ITEM);
        w.Put(id, 0);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        // The relay targets every non-host client, including the one that sent the id.
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref targets);
        ProstheticsPlugin.Log?.LogInfo($"[ScanSync] server received scan '{id}' from clientId={senderClientId}, applied + relayed");
    }

    private static void ClientReceive_ScanItem(knetid _, ref NetDataReader reader)
    {
        string id = reader.GetString();
        if (string.IsNullOrEmpty(id)) return;
        ScannedRegistry.Add(id);
        ProstheticsPlugin.Log?.LogInfo($"[ScanSync] client applied broadcast scan '{id}'");
    }

    // ── Titanium craft arbitration ──────────────────────────────────────
    private static void SpawnCraftResult(int recipeInt, RecipeResult rres, Body crafter)
    {
        // The reflected method is looked up lazily and cached, and the lookup is retried on each
        // call while it is still null.
        if (_spawnResultMi == null) _spawnResultMi = AccessTools.Method(typeof(PlayerCamera_TryCraft_MultiplayerPatch), "RecipeResult_SpawnResult");
        if (_spawnResultMi == null)
        {
            ProstheticsPlugin.Log?.LogWarning("[MP] RecipeResult_SpawnResult not found - titanium craft result not spawned");
            return;
        }
        // The target is null because the reflected method is invoked as a static.
        _spawnResultMi.Invoke(null, new object[] { recipeInt, rres, crafter });
    }

    private static bool TitaniumCraft_TryMake_Prefix(Body crafter, Recipe craftingtable, List<Item> items_to_craft_with, ref bool __result)
    {
        // Returning true lets the original TryMake run. That happens whenever a caller supplies
        // its own item list, when no session is running, or when any check below fails.
        if (items_to_craft_with != null) return true;
        if (!Net.IsRunning || crafter == null || craftingtable?.items == null) return true;
        bool hammer = false;
        foreach (var ri in craftingtable.items)
            if (TitaniumHammeringRecipePatch.IsHammeringSlot(ri)) { hammer = true; break; }
        if (!hammer) return true;
        if (!TitaniumLegRules.HasTitaniumHand(crafter)) return true;
        // A null list means some recipe slot has no matching item, and the original method handles
        // it.
        var list = BuildTitaniumCraftList(crafter, craftingtable);
        if (list == null) return true;

        // A client consumes the items and grants XP locally, then asks the server to spawn the
        // result. The host does all steps itself.
        if (IsClient())
        {
            var ids = new List<ushort>();
            SyncInfo si = default;
            foreach (Item it in list)
            {
                if (it == null) continue;
                // Any item without sync info makes the client fall back to the original method
                // before it consumes anything.
                if (!NetObjectRegistry.TryGetSyncInfo(it, ref si)) return true;
                ids.Add((ushort)si.syncId);
            }
            // Hammering slots hold null in the list and are skipped above, so ids can hold fewer
            // entries than the list.
            ConsumeLocally(craftingtable, list);
            GrantCraftXp(crafter, craftingtable);
            var w = Writer(MSG_CLIENT_TITANIUM_CRAFT);
            w.Put((ushort)craftingtable.index);
            // The count goes out as a single byte, followed by one ushort per id.
            w.Put((byte)ids.Count);
            foreach (ushort id in ids) w.Put(id);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
        else
        {
            // Condition transfer runs before consumption, while the items still exist.
            TitaniumConditionTransfer.ApplyFromList(craftingtable, list);
            ConsumeLocally(craftingtable, list);
            SpawnCraftResult(craftingtable.INT, craftingtable.result, crafter);
            GrantCraftXp(crafter, craftingtable);
        }
        // Returning false with __result false skips the original method.
        __result = false;
        return false;
    }

    private static List<Item> BuildTitaniumCraftList(Body crafter, Recipe recipe)
    {
        // Candidates are the crafter's own items plus items on the "Item" layer within radius 10
        // that pass the pickup check.
        var available = crafter.GetAllItemsThorough();
        Collider2D[] nearby = Physics2D.OverlapCircleAll(crafter.transform.position, 10f, LayerMask.GetMask(new string[] { "Item" }));
        for (int i = 0; i < nearby.Length; i++)
            if (nearby[i].TryGetComponent(out Item item) && crafter.DoPickupCheck(item, true)) available.Add(item);
        var craftList = new List<Item>();
        var consumedList = new List<Item>();
        foreach (RecipeItem ri in recipe.items)
        {
            // A hammering slot gets a null placeholder, which keeps list indices aligned with
            // recipe.items for ConsumeLocally.
            if (TitaniumHammeringRecipePatch.IsHammeringSlot(ri))
            {
                craftList.Add(null);
                continue;
            }
            Item matching = ri.GetMatchingItem(available, consumedList);
            // A single unmatched slot fails the whole list.
            if (matching == null) return null;
            craftList.Add(matching);
            // Only items that a destroying, non-liquid slot uses go into consumedList, which is
            // passed to every later match.
            if (ri.destroyItem && !ri.isLiquid) consumedList.Add(matching);
        }
        return craftList;
    }

    private static void ConsumeLocally(Recipe recipe, List<Item> list)
    {
        // Each list entry is paired with the recipe item at the same index, up to the shorter of
        // the two lengths.
        for (int i = 0; i < list.Count && i < recipe.items.Count; i++)
            recipe.items[i].UseItem(list[i]);
    }

    private static void GrantCraftXp(Body crafter, Recipe recipe)
    {
        // XP is granted only the first time a recipe is made, and the flag set here stops any
        // repeat.
        if (recipe.hasMadeBefore) return;
        recipe.hasMadeBefore = true;
        crafter.happiness++;
        crafter.skills.AddExp(2, 10f);
    }

    private static void ServerReceive_TitaniumCraft(knetid senderClientId, ref NetDataReader reader)
    {
        // The whole message is read before any check, so the reader is fully consumed even when
        // the craft is rejected.
        ushort recipeInt = reader.GetUShort();
        byte count = reader.GetByte();
        var ids = new List<ushort>(count);
        for (int i = 0; i < count; i++) ids.Add(reader.GetUShort());
        // The sender must own a conscious body.
        if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(senderClientId, out ScavPlayer player, out NetBody nb) || nb?.body == null || !nb.body.conscious)
            return;
        // The index is unsigned, so this single upper-bound check covers the whole range.
        if (recipeInt >= Recipes.recipes.Count)
        {
            ProstheticsPlugin.Log?.LogWarning($"[TitaniumCraft] SUS: {senderClientId} unknown recipe {recipeInt}");
            return;
        }
        Recipe recipe = Recipes.recipes[recipeInt];
        Body crafter = nb.body;
        if (recipe?.items == null) return;
        bool hammer = false;
        foreach (var ri in recipe.items)
            if (TitaniumHammeringRecipePatch.IsHammeringSlot(ri)) { hammer = true; break; }
        // The server checks again that the craft is a hammering craft and that the crafter has a
        // titanium hand, rather than taking the client's word.
        if (!hammer || !TitaniumLegRules.HasTitaniumHand(crafter))
        {
            ProstheticsPlugin.Log?.LogWarning($"[TitaniumCraft] SUS: {senderClientId} not a titanium hammering craft");
            return;
        }

        var items = new List<Item>();
        foreach (ushort id in ids)
        {
            GameObject go = LookupSyncedGo(id);
            Item item = go != null ? go.GetComponent<Item>() : null;
            // One unresolvable id rejects the whole craft.
            if (item == null)
            {
                ProstheticsPlugin.Log?.LogWarning($"[TitaniumCraft] SUS: {senderClientId} bad item {id}");
                return;
            }
            items.Add(item);
        }

        var craftList = new List<Item>();
        var consumedList = new List<Item>();
        // The list is rebuilt from only the items the client sent, using the same matching rules
        // as BuildTitaniumCraftList.
        foreach (RecipeItem ri in recipe.items)
        {
            if (TitaniumHammeringRecipePatch.IsHammeringSlot(ri))
            {
                craftList.Add(null);
                continue;
            }
            Item matching = ri.GetMatchingItem(items, consumedList);
            if (matching == null)
            {
                ProstheticsPlugin.Log?.LogWarning($"[TitaniumCraft] SUS: {senderClientId} insufficient items");
                return;
            }
            craftList.Add(matching);
            if (ri.destroyItem && !ri.isLiquid) consumedList.Add(matching);
        }

        // The steps run in the same order as the host branch of the prefix.
        TitaniumConditionTransfer.ApplyFromList(recipe, craftList);
        ConsumeLocally(recipe, craftList);
        SpawnCraftResult(recipe.INT, recipe.result, crafter);
        GrantCraftXp(crafter, recipe);
        // The sound is announced to every client except the sender.
        ServerMain.Server_AnnounceSound(player.pos, "combine", ServerMain.GetListOfClientIdsExceptThis(senderClientId));
    }

    /// <summary>Client → server hacking-success notification, one opcode per
    /// hackable type. Each returns whether the notification was sent: false
    /// when not connected, on the server itself, or when the building has no
    /// sync info.</summary>
    public static bool TrySendHackOpenable(GameObject buildingGo) => ProstheticsPlugin.GallanixEnabled && TrySendHack_Impl(buildingGo, MSG_CLIENT_HACK_OPENABLE);
    public static bool TrySendHackBioTerminal(GameObject buildingGo) => ProstheticsPlugin.GallanixEnabled && TrySendHack_Impl(buildingGo, MSG_CLIENT_HACK_BIOTERMINAL);
    public static bool TrySendHackScrapEater(GameObject buildingGo) => ProstheticsPlugin.GallanixEnabled && TrySendHack_Impl(buildingGo, MSG_CLIENT_HACK_SCRAPEATER);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TrySendHack_Impl(GameObject buildingGo, string opcode)
    {
        // Only a connected client sends. On the server, or when no session is running, this
        // returns false.
        if (!Net.IsRunning) return false;
        if (Net.IsServer) return false;
        if (buildingGo == null) return false;
        // The building is identified on the wire only by its sync id, so a building without sync
        // info can't be reported.
        if (!NetObjectRegistry.TryGetSyncInfo(buildingGo, out SyncInfo info)) return false;
        ushort syncId = (ushort)info.syncId;
        var w = Writer(opcode);
        w.Put(syncId);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref dm, ref w);
        return true;
    }

    private static void ServerReceive_HackOpenable(knetid senderClientId, ref NetDataReader r)
    {
        ushort syncId = r.GetUShort();
        GameObject go = LookupSyncedGo(syncId);
        // An unknown sync id is logged and ignored. A found object without an Openable is ignored
        // without a log.
        if (go == null) { ProstheticsPlugin.Log?.LogWarning($"[HackSync] openable syncid={syncId} not found"); return; }
        Openable openable = go.GetComponent<Openable>();
        if (openable == null) return;
        HackingRuntime.AutoUnlockOpenable(openable);
        ProstheticsPlugin.Log?.LogInfo($"[HackSync] server unlocked openable syncid={syncId} on behalf of clientId={senderClientId}");
    }
}
