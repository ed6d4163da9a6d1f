/*
 * Keeps prosthetic augment mods in step across a LiteNetLib session. A local change goes out
 * through a Send method. A client's message goes to the server, which applies it to its own copy
 * of the body and relays it under the server message id to every client except the host. Each
 * payload starts with the body's net id as a ushort and the limb index, followed by the fields for
 * that message kind, and readers pull them back in the same order. Client handlers drop regular
 * messages about the local player's own body. They park mod and active messages whose body or
 * ProstheticLimb is not present yet, and within this file only the Apply methods write slot data,
 * each bounds-checking its input so raw network values can be passed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Together;
using UnityEngine;
using UnityEngine.UI;

// Network sync for augment mod state that lives on prosthetic limbs
// (installed mod, battery, condition, active toggle).
// The server applies incoming changes and relays them to every client except
// the host; clients ignore echoes for their own body. A pending-replay queue
// captures messages that arrive before the body or its prosthetic limb is ready.
internal static partial class GallanixMPBridge {
    // ===================== POWERSTEPS MOD / CONDITION / ACTIVE =====================

    static void ServerReceive_PsMod(knetid _, ref NetDataReader r) {
        // Fields are read in the order SendPsMod_Impl writes them: ushort net id, int limb, bool
        // installed, float condition, string battery type, float battery max. A change to either
        // side must be mirrored on the other.
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();

        // The server applies the change to its own copy before relaying it. An unknown net id or a
        // missing body skips only this local step, and the relay still goes out. Limb bounds are
        // left to ApplyPsModState.
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null)
            ApplyPsModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);

        NetDataWriter w = Writer(MSG_SERVER_PS_MOD);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(installed);
        w.Put(condition);
        // The ?? keeps a null battery type from reaching the writer, so a null is relayed as an
        // empty string.
        w.Put(batteryType ?? "");
        w.Put(batteryMax);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        // The sending client is in this list, so it gets its own change back. ClientReceive_PsMod
        // drops that copy by comparing the body with the local player's body.
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    static void ClientReceive_PsMod(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();

        // If the body has not been registered yet, the message is parked under the server message
        // id so it can be replayed once the body exists.
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) {
            EnqueuePendingMod(MSG_SERVER_PS_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        // Messages about the local player's own body are ignored, so that body's mod state is
        // never written from the network on this path.
        if (nb.body == PlayerCamera.main?.body) return;
        // A null limbs array or an out-of-range index yields null here instead of throwing.
        Limb target = nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                      ? nb.body.limbs[limbIdx] : null;
        // An install can arrive before the limb has its ProstheticLimb
        // component; requeue it until the limb is ready.
        if (installed && (target == null || target.GetComponent<ProstheticLimb>() == null)) {
            EnqueuePendingMod(MSG_SERVER_PS_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        // Removals fall through even when the limb is missing or not prosthetic. ApplyPsModState
        // then returns without changing anything, so removals are never queued.
        ApplyPsModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// Unlike ClientReceive_PsMod, this restore path has no local-body check, so it also writes
    /// state onto the player's own body. It queues removals as well as installs while the limb is
    /// not ready.
    /// </summary>
    static void ClientReceive_RestorePsMod(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null
            || nb.body.limbs == null
            || limbIdx < 0
            || limbIdx >= nb.body.limbs.Length
            || nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() == null) {
            // Target limb not yet ready; requeue it as a regular mod message.
            EnqueuePendingMod(MSG_SERVER_PS_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        ApplyPsModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// Writes or clears the powersteps slot on one limb. A null body, null limbs, out-of-range
    /// index, non-prosthetic limb or empty modSlots array makes it a silent no-op, which lets
    /// network handlers pass unchecked values.
    /// </summary>
    static void ApplyPsModState(Body body, int limbIdx, bool installed,
                                float condition, string batteryType, float batteryMax) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null || pl.modSlots == null || pl.modSlots.Length == 0) return;
        if (installed) {
            // An existing powersteps slot is reused, so a repeated install updates that slot in
            // place instead of taking a second one. The first empty slot is taken only when no
            // powersteps slot exists.
            int slot = pl.FindModSlot("augment_powersteps");
            if (slot < 0) slot = pl.FirstEmptyModSlot();
            // With no free slot the install is dropped: no slot data, no overlay and no requeue.
            if (slot < 0) return;
            pl.modSlots[slot] = "augment_powersteps";
            pl.SetModBatteryType(slot, batteryType ?? "");
            pl.SetModBatteryMax(slot, batteryMax);
            // Condition is kept within 0 to 1; for example, 1.3 is stored as 1 and -0.2 as 0.
            pl.SetModCondition(slot, Mathf.Clamp01(condition));
            // The thigh overlay is applied only after the slot data has been written.
            PowerstepsThighOverlay.Apply(body.limbs[limbIdx]);
        } else {
            // The overlay is removed before the slot lookup, so it is removed even when no
            // powersteps slot is found.
            PowerstepsThighOverlay.Remove(body.limbs[limbIdx]);
            int s = pl.FindModSlot("augment_powersteps");
            if (s >= 0) {
                // Every field of the slot is reset, not just the id: the battery type becomes
                // empty, the max becomes 0 and the condition goes back to 1.
                pl.modSlots[s] = "";
                pl.SetModBatteryType(s, "");
                pl.SetModBatteryMax(s, 0f);
                pl.SetModCondition(s, 1f);
            }
        }
    }

    /// <summary>
    /// Condition messages carry only the net id, limb index and condition, and apply only to a mod
    /// that is already installed.
    /// </summary>
    static void ServerReceive_PsCondition(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float condition = r.GetFloat();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null) ApplyPsCondition(nb.body, limbIdx, condition);
        NetDataWriter w = Writer(MSG_SERVER_PS_COND);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(condition);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    /// <summary>
    /// Unlike the mod and active handlers, this one drops the update when the body is unknown
    /// instead of queueing it. A later mod message also carries a condition value.
    /// </summary>
    static void ClientReceive_PsCondition(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float condition = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) return;
        if (nb.body == PlayerCamera.main?.body) return;
        ApplyPsCondition(nb.body, limbIdx, condition);
    }

    /// <summary>
    /// Updates only a slot that already holds powersteps. If the mod is absent, the condition is
    /// discarded and nothing is installed.
    /// </summary>
    static void ApplyPsCondition(Body body, int limbIdx, float cond) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null) return;
        int s = pl.FindModSlot("augment_powersteps");
        if (s >= 0) pl.SetModCondition(s, Mathf.Clamp01(cond));
    }

    /// <summary>
    /// Entry point for local changes. The flag check stays in this small method and the network
    /// code sits in the NoInlining method below. That code is therefore JIT-compiled only when
    /// ProstheticsPlugin.GallanixEnabled is true.
    /// </summary>
    public static void SendPsMod(Body body, int limbIdx, bool installed,
                                 float condition, string batteryType, float batteryMax) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendPsMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendPsMod_Impl(Body body, int limbIdx, bool installed,
                               float condition, string batteryType, float batteryMax) {
        // Outside a running session, or when NetReady gives no NetBody for the body, nothing is
        // sent and nothing is queued.
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The host acts as server and sends straight to the clients under the server id, bypassing
        // its own receive handler. A client sends to the server, whose ServerReceive_PsMod applies
        // and relays the change. Neither path applies the state locally.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_PS_MOD);
            // The knetid is written as a ushort to match the wire format, and receivers cast it
            // back to knetid.
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_PS_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }
    /// <summary>
    /// Same split as SendPsMod: the flag check is here and the network work is in the non-inlined
    /// method.
    /// </summary>
    public static void SendPsCondition(Body body, int limbIdx, float condition) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendPsCondition_Impl(body, limbIdx, condition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendPsCondition_Impl(Body body, int limbIdx, float condition) {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The host broadcasts under the server id, while a client's message goes through
        // ServerReceive_PsCondition.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_PS_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_PS_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    /// <summary>
    /// Applies the toggle locally when the body is known, then forwards it to every client except
    /// the host. That includes the sender, whose handler ignores it as its own body.
    /// </summary>
    static void ServerReceive_PsActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null) ApplyPsActive(nb.body, limbIdx, active);
        NetDataWriter w = Writer(MSG_SERVER_PS_ACTIVE);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(active);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    /// <summary>
    /// Toggles are queued both when the body is unknown and when the limb has no ProstheticLimb,
    /// whatever the new value, because ApplyPsActive would otherwise discard them.
    /// </summary>
    static void ClientReceive_PsActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) {
            // The final false marks this as a regular message; the restore handler passes true.
            EnqueuePendingActive(MSG_SERVER_PS_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        if (nb.body == PlayerCamera.main?.body) return;
        Limb target = nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                      ? nb.body.limbs[limbIdx] : null;
        if (target == null || target.GetComponent<ProstheticLimb>() == null) {
            EnqueuePendingActive(MSG_SERVER_PS_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        ApplyPsActive(nb.body, limbIdx, active);
    }

    /// <summary>
    /// Restore form of the toggle. Like ClientReceive_RestorePsMod it skips the local-body check,
    /// and it requeues with the flag set to true.
    /// </summary>
    static void ClientReceive_RestorePsActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null
            || nb.body.limbs == null
            || limbIdx < 0
            || limbIdx >= nb.body.limbs.Length
            || nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() == null) {
            EnqueuePendingActive(MSG_SERVER_PS_ACTIVE, netId, limbIdx, active, true);
            return;
        }
        ApplyPsActive(nb.body, limbIdx, active);
    }

    /// <summary>
    /// Sets the active flag only on an existing powersteps slot and never installs one, so a toggle
    /// for a limb without the mod has no effect.
    /// </summary>
    static void ApplyPsActive(Body body, int limbIdx, bool active) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null) return;
        int s = pl.FindModSlot("augment_powersteps");
        if (s >= 0) pl.SetModActive(s, active);
    }

    /// <summary>
    /// Entry point for local toggles, gated the same way as SendPsMod.
    /// </summary>
    public static void SendPsActive(Body body, int limbIdx, bool active) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendPsActive_Impl(body, limbIdx, active);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendPsActive_Impl(Body body, int limbIdx, bool active) {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The host sends MSG_SERVER_PS_ACTIVE directly, while a client sends MSG_CLIENT_PS_ACTIVE
        // for the server to apply and relay.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_PS_ACTIVE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(active);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_PS_ACTIVE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(active);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // ===================== TREADMILL MOD / CONDITION / ACTIVE =====================
    // Mirror images of Powersteps. Targets the treadmill mod slot in the
    // limb's modSlots array. Same pending-queue and restore handling.

    static void ServerReceive_TmMod(knetid _, ref NetDataReader r) {
        // Same wire layout as the powersteps mod message; only the message id and the slot id that
        // gets applied differ.
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null)
            ApplyTmModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
        NetDataWriter w = Writer(MSG_SERVER_TM_MOD);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(installed);
        w.Put(condition);
        w.Put(batteryType ?? "");
        w.Put(batteryMax);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    static void ClientReceive_TmMod(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) {
            EnqueuePendingMod(MSG_SERVER_TM_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        // Own-body copies of the relay are ignored, as they are for powersteps.
        if (nb.body == PlayerCamera.main?.body) return;
        Limb target = nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                      ? nb.body.limbs[limbIdx] : null;
        // Only installs wait for a prosthetic limb. Removals go straight to ApplyTmModState, which
        // does nothing if the limb is missing.
        if (installed && (target == null || target.GetComponent<ProstheticLimb>() == null)) {
            EnqueuePendingMod(MSG_SERVER_TM_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        ApplyTmModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// Restore messages apply to every body, including the local player's, and are queued whether
    /// they install or remove.
    /// </summary>
    static void ClientReceive_RestoreTmMod(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null
            || nb.body.limbs == null
            || limbIdx < 0
            || limbIdx >= nb.body.limbs.Length
            || nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() == null) {
            EnqueuePendingMod(MSG_SERVER_TM_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        ApplyTmModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// Uses the same slot rules as ApplyPsModState under the augment_treadmill id: reuse an
    /// existing slot, otherwise take the first empty one, otherwise drop the install.
    /// </summary>
    static void ApplyTmModState(Body body, int limbIdx, bool installed,
                                float condition, string batteryType, float batteryMax) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null || pl.modSlots == null || pl.modSlots.Length == 0) return;
        if (installed) {
            int slot = pl.FindModSlot("augment_treadmill");
            if (slot < 0) slot = pl.FirstEmptyModSlot();
            if (slot < 0) return;
            pl.modSlots[slot] = "augment_treadmill";
            pl.SetModBatteryType(slot, batteryType ?? "");
            pl.SetModBatteryMax(slot, batteryMax);
            // For example, a condition of 2.5 is stored as 1.
            pl.SetModCondition(slot, Mathf.Clamp01(condition));
            TreadmillThighOverlay.Apply(body.limbs[limbIdx]);
        } else {
            // The overlay is removed first, so it goes away even when no treadmill slot exists.
            TreadmillThighOverlay.Remove(body.limbs[limbIdx]);
            int s = pl.FindModSlot("augment_treadmill");
            if (s >= 0) {
                pl.modSlots[s] = "";
                pl.SetModBatteryType(s, "");
                pl.SetModBatteryMax(s, 0f);
                pl.SetModCondition(s, 1f);
            }
        }
    }

    static void ServerReceive_TmCondition(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float condition = r.GetFloat();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null) ApplyTmCondition(nb.body, limbIdx, condition);
        NetDataWriter w = Writer(MSG_SERVER_TM_COND);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(condition);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    /// <summary>
    /// No queueing here: a condition update for an unknown body is dropped.
    /// </summary>
    static void ClientReceive_TmCondition(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float condition = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) return;
        if (nb.body == PlayerCamera.main?.body) return;
        ApplyTmCondition(nb.body, limbIdx, condition);
    }

    /// <summary>
    /// Changes the condition only on an installed treadmill slot.
    /// </summary>
    static void ApplyTmCondition(Body body, int limbIdx, float cond) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null) return;
        int s = pl.FindModSlot("augment_treadmill");
        if (s >= 0) pl.SetModCondition(s, Mathf.Clamp01(cond));
    }

    /// <summary>
    /// The flag check is kept apart from the network method below, as in the powersteps sends.
    /// </summary>
    public static void SendTmMod(Body body, int limbIdx, bool installed,
                                 float condition, string batteryType, float batteryMax) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendTmMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendTmMod_Impl(Body body, int limbIdx, bool installed,
                               float condition, string batteryType, float batteryMax) {
        // With no session or no ready NetBody, the change is not sent.
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_TM_MOD);
            // The net id is written as a ushort, and the receive handlers read it back with
            // GetUShort.
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_TM_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }
    /// <summary>
    /// Gated by the same flag before the non-inlined send.
    /// </summary>
    public static void SendTmCondition(Body body, int limbIdx, float condition) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendTmCondition_Impl(body, limbIdx, condition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendTmCondition_Impl(Body body, int limbIdx, float condition) {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The host broadcasts directly, while a client's message goes through
        // ServerReceive_TmCondition.
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_TM_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_TM_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    /// <summary>
    /// Applies the toggle, then relays it to every client except the host, the sender included.
    /// </summary>
    static void ServerReceive_TmActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null) ApplyTmActive(nb.body, limbIdx, active);
        NetDataWriter w = Writer(MSG_SERVER_TM_ACTIVE);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(active);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    /// <summary>
    /// Toggles wait in the queue until both the body and a ProstheticLimb on the target limb exist.
    /// </summary>
    static void ClientReceive_TmActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) {
            EnqueuePendingActive(MSG_SERVER_TM_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        if (nb.body == PlayerCamera.main?.body) return;
        Limb target = nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                      ? nb.body.limbs[limbIdx] : null;
        if (target == null || target.GetComponent<ProstheticLimb>() == null) {
            EnqueuePendingActive(MSG_SERVER_TM_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        ApplyTmActive(nb.body, limbIdx, active);
    }

    /// <summary>
    /// Restore toggle: no own-body check, and it is requeued with the flag set to true.
    /// </summary>
    static void ClientReceive_RestoreTmActive(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool active = r.GetBool();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null
            || nb.body.limbs == null
            || limbIdx < 0
            || limbIdx >= nb.body.limbs.Length
            || nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() == null) {
            EnqueuePendingActive(MSG_SERVER_TM_ACTIVE, netId, limbIdx, active, true);
            return;
        }
        ApplyTmActive(nb.body, limbIdx, active);
    }

    /// <summary>
    /// Only an existing treadmill slot is toggled; nothing is installed.
    /// </summary>
    static void ApplyTmActive(Body body, int limbIdx, bool active) {
        if (body == null || body.limbs == null
            || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb pl = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (pl == null) return;
        int s = pl.FindModSlot("augment_treadmill");
        if (s >= 0) pl.SetModActive(s, active);
    }

    /// <summary>
    /// Gated by ProstheticsPlugin.GallanixEnabled, like the other sends.
    /// </summary>
    public static void SendTmActive(Body body, int limbIdx, bool active) {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendTmActive_Impl(body, limbIdx, active);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendTmActive_Impl(Body body, int limbIdx, bool active) {
        if (!Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer) {
            NetDataWriter w = Writer(MSG_SERVER_TM_ACTIVE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(active);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref m, ref w, ref ids);
        } else {
            NetDataWriter w = Writer(MSG_CLIENT_TM_ACTIVE);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(active);
            DeliveryMethod m = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref m, ref w);
        }
    }

    // ===================== HOVERKART YOKE MOD =====================

    static void ServerReceive_HkMod(knetid _, ref NetDataReader r) {
        // Same six-field layout as the powersteps and treadmill mod messages, relayed under
        // MSG_SERVER_HK_MOD.
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();

        // The local apply happens only for a known body, while the relay below runs either way.
        if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            && nb.body != null)
            ApplyHkModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);

        NetDataWriter w = Writer(MSG_SERVER_HK_MOD);
        w.Put(netId);
        w.Put(limbIdx);
        w.Put(installed);
        w.Put(condition);
        // A null battery type is relayed as an empty string.
        w.Put(batteryType ?? "");
        w.Put(batteryMax);
        DeliveryMethod m = DeliveryMethod.ReliableOrdered;
        // The sender is among the recipients and discards its own copy in ClientReceive_HkMod.
        IEnumerable<knetid> ids = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref m, ref w, ref ids);
    }

    static void ClientReceive_HkMod(knetid _, ref NetDataReader r) {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        bool installed = r.GetBool();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();

        // For an unknown body, the message is parked in the pending queue under the server id.
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb)
            || nb.body == null) {
            EnqueuePendingMod(MSG_SERVER_HK_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        // Updates for the local player's own body are ignored.
        if (nb.body == PlayerCamera.main?.body) return;
        Limb target = nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                      ? nb.body.limbs[limbIdx] : null;
        // Installs wait for a ProstheticLimb on the target limb, while removals go straight
        // through to ApplyHkModState.
        if (installed && (target == null || target.GetComponent<ProstheticLimb>() == null)) {
            EnqueuePendingMod(MSG_SERVER_HK_MOD, netId, limbIdx, installed,
                condition, batteryType, batteryMax);
            return;
        }
        ApplyHkModState(nb.body, limbIdx, installed, condition, batteryType, batteryMax);
    }
}
