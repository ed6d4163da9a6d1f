/*
 * Keeps the hacking augment, the bio augment slot, the three torso augment slots, ballistic hit
 * flashes and the hook rope in step between peers, and lets the host resend saved hook and chip
 * state for a restored body. Most messages follow the same relay: the host sends to every client
 * except itself, a client sends to the host, and the host applies the change, then rebroadcasts
 * it. Bio and torso messages carry the whole state of their slot, so the receiver overwrites
 * rather than merges. Updates for bodies that are not there yet are queued, except torso state,
 * which a coroutine retries for a limited time. The restore senders run on the host only and parse
 * saved text lines into hook messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Together;

/// <summary>
/// Netverse bridge: hook rope visuals plus Cybernetics augment/battery sync.
/// </summary>
static partial class GallanixMPBridge
{
    /// Hook-mod state arriving before the limb exists on this client is
    /// queued; otherwise it is applied via ApplyHkModState.
    static void ClientReceive_RestoreHkMod(Together.knetid _, ref NetDataReader r)
    {
        // The fields are read in the order SendHkMod_Impl writes them: ushort netId, int limb,
        // bool installed, float condition, string battery type, float battery max.
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        bool   installed = r.GetBool();
        float  condition = r.GetFloat();
        string batteryType = r.GetString();
        float  batteryMax  = r.GetFloat();

        NetBody nb;
        // Every link must resolve, down to a ProstheticLimb on the indexed limb. If any is
        // missing, the restore is queued instead of applied, for removals as much as installs and
        // with no own-body exception.
        bool resolved = NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out nb)
                     && nb.body != null
                     && nb.body.limbs != null
                     && limbIdx >= 0 && limbIdx < nb.body.limbs.Length
                     && nb.body.limbs[limbIdx]?.GetComponent<ProstheticLimb>() != null;
        if (!resolved)
        {
            // The restore is queued under the normal hacking-mod message id.
            EnqueuePendingMod(MSG_SERVER_HK_MOD, nid, limbIdx,
                              installed, condition, batteryType, batteryMax);
            return;
        }

        ApplyHkModState(nb.body, limbIdx, installed, condition,
                        batteryType, batteryMax);
    }

    /// <summary>
    /// Installs or removes the hacking augment on one limb and its overlay.
    /// </summary>
    static void ApplyHkModState(Body body, int limbIdx, bool installed,
                                 float condition, string batteryType, float batteryMax)
    {
        if (body == null || body.limbs == null) return;
        if (limbIdx < 0 || limbIdx >= body.limbs.Length) return;

        ProstheticLimb limb = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (limb == null || limb.modSlots == null || limb.modSlots.Length == 0) return;
        if (installed)
        {
            // Prefer the slot already holding the hacking augment, else the
            // first free slot.
            int idx = limb.FindModSlot("augment_hacking");
            if (idx < 0) idx = limb.FirstEmptyModSlot();
            if (idx < 0) return;
            // The battery is written before the condition, and the overlay only after the slot
            // names the augment.
            limb.modSlots[idx] = "augment_hacking";
            limb.SetModBatteryType(idx, batteryType ?? "");
            limb.SetModBatteryMax(idx, batteryMax);
            limb.SetModCondition(idx, Mathf.Clamp01(condition));
            HackingArmOverlay.Apply(body.limbs[limbIdx]);
        }
        else
        {
            // Order matters: clear the overlay BEFORE erasing modSlots, so the warm-path
            // in Remove can locate the hacking slot from the (still-populated) modSlots.
            HackingArmOverlay.Remove(body.limbs[limbIdx]);
            int idx = limb.FindModSlot("augment_hacking");
            if (idx >= 0)
            {
                limb.modSlots[idx]   = "";
                limb.SetModBatteryType(idx, "");
                limb.SetModBatteryMax(idx, 0f);
                // The cleared slot gets the same empty defaults as the other augments: condition
                // 1, no battery type and a max of 0.
                limb.SetModCondition(idx, 1f);
            }
        }
    }

    static void ServerReceive_HkCondition(Together.knetid _, ref NetDataReader r)
    {
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        float  condition = r.GetFloat();

        // The host applies the change when it knows the body, and relays it either way.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb)
            && nb.body != null)
            ApplyHkCondition(nb.body, limbIdx, condition);

        NetDataWriter w = Writer(MSG_SERVER_HK_COND);
        // nid is already a ushort, so the rebroadcast keeps the two-byte id that clients read with
        // GetUShort.
        w.Put(nid);
        w.Put(limbIdx);
        w.Put(condition);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        var targets = ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    static void ClientReceive_HkCondition(Together.knetid _, ref NetDataReader r)
    {
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        float  condition = r.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb)
            || nb.body == null) return;
        if (ReferenceEquals(nb.body, PlayerCamera.main?.body)) return; // local authoritative
        ApplyHkCondition(nb.body, limbIdx, condition);
    }

    static void ApplyHkCondition(Body body, int limbIdx, float cond)
    {
        if (body == null || body.limbs == null) return;
        if (limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        ProstheticLimb limb = body.limbs[limbIdx]?.GetComponent<ProstheticLimb>();
        if (limb == null) return;
        // A condition update only touches an existing hacking slot; it never installs the augment.
        int idx = limb.FindModSlot("augment_hacking");
        if (idx >= 0)
            limb.SetModCondition(idx, Mathf.Clamp01(cond));
    }

    /// <summary>
    /// Broadcast one limb's hacking-augment state.
    /// </summary>
    public static void SendHkMod(Body body, int limbIdx, bool installed,
                                  float condition, string batteryType, float batteryMax)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHkMod_Impl(body, limbIdx, installed, condition, batteryType, batteryMax);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendHkMod_Impl(Body body, int limbIdx, bool installed,
                                float condition, string batteryType, float batteryMax)
    {
        if (!Together.Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The host sends straight to the clients; a client sends MSG_CLIENT_HK_MOD to the host for
        // relay.
        if (Together.Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_HK_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            // This string Put has no length argument. It is still read with GetString like the
            // others, so the layout matches the restore handler.
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            // Host-authoritative: send to every client except the host itself.
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_HK_MOD);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(installed);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryMax);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    /// <summary>
    /// Broadcast one limb's hacking-augment condition.
    /// </summary>
    public static void SendHkCondition(Body body, int limbIdx, float condition)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendHkCondition_Impl(body, limbIdx, condition);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendHkCondition_Impl(Body body, int limbIdx, float condition)
    {
        if (!Together.Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        if (Together.Net.IsServer)
        {
            // The host sends the three-field condition layout that ServerReceive_HkCondition also
            // rebroadcasts.
            NetDataWriter w = Writer(MSG_SERVER_HK_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_HK_COND);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    // ---------------------------------------------------------------------
    // netverse — bio augment singleton + torso augment slots.
    // ---------------------------------------------------------------------

    static void ServerReceive_BioSlot(Together.knetid _, ref NetDataReader r)
    {
        // The layout is eight fields: ushort netId, int limb, bool slotPresent, string modId,
        // float condition, string battery type, float battery max, bool active. The writes below
        // and in SendBioSlot_Impl must keep this order.
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        bool   slotPresent = r.GetBool();
        string modId = r.GetString();
        float  condition = r.GetFloat();
        string batteryType = r.GetString();
        float  batteryMax  = r.GetFloat();
        bool   active = r.GetBool();

        // The host applies the state only when the body is known; the relay below always happens.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb) && nb.body != null)
            ApplyBioSlotState(nb.body, limbIdx,
                              slotPresent, modId, condition,
                              batteryType, batteryMax, active);

        // Bio slot changes are rare (one per install/remove/battery-swap) — always reliable.
        NetDataWriter w = Writer(MSG_SERVER_BIO_SLOT);
        w.Put(nid); w.Put(limbIdx);
        w.Put(slotPresent); w.Put(modId ?? ""); w.Put(condition);
        w.Put(batteryType ?? ""); w.Put(batteryMax); w.Put(active);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        var targets = ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    static void ClientReceive_BioSlot(Together.knetid _, ref NetDataReader r)
    {
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        bool   slotPresent = r.GetBool();
        string modId = r.GetString();
        float  condition = r.GetFloat();
        string batteryType = r.GetString();
        float  batteryMax  = r.GetFloat();
        bool   active = r.GetBool();

        // Only a missing body is queued here. A bad limb index is left to ApplyBioSlotState, which
        // returns without effect. There is no own-body check, so the local player's echoed message
        // is applied too.
        bool ok = NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb);
        bool resolved = ok && nb != null && nb.body != null;
        if (!resolved)
        {
            EnqueuePendingBioSlot(nid, limbIdx, slotPresent, modId, condition,
                                  batteryType, batteryMax, active);
            return;
        }
        ApplyBioSlotState(nb.body, limbIdx,
                          slotPresent, modId, condition,
                          batteryType, batteryMax, active);
    }

    /// <summary>
    /// Main-thread only. Creates / updates / removes the singleton
    /// BioAugmentSlot component on the named limb's GameObject.
    /// </summary>
    static void ApplyBioSlotState(Body body, int limbIdx,
                                   bool slotPresent, string modId,
                                   float condition, string batteryType,
                                   float batteryMax, bool active)
    {
        if (body == null || body.limbs == null) return;
        if (limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        Limb limb = body.limbs[limbIdx];
        if (limb == null) return;

        // A limb has at most one BioAugmentSlot: the existing one is reused, and AddComponent runs
        // only when there is none.
        BioAugmentSlot slot = limb.GetComponent<BioAugmentSlot>();

        if (!slotPresent)
        {
            // Remove path.
            if (slot != null)
            {
                // Overlays are removed while slot.modId is still readable, then the component is
                // destroyed. Unity's Destroy takes effect at the end of the frame.
                BioAugmentOps.RemoveOverlayFor(slot.modId, limb);
                BioImplantOverlay.Remove(limb);
                UnityEngine.Object.Destroy(slot);
            }
            return;
        }

        // fresh records whether this call created the component, which decides below whether the
        // implant patch is painted.
        bool fresh = slot == null;
        if (fresh) slot = limb.gameObject.AddComponent<BioAugmentSlot>();

        // prev is kept to spot a change of augment. For example, going from "a" to "b" removes a's
        // overlay and applies b's, while a message with the same id, such as a battery swap,
        // leaves the overlays alone.
        string prev = slot.modId;
        slot.modId        = modId ?? "";
        // The condition is kept between 0 and 1, and null strings become empty strings so later
        // comparisons never see null.
        slot.condition    = Mathf.Clamp01(condition);
        slot.batteryType  = batteryType ?? "";
        slot.batteryMax   = batteryMax;
        slot.modActive    = active;

        // First time arrival: paint the implant flesh patch.
        if (fresh) BioImplantOverlay.Apply(limb);

        // If modId changed, re-paint the overlay.
        if (prev != slot.modId)
        {
            BioAugmentOps.RemoveOverlayFor(prev, limb);
            BioAugmentOps.ApplyOverlayFor(slot.modId, limb);
        }
    }

    public static void SendBioSlot(Body body, int limbIdx,
                                    bool slotPresent, string modId,
                                    float condition, string batteryType,
                                    float batteryMax, bool active)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        // The public wrapper only checks the enable flag; SendBioSlot_Impl does the actual
        // sending.
        SendBioSlot_Impl(body, limbIdx,
                         slotPresent, modId, condition,
                         batteryType, batteryMax, active);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendBioSlot_Impl(Body body, int limbIdx,
                                  bool slotPresent, string modId,
                                  float condition, string batteryType,
                                  float batteryMax, bool active)
    {
        if (!Together.Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // Both branches write the same eight fields that ServerReceive_BioSlot and
        // ClientReceive_BioSlot read.
        if (Together.Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_BIO_SLOT);
            w.Put((ushort)nb.netId); w.Put(limbIdx);
            w.Put(slotPresent); w.Put(modId ?? "");
            w.Put(condition);
            w.Put(batteryType ?? ""); w.Put(batteryMax);
            w.Put(active);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_BIO_SLOT);
            w.Put((ushort)nb.netId); w.Put(limbIdx);
            w.Put(slotPresent); w.Put(modId ?? "");
            w.Put(condition);
            w.Put(batteryType ?? ""); w.Put(batteryMax);
            w.Put(active);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    /// <summary>
    /// Torso state carries the opened count plus 3 slots × (mod id + energy +
    /// active + battery type/max/charge).
    /// </summary>
    public static void SendTorsoState(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendTorsoState_Impl(body);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendTorsoState_Impl(Body body)
    {
        if (!Together.Net.IsRunning) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;

        // When the torso limb or its component is missing, slots is null and WriteTorso sends
        // opened 0. On receivers that removes any torso slots.
        var slots = body.LimbByName("UpTorso")?.GetComponent<TorsoAugmentSlots>();
        // The message id is picked once by role, and the same payload is then routed to the
        // clients or to the host.
        NetDataWriter w = Writer(Together.Net.IsServer ? MSG_SERVER_TORSO_STATE : MSG_CLIENT_TORSO_STATE);
        WriteTorso(w, (ushort)nb.netId, slots);
        if (Together.Net.IsServer)
        {
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    /// <summary>
    /// The layout is ushort netId, int opened, then for each of the 3 slots: string mod id, float
    /// energy, bool active, string battery type, float battery max, float battery charge.
    /// ReadAndApplyTorso and its rebroadcast use the same order.
    /// </summary>
    static void WriteTorso(NetDataWriter w, ushort netId, TorsoAugmentSlots s)
    {
        w.Put(netId);
        // A null component is written as opened 0 with empty slot fields, so the message length
        // never changes.
        w.Put(s != null ? s.opened : 0);
        for (int i = 0; i < 3; i++)
        {
            w.Put(s != null ? (s.modId[i] ?? "") : "");
            w.Put(s != null ? s.energy[i] : 0f);
            w.Put(s != null && s.active[i]);
            w.Put(s != null ? (s.batteryType[i] ?? "") : "");
            w.Put(s != null ? s.batteryMax[i] : 0f);
            w.Put(s != null ? s.batteryCharge[i] : 0f);
        }
    }

    static void ServerReceive_TorsoState(Together.knetid _, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        // Only the host rebroadcasts; the netId is read here and the rest by ReadAndApplyTorso.
        ReadAndApplyTorso(netId, ref r, rebroadcast: true);
    }
    static void ClientReceive_TorsoState(Together.knetid _, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        ReadAndApplyTorso(netId, ref r, rebroadcast: false);
    }

    /// <summary>
    /// The whole payload is read into fresh arrays before the body is looked up, so the reader is
    /// fully consumed whether or not the apply succeeds.
    /// </summary>
    static void ReadAndApplyTorso(ushort netId, ref NetDataReader r, bool rebroadcast)
    {
        int opened = r.GetInt();
        string[] modId   = new string[3];
        float[]  energy  = new float[3];
        bool[]   active  = new bool[3];
        string[] batType = new string[3];
        float[]  batMax  = new float[3];
        float[]  batChg  = new float[3];
        for (int i = 0; i < 3; i++)
        {
            modId[i]   = r.GetString();
            energy[i]  = r.GetFloat();
            active[i]  = r.GetBool();
            batType[i] = r.GetString();
            batMax[i]  = r.GetFloat();
            batChg[i]  = r.GetFloat();
        }
        // When the body is not known yet, a retry coroutine is started instead of the pending
        // queue used by the other messages.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)netId, out NetBody nb)
            && nb != null && nb.body != null)
        {
            ApplyTorsoState(nb.body, opened, modId, energy, active, batType, batMax, batChg);
            ProstheticsPlugin.Log?.LogInfo(
                $"[Torso] applied netId={netId} opened={opened} slots=[{string.Join(",", modId)}]");
        }
        else
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"[Torso] netId={netId} not resolved yet — retrying (opened={opened})");
            // Retry: body might spawn a beat later.
            var plugin = ProstheticsPlugin.Instance;
            // The coroutine runs on the plugin's instance. If there is none, the unresolved state
            // is dropped.
            if (plugin != null)
                plugin.StartCoroutine(RetryTorsoCo(netId, opened, modId, energy, active, batType, batMax, batChg));
        }
        // The host relays the state even when it could not apply it to its own copy.
        if (rebroadcast)
        {
            NetDataWriter w = Writer(MSG_SERVER_TORSO_STATE);
            w.Put(netId); w.Put(opened);
            for (int i = 0; i < 3; i++)
            {
                w.Put(modId[i]   ?? ""); w.Put(energy[i]);
                w.Put(active[i]);
                w.Put(batType[i] ?? ""); w.Put(batMax[i]); w.Put(batChg[i]);
            }
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
    }

    /// <summary>
    /// Each call gets the arrays made for a single message, so the coroutine holds its own copies
    /// while it waits.
    /// </summary>
    static System.Collections.IEnumerator RetryTorsoCo(
        ushort netId, int opened, string[] modId, float[] energy, bool[] active,
        string[] batType, float[] batMax, float[] batChg)
    {
        // The deadline and the waits use real time, so they are not affected by Time.timeScale. An
        // interval passes before the first check, and the loop stops at the first success or when
        // the deadline runs out.
        float deadline = Time.realtimeSinceStartup + PENDING_TTL_SECONDS;
        while (Time.realtimeSinceStartup < deadline)
        {
            yield return new WaitForSecondsRealtime(RETRY_INTERVAL_SECONDS);
            if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)netId, out NetBody nb)
                && nb != null && nb.body != null)
            {
                ApplyTorsoState(nb.body, opened, modId, energy, active, batType, batMax, batChg);
                ProstheticsPlugin.Log?.LogInfo(
                    $"[Torso] retried apply succeeded netId={netId} opened={opened}");
                yield break;
            }
        }
        // This is reached only when the body never appeared before the deadline; the state is then
        // discarded.
        ProstheticsPlugin.Log?.LogWarning(
            $"[Torso] dropping unresolved torso state after {PENDING_TTL_SECONDS}s netId={netId}");
    }

    // ------------------------------------------------------------------
    // ballisticv2 netverse — broadcast on each ballistic hit so every
    // peer renders the same soaked-splat pattern on the armored limb.
    // ------------------------------------------------------------------

    /// <summary>Public entry: routes a ballistic hit flash to the other peers.</summary>
    public static void RouteBallisticFlash(Body body, int limbIdx, float soaked)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        RouteBallisticFlash_Impl(body, limbIdx, soaked);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void RouteBallisticFlash_Impl(Body body, int limbIdx, float soaked)
    {
        if (!Together.Net.IsRunning) return;
        // A null body yields no network identity, so nothing is sent.
        NetBody nb = body != null ? NetReady(body) : null;
        if (nb == null) return;
        if (Together.Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_BALLISTIC_FLASH);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(soaked);
            // ReliableUnordered means each flash arrives, but it can arrive out of order with
            // other messages.
            DeliveryMethod dm = DeliveryMethod.ReliableUnordered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_BALLISTIC_FLASH);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(soaked);
            DeliveryMethod dm = DeliveryMethod.ReliableUnordered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    static void ServerReceive_BallisticFlash(Together.knetid _, ref NetDataReader r)
    {
        ushort nid   = r.GetUShort();
        int    limbIdx = r.GetInt();
        float  soaked  = r.GetFloat();

        // The host plays the flash on its own copy, then relays it to all clients except itself.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb)
            && nb != null && nb.body != null)
        {
            FlashBallisticLimb(nb.body, limbIdx, soaked);
        }

        NetDataWriter w = Writer(MSG_SERVER_BALLISTIC_FLASH);
        w.Put(nid);
        w.Put(limbIdx);
        w.Put(soaked);
        DeliveryMethod dm = DeliveryMethod.ReliableUnordered;
        var targets = ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    static void ClientReceive_BallisticFlash(Together.knetid _, ref NetDataReader r)
    {
        ushort nid   = r.GetUShort();
        int    limbIdx = r.GetInt();
        float  soaked  = r.GetFloat();

        // This handler has no own-body check, so a client also plays the relayed flash for its own
        // body.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb)
            && nb != null && nb.body != null)
        {
            FlashBallisticLimb(nb.body, limbIdx, soaked);
        }
    }

    static void FlashBallisticLimb(Body body, int limbIdx, float soaked)
    {
        if (body == null || body.limbs == null) return;
        if (limbIdx < 0 || limbIdx >= body.limbs.Length) return;
        // The soaked amount is passed straight to BallisticOverlay.FlashLimb for that limb.
        BallisticOverlay.FlashLimb(body.limbs[limbIdx], soaked);
    }

    static void ApplyTorsoState(Body body, int opened,
                                 string[] modId, float[] energy, bool[] active,
                                 string[] batType, float[] batMax, float[] batChg)
    {
        // The torso state is applied to the limb named "UpTorso". A null body or a missing limb
        // makes the call do nothing.
        Limb up = body?.LimbByName("UpTorso");
        if (up == null) return;
        TorsoAugmentSlots slots = up.GetComponent<TorsoAugmentSlots>();

        // An opened count of zero or less means there are no torso slots, so the component is
        // destroyed and the UI rebuilt.
        if (opened <= 0)
        {
            if (slots != null) UnityEngine.Object.Destroy(slots);
            CyberneticsUIController.Instance?.RebuildContent();
            return;
        }

        if (slots == null)
            slots = up.gameObject.AddComponent<TorsoAugmentSlots>();
        // The opened count is limited to 0 to 3; for example, 5 becomes 3. All three slot entries
        // are written regardless, so unopened slots still hold what was sent.
        slots.opened = Mathf.Clamp(opened, 0, 3);
        for (int i = 0; i < 3; i++)
        {
            slots.modId[i]        = modId[i]   ?? "";
            slots.energy[i]       = energy[i];
            slots.active[i]       = active[i];
            slots.batteryType[i]  = batType[i] ?? "";
            slots.batteryMax[i]   = batMax[i];
            slots.batteryCharge[i] = batChg[i];
        }
        // The UI is rebuilt only after every field has been written, so it never shows a
        // half-updated slot.
        CyberneticsUIController.Instance?.RebuildContent();
    }

    static void ServerReceive_HookRope(Together.knetid _, ref NetDataReader r)
    {
        // The layout is ushort netId, int limb, bool fired, then the rope target as two floats x
        // and y.
        ushort nid = r.GetUShort();
        int    limbIdx = r.GetInt();
        bool   fired = r.GetBool();
        float  tx = r.GetFloat();
        float  ty = r.GetFloat();

        // The host draws the rope on its own copy and relays it even when the body is unknown.
        if (NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb)
            && nb.body != null)
            RemoteHookVisual.UpdateRope(nb.body, limbIdx, fired, new Vector2(tx, ty));

        NetDataWriter w = Writer(MSG_SERVER_HOOK_ROPE);
        w.Put(nid); w.Put(limbIdx); w.Put(fired); w.Put(tx); w.Put(ty);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        var targets = ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    static void ClientReceive_HookRope(Together.knetid _, ref NetDataReader r)
    {
        ushort nid   = r.GetUShort();
        int    limbIdx = r.GetInt();
        bool   fired  = r.GetBool();
        float  tx     = r.GetFloat();
        float  ty     = r.GetFloat();

        if (!NetBody.NetIdToNetBody.TryGetValue((global::Together.knetid)nid, out NetBody nb) || nb.body == null)
            return;
        if (ReferenceEquals(nb.body, PlayerCamera.main?.body)) return; // local authoritative
        RemoteHookVisual.UpdateRope(nb.body, limbIdx, fired, new Vector2(tx, ty));
    }

    /// <summary>
    /// Restore chip state for a server-restored body.
    /// </summary>
    public static void SendRestoreChipState(Body body, string[] chipLines)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendRestoreChipState_Impl(body, chipLines);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendRestoreChipState_Impl(Body body, string[] chipLines)
    {
        // Only a running host sends restore messages; on a client this method does nothing.
        if (!Together.Net.IsRunning || !Together.Net.IsServer) return;
        if (body == null || chipLines == null || chipLines.Length == 0) return;

        NetBody nb = NetReady(body);
        if (nb == null) return;

        // Only the first chip line is sent, and a null entry becomes an empty string.
        string payload = chipLines[0] ?? "";
        NetDataWriter w = Writer(MSG_SERVER_RESTORE_CHIP);
        w.Put((ushort)nb.netId);
        w.Put(payload ?? "");
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        var targets = ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        ProstheticsPlugin.Log?.LogInfo($"[MPSave] SendRestoreChipState netId={nb.netId} payload={payload}");
    }

    /// <summary>
    /// Restore limb-mod state for a server-restored body.
    /// </summary>
    public static void SendRestoreHookMod(Body body, string[] limbLines)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendRestoreHookMod_Impl(body, limbLines);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SendRestoreHookMod_Impl(Body body, string[] limbLines)
    {
        if (!Together.Net.IsRunning || !Together.Net.IsServer) return;
        // A null line array sends nothing, and an empty one sends no messages.
        if (body == null || limbLines == null) return;

        NetBody nb = NetReady(body);
        if (nb == null) return;

        foreach (string raw in limbLines)
        {
            // Each line is split on ':' with field 0 as the limb index. For example,
            // "2:x:y:grapplinghook:0.75:T:40" gives limb 2, condition 0.75, battery type T and
            // charge 40.
            string[] parts = raw.Trim().Split(':');
            // Lines with fewer than 5 fields are skipped, so parts[3] and parts[4] below always
            // exist.
            if (parts.Length < 5)
            {
                continue;
            }
            if (!int.TryParse(parts[0], out int limbIdx))
            {
                continue;
            }
            // The hook mod id sits either in segment 3 or in segment 7.
            int condTokIdx = -1;
            int batTokIdx  = -1;
            int batChgTokIdx = -1;
            // With the hook in field 3, the condition is field 4, the battery type field 5 and the
            // charge field 6.
            if (parts[3] == "grapplinghook") { condTokIdx = 4; batTokIdx = 5; batChgTokIdx = 6; }
            else if (parts.Length >= 8 && parts[7] == "grapplinghook")
            {
                // With the hook in field 7 and more than 8 fields, the condition, type and charge
                // are fields 8, 9 and 10. With exactly 8 fields, the condition falls back to field
                // 4 and no battery is read.
                condTokIdx = parts.Length > 8 ? 8 : 4;
                batTokIdx  = parts.Length > 8 ? 9 : -1;
                batChgTokIdx = parts.Length > 8 ? 10 : -1;
            }
            // Lines without a hook id in either position are skipped.
            if (condTokIdx < 0)
            {
                continue;
            }
            float condition;
            // Parsing uses the invariant culture, so "0.75" reads with a dot under any system
            // locale. A condition that does not parse becomes 1.
            if (!float.TryParse(parts[condTokIdx], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out condition))
                condition = 1f;
            // Each battery field is read only if the line is long enough. A 5-field line therefore
            // gives an empty type and a charge of 0.
            string batteryType = (batTokIdx >= 0 && parts.Length > batTokIdx)
                                 ? (parts[batTokIdx] ?? "") : "";
            float  batteryChg  = 0f;
            if (batChgTokIdx >= 0 && parts.Length > batChgTokIdx)
                float.TryParse(parts[batChgTokIdx], NumberStyles.Float,
                               CultureInfo.InvariantCulture, out batteryChg);

            // One message is sent per matching line. The payload is netId, limb, condition,
            // battery type and the parsed charge.
            NetDataWriter w = Writer(MSG_SERVER_RESTORE_HOOK);
            w.Put((ushort)nb.netId);
            w.Put(limbIdx);
            w.Put(condition);
            w.Put(batteryType ?? "");
            w.Put(batteryChg);
            DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
            var targets = ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
            ProstheticsPlugin.Log?.LogInfo($"[MPSave] SendRestoreHookMod netId={nb.netId} limb={limbIdx} cond={condition:F3} bat={batteryType}/{batteryChg:F2}");
        }
    }

    /// <summary>Bio + torso restore entry.</summary>
    public static void SendRestoreAugments(Body body)
    {
        // Like the other public entries, it only checks the enable flag before handing the body to
        // SendRestoreAugments_Impl.
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendRestoreAugments_Impl(body);
    }
}
