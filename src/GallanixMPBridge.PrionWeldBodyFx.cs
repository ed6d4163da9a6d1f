/*
 * Relays prion disease, body effects, Pandora vision, Deus voice lines, weld repairs, weld flashes
 * and prosthesis patches between the host and its clients, and declares the plain data records for
 * pending and rejoin state. Each public entry point first checks ProstheticsPlugin.GallanixEnabled
 * and then calls a NoInlining _Impl method, which is the only place that touches the Together and
 * LiteNetLib networking types. Clients send MSG_CLIENT_* messages to the host. The host applies or
 * checks them, then rebroadcasts a MSG_SERVER_* message to every client except itself, and each
 * receiver resolves the ushort netId through NetBody.NetIdToNetBody. Every reader takes its fields
 * in exactly the order the matching writer puts them, so both sides must change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Together;

/// <summary>
/// Marshals Prosthetics weld-repair, prosthesis-patch, prion, vision and body-effect
/// state across the Together dedicated-server boundary.
/// </summary>
internal static partial class GallanixMPBridge
{
    private static readonly List<string> _bindings = new List<string>();

    /// <summary>Host pushes the body's prion state to every client.</summary>
    public static void SendPrionRestore(Body body)
    {
        // When the bridge is off this does nothing, so sessions without Gallanix never reach the
        // networking code.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendPrionRestore_Impl(body);
    }

    /// <summary>
    /// NoInlining keeps this body, with its Together and LiteNetLib references, in a method of its
    /// own apart from the wrapper, so it is only compiled and run after GallanixEnabled has passed.
    /// Only a running host sends; clients, and bodies without a net-ready NetBody, return early.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendPrionRestore_Impl(Body body)
    {
        if (!Net.IsRunning || !Net.IsServer || body == null) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        PrionDisease p = PrionDisease.Get(body);
        // A body with no PrionDisease goes out as stage 0 with zero timers, so on the owning
        // client it takes RemoteApplyStage(0) instead of Restore.
        int stage = p != null ? p.Stage : 0;
        var model = Writer(MSG_SERVER_PRION);
        // command is true when the body is not the host's own, and restore is always true here; on
        // the client that owns the body, that pair makes ApplyIncomingPrion call Restore with both
        // timers.
        WritePrion(model, (ushort)nb.netId, stage, !IsBodyLocal(body), true,
            p != null ? p.StageTimer : 0f, p != null ? p.TickTimer : 0f);
        DeliveryMethod del = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        // The host is left out because it already holds this state.
        Net.Server_SendToClients(ref del, ref model, ref targets);
        ProstheticsPlugin.Log?.LogInfo($"[Prion] restore pushed netId={nb.netId} stage={stage}");
    }

    /// <summary>
    /// Wire layout, in order: netId (ushort), stage (int), command and restore (bools), stage timer
    /// and tick timer (floats). All three prion readers read these six fields in this order.
    /// </summary>
    private static void WritePrion(NetDataWriter w, ushort netId, int stage, bool command, bool restore, float st, float tt)
    {
        w.Put(netId); w.Put(stage); w.Put(command); w.Put(restore); w.Put(st); w.Put(tt);
    }

    /// <summary>
    /// The host applies an incoming prion message to its own copy, then relays it unchanged to all
    /// clients, even when the netId does not resolve on the host.
    /// </summary>
    private static void ServerReceive_Prion(knetid sender, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int stage = r.GetInt();
        bool command = r.GetBool();
        bool restore = r.GetBool();
        float st = r.GetFloat();
        float tt = r.GetFloat();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) && nb != null && nb.body != null)
        {
            bool local = nb.body == (PlayerCamera.main?.body);
            // For the host's own body only commands count, and they apply just the stage. For any
            // other body, a non-command report or a restore carries the full state with both
            // timers, while a bare command sets only the stage.
            if (local)
            {
                if (command) PrionDisease.RemoteApplyStage(nb.body, stage);
            }
            else if (!command || restore) PrionDisease.RemoteApplyState(nb.body, stage, st, tt);
            else PrionDisease.RemoteApplyStage(nb.body, stage);
        }
        // The relay runs even if the lookup failed, so clients that already know the body still
        // get the update.
        var model = Writer(MSG_SERVER_PRION);
        WritePrion(model, netId, stage, command, restore, st, tt);
        DeliveryMethod del = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref del, ref model, ref targets);
    }

    private static void ClientReceive_Prion(knetid sender, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int stage = r.GetInt();
        bool command = r.GetBool();
        bool restore = r.GetBool();
        float st = r.GetFloat();
        float tt = r.GetFloat();
        // An unresolved netId is dropped, except for a restore command, which is handed to
        // RetryPrionRestoreCo.
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb == null || nb.body == null)
        {
            if (command && restore && ProstheticsPlugin.Instance != null)
                ProstheticsPlugin.Instance.StartCoroutine(RetryPrionRestoreCo(netId, stage, st, tt));
            return;
        }
        ApplyIncomingPrion(nb.body, stage, command, restore, st, tt);
    }

    /// <summary>
    /// Decides how a client applies prion data. For its own body it ignores anything that is not a
    /// command, and it uses Restore with the timers only when restoring a stage above zero. For
    /// example, stage 2 with restore set restores both timers, while stage 0 falls through to
    /// RemoteApplyStage. Other bodies only ever get the stage.
    /// </summary>
    private static void ApplyIncomingPrion(Body body, int stage, bool command, bool restore, float st, float tt)
    {
        bool local = body == (PlayerCamera.main?.body);
        if (local)
        {
            if (!command) return;
            if (restore && stage > 0) PrionDisease.Restore(body, stage, st, tt);
            else PrionDisease.RemoteApplyStage(body, stage);
        }
        else PrionDisease.RemoteApplyStage(body, stage);
    }

    // A restore can outrace the target's netId registration (early-packet race):
    // retry a bounded window, then drop - the vanilla outcome - never loop forever.
    private static IEnumerator RetryPrionRestoreCo(ushort netId, int stage, float st, float tt)
    {
        // Real time is used for both the deadline and the wait, so a changed Time.timeScale
        // neither stretches nor shrinks the retry window.
        float deadline = Time.realtimeSinceStartup + PENDING_TTL_SECONDS;
        while (Time.realtimeSinceStartup < deadline)
        {
            // The wait comes before the first lookup, so the earliest retry is one
            // RETRY_INTERVAL_SECONDS after the packet arrived.
            yield return new WaitForSecondsRealtime(RETRY_INTERVAL_SECONDS);
            if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) && nb != null && nb.body != null)
            {
                // Retries are always replayed as a restore command, the only case that starts this
                // coroutine.
                ApplyIncomingPrion(nb.body, stage, true, true, st, tt);
                ProstheticsPlugin.Log?.LogInfo($"[Prion] retried restore succeeded netId={netId} stage={stage}");
                yield break;
            }
            nb = null;
        }
        // Reached only when the deadline passes and the netId has still not resolved.
        ProstheticsPlugin.Log?.LogWarning($"[Prion] dropping unresolved restore after {PENDING_TTL_SECONDS}s netId={netId}");
    }

    /// <summary>Plays a body effect on the screen of the body's own client.</summary>
    public static void RouteBodyFx(Body body, byte fx)
    {
        // With the bridge off, the effect plays on this screen directly.
        if (!ProstheticsPlugin.GallanixEnabled) { BodyFx.PlayLocal(fx); return; }
        RouteBodyFx_Impl(body, fx);
    }

    /// <summary>
    /// Outside a session, or before the body is net-ready, the effect falls back to playing
    /// locally. In a session only the client whose body matches the netId plays it: the host checks
    /// its own body and broadcasts, while a client sends to the host, which checks and relays to
    /// all clients.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RouteBodyFx_Impl(Body body, byte fx)
    {
        if (!Net.IsRunning) { BodyFx.PlayLocal(fx); return; }
        NetBody nb = body != null ? NetReady(body) : null;
        if (nb == null) { BodyFx.PlayLocal(fx); return; }

        if (Net.IsServer)
        {
            // The host plays first for its own body, because the broadcast skips the host.
            PlayBodyFxIfLocal((ushort)nb.netId, fx);
            var model = Writer(MSG_SERVER_BODY_FX);
            model.Put((ushort)nb.netId);
            model.Put(fx);
            // Each effect stands alone, so delivery is guaranteed but the order between effects is
            // not.
            DeliveryMethod del = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref del, ref model, ref targets);
        }
        else
        {
            var model = Writer(MSG_CLIENT_BODY_FX);
            model.Put((ushort)nb.netId);
            model.Put(fx);
            DeliveryMethod del = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref del, ref model);
        }
    }

    /// <summary>
    /// Plays only when the local player's net-ready body has this netId. The comparison uses the
    /// ushort form, matching what went over the wire.
    /// </summary>
    private static void PlayBodyFxIfLocal(ushort netId, byte fx)
    {
        Body localBody = PlayerCamera.main?.body;
        NetBody nb = NetReady(localBody);
        if (nb != null && (ushort)nb.netId == netId) BodyFx.PlayLocal(fx);
    }

    /// <summary>
    /// Host side of a client's request: play the effect if the host owns the body, then relay it to
    /// every client so the owning client plays it.
    /// </summary>
    private static void ServerReceive_BodyFx(knetid sender, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        byte fx = r.GetByte();
        PlayBodyFxIfLocal(netId, fx);
        var model = Writer(MSG_SERVER_BODY_FX);
        model.Put(netId);
        model.Put(fx);
        DeliveryMethod del = DeliveryMethod.ReliableUnordered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref del, ref model, ref targets);
    }

    /// <summary>
    /// Clients never relay; they only play the effect when the body is theirs.
    /// </summary>
    private static void ClientReceive_BodyFx(knetid sender, ref NetDataReader r) =>
        PlayBodyFxIfLocal(r.GetUShort(), r.GetByte());

    /// <summary>Host pushes the body's vision state; deferred until the body is net-ready.</summary>
    public static void SendPandoraVisionState(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled || body == null) return;
        SendPandoraVisionState_Impl(body);
    }

    /// <summary>
    /// If the body is not net-ready yet, the whole call is deferred through DeferUntilNetReady,
    /// which re-enters this method and repeats every check. A body with no PandoraVisionState sends
    /// nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendPandoraVisionState_Impl(Body body)
    {
        if (!Net.IsRunning || !Net.IsServer) return;
        if (NetReady(body) == null)
        {
            DeferUntilNetReady(body, () => SendPandoraVisionState_Impl(body));
            return;
        }
        PandoraVisionState state = PandoraVision.Get(body);
        if (state == null) return;
        var model = Writer(MSG_SERVER_PANDORA_VISION);
        // Layout: netId (ushort), then visions and lastLoop (ints), read in this order by
        // ClientReceive_PandoraVision.
        model.Put((ushort)NetReady(body).netId);
        model.Put(state.visions);
        model.Put(state.lastLoop);
        DeliveryMethod del = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref del, ref model, ref targets);
    }

    private static void ClientReceive_PandoraVision(knetid sender, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int visions = r.GetInt();
        int lastLoop = r.GetInt();
        // Unlike prion restores, an unresolved netId here is dropped with no retry.
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) && nb != null && nb.body != null)
            PandoraVision.RemoteApplyState(nb.body, visions, lastLoop);
    }

    /// <summary>
    /// Reliable voice line for a body; the host re-checks
    /// <see cref="DeusVoice.IsAuthoredLine"/> and the deus state before announcing it.
    /// </summary>
    public static void SendDeusVoice(Body body, string line)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendDeusVoice_Impl(body, line);
    }

    /// <summary>
    /// Sent with Client_Send whatever the role. The body must be net-ready and the line non-empty.
    /// Layout: netId (ushort), then the line string.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendDeusVoice_Impl(Body body, string line)
    {
        if (!Net.IsRunning || body == null || string.IsNullOrEmpty(line)) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        var model = Writer(MSG_CLIENT_DEUS_VOICE);
        model.Put((ushort)nb.netId);
        model.Put(line);
        DeliveryMethod del = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref del, ref model);
    }

    /// <summary>
    /// The sender id is unused. The checks run in order (empty line, unresolved body, line not
    /// authored, deus state not met), and each one that fails drops the line without a log.
    /// </summary>
    private static void ServerReceive_DeusVoice(knetid _, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        string line = r.GetString();
        if (string.IsNullOrEmpty(line)) return;
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb == null || nb.body == null) return;
        if (!DeusVoice.IsAuthoredLine(line)) return;
        if (!DeusEstMachina.AbsolvesDeath(nb.body)) return;
        // ForceTalkerSayAndAnnounce takes ref arguments, so the local nb and line are passed.
        ServerMain.ForceTalkerSayAndAnnounce(ref nb, ref line, null);
    }

    /// <summary>Host weld-stats mirror: applies body stats and resyncs health.</summary>
    private static void ServerReceive_WeldStats(knetid _, ref NetDataReader r)
    {
        // Layout: netId (ushort), then blood, breath, brain and radiation floats, read in this
        // order.
        ushort netId = r.GetUShort();
        float blood = r.GetFloat(), breath = r.GetFloat(), brain = r.GetFloat(), rad = r.GetFloat();
        // A single NaN or infinite value drops the whole update, so no stat ever takes a
        // non-finite value from this message.
        if (!IsFiniteValue(blood) || !IsFiniteValue(breath) || !IsFiniteValue(brain) || !IsFiniteValue(rad)) return;
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) && nb != null && nb.body != null)
        {
            ProstheticsRepairSetup.ApplyBodyStatsLocal(nb.body, blood, breath, brain, rad);
            // After the host's mirror changes, health is resynced so clients see the new stats.
            ForceHealthSync(nb);
            // Logging is limited through _nextRadLog to one line per 5 seconds of unscaled time.
            // For example, a packet at 12.0 s logs and moves the next allowed time to 17.0 s, so
            // packets before then stay silent.
            if (rad != 0f && Time.unscaledTime >= _nextRadLog)
            {
                _nextRadLog = Time.unscaledTime + 5f;
                ProstheticsPlugin.Log?.LogInfo($"[RTG] host got +{rad:0.000} rad for netId={netId}, mirror rad now {nb.body.radiationSickness:0.00}");
            }
        }
        else if (rad != 0f)
        {
            // An unresolved body is only logged when the message carried radiation.
            ProstheticsPlugin.Log?.LogWarning($"[RTG] host could not resolve netId={netId} — radiation DROPPED");
        }
    }

    /// <summary>
    /// Rejects NaN, +Infinity and -Infinity; every other value passes, however large.
    /// </summary>
    private static bool IsFiniteValue(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Payload: netId + limb index + position.</summary>
    private static void BroadcastWeldEvent(ushort netBodyId, int limbIdx, Vector2 weldPos)
    {
        // Layout: netId (ushort), limb index (int), then weld x and y (floats). A netId of 0 means
        // no body, and receivers then skip the body lookup.
        var model = Writer(MSG_SERVER_WELD_EVENT);
        model.Put(netBodyId);
        model.Put(limbIdx);
        model.Put(weldPos.x);
        model.Put(weldPos.y);
        DeliveryMethod del = DeliveryMethod.ReliableUnordered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref del, ref model, ref targets);
    }

    /// <summary>Flashes the patient's own screen, on whichever client owns it.</summary>
    public static void RouteWeldFlash(Body patient)
    {
        // With the bridge off nothing flashes, unlike RouteBodyFx, which falls back to a local
        // play.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        RouteWeldFlash_Impl(patient);
    }

    /// <summary>
    /// Routed like body effects, but with no local fallback. Outside a session, or without a
    /// net-ready patient, nothing happens. Otherwise the host flashes its own screen when the
    /// patient is its body and then broadcasts, while a client asks the host to relay.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RouteWeldFlash_Impl(Body patient)
    {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(patient);
        if (nb == null) return;

        if (Net.IsServer)
        {
            FlashScreenIfLocal((ushort)nb.netId);   // host's own screen, if target is local
            var model = Writer(MSG_SERVER_WELD_FLASH);
            model.Put((ushort)nb.netId);
            DeliveryMethod del = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref del, ref model, ref targets);
        }
        else
        {
            var model = Writer(MSG_CLIENT_WELD_FLASH);
            model.Put((ushort)nb.netId);
            DeliveryMethod del = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref del, ref model);
        }
    }

    /// <summary>
    /// The host flashes if the patient is its own body, then relays so the patient's client
    /// flashes.
    /// </summary>
    private static void ServerReceive_WeldFlash(knetid a, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        FlashScreenIfLocal(netId);
        var model = Writer(MSG_SERVER_WELD_FLASH);
        model.Put(netId);
        DeliveryMethod del = DeliveryMethod.ReliableUnordered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref del, ref model, ref targets);
    }

    private static void ClientReceive_WeldFlash(knetid a, ref NetDataReader r) =>
        FlashScreenIfLocal(r.GetUShort());

    /// <summary>
    /// Flashes only when the local player's net-ready body has this netId.
    /// </summary>
    private static void FlashScreenIfLocal(ushort netId)
    {
        Body localBody = PlayerCamera.main?.body;
        NetBody nb = NetReady(localBody);
        if (nb != null && (ushort)nb.netId == netId) FlashbangOverlay.PlayFlashLocal();
    }

    /// <summary>
    /// The host plays the weld effect on its own copy when the body resolves, but always
    /// rebroadcasts, even for netId 0 or an unknown body, so clients still get the position.
    /// </summary>
    private static void ServerReceive_WeldEvent(knetid sender, ref NetDataReader r)
    {
        ushort netBodyId = r.GetUShort();
        int limbIdx = r.GetInt();
        float posX = r.GetFloat(), posY = r.GetFloat();
        var weldPos = new Vector2(posX, posY);

        if (netBodyId != 0 && NetBody.NetIdToNetBody.TryGetValue((knetid)netBodyId, out NetBody nb)
            && nb != null && nb.body != null)
            PlayWeldFxLocal(nb.body, limbIdx, weldPos);

        BroadcastWeldEvent(netBodyId, limbIdx, weldPos);
    }

    private static void ClientReceive_WeldEvent(knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int limbIdx = reader.GetInt();
        float px = reader.GetFloat(), py = reader.GetFloat();
        // A zero or unknown netId gives a null body, and the effect is still played at the
        // position alone.
        Body targetBody = (netBodyId != 0
            && NetBody.NetIdToNetBody.TryGetValue((knetid)netBodyId, out NetBody nb)
            && nb != null)
            ? nb.body
            : null;
        PlayWeldFxLocal(targetBody, limbIdx, new Vector2(px, py));
    }

    /// <summary>
    /// Returns null when the id is not registered or its SyncInfo entry is null.
    /// </summary>
    private static GameObject LookupSyncedGo(ushort syncid)
    {
        if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)syncid, out SyncInfo so)) return null;
        return so?.go;
    }

    /// <summary>
    /// True outside a session, or when the last wound-item user is missing or is the local body.
    /// </summary>
    public static bool IsLocalWeldOperator()
    {
        // When the bridge is off, every caller counts as the operator.
        if (!ProstheticsPlugin.GallanixEnabled) return true;
        return IsLocalWeldOperator_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsLocalWeldOperator_Impl()
    {
        if (!Net.IsRunning)
            return true;
        // This client counts as the operator when no wound-item user is recorded, or when the last
        // one is the local player's body. Without PlayerCamera.main the comparison is against
        // null, so then only a null last user matches.
        Body lastUser = PlayerCamera_ApplyWoundItem_MultiplayerPatch.last_wounditem_user;
        return lastUser == null || ReferenceEquals(lastUser, PlayerCamera.main != null ? PlayerCamera.main.body : null);
    }

    public static bool NetSessionRunning()
    {
        // Returns false when the bridge is off, even if a Together session is running.
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return NetSessionRunning_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool NetSessionRunning_Impl() => Net.IsRunning;

    public static void SendWeldRepair(Body target, int limbIdx, float muscle, float skin)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendWeldRepair_Impl(target, limbIdx, muscle, skin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendWeldRepair_Impl(Body target, int limbIdx, float muscle, float skin)
    {
        // The host applies the repair itself. A client only sends it and changes nothing locally,
        // so the limb changes on the host first and reaches clients through the host's health
        // sync.
        if (!Net.IsRunning || target == null)
            return;

        if (Net.IsServer)
        {
            ApplyWeldRepairServer(target, limbIdx, muscle, skin);
        }
        else
        {
            NetBody nb = NetReady(target);
            if (nb == null)
                return;
            // Layout: netId (ushort), limb index (int), then muscle and skin (floats).
            var model = Writer(MSG_CLIENT_WELD_REPAIR);
            model.Put((ushort)nb.netId);
            model.Put(limbIdx);
            model.Put(muscle);
            model.Put(skin);
            DeliveryMethod del = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref del, ref model);
        }
    }

    private static void ServerReceive_WeldRepair(knetid sender, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float muscle = r.GetFloat();
        float skin = r.GetFloat();
        // Non-finite amounts are dropped; the limb index is range-checked later in
        // ApplyWeldRepairServer.
        if (!IsFiniteValue(muscle) || !IsFiniteValue(skin)) return;

        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb == null || nb.body == null)
            return;
        ApplyWeldRepairServer(nb.body, limbIdx, muscle, skin);
    }

    public static void SendProsthesisPatch(Limb limb, float muscle, float bone, bool mended)
    {
        if (!ProstheticsPlugin.GallanixEnabled || limb == null || limb.body == null) return;
        SendProsthesisPatch_Impl(limb, muscle, bone, mended);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendProsthesisPatch_Impl(Limb limb, float muscle, float bone, bool mended)
    {
        // Only clients send this; the host returns because it applies patches itself.
        if (!Net.IsRunning || Net.IsServer)
            return;
        NetBody nb = NetReady(limb.body);
        // Array.IndexOf gives -1 when the limb is not in its body's limbs array, and such a limb
        // is never sent.
        int limbIdx = Array.IndexOf(limb.body.limbs, limb);
        if (nb == null || limbIdx < 0)
            return;

        // Layout: netId (ushort), limb index (int), muscle and bone (floats), mended (bool).
        // ReliableOrdered keeps successive patches in the order they were sent.
        var model = Writer(MSG_CLIENT_PROSTHESIS_PATCH);
        model.Put((ushort)nb.netId);
        model.Put(limbIdx);
        model.Put(muscle);
        model.Put(bone);
        model.Put(mended);
        DeliveryMethod del = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref del, ref model);
    }

    public static void RouteProsthesisPatch(Limb limb, float bone, bool mended)
    {
        if (!ProstheticsPlugin.GallanixEnabled || limb == null || limb.body == null) return;
        RouteProsthesisPatch_Impl(limb, bone, mended);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RouteProsthesisPatch_Impl(Limb limb, float bone, bool mended)
    {
        // The host only resyncs health. A client forwards the patch with muscle 0, which passes
        // the host's 0..100 range check.
        if (!Net.IsRunning)
            return;
        if (Net.IsServer)
            ForceHealthSync(NetReady(limb.body));
        else
            SendProsthesisPatch_Impl(limb, 0f, bone, mended);
    }

    private static void ServerReceive_ProsthesisPatch(knetid sender, ref NetDataReader r)
    {
        // Both floats must lie in 0..100 inclusive: bone 100 is applied, while bone 100.5 or -1
        // drops the whole message.
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float muscle = r.GetFloat();
        float bone = r.GetFloat();
        bool mended = r.GetBool();
        // Drop out-of-range floats.
        if (muscle < 0f || muscle > 100f || bone < 0f || bone > 100f) return;

        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb == null || nb.body == null)
            return;
        // The index is checked against the resolved body's own limbs; for example, index 7 on a
        // body with 6 limbs is dropped.
        Limb[] limbs = nb.body.limbs;
        if (limbs == null || limbIdx < 0 || limbIdx >= limbs.Length)
            return;
        NativeRepairMinigameSyncPatch.ApplyPatchCore(limbs[limbIdx], muscle, bone, mended);
        // The host applies the patch through ApplyPatchCore, then resyncs health so every client
        // sees it.
        ForceHealthSync(nb);
    }

    // ------------------------------------------------------------------
    // weld-repair RPC core
    // ------------------------------------------------------------------

    /// <summary>Host applies the repair and syncs health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyWeldRepairServer(Body body, int limbIdx, float muscle, float skin)
    {
        // Out-of-range indices and bodies without a limbs array are ignored, which covers indices
        // that came from a client.
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length)
            return;
        ProstheticsRepairSetup.ApplyWeldRepairCore(body.limbs[limbIdx], muscle, skin);
        ForceHealthSync(NetReady(body));
    }

    /// <summary>
    /// Resolves MedicalSync.Server_QueueSendCharacterHealth(NetBody, bool) by reflection once, then
    /// invokes it with true for the given body. A null NetBody is skipped.
    /// </summary>
    private static void ForceHealthSync(NetBody nb)
    {
        if (nb == null)
            return;
        if (!_queueHealthSyncResolved)
        {
            // The flag is set before the lookup, so a failed lookup is never repeated, and later
            // calls then skip the invoke because the method stays null.
            _queueHealthSyncResolved = true;
            Type medType = typeof(NetBody).Assembly.GetType("Together.MedicalSync");
            _queueHealthSync = medType?.GetMethod("Server_QueueSendCharacterHealth",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(NetBody), typeof(bool) }, null);
        }
        // Any exception from the invoked method is swallowed, so a failed health sync never
        // interrupts the repair or patch that called it.
        try { _queueHealthSync?.Invoke(null, new object[] { nb, true }); }
        catch { }
    }

    private static readonly List<GameObject> _staleSyncKeys = new List<GameObject>();
    private static readonly Dictionary<int, (int, float)> _surgeryDiag = new Dictionary<int, (int, float)>();
    /// <summary>
    /// Each pending list holds records keyed by netBodyId, and every one of these records carries a
    /// deadline.
    /// </summary>
    private static readonly List<PendingApply> _pendingApplies = new List<PendingApply>();
    private static readonly List<PendingEyeState> _pendingEyeStates = new List<PendingEyeState>();
    private static readonly List<PendingBioSlot> _pendingBioSlots = new List<PendingBioSlot>();
    private static readonly List<PendingMod> _pendingMods = new List<PendingMod>();
    private static readonly List<PendingActive> _pendingActives = new List<PendingActive>();
    private static readonly List<PendingEyeGone> _pendingEyeGones = new List<PendingEyeGone>();
    /// <summary>
    /// Looked up once by name through AccessTools when the class is initialized.
    /// </summary>
    private static readonly MethodInfo ApplyProstheticValuesMethod = AccessTools.Method(typeof(Limb), "ApplyProstheticValues");
    /// <summary>
    /// Holds one RejoinSnapshot per string key.
    /// </summary>
    private static readonly Dictionary<string, RejoinSnapshot> _rejoinSnapshots = new Dictionary<string, RejoinSnapshot>();

    /// <summary>
    /// The pending records are mutable classes, so an entry already in a list can be changed in
    /// place.
    /// </summary>
    private class PendingApply
    {
        public ushort netBodyId;
        public int rootLimbIdx;
        public bool isArm;
        public string kindId;
        public float deadline;
    }

    /// <summary>
    /// Two slot groups, prefixed s0 and s1, each have a flag, a string and two floats; the same
    /// prefixes appear in RejoinSnapshot.
    /// </summary>
    private class PendingEyeState
    {
        public ushort netBodyId;
        public bool s0i;
        public string s0bt;
        public float s0mc;
        public float s0c;
        public bool s1i;
        public string s1bt;
        public float s1mc;
        public float s1c;
        public bool flashlightMode;
        public int biologicalMissing;
        public float deadline;
    }

    private class PendingBioSlot
    {
        public ushort netBodyId;
        public int limbIdx;
        public bool slotPresent;
        public string modId;
        public float condition;
        public string batteryType;
        public float batteryMax;
        public bool active;
        public float deadline;
    }

    private class PendingMod
    {
        public string opcode;
        public ushort netBodyId;
        public int limbIdx;
        public bool installed;
        public float condition;
        public string batteryType;
        public float batteryMax;
        public float deadline;
    }

    private class PendingActive
    {
        public string opcode;
        public ushort netBodyId;
        public int limbIdx;
        public bool active;
        public float deadline;
        public bool forceOwn;
    }

    private class PendingEyeGone
    {
        public ushort netBodyId;
        public bool eyeGone;
        public bool bothGone;
        public float deadline;
    }

    /// <summary>
    /// Each limb entry carries two mod slots, whose fields are numbered 0 and 1.
    /// </summary>
    [Serializable]
    internal class RejoinLimbSnap
    {
        public int limbIdx;
        public int rootIdx;
        public string kindId;
        public string modSlot0Id;
        public float modSlot0Cond;
        public string modSlot0BatT;
        public float modSlot0BatM;
        public bool modSlot0Active;
        public string modSlot1Id;
        public float modSlot1Cond;
        public string modSlot1BatT;
        public float modSlot1BatM;
        public bool modSlot1Active;
    }

    [Serializable]
    internal class RejoinBioSnap
    {
        public int limbIdx;
        public string modId;
        public float condition;
        public string batteryType;
        public float batteryMax;
        public bool modActive;
    }

    /// <summary>
    /// Strings default to "" and collections to fresh instances, so a new snapshot has no null
    /// members until something assigns one.
    /// </summary>
    [Serializable]
    internal class RejoinSnapshot
    {
        public bool hasEye;
        public bool s0i;
        public bool s1i;
        public float s0mc;
        public float s0c;
        public float s1mc;
        public float s1c;
        public bool flashlightMode;
        public int biologicalMissing;
        public bool eyeGone;
        public bool bothEyesGone;
        public bool hasChip;
        public int torsoOpened;
        public int prionStage;
        public float prionStageTimer;
        public float prionTickTimer;
        public bool hasDeus;
        public bool deusAchieved;
        public bool deusCharged;
        public int deusSacrifices;
        public bool hasPandora;
        public int pandoraVisions;
        public int pandoraLastLoop;
        public double capturedAt;
        public List<RejoinLimbSnap> limbs = new List<RejoinLimbSnap>();
        public List<RejoinBioSnap> bios = new List<RejoinBioSnap>();
        public string s0bt = "";
        public string s1bt = "";
        public string chipPayload = "";
        /// <summary>
        /// The six torso arrays are parallel and fixed at length 3, one index per torso slot, so an
        /// index that is valid for one array is valid for all six.
        /// </summary>
        public string[] torsoModId = new string[3];
        public float[] torsoEnergy = new float[3];
        public bool[] torsoActive = new bool[3];
        public string[] torsoBatType = new string[3];
        public float[] torsoBatMax = new float[3];
        public float[] torsoBatChg = new float[3];
    }
}
