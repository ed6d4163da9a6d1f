/*
 * Carries three limb mods between peers: the grappling hook, the steady-hand augment and the
 * powergrip augment, each with its condition and battery and, for powergrip, an on/off state. A
 * local change calls a public Send method. On the host it sends the SERVER message to every client
 * except itself; on a client it sends the CLIENT message to the host. The host's ServerReceive
 * handler applies the change to its own copy and rebroadcasts it as the SERVER message. Each
 * ClientReceive handler applies it unless the body is the local player's, and queues it when the
 * body or prosthetic is not there yet.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using LiteNetLib.Utils;
using Together;

internal static partial class GallanixMPBridge
{
    // ---- HOOK MOD ---------------------------------------------------------

    static void ServerReceive_HookMod(knetid _, ref NetDataReader reader)
    {
        // Fields are read in this order: netId, limb index, installed flag, condition, battery
        // type, battery max. The rebroadcast below writes them in the same order, and
        // ClientReceive_HookMod reads them back that way.
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        // found is false when the netId is unknown or its body is gone. The host then skips its
        // own apply but still rebroadcasts, so clients receive the change either way.
        bool found = NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null;
        ProstheticsPlugin.Log?.LogInfo($"[HookMP] ServerReceive_HookMod netId={netId} limb={limbIdx} installed={installed} cond={cond:F2} bat={batT}/{batM} bodyOk={found}");
        // The rope visual is refreshed after the mod slot is written, so both follow the same
        // installed flag.
        if (found) { ApplyHookModState(nb.body, limbIdx, installed, cond, batT, batM); RemoteHookVisual.Apply(nb.body, limbIdx, installed); }

        var w = Writer(MSG_SERVER_HOOK_MOD);
        w.Put(netId); w.Put(limbIdx); w.Put(installed); w.Put(cond); w.Put(batT ?? "", 0); w.Put(batM);
        // ReliableOrdered keeps an install and the condition updates after it in sending order.
        // The sending client is among the targets, and its ClientReceive_HookMod ignores the echo
        // because the body is its own.
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
        // The target count is read again only for the log, and ?? 0 covers a null list.
        ProstheticsPlugin.Log?.LogInfo($"[HookMP] ServerReceive_HookMod broadcast MSG_SERVER_HOOK_MOD to {(ServerMain.AllClientIdsExceptHost?.Count ?? 0)} client(s)");
    }

    static void ClientReceive_HookMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        bool found = NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null;
        bool isOwn = found && nb.body == PlayerCamera.main?.body;
        ProstheticsPlugin.Log?.LogInfo($"[HookMP] ClientReceive_HookMod netId={netId} limb={limbIdx} installed={installed} cond={cond:F2} bat={batT}/{batM} bodyOk={found} isOwn={isOwn}");
        // A netId with no body yet is queued with the full payload instead of being dropped.
        if (!found)
        {
            EnqueuePendingMod(MSG_SERVER_HOOK_MOD, netId, limbIdx, installed, cond, batT, batM);
            return;
        }
        // The local player's own change returns in the host's rebroadcast. It is ignored because
        // the local copy was already updated when it was sent.
        if (isOwn) return;

        Limb limb = (nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length) ? nb.body.limbs[limbIdx] : null;
        // Only an install needs a ProstheticLimb to write into, so only an install is queued when
        // the limb or prosthetic is missing. A removal falls through, and ApplyHookModState then
        // returns without doing anything.
        bool needsPros = installed && (limb == null || limb.GetComponent<ProstheticLimb>() == null);
        if (needsPros)
        {
            EnqueuePendingMod(MSG_SERVER_HOOK_MOD, netId, limbIdx, installed, cond, batT, batM);
            return;
        }
        ApplyHookModState(nb.body, limbIdx, installed, cond, batT, batM);
        RemoteHookVisual.Apply(nb.body, limbIdx, installed);
    }

    static void ApplyHookModState(Body body, int limbIdx, bool installed, float condition,
        string batteryType = "", float batteryMax = 0f)
    {
        // Any bad index or missing prosthetic or slot array makes the call do nothing. Callers can
        // therefore pass unchecked network input.
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null || p.modSlots == null || p.modSlots.Length == 0) return;
        if (installed)
        {
            // The slot already holding the hook is reused, so a repeated install never takes a
            // second slot. Otherwise the first empty slot is used; for example, with
            // ["augment_steadyhand","",""] the hook goes to slot 1. With no slot free, the install
            // is dropped.
            int slot = p.FindModSlot("grapplinghook");
            if (slot < 0) slot = p.FirstEmptyModSlot();
            if (slot < 0) return;
            p.modSlots[slot] = "grapplinghook";
            // The incoming condition is kept in the range 0 to 1. For example, 1.2 becomes 1 and
            // -0.1 becomes 0.
            p.SetModCondition(slot, Mathf.Clamp01(condition));
            p.SetModBatteryType(slot, batteryType ?? "");
            p.SetModBatteryMax(slot, batteryMax);
        }
        else
        {
            // A removal restores the slot to its empty defaults: no id, condition 1, no battery
            // type and a max of 0. If no slot holds the hook, nothing changes.
            int slot = p.FindModSlot("grapplinghook");
            if (slot >= 0)
            {
                p.modSlots[slot] = "";
                p.SetModCondition(slot, 1f);
                p.SetModBatteryType(slot, "");
                p.SetModBatteryMax(slot, 0f);
            }
        }
    }

    /// <summary>
    /// Unlike the hand and powergrip condition messages, the hook condition message also carries
    /// the battery type and max.
    /// </summary>
    static void ServerReceive_HookCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        // The host applies the change to its own copy only when it knows the body, but it always
        // relays the message.
        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyHookCondition(nb.body, limbIdx, cond, batT, batM);

        var w = Writer(MSG_SERVER_HOOK_COND);
        w.Put(netId); w.Put(limbIdx); w.Put(cond); w.Put(batT ?? "", 0); w.Put(batM);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_HookCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null) return;
        // Condition updates for the local player are ignored here, just as install messages are,
        // since the local player's copy was already updated.
        if (nb.body == PlayerCamera.main?.body) return;
        ApplyHookCondition(nb.body, limbIdx, cond, batT, batM);
    }

    static void ApplyHookCondition(Body body, int limbIdx, float cond, string batT = "", float batM = 0f)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null) return;
        // A condition update never installs the hook. Without a hook slot it is ignored.
        int slot = p.FindModSlot("grapplinghook");
        if (slot >= 0)
        {
            p.SetModCondition(slot, Mathf.Clamp01(cond));
            // The battery is overwritten only when the message carries one. An update of ("", 0)
            // keeps the current battery; for example, condition 0.4 with "" and 0 changes only the
            // condition.
            if (!string.IsNullOrEmpty(batT) || batM > 0f)
            {
                p.SetModBatteryType(slot, batT ?? "");
                p.SetModBatteryMax(slot, batM);
            }
        }
    }

    /// <summary>
    /// The steady-hand condition message carries only netId, limb and condition, so only the
    /// condition is written here and the battery stays as it is.
    /// </summary>
    static void ApplyHandCondition(Body body, int limbIdx, float cond)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null) return;
        int slot = p.FindModSlot("augment_steadyhand");
        if (slot >= 0) p.SetModCondition(slot, Mathf.Clamp01(cond));
    }

    static void ServerReceive_HandMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        // The host applies the hand change to its own copy, then relays it to every client except
        // itself.
        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyHandModState(nb.body, limbIdx, installed, cond, batT, batM);

        var w = Writer(MSG_SERVER_HAND_MOD);
        w.Put(netId); w.Put(limbIdx); w.Put(installed); w.Put(cond); w.Put(batT ?? "", 0); w.Put(batM);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_HandMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        // Unlike the hook handler, a missing body and a missing prosthetic both lead to the same
        // queue call under MSG_SERVER_HAND_MOD.
        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null)
        {
            EnqueuePendingMod(MSG_SERVER_HAND_MOD, netId, limbIdx, installed, cond, batT, batM);
            return;
        }
        if (nb.body == PlayerCamera.main?.body) return;

        Limb limb = (nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length) ? nb.body.limbs[limbIdx] : null;
        bool needsPros = installed && (limb == null || limb.GetComponent<ProstheticLimb>() == null);
        if (needsPros) EnqueuePendingMod(MSG_SERVER_HAND_MOD, netId, limbIdx, installed, cond, batT, batM);
        else          ApplyHandModState(nb.body, limbIdx, installed, cond, batT, batM);
    }

    /// <summary>
    /// Restore messages have no own-body check, so they also apply to the local player's body. They
    /// queue removals as well as installs whenever the limb's prosthetic is not ready, under the
    /// same id as a normal hand update.
    /// </summary>
    static void ClientReceive_RestoreHandMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        bool targetReady = NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null
            && nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
            && nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() != null;
        if (!targetReady) EnqueuePendingMod(MSG_SERVER_HAND_MOD, netId, limbIdx, installed, cond, batT, batM);
        else             ApplyHandModState(nb.body, limbIdx, installed, cond, batT, batM);
    }

    static void ApplyHandModState(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null || p.modSlots == null || p.modSlots.Length == 0) return;
        if (installed)
        {
            // Slot choice is the same as in ApplyHookModState: reuse the steady-hand slot if there
            // is one, else the first empty slot, else drop the install.
            int slot = p.FindModSlot("augment_steadyhand");
            if (slot < 0) slot = p.FirstEmptyModSlot();
            if (slot < 0) return;
            p.modSlots[slot] = "augment_steadyhand";
            p.SetModBatteryType(slot, batteryType ?? "");
            p.SetModBatteryMax(slot, batteryMax);
            p.SetModCondition(slot, Mathf.Clamp01(condition));
            // The arm overlay is added after the slot is filled, so the slot already names the
            // augment when the overlay is applied.
            SteadyHandArmOverlay.Apply(body.limbs[limbIdx]);
        }
        else
        {
            // The overlay is removed while the slot still holds "augment_steadyhand", which is the
            // same order ApplyHkModState keeps for the hacking augment.
            SteadyHandArmOverlay.Remove(body.limbs[limbIdx]);
            int slot = p.FindModSlot("augment_steadyhand");
            if (slot >= 0)
            {
                p.modSlots[slot] = "";
                p.SetModBatteryType(slot, "");
                p.SetModBatteryMax(slot, 0f);
                p.SetModCondition(slot, 1f);
            }
        }
    }

    /// <summary>
    /// The layout is three fields, netId, limb index and condition, and the rebroadcast below keeps
    /// it.
    /// </summary>
    static void ServerReceive_HandCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();

        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyHandCondition(nb.body, limbIdx, cond);

        var w = Writer(MSG_SERVER_HAND_COND);
        w.Put(netId); w.Put(limbIdx); w.Put(cond);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_HandCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null) return;
        if (nb.body == PlayerCamera.main?.body) return;
        ApplyHandCondition(nb.body, limbIdx, cond);
    }

    // ---- PUBLIC API -------------------------------------------------------

    public static void SendHandMod(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        // When the plugin's enable flag is off, the method returns before SendHandMod_Impl is
        // called, so no code touching the networking types runs.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHandMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// NoInlining keeps this body a separate method, so its references to the networking types are
    /// only JIT-compiled once the enable flag lets the call through.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendHandMod_Impl(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        if (!Net.IsRunning) return;
        // NetReady gives the body's network identity. When it returns null, nothing is sent.
        var nb = NetReady(body);
        if (nb == null) return;

        // The host has no server to send to, so it sends straight to the clients. A client sends
        // the CLIENT message id to the host, which relays it through ServerReceive_HandMod.
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_HAND_MOD);
            // The netId is cast to ushort to match GetUShort in the receivers. Field order must
            // stay the same as in the reads in ServerReceive_HandMod and ClientReceive_HandMod.
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(installed);
            w.Put(condition); w.Put(batteryType ?? "", 0); w.Put(batteryMax);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref toIds);
        }
        else
        {
            var w = Writer(MSG_CLIENT_HAND_MOD);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(installed);
            w.Put(condition); w.Put(batteryType ?? "", 0); w.Put(batteryMax);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }

    public static void SendHandCondition(Body body, int limbIdx, float condition)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHandCondition_Impl(body, limbIdx, condition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendHandCondition_Impl(Body body, int limbIdx, float condition)
    {
        if (!Net.IsRunning) return;
        var nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            // The host sends the same three-field layout that ServerReceive_HandCondition
            // rebroadcasts.
            var w = Writer(MSG_SERVER_HAND_COND);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(condition);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered; IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref toIds);
        }
        else
        {
            var w = Writer(MSG_CLIENT_HAND_COND);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(condition);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }

    // ---- POWERGRIP MOD ----------------------------------------------------
    // Same layout as HandMod but slotName "augment_powergrip". Active toggles
    // replicate via MSG_SERVER_FW_ACTIVE.

    static void ServerReceive_FwMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        // The host applies the change to its own copy only when it knows the body, but it always
        // relays the message.
        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyFwModState(nb.body, limbIdx, installed, cond, batT, batM);

        var w = Writer(MSG_SERVER_FW_MOD);
        w.Put(netId); w.Put(limbIdx); w.Put(installed); w.Put(cond);
        w.Put(batT ?? "", 0); w.Put(batM);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_FwMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null)
        {
            // A missing body is queued under MSG_SERVER_FW_MOD with the whole payload.
            EnqueuePendingMod(MSG_SERVER_FW_MOD, netId, limbIdx, installed, cond, batT, batM);
            return;
        }
        if (nb.body == PlayerCamera.main?.body) return;

        Limb limb = (nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length) ? nb.body.limbs[limbIdx] : null;
        // As with the hook, only installs wait for a prosthetic. A removal on a limb without one
        // falls through and does nothing.
        bool needsPros = installed && (limb == null || limb.GetComponent<ProstheticLimb>() == null);
        if (needsPros)
        {
            EnqueuePendingMod(MSG_SERVER_FW_MOD, netId, limbIdx, installed, cond, batT, batM);
            return;
        }
        ApplyFwModState(nb.body, limbIdx, installed, cond, batT, batM);
    }

    static void ClientReceive_RestoreFwMod(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   installed = reader.GetBool();
        float  cond = reader.GetFloat();
        string batT = reader.GetString();
        float  batM = reader.GetFloat();

        bool targetReady = NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null
            && nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
            && nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() != null;
        // Restores queue both installs and removals until the limb's prosthetic exists, and they
        // are not skipped for the local player's own body.
        if (!targetReady) EnqueuePendingMod(MSG_SERVER_FW_MOD, netId, limbIdx, installed, cond, batT, batM);
        else             ApplyFwModState(nb.body, limbIdx, installed, cond, batT, batM);
    }

    static void ApplyFwModState(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null || p.modSlots == null || p.modSlots.Length == 0) return;
        if (installed)
        {
            // Slot choice is to reuse the powergrip slot, else the first empty slot, else drop the
            // install.
            int slot = p.FindModSlot("augment_powergrip");
            if (slot < 0) slot = p.FirstEmptyModSlot();
            if (slot < 0) return;
            p.modSlots[slot] = "augment_powergrip";
            p.SetModBatteryType(slot, batteryType ?? "");
            p.SetModBatteryMax(slot, batteryMax);
            p.SetModCondition(slot, Mathf.Clamp01(condition));
            // Powergrip has two overlays, and an install adds both after the slot is filled.
            PowergripArmOverlay.Apply(body.limbs[limbIdx]);
            PowergripDownArmOverlay.Apply(body.limbs[limbIdx]);
        }
        else
        {
            // Both overlays are removed before the slot is cleared, so they go even if no slot
            // holds the powergrip.
            PowergripArmOverlay.Remove(body.limbs[limbIdx]);
            PowergripDownArmOverlay.Remove(body.limbs[limbIdx]);
            int slot = p.FindModSlot("augment_powergrip");
            if (slot >= 0)
            {
                p.modSlots[slot] = "";
                p.SetModBatteryType(slot, "");
                p.SetModBatteryMax(slot, 0f);
                // The cleared slot gets the empty defaults: condition 1, no battery type and a max
                // of 0.
                p.SetModCondition(slot, 1f);
            }
        }
    }

    static void ServerReceive_FwCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();

        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyFwCondition(nb.body, limbIdx, cond);

        var w = Writer(MSG_SERVER_FW_COND);
        // The powergrip condition message has three fields and no battery fields, the same as the
        // hand condition message.
        w.Put(netId); w.Put(limbIdx); w.Put(cond);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_FwCondition(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        float  cond = reader.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null) return;
        if (nb.body == PlayerCamera.main?.body) return;
        ApplyFwCondition(nb.body, limbIdx, cond);
    }

    static void ApplyFwCondition(Body body, int limbIdx, float cond)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null) return;
        int slot = p.FindModSlot("augment_powergrip");
        // Without a powergrip slot the update is ignored, so a condition message never installs
        // the augment.
        if (slot >= 0) p.SetModCondition(slot, Mathf.Clamp01(cond));
    }

    public static void SendFwMod(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendFwMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendFwMod_Impl(Body body, int limbIdx, bool installed, float condition,
        string batteryType, float batteryMax)
    {
        if (!Net.IsRunning) return;
        var nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_FW_MOD);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(installed);
            w.Put(condition); w.Put(batteryType ?? "", 0); w.Put(batteryMax);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref toIds);
        }
        else
        {
            var w = Writer(MSG_CLIENT_FW_MOD);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(installed);
            w.Put(condition); w.Put(batteryType ?? "", 0); w.Put(batteryMax);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }

    public static void SendFwCondition(Body body, int limbIdx, float condition)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendFwCondition_Impl(body, limbIdx, condition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendFwCondition_Impl(Body body, int limbIdx, float condition)
    {
        if (!Net.IsRunning) return;
        var nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            var w = Writer(MSG_SERVER_FW_COND);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(condition);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref toIds);
        }
        else
        {
            var w = Writer(MSG_CLIENT_FW_COND);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(condition);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }

    /// <summary>
    /// Carries the powergrip on/off toggle. The layout is netId, limb index and the active flag.
    /// </summary>
    static void ServerReceive_FwActive(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   active = reader.GetBool();

        if (NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) && nb.body != null)
            ApplyFwActive(nb.body, limbIdx, active);

        var w = Writer(MSG_SERVER_FW_ACTIVE);
        w.Put(netId); w.Put(limbIdx); w.Put(active);
        var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref w, ref toIds);
    }

    static void ClientReceive_FwActive(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   active = reader.GetBool();

        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null)
        {
            // The last argument to EnqueuePendingActive is false for live updates and true for
            // restores. It is passed on with the queued entry.
            EnqueuePendingActive(MSG_SERVER_FW_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        if (nb.body == PlayerCamera.main?.body) return;

        Limb limb = (nb.body.limbs != null && limbIdx >= 0 && limbIdx < nb.body.limbs.Length) ? nb.body.limbs[limbIdx] : null;
        // The toggle needs a prosthetic to write to, so it is queued until the limb has one, for
        // both on and off.
        if (limb == null || limb.GetComponent<ProstheticLimb>() == null)
        {
            EnqueuePendingActive(MSG_SERVER_FW_ACTIVE, netId, limbIdx, active, false);
            return;
        }
        ApplyFwActive(nb.body, limbIdx, active);
    }

    static void ClientReceive_RestoreFwActive(knetid _, ref NetDataReader reader)
    {
        ushort netId = reader.GetUShort();
        int    limbIdx = reader.GetInt();
        bool   active = reader.GetBool();

        // The whole chain, body, limb array, index and prosthetic, must resolve; otherwise the
        // toggle is queued with the restore flag set.
        if (!NetBody.NetIdToNetBody.TryGetValue(netId, out var nb) || nb.body == null
            || nb.body.limbs == null || limbIdx < 0 || limbIdx >= nb.body.limbs.Length
            || nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() == null)
        {
            EnqueuePendingActive(MSG_SERVER_FW_ACTIVE, netId, limbIdx, active, true);
            return;
        }
        ApplyFwActive(nb.body, limbIdx, active);
    }

    static void ApplyFwActive(Body body, int limbIdx, bool active)
    {
        if (body == null || body.limbs == null || limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        var p = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (p == null) return;
        int slot = p.FindModSlot("augment_powergrip");
        // The on/off state is only set on an existing powergrip slot. Without one the toggle does
        // nothing.
        if (slot >= 0) p.SetModActive(slot, active);
    }

    public static void SendFwActive(Body body, int limbIdx, bool active)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendFwActive_Impl(body, limbIdx, active);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SendFwActive_Impl(Body body, int limbIdx, bool active)
    {
        if (!Net.IsRunning) return;
        var nb = NetReady(body);
        if (nb == null) return;
        if (Net.IsServer)
        {
            // The host sends the three-field toggle straight to the clients; a client's CLIENT
            // message is relayed by ServerReceive_FwActive.
            var w = Writer(MSG_SERVER_FW_ACTIVE);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(active);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> toIds = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref w, ref toIds);
        }
        else
        {
            var w = Writer(MSG_CLIENT_FW_ACTIVE);
            w.Put((ushort)nb.netId); w.Put(limbIdx); w.Put(active);
            var dm = LiteNetLib.DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }
    }
}
