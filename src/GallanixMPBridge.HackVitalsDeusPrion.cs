/*
 * Bridges prosthetics gameplay events into a host-authoritative multiplayer session. Each public
 * entry point falls back to a purely local action, or does nothing, when
 * ProstheticsPlugin.GallanixEnabled is false. Otherwise it hands off to a non-inlined _Impl method
 * that branches on Net.IsRunning and Net.IsServer. The host applies a change directly and pushes
 * it out, through ForceHealthSync or a broadcast to AllClientIdsExceptHost. A client packs a netId
 * or syncid plus values into a Writer message and sends it to the host. Each ServerReceive_ or
 * ClientReceive_ handler reads fields in exactly the order its sender wrote them, resolves the id,
 * then applies the change locally.
 */
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Together;
using UnityEngine;

internal static partial class GallanixMPBridge {
    // ──────────────────────────────────────────────────────────────
    //  Hack requests resolved on the host by syncid
    // ──────────────────────────────────────────────────────────────

    private static void ServerReceive_HackBioTerminal(knetid senderClientId, ref NetDataReader r) {
        // The payload is only the ushort syncid, which the host resolves to its own GameObject;
        // senderClientId is used for nothing but the log line below.
        ushort syncid = r.GetUShort();
        GameObject go = LookupSyncedGo(syncid);
        // An unknown syncid is logged and dropped; a resolved object without a BioTerminalScript
        // is dropped silently at the next check.
        if (go == null) {
            ProstheticsPlugin.Log?.LogWarning($"[HackSync] bioterminal syncid={syncid} not found");
            return;
        }
        BioTerminalScript terminal = go.GetComponent<BioTerminalScript>();
        if (terminal == null) return;
        // The unlock runs on the host's copy of the terminal, and this handler sends nothing back
        // to the client.
        HackingRuntime.AutoUnlockBioTerminal(terminal);
        ProstheticsPlugin.Log?.LogInfo($"[HackSync] server unlocked bioterminal syncid={syncid} on behalf of clientId={senderClientId}");
    }

    /// <summary>
    /// Same flow as the bioterminal handler, for a ScrapEaterScript: read syncid, resolve it, check
    /// the component, then unlock on the host.
    /// </summary>
    private static void ServerReceive_HackScrapEater(knetid senderClientId, ref NetDataReader r) {
        ushort syncid = r.GetUShort();
        GameObject go = LookupSyncedGo(syncid);
        if (go == null) {
            ProstheticsPlugin.Log?.LogWarning($"[HackSync] scrapeater syncid={syncid} not found");
            return;
        }
        ScrapEaterScript scrapEater = go.GetComponent<ScrapEaterScript>();
        if (scrapEater == null) return;
        HackingRuntime.AutoUnlockScrapEater(scrapEater);
        ProstheticsPlugin.Log?.LogInfo($"[HackSync] server unlocked scrapeater syncid={syncid} on behalf of clientId={senderClientId}");
    }

    // ──────────────────────────────────────────────────────────────
    //  Weld effects
    // ──────────────────────────────────────────────────────────────

    public static bool RouteWeldFX(Body body, int limbIdx, Vector2 weldPos) {
        // Returns false without doing anything when the bridge is off, so this path has not played
        // the weld effect.
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return RouteWeldFX_Impl(body, limbIdx, weldPos);
    }

    /// <summary>
    /// NoInlining keeps the Net and Together references in a separate method, so the JIT compiles
    /// them only once the wrapper gets past the GallanixEnabled check; every _Impl below uses the
    /// same split.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool RouteWeldFX_Impl(Body body, int limbIdx, Vector2 weldPos) {
        // Offline also returns false; true means the effect was either played here and broadcast
        // (host) or sent on to the host (client).
        if (!Net.IsRunning) return false;
        if (Net.IsServer) {
            // The host plays the effect itself first, then broadcasts the same body id, limb index
            // and position.
            PlayWeldFxLocal(body, limbIdx, weldPos);
            BroadcastWeldEvent(WeldNetId(body), limbIdx, weldPos);
        } else {
            // A client plays nothing locally here; it sends netId, limb index, x and y in that
            // order, and the host-side handler must read them back the same way.
            NetDataWriter w = Writer(MSG_CLIENT_WELD_EVENT);
            w.Put(WeldNetId(body));
            w.Put(limbIdx);
            w.Put(weldPos.x);
            w.Put(weldPos.y);
            // ReliableUnordered guarantees delivery but not order relative to other messages,
            // unlike the ReliableOrdered sends used for stats and vitals below.
            DeliveryMethod d = DeliveryMethod.ReliableUnordered;
            Net.Client_Send(ref d, ref w);
        }
        return true;
    }

    private static ushort WeldNetId(Body body) {
        // A null body, or one without a ready NetBody, yields 0, so the weld message is still sent
        // with id 0 rather than skipped; otherwise netId is cast down to a ushort.
        Together.NetBody nb = body != null ? NetReady(body) : null;
        return nb == null ? (ushort)0 : (ushort)nb.netId;
    }

    private static void PlayWeldFxLocal(Body body, int limbIdx, Vector2 weldPos) {
        // The limb effect is skipped when limbIdx falls outside body.limbs, for example index 5 on
        // a five-limb body, but the flash overlay at weldPos plays regardless, even for a null
        // body.
        if (body != null && body.limbs != null && limbIdx >= 0 && limbIdx < body.limbs.Length)
            LimbWeldFX.PlayWorldOnlyAt(body.limbs[limbIdx]);
        FlashbangOverlay.PlayVisual(weldPos);
    }

    // ──────────────────────────────────────────────────────────────
    //  Body stats — temp / pain / mood / radiation to the host
    // ──────────────────────────────────────────────────────────────

    public static void ApplyBodyStats(Body body, float temp, float pain, float mood, float radiation = 0f) {
        if (!ProstheticsPlugin.GallanixEnabled) {
            // With the bridge off, stats go straight onto the body and nothing is networked.
            ProstheticsRepairSetup.ApplyBodyStatsLocal(body, temp, pain, mood, radiation);
            return;
        }
        ApplyBodyStats_Impl(body, temp, pain, mood, radiation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyBodyStats_Impl(Body body, float temp, float pain, float mood, float radiation) {
        // A null body is ignored on every branch, offline included.
        if (body == null) return;
        if (!Net.IsRunning) {
            ProstheticsRepairSetup.ApplyBodyStatsLocal(body, temp, pain, mood, radiation);
        } else if (Net.IsServer) {
            // The host is authoritative: it applies locally, then ForceHealthSync pushes the
            // result out; a null from NetReady is passed on as is.
            ProstheticsRepairSetup.ApplyBodyStatsLocal(body, temp, pain, mood, radiation);
            ForceHealthSync(NetReady(body));
        } else {
            // A client does not touch its own copy; it only relays the values to the host, and the
            // change is dropped when the body has no NetBody.
            Together.NetBody nb = NetReady(body);
            if (nb == null) return;
            // Wire order is ushort netId, then temp, pain, mood and radiation; ReliableOrdered
            // keeps successive updates from arriving out of sequence.
            NetDataWriter w = Writer(MSG_CLIENT_WELD_STATS);
            w.Put((ushort)nb.netId);
            w.Put(temp);
            w.Put(pain);
            w.Put(mood);
            w.Put(radiation);
            DeliveryMethod d = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref d, ref w);
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  Vitals — brain / sickness / trauma / happiness / int-XP,
    //  relayed to the host
    // ──────────────────────────────────────────────────────────────

    public static void ApplyVitals(Body body, float brain, float sickness, float trauma, float happiness, float intXp, float consciousnessFloor) {
        if (!ProstheticsPlugin.GallanixEnabled) {
            Vitals.ApplyLocal(body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
            return;
        }
        ApplyVitals_Impl(body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ApplyVitals_Impl(Body body, float brain, float sickness, float trauma, float happiness, float intXp, float consciousnessFloor) {
        // Same three-way split as ApplyBodyStats_Impl (offline apply, host apply plus
        // ForceHealthSync, client relay), but each branch here also logs its outcome.
        if (body == null) return;
        if (!Net.IsRunning) {
            Vitals.ApplyLocal(body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
            return;
        }
        if (Net.IsServer) {
            Vitals.ApplyLocal(body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
            Together.NetBody host = NetReady(body);
            ForceHealthSync(host);
            // The log shows <no NetBody> when NetReady returned null, and ForceHealthSync is still
            // called with that null.
            ProstheticsPlugin.Log?.LogInfo($"[Vitals] host applied locally, pushed netId={(host != null ? host.netId.ToString() : "<no NetBody>")}");
            return;
        }
        Together.NetBody nb = NetReady(body);
        // Without a NetBody the host would have no id to resolve, so the change is dropped and the
        // client's own vitals stay as they were.
        if (nb == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Vitals] client has no NetBody for this body — change DROPPED");
            return;
        }
        ProstheticsPlugin.Log?.LogInfo($"[Vitals] client relaying to host, netId={nb.netId}");
        // Six floats follow the netId in a fixed order that ServerReceive_Vitals reads back in the
        // same sequence.
        NetDataWriter w = Writer(MSG_CLIENT_VITALS);
        w.Put((ushort)nb.netId);
        w.Put(brain);
        w.Put(sickness);
        w.Put(trauma);
        w.Put(happiness);
        w.Put(intXp);
        w.Put(consciousnessFloor);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
    }

    private static void ServerReceive_Vitals(knetid a, ref NetDataReader r) {
        // Reads the netId and six floats in the order ApplyVitals_Impl wrote them, applies them to
        // the host's body and pushes the result; the sender id a is not used.
        ushort netId = r.GetUShort();
        float brain = r.GetFloat();
        float sickness = r.GetFloat();
        float trauma = r.GetFloat();
        float happiness = r.GetFloat();
        float intXp = r.GetFloat();
        float consciousnessFloor = r.GetFloat();
        Together.NetBody nb;
        // An unknown netId, a null NetBody or a NetBody without a body each drop the change with a
        // warning.
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) || nb == null || nb.body == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Vitals] host could not resolve netId={netId} — change DROPPED");
            return;
        }
        Vitals.ApplyLocal(nb.body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
        ForceHealthSync(nb);
        ProstheticsPlugin.Log?.LogInfo($"[Vitals] host applied relayed change for netId={netId}");
    }

    // ──────────────────────────────────────────────────────────────
    //  Deus Est Machina state
    // ──────────────────────────────────────────────────────────────

    public static void SendDeusState(Body body, bool command) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendDeusState_Impl(body, command);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendDeusState_Impl(Body body, bool command) {
        // Nothing is sent offline, for a null body, or when the body has no NetBody.
        if (!Net.IsRunning || body == null) return;
        Together.NetBody nb = NetReady(body);
        if (nb == null) return;

        // Without a DeusEstMachina component the state sent is all defaults: not achieved, not
        // charged, 0 sacrifices.
        DeusEstMachina dc = DeusEstMachina.Get(body);
        bool achieved = dc != null && dc.achieved;
        bool charged = dc != null && dc.charged;
        int n = dc != null ? dc.sacrifices : 0;

        // The host sends to every client except itself; a client sends to the host, whose
        // ServerReceive_Deus applies and rebroadcasts. Both write ushort netId, achieved, charged,
        // int sacrifices, command.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_DEUS);
            w.Put((ushort)nb.netId);
            w.Put(achieved);
            w.Put(charged);
            w.Put(n);
            w.Put(command);
            DeliveryMethod d = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref d, ref w, ref targets);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_DEUS);
            w.Put((ushort)nb.netId);
            w.Put(achieved);
            w.Put(charged);
            w.Put(n);
            w.Put(command);
            DeliveryMethod d = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref d, ref w);
        }
    }

    private static void ServerReceive_Deus(knetid a, ref NetDataReader r) {
        // Applies a client's state to the host's body, then rebroadcasts it unchanged to every
        // client except the host, the sender included. The rebroadcast happens even when the netId
        // does not resolve on the host.
        ushort netId = r.GetUShort();
        bool achieved = r.GetBool();
        bool charged = r.GetBool();
        int n = r.GetInt();
        bool command = r.GetBool();

        Together.NetBody nb;
        if (Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) && nb != null && nb.body != null) {
            // The local camera's own body is only overwritten by a command.
            if (command || !ReferenceEquals(nb.body, PlayerCamera.main?.body))
                DeusEstMachina.RemoteApplyState(nb.body, achieved, charged, n);
        }

        NetDataWriter w = Writer(MSG_SERVER_DEUS);
        // The rebroadcast writes the raw ushort read above, so clients receive the same id the
        // sender used.
        w.Put(netId);
        w.Put(achieved);
        w.Put(charged);
        w.Put(n);
        w.Put(command);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref d, ref w, ref targets);
    }

    private static void ClientReceive_Deus(knetid a, ref NetDataReader r) {
        // Because the host echoes a client's update back to it, the sender receives its own state
        // again. The camera-body check below keeps that echo, and any other non-command update,
        // from overwriting the local player's state.
        ushort netId = r.GetUShort();
        bool achieved = r.GetBool();
        bool charged = r.GetBool();
        int n = r.GetInt();
        bool command = r.GetBool();

        Together.NetBody nb;
        if (!(Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) && nb != null)
            || nb.body == null)
            return;

        // The local camera's own body is only overwritten by a command.
        if (!command && ReferenceEquals(nb.body, PlayerCamera.main?.body)) return;
        // Example: a non-command message for another player's body is applied, while the same
        // message for PlayerCamera.main.body is ignored unless command is true.
        DeusEstMachina.RemoteApplyState(nb.body, achieved, charged, n);
    }

    // ──────────────────────────────────────────────────────────────
    //  Pandora's Alarm — capsule opened reaches the host
    // ──────────────────────────────────────────────────────────────

    public static bool SendCapsuleOpened(Body opener, Vector3 at) {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SendCapsuleOpened_Impl(opener, at);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SendCapsuleOpened_Impl(Body opener, Vector3 at) {
        // Only a connected client sends; the host or an offline game gets false and nothing is
        // sent, as does an opener without a NetBody.
        if (!Net.IsRunning || Net.IsServer) return false;
        Together.NetBody nb = NetReady(opener);
        if (nb == null) return false;
        // Only x and y go over the wire; the host rebuilds the position with z set to 0.
        NetDataWriter w = Writer(MSG_CLIENT_CAPSULE_OPENED);
        w.Put((ushort)nb.netId);
        w.Put(at.x);
        w.Put(at.y);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
        return true;
    }

    private static void ServerReceive_CapsuleOpened(knetid a, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        float x = r.GetFloat();
        float y = r.GetFloat();
        // If the netId resolves, the opener's body feeds the distance check; if not, opener stays
        // null and the alarm is raised without any check.
        Body opener = null;
        Together.NetBody nb;
        if (Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) && nb != null) opener = nb.body;
        Vector3 pos = new Vector3(x, y, 0f);
        // A known opener must be near the reported capsule position.
        if (opener != null && Vector2.Distance(opener.transform.position, pos) > 40f) {
            // Example: an opener at (0,0) and a capsule at (30,30) are about 42.4 units apart,
            // over the 40 limit, so the solve is only logged. A distance of exactly 40 still
            // passes, since the test is strictly greater.
            ProstheticsPlugin.Log?.LogWarning($"[Pandora] ignoring a capsule solve {Vector2.Distance(opener.transform.position, pos):0}u " +
                                              $"from netId={netId}'s body — too far to be a real keypad interaction");
        } else {
            // Reached for a nearby opener or an unresolved one, in which case null is passed as
            // the opener.
            PandoraAlarm.Raise(pos, opener);
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  Deus Est Machina absolution — mood penalties on absolved bodies
    // ──────────────────────────────────────────────────────────────

    private static bool PatchMoodPenalty(Harmony harmony, MethodInfo target, string prefixName, string postfixName, string label) {
        // A missing target is logged and skipped; the bool result tells the caller whether
        // absolution is installed for this label.
        if (target == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Deus] could not find the MP mod's {label} — an absolved player will still lose mood from it");
            return false;
        }
        try {
            // Prefix and postfix are found by name among this class's non-public static methods,
            // so renaming them or making them public breaks the lookup. Any patching exception is
            // logged and returned as false.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(GallanixMPBridge).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static)));
            ProstheticsPlugin.Log?.LogInfo($"[Deus] absolution installed over the MP mod's {label}");
            return true;
        } catch (Exception e) {
            ProstheticsPlugin.Log?.LogWarning($"[Deus] could not patch the MP mod's {label}: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Before the mod's per-body mood ticks run, snapshot happiness, sickness and
    /// trauma on every tracked body that <see cref="DeusEstMachina.AbsolvesDeath"/>.
    /// </summary>
    private static void MoodPenalty_Prefix(out List<MoodSnapshot> __state) {
        // Harmony hands this out value to the postfix's __state for the same call. It stays null
        // when offline or when no tracked body qualifies, so the postfix can return at once; the
        // list is allocated only for the first qualifying body.
        __state = null;
        if (!Net.IsRunning) return;
        foreach (Body body in Together.ScavPlayer.BodyToPlayerDict.Keys) {
            if (body == null || !DeusEstMachina.AbsolvesDeath(body)) continue;
            __state = __state ?? new List<MoodSnapshot>();
            __state.Add(new MoodSnapshot {
                body = body,
                happiness = body.happiness,
                sickness = body.sicknessAmount,
                trauma = body.traumaAmount,
            });
        }
    }

    /// <summary>
    /// After the ticks ran: put back whatever the snapshot shows they moved the wrong way.
    /// </summary>
    private static void MoodPenalty_Postfix(List<MoodSnapshot> __state) {
        // Only harmful movement is undone: happiness is raised back if it fell, sickness and
        // trauma are lowered back if they rose. Example: happiness 50 falling to 45 returns to 50,
        // 50 rising to 55 is kept, sickness 10 rising to 12 resets to 10.
        if (__state == null) return;
        for (int i = 0; i < __state.Count; i++) {
            MoodSnapshot s = __state[i];
            // A snapshot whose body has become null is skipped.
            if (s.body == null) continue;
            if (s.body.happiness < s.happiness) s.body.happiness = s.happiness;
            if (s.body.sicknessAmount > s.sickness) s.body.sicknessAmount = s.sickness;
            if (s.body.traumaAmount > s.trauma) s.body.traumaAmount = s.trauma;
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  Cerebral Extractor — liquid added to a container by a client
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Relay <paramref name="ml"/> of <paramref name="liquidId"/> for a container
    /// the server holds as a synced GameObject.
    /// </summary>
    public static bool SendAddLiquid(Item item, string liquidId, float ml) {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SendAddLiquid_Impl(item, liquidId, ml);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SendAddLiquid_Impl(Item item, string liquidId, float ml) {
        // Only a connected client relays; the host or offline returns false, as do a null item, an
        // empty liquid id and a non-positive amount.
        if (!Net.IsRunning || Net.IsServer) return false;
        if (item == null || string.IsNullOrEmpty(liquidId) || ml <= 0f) return false;
        SyncInfo si;
        // The host finds the container by syncId, so an unregistered container keeps its local
        // fill and false is returned.
        if (!Together.NetObjectRegistry.TryGetSyncInfo(item.gameObject, out si)) {
            ProstheticsPlugin.Log?.LogInfo($"[Extractor] container is not networked — keeping the local fill");
            return false;
        }
        // Payload order is ushort syncId, liquid id string, float ml, matching the reads in
        // ServerReceive_AddLiquid.
        NetDataWriter w = Writer(MSG_CLIENT_ADD_LIQUID);
        w.Put((ushort)si.syncId);
        w.Put(liquidId);
        w.Put(ml);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
        return true;
    }

    private static void ServerReceive_AddLiquid(knetid a, ref NetDataReader r) {
        ushort syncId = r.GetUShort();
        string liquidId = r.GetString();
        float ml = r.GetFloat();
        // The negated comparison also rejects NaN, which a plain ml <= 0f test would let through.
        if (string.IsNullOrEmpty(liquidId) || !(ml > 0f)) return;
        SyncInfo si;
        // A missing registry entry, a null SyncInfo or a SyncInfo without a GameObject drops the
        // fill.
        if (!Together.NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue((knetid)syncId, out si) || si?.go == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Extractor] host could not resolve item syncId={syncId} — fill DROPPED");
            return;
        }
        WaterContainerItem wci = si.go.GetComponent<WaterContainerItem>();
        if (wci == null) return;
        // The amount is clamped to the free space: 300 ml sent with 120 ml left adds 120, and a
        // full container adds nothing.
        float space = wci.SpaceLeft;
        if (space <= 0f) return;
        wci.AddLiquid(liquidId, Mathf.Min(ml, space));
        Item item = si.go.GetComponent<Item>();
        if (item != null) {
            // Once the liquid is in, the host refreshes the item's sprite and attempts refining.
            CerebralExtractor.RefreshSprite(item);
            CerebralExtractor.TryRefine(item);
        }
        // Finally the host ensures the item is network-registered.
        Together.NetObjectRegistry.Server_EnsureItemIsNetworkRegistered(si.go);
    }

    // ──────────────────────────────────────────────────────────────
    //  Brain flash on the local camera
    // ──────────────────────────────────────────────────────────────

    public static void FlashBrainLocal() {
        PlayerCamera cam = PlayerCamera.main;
        // Without a main camera there is nothing to flash.
        if (cam == null) return;
        if (!ProstheticsPlugin.GallanixEnabled) {
            cam.StartCoroutine(cam.FlashBrain());
            return;
        }
        FlashBrainLocal_Impl(cam);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FlashBrainLocal_Impl(PlayerCamera pc) {
        // In a running session the flash goes through ForceFlashBrain on the Together patch;
        // offline the camera's FlashBrain coroutine starts directly.
        if (Together.Net.IsRunning) {
            Together.PlayerCamera_FlashBrain_MultiplayerPatch.ForceFlashBrain(pc);
        } else {
            pc.StartCoroutine(pc.FlashBrain());
        }
    }

    /// <summary>
    /// Nearest dead tracked player body, other than the local camera's, whose head is
    /// still attached and within <paramref name="range"/> of <paramref name="pos"/>.
    /// </summary>
    public static Body FindDeadPlayerBodyNear(Vector2 pos, float range) {
        if (!ProstheticsPlugin.GallanixEnabled) return null;
        return FindDeadPlayerBodyNear_Impl(pos, range);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Body FindDeadPlayerBodyNear_Impl(Vector2 pos, float range) {
        // Offline returns null; only bodies in ScavPlayer.BodyToPlayerDict are searched.
        if (!Net.IsRunning) return null;
        Body skip = PlayerCamera.main?.body;
        Body found = null;
        // Distances are compared squared. Example: range 5 gives bestSq 25; a head 4 units away
        // (16) is taken and bestSq drops to 16, so a later head must be closer to win. A head
        // exactly at range is excluded by the strict test.
        float bestSq = range * range;
        foreach (Body b in Together.ScavPlayer.BodyToPlayerDict.Keys) {
            // The local camera's body is never returned.
            if (b == null || ReferenceEquals(b, skip)) continue;
            if (b.alive) continue; // only the dead
            Limb head = CerebralExtractor.HeadLimbOf(b);
            // A body whose head limb is missing or dismembered cannot be picked.
            if (head == null || head.dismembered) continue;
            float d = ((Vector2)head.transform.position - pos).sqrMagnitude;
            if (d < bestSq) { bestSq = d; found = b; }
        }
        return found;
    }

    public static Body CurrentLimbItemUser() {
        if (!ProstheticsPlugin.GallanixEnabled) return PlayerCamera.main?.body;
        return CurrentLimbItemUser_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Body CurrentLimbItemUser_Impl() {
        // Prefers the last user recorded by the ApplyWoundItem patch and falls back to the local
        // camera's body when none is recorded.
        Body user = Together.PlayerCamera_ApplyWoundItem_MultiplayerPatch.last_wounditem_user;
        return user != null ? user : PlayerCamera.main?.body;
    }

    /// <summary>True when this body is a tracked player's.</summary>
    public static bool IsPlayerBody(Body body) {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return IsPlayerBody_Impl(body);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsPlayerBody_Impl(Body body) {
        // Offline, no body counts as a player body.
        return body != null && Net.IsRunning && Together.ScavPlayer.BodyToPlayerDict.ContainsKey(body);
    }

    /// <summary>
    /// Ask the host to extract a dead player's brain, carrying the netId of their body.
    /// Returns false when not a networked client or the body has no NetBody.
    /// </summary>
    public static bool SendCorpseExtract(Body target) {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SendCorpseExtract_Impl(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SendCorpseExtract_Impl(Body target) {
        // Only a connected client sends; the host or offline returns false with nothing sent.
        if (!(Net.IsRunning && !Net.IsServer) || target == null) return false;
        Together.NetBody nb = NetReady(target);
        if (nb == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Extractor] dead player has no NetBody — corpse damage DROPPED");
            return false;
        }
        // The message carries only the target's netId, and the host resolves everything else.
        NetDataWriter w = Writer(MSG_CLIENT_CORPSE_EXTRACT);
        w.Put((ushort)nb.netId);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
        return true;
    }

    private static void ServerReceive_CorpseExtract(knetid a, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        Together.NetBody nb;
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) || nb == null || nb.body == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Extractor] host could not resolve netId={netId} — corpse damage DROPPED");
            return;
        }
        // The host re-checks death on its own copy and refuses a living target, whatever the
        // client believed.
        if (nb.body.alive) {
            ProstheticsPlugin.Log?.LogWarning($"[Extractor] refusing corpse extraction on netId={netId} — that player is ALIVE");
            return;
        }
        // Extraction is applied on the host, then ForceHealthSync pushes the new state.
        CerebralExtractor.ApplyCorpseExtractionLocal(nb.body);
        ForceHealthSync(nb);
    }

    /// <summary>
    /// Dismember a limb, through the MP mod's <c>CombatStuff.BetterDismember</c> when it
    /// can be found and vanilla <c>Limb.Dismember</c> otherwise.
    /// </summary>
    public static void DismemberLimb(Limb limb) {
        // A null or already dismembered limb is ignored on both paths.
        if (limb == null || limb.dismembered) return;
        if (!ProstheticsPlugin.GallanixEnabled) {
            limb.Dismember();
            return;
        }
        DismemberLimb_Impl(limb);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DismemberLimb_Impl(Limb limb) {
        // The lookup runs once: the flag is set before searching, so a failed lookup is not
        // retried and later calls go straight to vanilla Dismember.
        if (!_betterDismemberResolved) {
            _betterDismemberResolved = true;
            // CombatStuff is looked up in the assembly that defines Together.NetBody, and
            // BetterDismember is matched as a static method taking (Limb, bool), public or not.
            Type t = typeof(Together.NetBody).Assembly.GetType("Together.CombatStuff");
            _betterDismember = t?.GetMethod("BetterDismember",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new Type[] { typeof(Limb), typeof(bool) }, null);
            if (_betterDismember == null)
                ProstheticsPlugin.Log?.LogWarning($"[Extractor] CombatStuff.BetterDismember not found — dismemberment will use vanilla Limb.Dismember");
        }
        if (_betterDismember == null) {
            limb.Dismember();
            return;
        }
        try {
            // Called with true as the bool argument; an exception thrown by the target arrives
            // here wrapped by reflection and triggers the vanilla fallback.
            _betterDismember.Invoke(null, new object[] { limb, true });
        } catch (Exception e) {
            ProstheticsPlugin.Log?.LogWarning($"[Extractor] BetterDismember failed ({e.GetType().Name}: {e.Message}) — falling back to vanilla Dismember");
            limb.Dismember();
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  Pandora's promise — relayed from a client to the host
    // ──────────────────────────────────────────────────────────────

    public static bool SendPandoraPromise() {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SendPandoraPromise_Impl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SendPandoraPromise_Impl() {
        // Only a connected client relays; the host or offline returns false without sending.
        if (!Net.IsRunning || Net.IsServer) return false;
        NetDataWriter w = Writer(MSG_CLIENT_PANDORA_PROMISE);
        // The payload is a single true value that the receiver reads and discards.
        w.Put(true);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
        return true;
    }

    private static void ServerReceive_PandoraPromise(knetid a, ref NetDataReader r) {
        // The bool is consumed but never checked, so any arrival of this message grants the
        // promise on the host.
        r.GetBool();
        PandoraPromise.Grant("servitor greeting (relayed from a client)");
    }

    // ──────────────────────────────────────────────────────────────
    //  Prion tick symptoms and state, relayed to the host
    // ──────────────────────────────────────────────────────────────

    public static bool SendPrionSymptom(Body body, bool drop, bool burnInt) {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return SendPrionSymptom_Impl(body, drop, burnInt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SendPrionSymptom_Impl(Body body, bool drop, bool burnInt) {
        // Only a connected client relays, and only for a non-null body that has a NetBody.
        if (!(Net.IsRunning && !Net.IsServer) || body == null) return false;
        Together.NetBody nb = NetReady(body);
        if (nb == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Prion] no NetBody — tick symptoms DROPPED");
            return false;
        }
        // Both symptoms are packed into one byte, bit value 1 for drop and 2 for burnInt: both
        // together give 3, drop alone gives 1.
        byte flags = (byte)((drop ? 1 : 0) | (burnInt ? 2 : 0));
        NetDataWriter w = Writer(MSG_CLIENT_PRION_SYMPTOM);
        w.Put((ushort)nb.netId);
        w.Put(flags);
        DeliveryMethod d = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref d, ref w);
        return true;
    }

    private static void ServerReceive_PrionSymptom(knetid a, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        byte flags = r.GetByte();
        Together.NetBody nb;
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out nb) || nb == null || nb.body == null) {
            ProstheticsPlugin.Log?.LogWarning($"[Prion] host could not resolve netId={netId} — tick symptoms DROPPED");
            return;
        }
        // Authority re-check: symptoms are STAGE-2 and STAGE-3 entitlements, so a
        // client's claim alone is never enough — the host grants only flags it can
        // corroborate against the body's own stage.
        int stageHere = PrionDisease.StageOf(nb.body);
        // Each bit counts only at the stage the host sees. Example: flags 3 on a stage-2 body
        // grants the drop but not burnInt, while flags 1 on a stage-1 body grants nothing and is
        // refused below.
        bool dropOk = (flags & 1) != 0 && stageHere >= 2;
        bool burnInt = (flags & 2) != 0 && stageHere >= 3;
        if (!(dropOk || burnInt)) {
            ProstheticsPlugin.Log?.LogWarning($"[Prion] refusing tick symptoms for netId={netId} — host sees stage {stageHere}");
            return;
        }
        // Only the confirmed symptoms are applied, then pushed with ForceHealthSync.
        PrionDisease.ApplySymptoms(nb.body, dropOk, burnInt);
        ForceHealthSync(nb);
    }

    public static void SendPrionState(Body body, int stage) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendPrionState_Impl(body, stage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendPrionState_Impl(Body body, int stage) {
        // Sent from either side, but nothing goes out offline, for a null body or without a
        // NetBody.
        if (!Net.IsRunning || body == null) return;
        Together.NetBody nb = NetReady(body);
        if (nb == null) return;
        // apply is true when IsBodyLocal says the body is not local to this machine.
        bool apply = !IsBodyLocal(body);
        PrionDisease pd = PrionDisease.Get(body);
        // Without a PrionDisease component both timers are sent as 0.
        float timer = pd != null ? pd.StageTimer : 0f;
        float tick = pd != null ? pd.TickTimer : 0f;
        // The host sends to every client except itself and a client sends to the host; both write
        // the same fields through WritePrion, with the fifth argument always false here.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_PRION);
            WritePrion(w, (ushort)nb.netId, stage, apply, false, timer, tick);
            DeliveryMethod d = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> targets = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref d, ref w, ref targets);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_PRION);
            WritePrion(w, (ushort)nb.netId, stage, apply, false, timer, tick);
            DeliveryMethod d = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref d, ref w);
        }
    }
}
