/*
 * Runs on the server after a delay to send a newly joined player the current prosthetic, eye,
 * brain-chip, augment, bio-slot, torso, prion and scanned-id state, then tries to restore that
 * player's earlier body. Each section walks NetBody.all_instances on its own and skips entries
 * that are null or lack a syncBody or body. It builds one message per item with Writer and sends
 * it to the joiner's playerId with Net.Server_SendTo. All messages share ReliableOrdered delivery,
 * so LiteNetLib delivers them in the order the sections send them, and each section logs how many
 * it sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Together;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;


internal static partial class GallanixMPBridge
{
    /// <summary>
    /// Coroutine that waits delaySeconds, then sends the whole snapshot in that same frame, because
    /// there is no further yield after the wait. If the process has stopped being the server, or
    /// plr is gone, it logs a warning and sends nothing.
    /// </summary>
    private static IEnumerator SendSnapshotAfterDelay(ScavPlayer plr, float delaySeconds)
    {
        yield return new WaitForSeconds(delaySeconds);
        // Checked after the wait, not before, because the server role can change while the
        // coroutine is suspended.
        if (!Net.IsServer) 
        {
            ProstheticsPlugin.Log?.LogWarning("[Snapshot] no longer server when delay elapsed");
            yield break;
        }
        // Unity's null comparison is also true for a destroyed ScavPlayer, so a player who left
        // during the delay is caught here.
        if (plr == null)
        {
            ProstheticsPlugin.Log?.LogWarning("[Snapshot] plr went null before delay elapsed");
            yield break;
        }
        
        // Captured once so that every message in every section goes to the same joiner.
        knetid clientId = plr.playerId;
        // Held in a local because Server_SendTo takes the delivery method by ref.
        DeliveryMethod reliable = DeliveryMethod.ReliableOrdered;

        // bodiesSeen counts every entry in all_instances, including null and skipped ones, so it
        // can be larger than the number of bodies actually examined.
        int bodiesSeen = 0;
        int rootsSent = 0;
        foreach (NetBody nb in NetBody.all_instances)
        {
            bodiesSeen++;
            if (nb == null || nb.syncBody == null) continue;
            if (nb.body == null) continue;
            Limb[] limbs = nb.body.limbs;
            if (limbs == null) continue;
            for (int limbIdx = 0; limbIdx < limbs.Length; limbIdx++)
            {
                Limb l = limbs[limbIdx];
                if (l == null) continue;
                ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
                if (pl == null) continue;
                // A prosthetic is sent only from the limb that is its own root, so each one
                // produces exactly one message, at the root's index.
                if (pl.rootLimb != l) continue; // only the root limb is sent
                // Indices 3 through 8 inclusive count as arms: limbIdx 5 gives true, while limbIdx
                // 2 or 9 gives false.
                bool isArm = limbIdx >= 3 && limbIdx <= 8;
                // A null kindId goes out as an empty string so the string field is always present
                // in the payload.
                string kind = pl.kindId ?? "";
                // Payload order is ushort netId, int limb index, bool isArm, string kind, and the
                // receiver must read the fields in the same order.
                NetDataWriter w = Writer(MSG_SERVER_APPLY);
                w.Put((ushort)nb.netId);
                w.Put(limbIdx);
                w.Put(isArm);
                w.Put(kind);
                Net.Server_SendTo(ref reliable, ref w, ref clientId);
                rootsSent++;
                ProstheticsPlugin.Log?.LogInfo(
                    $"[Snapshot] sent → clientId={clientId} netId={nb.netId} limb#{limbIdx} isArm={isArm} kind='{kind}'");
            }
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] done: bodiesSeen={bodiesSeen}, rootsSent={rootsSent}");

        // Eye states
        int eyesSent = 0;
        int chipsSent = 0;
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            // Index 0 of limbs is treated as the head, so bodies with no limbs array or an empty
            // one are skipped.
            if (nb?.body?.limbs == null || nb.body.limbs.Length == 0) continue;
            Limb head = nb.body.limbs[0];
            ProstheticEye eye = head != null ? head.GetComponent<ProstheticEye>() : null;
            // Only eyes with at least one installed socket are sent.
            if (eye == null || eye.SocketsInstalled == 0) continue;
            NetDataWriter w = Writer(MSG_SERVER_EYE_STATE);
            WriteEyePayload(ref w, (ushort)nb.netId, eye);
            Net.Server_SendTo(ref reliable, ref w, ref clientId);
            eyesSent++;
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] eye states sent: {eyesSent}");

        // Brain-chip mod-slot contents
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            if (nb?.body == null) continue;
            // The chip is looked up on the body itself, not on any limb.
            BrainChip chip = nb.body.GetComponent<BrainChip>();
            if (chip == null) continue;
            // The chip is sent only if either of the first two slots holds something or the relic
            // is seated. A null slot interpolates as empty, so slots {"x", null} give "x||-1|-1|-1|0".
            if (string.IsNullOrEmpty(chip.modSlots[0]) && string.IsNullOrEmpty(chip.modSlots[1]) && !chip.relicInstalled) continue;
            // The fields are slot 0, slot 1, three literal -1 fields, and 1 or 0 for the relic.
            // For example, slots "a" and "b" with the relic seated give "a|b|-1|-1|-1|1".
            string payload = $"{chip.modSlots[0]}|{chip.modSlots[1]}|-1|-1|-1|{(chip.relicInstalled ? 1 : 0)}";
            NetDataWriter w = Writer(MSG_SERVER_CHIP_STATE);
            w.Put((ushort)nb.netId);
            w.Put(payload);
            Net.Server_SendTo(ref reliable, ref w, ref clientId);
            chipsSent++;
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] chip states sent: {chipsSent}");

        // Prosthetic augment state — per limb with non-empty modSlots
        int hookSent = 0, handSent = 0, fwSent = 0, fwActiveSent = 0, hkSent = 0,
            psSent = 0, psActiveSent = 0, tmSent = 0, tmActiveSent = 0;
        // Unlike the root-only pass above, this pass visits every limb and every non-empty mod
        // slot of each ProstheticLimb.
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            if (nb?.body?.limbs == null) continue;
            for (int limbIdx = 0; limbIdx < nb.body.limbs.Length; limbIdx++)
            {
                Limb l = nb.body.limbs[limbIdx];
                if (l == null) continue;
                ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
                if (pl == null || pl.modSlots == null) continue;
                for (int slotIdx = 0; slotIdx < pl.modSlots.Length; slotIdx++)
                {
                    string modId = pl.modSlots[slotIdx];
                    if (string.IsNullOrEmpty(modId)) continue;
                    // The per-slot arrays can be null or shorter than modSlots. A missing entry
                    // falls back to condition 1, battery type "", battery max 0 and inactive. For
                    // example, a modConditions array of length 1 read at slotIdx 2 gives cond 1f.
                    float cond   = slotIdx < (pl.modConditions?.Length ?? 0)  ? pl.modConditions![slotIdx]  : 1f;
                    string bt = slotIdx < (pl.modBatteryTypes?.Length ?? 0)   ? (pl.modBatteryTypes![slotIdx] ?? "") : "";
                    float bm = slotIdx < (pl.modBatteryMaxes?.Length ?? 0)    ? pl.modBatteryMaxes![slotIdx]  : 0f;
                    bool active = slotIdx < (pl.modActives?.Length ?? 0)      && pl.modActives![slotIdx];

                    // Only these six mod ids produce messages, and any other id is passed over
                    // without logging. Each base message carries ushort netId, int limb index,
                    // bool true, float condition, string battery type, float battery max.
                    switch (modId)
                    {
                        case "grapplinghook":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_HOOK_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            hookSent++;
                            break;
                        }
                        case "augment_steadyhand":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_HAND_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            handSent++;
                            break;
                        }
                        case "augment_powergrip":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_FW_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            fwSent++;
                            // The active flag travels as a separate message, sent after the mod
                            // message for the same limb, and only when the slot is active.
                            if (active)
                            {
                                NetDataWriter w2 = Writer(MSG_SERVER_FW_ACTIVE);
                                w2.Put((ushort)nb.netId);
                                w2.Put(limbIdx);
                                w2.Put(true);
                                Net.Server_SendTo(ref reliable, ref w2, ref clientId);
                                fwActiveSent++;
                            }
                            break;
                        }
                        case "augment_hacking":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_HK_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            hkSent++;
                            break;
                        }
                        case "augment_powersteps":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_PS_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            psSent++;
                            // As with powergrip, the active message is sent only for an active
                            // slot and follows the mod message.
                            if (active)
                            {
                                NetDataWriter w2 = Writer(MSG_SERVER_PS_ACTIVE);
                                w2.Put((ushort)nb.netId);
                                w2.Put(limbIdx);
                                w2.Put(true);
                                Net.Server_SendTo(ref reliable, ref w2, ref clientId);
                                psActiveSent++;
                            }
                            break;
                        }
                        case "augment_treadmill":
                        {
                            NetDataWriter w = Writer(MSG_SERVER_TM_MOD);
                            w.Put((ushort)nb.netId);
                            w.Put(limbIdx);
                            w.Put(true);
                            w.Put(cond);
                            w.Put(bt);
                            w.Put(bm);
                            Net.Server_SendTo(ref reliable, ref w, ref clientId);
                            tmSent++;
                            // As with the other toggled mods, the active message is sent only when
                            // active and after the mod message.
                            if (active)
                            {
                                NetDataWriter w2 = Writer(MSG_SERVER_TM_ACTIVE);
                                w2.Put((ushort)nb.netId);
                                w2.Put(limbIdx);
                                w2.Put(true);
                                Net.Server_SendTo(ref reliable, ref w2, ref clientId);
                                tmActiveSent++;
                            }
                            break;
                        }
                    }
                }
            }
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] prosthetic augments sent: hook={hookSent} hand={handSent} fw={fwSent}(active={fwActiveSent}) hk={hkSent} ps={psSent}(active={psActiveSent}) tm={tmSent}(active={tmActiveSent})");

        // Bio-augment per-slot state — push every slot, including ones with an empty modId.
        int bioSent = 0;
        // Every BioAugmentSlot is sent even when its modId is empty, so the joiner also receives
        // empty slots.
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            if (nb?.body?.limbs == null) continue;
            for (int limbIdx = 0; limbIdx < nb.body.limbs.Length; limbIdx++)
            {
                Limb l = nb.body.limbs[limbIdx];
                BioAugmentSlot bio = l != null ? l.GetComponent<BioAugmentSlot>() : null;
                if (bio == null) continue;
                // Payload order is ushort netId, int limb index, bool true, string modId, float
                // condition, string battery type, float battery max, bool active.
                NetDataWriter w = Writer(MSG_SERVER_BIO_SLOT);
                w.Put((ushort)nb.netId);
                w.Put(limbIdx);
                w.Put(true);
                // Null strings are sent as empty strings so the reader always finds a string at
                // each position.
                w.Put(bio.modId ?? "");
                w.Put(bio.condition);
                w.Put(bio.batteryType ?? "");
                w.Put(bio.batteryMax);
                w.Put(bio.modActive);
                Net.Server_SendTo(ref reliable, ref w, ref clientId);
                bioSent++;
            }
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] bio slots sent: {bioSent}");

        // === Torso state ===
        // Only sent for torsos that are opened.
        int torsoSent = 0;
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            if (nb?.body == null) continue;
            // The torso is found by the limb name "UpTorso". If that limb is missing, the
            // null-conditional yields null and the body is skipped.
            TorsoAugmentSlots torso = nb.body.LimbByName("UpTorso")?.GetComponent<TorsoAugmentSlots>();
            // A torso whose opened value is 0 or less is not sent.
            if (torso == null || !(torso.opened > 0)) continue;
            NetDataWriter w = Writer(MSG_SERVER_TORSO_STATE);
            WriteTorso(w, (ushort)nb.netId, torso);
            Net.Server_SendTo(ref reliable, ref w, ref clientId);
            torsoSent++;
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] torso states sent: {torsoSent}");

        // Prion stages — push the current stage of every affected body to this joiner.
        int prionSent = 0;
        foreach (NetBody nb in NetBody.all_instances)
        {
            if (nb == null || nb.syncBody == null) continue;
            if (nb?.body == null) continue;
            // Bodies with stage 0 or below are skipped, so only affected bodies produce a message.
            int stage = PrionDisease.StageOf(nb.body);
            if (stage <= 0) continue;
            NetDataWriter w = Writer(MSG_SERVER_PRION);
            // Only the netId and stage come from the body here, and the remaining arguments are
            // passed as fixed false and zero values.
            WritePrion(w, (ushort)nb.netId, stage, false, false, 0f, 0f);
            Net.Server_SendTo(ref reliable, ref w, ref clientId);
            prionSent++;
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] prion stages sent: {prionSent}");

        // ---------------------------------------------------------------
        // Server's scanned-IDs registry — sent before the rejoin restore.
        // ---------------------------------------------------------------
        int scannedSent = 0;
        // One message is sent per id, and null or empty ids are skipped.
        foreach (string sid in ScannedRegistry.Ids)
        {
            if (string.IsNullOrEmpty(sid)) continue;
            NetDataWriter w = Writer(MSG_SERVER_SCAN_ITEM);
            w.Put(sid);
            Net.Server_SendTo(ref reliable, ref w, ref clientId);
            scannedSent++;
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] scanned ids sent: {scannedSent}");

        // rejoin body restore — push the joiner's prior body state.
        try
        {
            // Runs after every state message above has been queued. An exception is caught and
            // logged with its full text instead of escaping the coroutine.
            RejoinRestore_TryRestoreForJoiner(plr);
        }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogError("[RejoinRestore] TryRestoreForJoiner threw: " + ex?.ToString());
        }

        yield break;
    }

    /// <summary>
    /// Groups a Body with its happiness, sickness and trauma values.
    /// </summary>
    private struct MoodSnapshot
    {
        public Body body;
        public float happiness;
        public float sickness;
        public float trauma;
    }

    /// <summary>
    /// Signature for a message handler: the sender's id and the reader, which is passed by ref.
    /// </summary>
    private delegate void MsgHandler(knetid sender, ref NetDataReader reader);
}
