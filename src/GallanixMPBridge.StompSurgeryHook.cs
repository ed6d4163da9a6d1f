/*
 * Sends and receives the multiplayer messages that keep prosthetic installs, brain-chip state,
 * hook modules and ropes, creature stomps, crate unlocks and surgery machines consistent between
 * host and clients. Each sender resolves its object to a network id through NetReady or the sync
 * registry and writes a fixed field order. Either role may send: the host broadcasts, a client
 * reports to the host. ServerReceive_ and ClientReceive_ handlers read the fields back in the same
 * order, resolve the id again and apply the change locally. Item removal also detaches the object
 * from the shared sync registry, finishing cleanup at end of frame through coroutines on the
 * plugin instance. Surgery logging is throttled through one shared per-key record of the last
 * phase and time.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;

// Multiplayer sync for the Gallanix integration.
// Gated behind ProstheticsPlugin.GallanixEnabled — when it is off every entry
// point returns immediately and the CasualtiesMP assembly is never touched.
//
// All public entry points forward to [MethodImpl(NoInlining)] _Impl methods so
// the JIT does not resolve CasualtiesMP type references until after the
// GallanixEnabled guard has passed.
//
// Every message is sent reliable-ordered: the server sends to all clients
// except the host, a client sends to the server.

internal static partial class GallanixMPBridge
{
    // ============================================================
    // HOOK MODULE — install / condition / battery / rope sync.
    //
    // Body-scoped: every message is keyed by the body's netId.
    // ============================================================

    // Native install: the root limb index and the vanilla item id.
    public static void SendNativeInstall(Body body, int rootLimbIdx, string vanillaId)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendNativeInstall_Impl(body, rootLimbIdx, vanillaId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendNativeInstall_Impl(Body body, int rootLimbIdx, string vanillaId)
    {
        // With no session running the call does nothing. A null from NetReady means the body
        // cannot be addressed on the network, and the message is dropped.
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        NetDataWriter w = Writer(Net.IsServer ? MSG_SERVER_NATIVE_INSTALL : MSG_CLIENT_NATIVE_INSTALL);
        // The field order is the wire format: ushort netId, int root limb index, string item id.
        // The receiver must read them back in exactly this order. The netId is narrowed to 16
        // bits, so only its low 16 bits are sent.
        w.Put((ushort)nb.netId);
        w.Put(rootLimbIdx);
        // A null id is written as an empty string, so the field is always present.
        w.Put(vanillaId ?? "");
        if (Net.IsServer)
        {
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Chip state — both mod slots, the neuromod condition / use counts and
    // the relic flag, packed into one '|'-separated payload.
    public static void SendChipState(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendChipState_Impl(body);
    }

    /// <summary>
    /// A missing chip counts as having no mod, so each neuromod check below stays a single
    /// condition.
    /// </summary>
    private static bool ChipHasMod(BrainChip chip, string id) => chip != null && chip.HasMod(id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendChipState_Impl(Body body)
    {
        // Runs on both server and client; only needs the transport running.
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        var chip = body.GetComponent<BrainChip>();
        if (chip == null) return;
        // Payload example: slots "a" and "b", Sandivistian condition 0.75, no screamer, adrenaline
        // with 3 uses and a relic installed gives "a|b|0.7500|-1|3|1". An empty slot becomes an
        // empty field, so the payload always has six '|'-separated fields.
        string ss = "-1", getM = "-1", aS = "-1";
        // Each field stays "-1" when the matching neuromod isn't on the chip.
        if (ChipHasMod(chip, "neuromod_sandivistian"))
        {
            var sw = body.GetComponent<SandivistianWatcher>();
            // The condition uses four decimals in the invariant culture, so a comma-decimal locale
            // cannot change the text the receiver parses. When the watcher or its chip is absent,
            // 1.0000 is sent instead.
            ss = sw?.Chip != null
                ? sw.Chip.condition.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
                : (1f).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (ChipHasMod(chip, "neuromod_sonicscreamer")) getM = SonicScreamerMod.GetUses(body).ToString();
        if (ChipHasMod(chip, "neuromod_adrenalinesurge")) aS = AdrenalineSurgeMod.GetUses(body).ToString();
        string payload = $"{chip.modSlots[0] ?? ""}|{chip.modSlots[1] ?? ""}|{ss}|{getM}|{aS}|{(chip.relicInstalled ? 1 : 0)}";
        if (Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_CHIP_STATE);
            w.Put((ushort)nb.netId);
            w.Put(payload);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_CHIP_STATE);
            w.Put((ushort)nb.netId);
            w.Put(payload);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Hook module install/uninstall, with condition and battery.
    public static void SendHookMod(Body body, int limbIdx, bool installed,
        float condition = 1f, string batteryType = "", float batteryMax = 0f)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHookMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendHookMod_Impl(Body body, int limbIdx, bool installed,
        float condition, string batteryType, float batteryMax)
    {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // On uninstall, log up to four calling methods to trace where it came from.
        if (!installed)
        {
            // Skips this method's own frame and gathers no file information. Frames whose method
            // cannot be resolved are skipped and do not count toward the four.
            var st = new StackTrace(1, false);
            var fr = st.GetFrames(); var sb = new System.Text.StringBuilder();
            if (fr != null) { int n = 0; for (int i = 0; i < fr.Length && n < 4; i++) { var m = fr[i].GetMethod(); if (m == null) continue; if (sb.Length > 0) sb.Append(" <- "); sb.Append(m.DeclaringType?.Name ?? "?"); sb.Append('.'); sb.Append(m.Name); n++; } }
            ProstheticsPlugin.Log?.LogInfo($"[HookMod] SendHookMod installed=false netId={nb.netId} limb={limbIdx} isServer={Net.IsServer} stack={sb}");
        }
        if (Net.IsServer)
        {
            // Both branches use the same layout: ushort netId, int limb, bool installed, float
            // condition, string battery type, float battery max. Only the message id differs by
            // role.
            NetDataWriter w = Writer(MSG_SERVER_HOOK_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            var w = Writer(MSG_CLIENT_HOOK_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Removes an item from the network: it is detached from local sync
    // tracking first; the host then destroys its entity at the end of the
    // frame, while a client asks the host to destroy it.
    public static void SendDestroyItemAndUnregisterLocal(Item item)
    {
        // The null checks come before the integration flag, so a missing item or object does
        // nothing at all.
        if (item == null) return;
        var go = item.gameObject;
        if (go == null) return;
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendDestroyItemAndUnregisterLocal_Impl(item, go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendDestroyItemAndUnregisterLocal_Impl(Item item, GameObject go)
    {
        if (!Net.IsRunning) return;
        if (!NetObjectRegistry.TryGetSyncInfo(go, out var si))
        {
            // Not network-registered: only keep it out of local tracking.
            MarkNetworkIgnored(go);
            return;
        }
        // The syncId is captured before detaching, because a client still needs it for the destroy
        // request after the object has left the registry.
        ushort syncId = (ushort)si.syncId;
        if (!Net.IsServer) si.SetIgnoreTimeForRoundTrip(5f);
        DetachFromNetwork(go, si);
        if (Net.IsServer)
        {
            var plugin = ProstheticsPlugin.Instance;
            // The host destroys the entity only after a frame-end detach. In the fallback without
            // an active plugin, DetachFromNetwork has already finished the detach synchronously,
            // because it tests the same plugin condition. So the tracker is cleared before the
            // destroy on either path.
            if (plugin != null && plugin.isActiveAndEnabled) plugin.StartCoroutine(DestroyEntityAfterDetachCo(si));
            else si.Destroy();
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_DESTROY_ITEM);
            w.Put(syncId);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    private static void DetachFromNetwork(GameObject go, SyncInfo si)
    {
        // The registry key and the ignore marker are applied now, so the object drops out of sync
        // at once. The rest of the cleanup waits for end of frame when the plugin can run
        // coroutines, and runs immediately otherwise.
        NetObjectRegistry.SyncRegistry.Remove(go);
        MarkNetworkIgnored(go);

        var plugin = ProstheticsPlugin.Instance;
        if (plugin != null && plugin.isActiveAndEnabled) plugin.StartCoroutine(FinishDetachCo(si));
        else FinishDetach(si);
    }

    private static System.Collections.IEnumerator FinishDetachCo(SyncInfo si)
    {
        // Defers the cleanup until the current frame's updates and rendering have completed.
        yield return new WaitForEndOfFrame();
        FinishDetach(si);
    }

    private static System.Collections.IEnumerator DestroyEntityAfterDetachCo(SyncInfo si)
    {
        // On the host this runs alongside the FinishDetachCo that DetachFromNetwork started.
        // Whichever call to FinishDetach comes second finds no registry entries and a null
        // tracker, so the repeat changes nothing. The entity is destroyed only after the detach.
        yield return new WaitForEndOfFrame();
        FinishDetach(si);
        si.Destroy();
    }

    private static void PurgeRegistryEntries(SyncInfo si)
    {
        // Removes every registry key that still maps to this sync info, not only the original
        // object. Keys are gathered into the shared static buffer first and removed in a second
        // loop, so the registry is not changed while it is being enumerated. The buffer is cleared
        // before and after, so no keys carry over between calls.
        _staleSyncKeys.Clear();
        foreach (var kv in NetObjectRegistry.SyncRegistry)
            if (ReferenceEquals(kv.Value, si)) _staleSyncKeys.Add(kv.Key);
        foreach (var k in _staleSyncKeys) NetObjectRegistry.SyncRegistry.Remove(k);
        _staleSyncKeys.Clear();
    }

    private static void FinishDetach(SyncInfo si)
    {
        if (si == null) return;
        PurgeRegistryEntries(si);
        if (si.tracker != null)
        {
            // The tracker's back-reference is cleared first, so it no longer points at the sync
            // info while being torn down. DestroyImmediate removes the component now rather than
            // at frame end.
            si.tracker.syncInfo = null;
            UnityEngine.Object.DestroyImmediate(si.tracker);
        }
        // These are nulled even when the tracker was already gone, so later checks of si.go see
        // the object as detached.
        si.tracker = null;
        si.go = null;
    }

    private static void MarkNetworkIgnored(GameObject go)
    {
        // The check keeps repeated calls from stacking more than one force-ignore component on the
        // object.
        if (!go.TryGetComponent<KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE>(out _))
            go.AddComponent<KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE>();
    }

    private static void ServerReceive_DestroyItem(knetid _, ref NetDataReader r)
    {
        // Looks up the received 16-bit id. An unknown id, such as an item already removed, is
        // ignored.
        ushort syncId = r.GetUShort();
        if (!NetObjectRegistry.TryGetSyncInfo((knetid)syncId, out var si))
            return;
        GameObject netGo = si.go;
        // If the sync info still has its object, the registry's SafeDestroyObject removes it.
        // Otherwise only the sync info entity is destroyed.
        if (netGo != null)
            NetObjectRegistry.SafeDestroyObject(netGo);
        else
            si.Destroy();
    }

    // ============================================================
    // STOMP — a client reports stomp damage / stun on a creature and
    // the host applies it.
    // ============================================================

    public static void SendStomp(GameObject creatureGo, float damage, bool stun)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendStomp_Impl(creatureGo, damage, stun);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendStomp_Impl(GameObject creatureGo, float damage, bool stun)
    {
        if (!Net.IsRunning || Net.IsServer) return;
        if (creatureGo == null) return;
        // A creature that is not network-registered has no id the host could resolve, so the stomp
        // is dropped.
        if (!NetObjectRegistry.TryGetSyncInfo(creatureGo, out var si)) return;
        ushort cid = (ushort)si.syncId;
        NetDataWriter w = Writer(MSG_CLIENT_STOMP);
        // Layout: ushort creature syncId, float damage, bool stun.
        w.Put(cid);
        w.Put(damage);
        w.Put(stun);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_Stomp(knetid _, ref NetDataReader r)
    {
        ushort cid = r.GetUShort();
        float dmg = r.GetFloat();
        bool stun = r.GetBool();
        // Resolved through NetIdToSyncInfoDict. A missing entry, or a sync info without an object,
        // drops the stomp.
        if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)cid, out var si)) return;
        if (si?.go == null) return;
        ApplyStompDamage(si.go, dmg, stun);
    }

    private static void ApplyStompDamage(GameObject creatureGo, float damage, bool stun)
    {
        if (creatureGo == null) return;
        var be = creatureGo.GetComponent<BuildingEntity>();
        // Only a BuildingEntity flagged as animal takes stomp damage. Anything else is ignored.
        if (be == null || !be.animal) return;
        // Damage is subtracted straight from health with no clamp here: health 10 with damage 4
        // leaves 6.
        be.health -= damage;
        if (stun)
        {
            var sh = creatureGo.GetComponent<SpiderHandler>();
            // Stun never shortens an existing stun; it becomes at least 0.5 s. So 0.2 rises to
            // 0.5, while 1.3 stays 1.3.
            if (sh != null) sh.stunTime = Mathf.Max(sh.stunTime, 0.5f);
        }
    }

    // ============================================================
    // SURGERY — machine state, check-ins, speech, heal and repair.
    // ============================================================

    // Number of players while the network is running; 0 otherwise.
    public static int SurgeryPlayerCount()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return 0;
        return SurgeryPlayerCount_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int SurgeryPlayerCount_Impl()
    {
        // Counts every entry in BodyToPlayerDict, the local player included.
        return Net.IsRunning ? ScavPlayer.BodyToPlayerDict.Count : 0;
    }

    // Host-only: is any living remote player body (not the local one)
    // within `range` of `pos`?
    public static bool SurgeryAnyRemotePlayerNear(Vector3 pos, float range)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SurgeryAnyRemotePlayerNear_Impl(pos, range);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SurgeryAnyRemotePlayerNear_Impl(Vector3 pos, float range)
    {
        if (!Net.IsRunning || !Net.IsServer) return false;
        // With no main camera, local is null. Null bodies are skipped anyway, so that comparison
        // then excludes no body.
        Body local = PlayerCamera.main?.body;
        foreach (var b in ScavPlayer.BodyToPlayerDict.Keys)
        {
            if (b == null || b == local) continue;
            if (!b.alive) continue;
            // Vector2.Distance converts both positions to Vector2, dropping z. The test is strict,
            // so a body exactly at range does not count.
            if (Vector2.Distance(pos, b.transform.position) < range) return true;
        }
        return false;
    }

    public static bool SurgeryAuthoritative()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return true;   // integration off: local play
        return SurgeryAuthoritative_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SurgeryAuthoritative_Impl()
    {
        // host and standalone true; clients false.
        return !Net.IsRunning || Net.IsServer;
    }

    public static void SendSurgeryState(GameObject go, int uses, int phase)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendSurgeryState_Impl(go, uses, phase);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendSurgeryState_Impl(GameObject go, int uses, int phase)
    {
        if (!Net.IsRunning || !Net.IsServer) return;
        if (go == null) return;
        if (!NetObjectRegistry.TryGetSyncInfo(go, out var si))
        {
            // Not network-registered, so no client can resolve it.
            SurgeryDiag(go.GetInstanceID(), -1, $"[Surgery] host: servitor at {(Vector2)go.transform.position} is NOT network-registered — clients get no state");
            return;
        }
        NetDataWriter w = Writer(MSG_SERVER_SURGERY_STATE);
        w.Put((ushort)si.syncId);
        w.Put(uses);
        // Phase travels as one byte, so only values 0 to 255 arrive intact. The client reads it
        // back with GetByte.
        w.Put((byte)phase);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
        // Keyed by the object's instance id, so resending the same phase for the same machine logs
        // once.
        SurgeryDiag(go.GetInstanceID(), phase, $"[Surgery] host: sent syncId={(ushort)si.syncId} uses={uses} phase={phase} to {ServerMain.AllClientIdsExceptHost.Count} client(s)");
    }

    // Rate-limited surgery sync log: a repeat of the same phase for the same key
    // is suppressed; negative phases (failures) are logged as warnings at most
    // once every 10 seconds.
    private static void SurgeryDiag(int key, int phase, string msg)
    {
        float now = Time.realtimeSinceStartup;
        // A repeat with the same key and phase is skipped, except that a negative phase logs again
        // once its last log is 10 seconds old. Example for one key: phase 2 logs, phase 2 again is
        // skipped, phase 3 logs. Phase -1 at 0 s logs, at 4 s is skipped, at 12 s logs again. The
        // stored time only moves when something is logged.
        if (_surgeryDiag.TryGetValue(key, out var prev) && prev.Item1 == phase && (phase >= 0 || now - prev.Item2 < 10f)) return;
        _surgeryDiag[key] = (phase, now);
        if (phase < 0) ProstheticsPlugin.Log?.LogWarning(msg);
        else ProstheticsPlugin.Log?.LogInfo(msg);
    }

    // ---- CLIENT→SERVER: routed check-in ----
    //
    // A client check-in must also reach the host, which resolves the machine
    // by syncId and calls NetConsumeUse.
    public static void SendSurgeryUse(GameObject go)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendSurgeryUse_Impl(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendSurgeryUse_Impl(GameObject go)
    {
        if (!Net.IsRunning || Net.IsServer) return;
        // An unregistered machine has no syncId the host could resolve, so nothing is sent.
        if (go == null || !NetObjectRegistry.TryGetSyncInfo(go, out var si)) return;
        NetDataWriter w = Writer(MSG_CLIENT_SURGERY_USE);
        w.Put((ushort)si.syncId);
        // ReliableOrdered: a lost packet would silently drop the check-in.
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_SurgeryUse(knetid _, ref NetDataReader r)
    {
        ushort sid = r.GetUShort();
        var controller = ResolveSurgery(sid);
        // An unresolved id makes this a no-op; otherwise the host's controller consumes the use.
        controller?.NetConsumeUse();
    }

    private static void ClientReceive_SurgeryState(knetid _, ref NetDataReader r)
    {
        ushort sid = r.GetUShort();
        int uses = r.GetInt();
        // The byte widens back to an int in the range 0 to 255.
        int phase = r.GetByte();
        var controller = ResolveSurgery(sid);
        if (controller == null)
        {
            // When unresolved, the log records whether a sync info exists and its object's name,
            // to tell a missing registration from a missing controller. It uses phase -2, so it
            // repeats at most every 10 seconds per syncId.
            bool hasSi = NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)sid, out var siDiag) && siDiag != null;
            SurgeryDiag(sid, -2, $"[Surgery] client: state for syncId={sid} unresolved (syncInfo={hasSi}, go={(hasSi && siDiag.go != null ? siDiag.go.name : "null")}, controller=missing)");
            return;
        }
        controller.ApplyNetState(uses, phase);
        SurgeryDiag(sid, phase, $"[Surgery] client: applied syncId={sid} uses={uses} phase={phase} on {controller.name}");
    }

    public static void SendSurgerySay(GameObject go, string line)
    {
        // A null object or an empty line returns before the network is checked.
        if (!ProstheticsPlugin.GallanixEnabled || go == null || string.IsNullOrEmpty(line)) return;
        SendSurgerySay_Impl(go, line);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendSurgerySay_Impl(GameObject go, string line)
    {
        // Both roles send. A machine without a sync registration drops the line.
        if (!Net.IsRunning || !NetObjectRegistry.TryGetSyncInfo(go, out var si)) return;
        if (Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_SURGERY_SAY);
            w.Put((ushort)si.syncId);
            w.Put(line);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_SURGERY_SAY);
            w.Put((ushort)si.syncId);
            w.Put(line);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Host receive (from the say-originating client): speak locally + relay to
    // every OTHER client.
    private static void ServerReceive_SurgerySay(knetid sender, ref NetDataReader r)
    {
        ushort sid = r.GetUShort();
        string line = r.GetString();
        // The host speaks the line on its own machine first. An unresolved id skips the speaking
        // but still relays.
        ResolveSurgery(sid)?.SayLocal(line);
        var targets = new List<knetid>();
        // The sender is excluded, so the originating client does not get its own line back. With
        // no other clients, nothing is sent.
        foreach (var id in ServerMain.AllClientIdsExceptHost) if (!id.Equals(sender)) targets.Add(id);
        if (targets.Count == 0) return;
        NetDataWriter w = Writer(MSG_SERVER_SURGERY_SAY);
        // The received id is forwarded unchanged, in the same layout SendSurgerySay uses: ushort
        // syncId, string line.
        w.Put(sid);
        w.Put(line);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> tids = targets;
        Net.Server_SendToClients(ref m, ref w, ref tids);
    }

    private static void ClientReceive_SurgerySay(knetid _, ref NetDataReader r)
    {
        ushort sid = r.GetUShort();
        string line = r.GetString();
        ResolveSurgery(sid)?.SayLocal(line);
    }

    // syncId → the SurgeryMachineController on that network object.
    private static SurgeryMachineController ResolveSurgery(ushort syncid)
    {
        // Returns null if the id is unknown, the sync info has no object, or the object has no
        // controller. Every caller treats null as nothing to do.
        if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)syncid, out var si) || si?.go == null) return null;
        return si.go.GetComponent<SurgeryMachineController>();
    }

    // ---- CLIENT→SERVER: crate unlock ----
    // A client that opened a crate tells the host, which marks the same crate
    // unlocked through CrateUnlockDrop.
    public static void SendCrateUnlock(BuildingEntity box)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendCrateUnlock_Impl(box);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendCrateUnlock_Impl(BuildingEntity box)
    {
        // Only clients report unlocks, and the crate must be network-registered for the host to
        // find the same one.
        if (!Net.IsRunning || Net.IsServer || box == null) return;
        if (!NetObjectRegistry.TryGetSyncInfo(box.gameObject, out var si)) return;
        NetDataWriter w = Writer(MSG_CLIENT_CRATE_UNLOCK);
        w.Put((ushort)si.syncId);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_CrateUnlock(knetid _, ref NetDataReader r)
    {
        ushort sid = r.GetUShort();
        if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)sid, out var si) || si?.go == null) return;
        BuildingEntity box = si.go.GetComponent<BuildingEntity>();
        // An object without a BuildingEntity is ignored.
        if (box != null) CrateUnlockDrop.MarkUnlocked(box);
    }

    // Heal: a client asks the host to heal the given limb indices on a body;
    // the host applies it.
    public static void SendSurgeryHeal(Body body, List<int> limbIndices)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendSurgeryHeal_Impl(body, limbIndices);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendSurgeryHeal_Impl(Body body, List<int> limbIndices)
    {
        if (!Net.IsRunning || Net.IsServer || body == null || limbIndices == null) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        NetDataWriter w = Writer(MSG_CLIENT_SURGERY_HEAL);
        w.Put((ushort)nb.netId);
        // Layout: ushort netId, byte count, then one byte per limb index. Both the count and each
        // index are cast to byte, so values above 255 do not arrive intact.
        w.Put((byte)limbIndices.Count);
        foreach (var li in limbIndices) w.Put((byte)li);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_SurgeryHeal(knetid _, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int n = r.GetByte();
        // Reads exactly the announced count into a pre-sized list. All bytes are consumed before
        // the body lookup, so an unknown netId still leaves the reader at the end of the message.
        var limbs = new List<int>(n);
        for (int i = 0; i < n; i++) limbs.Add(r.GetByte());
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out var nb) || nb?.body == null) return;
        SurgeryOps.HealLimbs(nb.body, limbs);
        // Push the healed state out right away.
        ForceHealthSync(nb);
    }

    // Repair: a client asks the host to fully repair a body.
    public static void SendSurgeryRepair(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendSurgeryRepair_Impl(body);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendSurgeryRepair_Impl(Body body)
    {
        if (!Net.IsRunning || Net.IsServer || body == null) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        NetDataWriter w = Writer(MSG_CLIENT_SURGERY_REPAIR);
        w.Put((ushort)nb.netId);
        var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref m, ref w);
    }

    private static void ServerReceive_SurgeryRepair(knetid _, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out var nb) || nb?.body == null) return;
        // A full repair needs only the body id; the message has no limb fields.
        SurgeryOps.RepairAll(nb.body);
        ForceHealthSync(nb);   // see ServerReceive_SurgeryHeal
    }

    // ============================================================
    // HOOK CONDITION / ROPE
    // ============================================================
    // Hook condition and battery for one limb, mirrored between host and
    // clients.
    public static void SendHookCondition(Body body, int limbIdx, float condition, string batteryType = "", float batteryMax = 0f)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHookCondition_Impl(body, limbIdx, condition, batteryType, batteryMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendHookCondition_Impl(Body body, int limbIdx, float condition, string batteryType, float batteryMax)
    {
        // Same role split as SendHookMod without the installed flag: ushort netId, int limb, float
        // condition, string battery type, float battery max.
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_HOOK_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            var w = Writer(MSG_CLIENT_HOOK_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Hook rope render state for one limb: whether it is fired and where the
    // hook is.
    public static void SendHookRope(Body body, int limbIdx, bool fired, Vector2 hookPos)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHookRope_Impl(body, limbIdx, fired, hookPos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendHookRope_Impl(Body body, int limbIdx, bool fired, Vector2 hookPos)
    {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_HOOK_ROPE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(fired);
            // The hook position goes as two floats, x then y. The full layout is ushort netId, int
            // limb, bool fired, float x, float y.
            w.Put(hookPos.x);
            w.Put(hookPos.y);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        }
        else
        {
            var w = Writer(MSG_CLIENT_HOOK_ROPE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(fired);
            w.Put(hookPos.x);
            w.Put(hookPos.y);
            var m = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // Eye state.
    public static void SendEyeState(Body body)
    {
        // Like every entry point, it returns here when the integration is off, before any network
        // type is touched.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendEyeState_Impl(body);
    }
}
