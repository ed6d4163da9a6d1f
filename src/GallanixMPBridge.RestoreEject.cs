/*
 * Handles the multiplayer side of prosthetics. Client-side senders turn chip, augment and battery
 * ejects and eye-socket removal into intent messages keyed by the body's net id. The server
 * handlers check that the sender owns that body before they spawn items or change the eye. In the
 * other direction, the server walks a body's prosthetic limbs and broadcasts one restore message
 * per augment to every client except the host. Client receivers apply chip and hook restores,
 * retrying through a coroutine until the net id resolves to a body, while spawned items go through
 * a deferred pickup that rewrites condition and battery fields around the pickup. When a player
 * leaves, the server prunes old entries and stores a snapshot of that body under the player's
 * persistent id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Prosthetics multiplayer bridge. Clients send intents (chip / augment / battery
/// eject drops, eye-socket removal); the server applies them and broadcasts restore
/// messages that clients apply on their own or remote bodies. The server also keeps
/// an in-memory, pid-keyed snapshot of a leaving player's body for rejoin.
/// </summary>
internal static partial class GallanixMPBridge
{
    /// <summary>
    /// Server-only. For each limb with a ProstheticLimb, it sends one restore per filled mod slot
    /// and reads the parallel condition, battery type, battery max and active arrays by slot index.
    /// Any of those arrays may be null or shorter than modSlots, so a missing entry falls back to
    /// condition 1, empty battery type, max 0 and inactive. The broadcast counter only counts ids
    /// that BroadcastRestoreAugment recognised.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendRestoreAugments_Impl(Body body)
    {
        if (!Net.IsRunning || !Net.IsServer) return;
        if (body == null || body.limbs == null) return;

        NetBody nb = NetReady(body);
        if (nb == null) return;

        int broadcast = 0;
        for (int li = 0; li < body.limbs.Length; li++)
        {
            Limb limb = body.limbs[li];
            if (limb == null) continue;
            ProstheticLimb pl = limb.GetComponent<ProstheticLimb>();
            if (pl == null || pl.modSlots == null) continue;

            for (int s = 0; s < pl.modSlots.Length; s++)
            {
                string modId = pl.modSlots[s];
                if (string.IsNullOrEmpty(modId)) continue;
                if (modId == "grapplinghook") continue; // restored separately

                // Example: modSlots has 3 entries and modConditions has 2. For s = 2 the guard 2 <
                // 2 fails, so cond becomes 1f instead of indexing past the array.
                float cond = (s < (pl.modConditions?.Length ?? 0)) ? pl.modConditions[s] : 1f;
                string batT = (s < (pl.modBatteryTypes?.Length ?? 0)) ? (pl.modBatteryTypes[s] ?? "") : "";
                float batM = (s < (pl.modBatteryMaxes?.Length ?? 0)) ? pl.modBatteryMaxes[s] : 0f;
                bool active = (s < (pl.modActives?.Length ?? 0)) ? pl.modActives[s] : false;

                // The net id is narrowed to ushort, which matches the GetUShort reads used by the
                // client receivers in this class.
                if (BroadcastRestoreAugment((ushort)nb.netId, li, modId, cond, batT, batM, active))
                    broadcast++;
            }
        }

        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[MPSave] SendRestoreAugments netId={nb.netId} broadcast={broadcast}");
    }

    /// <summary>
    /// Maps an augment id to its restore message, and for the three augments with an on/off state,
    /// to a second activation message. Any other id returns false and nothing is sent. The payload
    /// order is net id, limb index, a true flag, condition, battery type, battery max. Both
    /// messages go reliable-ordered to every client except the host.
    /// </summary>
    private static bool BroadcastRestoreAugment(ushort netId, int limbIdx, string modId, float cond,
        string batT, float batM, bool active)
    {
        string modMsg = null;
        string activeMsg = null;
        switch (modId)
        {
            case "augment_steadyhand":
                modMsg = MSG_SERVER_RESTORE_HAND_MOD;
                break;
            case "augment_powergrip":
                modMsg = MSG_SERVER_RESTORE_FW_MOD;
                activeMsg = MSG_SERVER_RESTORE_FW_ACTIVE;
                break;
            case "augment_hacking":
                modMsg = MSG_SERVER_RESTORE_HK_MOD;
                break;
            case "augment_powersteps":
                modMsg = MSG_SERVER_RESTORE_PS_MOD;
                activeMsg = MSG_SERVER_RESTORE_PS_ACTIVE;
                break;
            case "augment_treadmill":
                modMsg = MSG_SERVER_RESTORE_TM_MOD;
                activeMsg = MSG_SERVER_RESTORE_TM_ACTIVE;
                break;
            default:
                return false;
        }

        var wm = Writer(modMsg);
        wm.Put(netId);
        wm.Put(limbIdx);
        wm.Put(true);
        wm.Put(cond);
        // A null battery type is written as an empty string, so the reader's string read always
        // has a value.
        wm.Put(batT ?? "", 0);
        wm.Put(batM);
        var dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<knetid> recipients = ServerMain.AllClientIdsExceptHost;
        Net.Server_SendToClients(ref dm, ref wm, ref recipients);

        // The activation message goes out only when the augment has one and the slot was active;
        // an inactive slot sends the mod message alone.
        if (activeMsg != null && active)
        {
            var wa = Writer(activeMsg);
            wa.Put(netId);
            wa.Put(limbIdx);
            wa.Put(true);
            // The delivery method and recipients are reassigned because the previous send took
            // them by ref.
            dm = DeliveryMethod.ReliableOrdered;
            recipients = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref dm, ref wa, ref recipients);
        }
        return true;
    }

    /// <summary>
    /// Reads the net id and one chip payload line. If the id has no entry, or its entry has no body
    /// yet, the apply is handed to the retry coroutine with the payload captured in the closure.
    /// </summary>
    private static void ClientReceive_RestoreChip(knetid from, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        string payload = r.GetString();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb == null || nb.body == null)
        {
            RetryWhenResolved(netId, "RestoreChip", b => ApplyRestoreChip(b, payload));
            return;
        }
        ApplyRestoreChip(nb.body, payload);
    }

    /// <summary>
    /// The local player's body gets the payload through the chip-line loader, wrapped in a
    /// one-element array. Every other body gets the remote chip-state path.
    /// </summary>
    private static void ApplyRestoreChip(Body body, string payload)
    {
        // With no main camera, the comparison is against null; callers here always pass a non-null
        // body, so own is false and the remote path runs.
        bool own = (body == (PlayerCamera.main?.body));
        if (own)
        {
            ProstheticsLoadOnReady.ApplyChipLines(body, new[] { payload });
            return;
        }
        RemoteApplyChipState(body, payload);
    }

    /// <summary>
    /// Runs the polling coroutine on the plugin's MonoBehaviour. If the instance is missing or
    /// disabled, no coroutine starts and the apply never runs.
    /// </summary>
    private static void RetryWhenResolved(ushort netId, string label, Action<Body> apply)
    {
        ProstheticsPlugin pl = ProstheticsPlugin.Instance;
        if (pl != null && pl.isActiveAndEnabled)
            pl.StartCoroutine(RetryWhenResolvedCo(netId, label, apply));
    }

    /// <summary>
    /// Polls the net-id map once per RETRY_INTERVAL_SECONDS of real time until PENDING_TTL_SECONDS
    /// have passed. It calls apply once with the first resolved body and then stops. Each call gets
    /// its own coroutine, so several pending restores for the same id each run apply independently.
    /// </summary>
    private static IEnumerator RetryWhenResolvedCo(ushort netId, string label, Action<Body> apply)
    {
        float deadline = Time.realtimeSinceStartup + PENDING_TTL_SECONDS;
        while (Time.realtimeSinceStartup < deadline)
        {
            // The wait comes before the first check, so the earliest apply is one interval after
            // the call. Real-time waiting is not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(RETRY_INTERVAL_SECONDS);
            if (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) && nb != null && nb.body != null)
            {
                if (ProstheticsPlugin.Log != null)
                    ProstheticsPlugin.Log.LogInfo($"[Snapshot] retried {label} succeeded netId={netId}");
                apply(nb.body);
                yield break;
            }
        }
        // Reached only when the deadline passes without a resolved body; the restore is dropped
        // after the warning.
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogWarning($"[Snapshot] dropping unresolved {label} after {PENDING_TTL_SECONDS}s netId={netId}");
    }

    // ---- chip eject drop (client sends intent, server spawns) ----

    /// <summary>
    /// CLIENT: sends a chip-eject drop intent {netId, itemId, condition}; the server
    /// spawns the item, sets its condition and hands it to the wearer. Does nothing
    /// unless Gallanix is enabled, an MP session is running and this peer is not the server.
    /// </summary>
    public static void SendChipEjectDrop(Body body, string itemId, float condition)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendChipEjectDrop_Impl(body, itemId, condition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SendChipEjectDrop_Impl(Body body, string itemId, float condition)
    {
        // Runs only on a connected non-server peer; a host or an idle session sends nothing.
        if (!Net.IsRunning) return;
        if (Net.IsServer)
            return;
        if (body == null || string.IsNullOrEmpty(itemId)) return;
        NetBody nb = NetReady(body);
        if (nb == null) return;
        // The field order net id, item id, condition must match the reads in
        // ServerReceive_ChipEjectDrop.
        var w = Writer(MSG_CLIENT_CHIP_EJECT_DROP);
        w.Put((ushort)nb.netId);
        w.Put(itemId, 0);
        w.Put(condition);
        var dm = DeliveryMethod.ReliableOrdered;
        Net.Client_Send(ref dm, ref w);
    }

    /// <summary>
    /// Reads the three chip-eject fields in the order the client writes them. An unknown net id, or
    /// an entry without a body, drops the intent.
    /// </summary>
    private static void ServerReceive_ChipEjectDrop(knetid from, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        string itemId = r.GetString();
        float condition = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb.body == null)
            return;
        // Only the sender's own body gets the chip.
        if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(from, out _, out NetBody own) || own != nb)
            return;
        if (string.IsNullOrEmpty(itemId))
            return;
        Body body = nb.body;
        // The item spawns at the body's position. The condition from the message is assigned
        // unchanged, then the body auto-picks the item up.
        GameObject it = ProstheticsSpawn.Create(itemId, body.transform.position, 0f);
        if (it == null) return;
        Item item = it.GetComponent<Item>();
        if (item == null) return;
        item.condition = condition;
        body.AutoPickUpItem(item);
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[ChipEject] server spawned {itemId} cond={condition:F3} for netId={netId}");
    }

    // ---- augment eject route (client sends intent, server spawns) ----

    /// <summary>
    /// CLIENT: route an augment-eject spawn to the server as an intent
    /// {netId, itemId, condition, batteryType, batteryMax}. Returns true if the intent
    /// was SENT (caller skips its own spawn); false if MP is inert / we are the host.
    /// </summary>
    public static bool ClientRouteAugmentEject(Body body, string itemId, float condition,
        string batteryType, float batteryMax)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return ClientRouteAugmentEject_Impl(body, itemId, condition, batteryType, batteryMax);
    }

    /// <summary>
    /// Returns true only after the message is sent, which tells the caller to skip its own spawn.
    /// Every false return (no session, host, null body, empty id, or NetReady returning null)
    /// leaves the spawn to the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ClientRouteAugmentEject_Impl(Body body, string itemId, float condition,
            string batteryType, float batteryMax)
        {
            if (!Net.IsRunning) return false;
            if (Net.IsServer)
                return false; // host: the caller spawns the item itself.
            if (body == null || string.IsNullOrEmpty(itemId)) return false;
            NetBody nbProbe = NetReady(body);
            if (nbProbe == null) return false;
            var w = Writer(MSG_CLIENT_AUGMENT_EJECT_DROP);
            w.Put((ushort)nbProbe.netId);
            w.Put(itemId, 0);
            // Condition is clamped before sending, so 1.2 goes out as 1.0 and -0.1 as 0.
            w.Put(Mathf.Clamp01(condition));
            w.Put(batteryType ?? "", 0);
            w.Put(batteryMax);
            var dm = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
            if (ProstheticsPlugin.Log != null)
                ProstheticsPlugin.Log.LogInfo($"[AugmentEject] client routed spawn itemId={itemId} cond={condition:F3} bat={batteryType}/{batteryMax:F2} netId={nbProbe.netId}");
            return true;
        }

    /// <summary>
    /// Reads five fields in the order ClientRouteAugmentEject_Impl writes them. After the ownership
    /// check it spawns the item, writes the battery and condition values, and hands the same values
    /// to the deferred pickup so they are written again around the pickup itself.
    /// </summary>
    private static void ServerReceive_AugmentEjectDrop(knetid from, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        string itemId = r.GetString();
        float condition = r.GetFloat();
        string batteryType = r.GetString();
        float batteryMax = r.GetFloat();
        if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb.body == null)
            return;
        // Only the sender's own body gets the item.
        if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(from, out _, out NetBody own) || own != nb)
            return;
        if (string.IsNullOrEmpty(itemId)) return;
        Body body = nb.body;
        GameObject it = ProstheticsSpawn.Create(itemId, body.transform.position, 0f);
        if (it == null) return;
        Item item = it.GetComponent<Item>();
        if (item == null) return;
        // Write the carried battery state onto the spawned item.
        if (item.battery != null)
        {
            item.battery.batteryType = batteryType ?? "";
            // An empty type forces max to 0, so type "" with a sent max of 50 stores 0.
            item.battery.maxCharge = string.IsNullOrEmpty(batteryType) ? 0f : batteryMax;
        }
        item.condition = Mathf.Clamp01(condition);
        // These read-backs only feed the log line.
        string bt = item.battery != null ? item.battery.batteryType : "<no-batt-comp>";
        float bm = item.battery != null ? item.battery.maxCharge : 0f;
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[AugmentEject] post-write item={itemId} it.condition={item.condition:F3} it.battery={bt}/{bm:F2}");
        // The desired values are passed again because in a running session the pickup happens
        // frames later in a coroutine, and the coroutine rewrites the fields before and after the
        // pickup.
        DeferredBatteryItemPickup(body, item, desiredCond: Mathf.Clamp01(condition), desiredBatType: batteryType, desiredBatMax: batteryMax);
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[AugmentEject] server spawned {itemId} cond={condition:F3} bat={batteryType}/{batteryMax} for netId={netId}");
    }

    // ---- deferred battery pickup ----

    /// <summary>
    /// Picks up an item with an optional battery / condition overlay. In a running MP
    /// session (or whenever a desired condition / battery type is given) the pickup is
    /// deferred by a coroutine and the desired state is re-asserted around it;
    /// otherwise the item is picked up immediately.
    /// </summary>
    public static void DeferredBatteryItemPickup(Body body, Item it, int slot = -1,
        float desiredCond = -1f, string desiredBatType = null, float desiredBatMax = 0f)
    {
        if (body == null || it == null) return;
        // With Gallanix enabled, a running session and a plugin instance, the MP helper starts the
        // coroutine and control stops here. Outside a session, a desired condition of 0 or more,
        // or a non-empty battery type, still defers through the coroutine. Slot -1 means auto
        // pickup; any other value picks into that slot.
        if (ProstheticsPlugin.GallanixEnabled
            && DeferredBatteryItemPickup_MpDefer(body, it, slot, desiredCond, desiredBatType, desiredBatMax))
            return;
        if ((desiredCond >= 0f || !string.IsNullOrEmpty(desiredBatType))
            && ProstheticsPlugin.Instance != null)
        {
            ProstheticsPlugin.Instance.StartCoroutine(
                DeferredBatteryItemPickupCo(body, it, slot, desiredCond, desiredBatType, desiredBatMax));
            return;
        }
        // Reached when no overlay is requested or no plugin instance exists to run a coroutine;
        // the overlay is then written right after the pickup. Example: desiredCond 0.4 with no
        // instance picks up now and then sets the condition to 0.4.
        if (slot < 0) body.AutoPickUpItem(it); else body.PickUpItem(it, slot, true);
        ReassertBatteryState(it, desiredCond, desiredBatType, desiredBatMax);
    }

    /// <summary>
    /// A null desiredBatType leaves the battery untouched, while "" clears the type and zeroes the
    /// max. A desiredCond below 0 leaves the condition untouched, and any other value is clamped to
    /// 0..1, so 1.5 becomes 1.
    /// </summary>
    private static void ReassertBatteryState(Item it, float desiredCond, string desiredBatType, float desiredBatMax)
    {
        if (it == null) return;
        if (desiredBatType != null && it.battery != null)
        {
            it.battery.batteryType = desiredBatType;
            it.battery.maxCharge = string.IsNullOrEmpty(desiredBatType) ? 0f : desiredBatMax;
        }
        if (desiredCond >= 0f) it.condition = Mathf.Clamp01(desiredCond);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool DeferredBatteryItemPickup_MpDefer(Body body, Item it, int slot,
        float desiredCond, string desiredBatType, float desiredBatMax)
    {
        // Returns false outside a running session or without a plugin instance, so the caller
        // falls through to its own handling; otherwise the coroutine owns the pickup.
        if (!Net.IsRunning) return false;
        ProstheticsPlugin pl = ProstheticsPlugin.Instance;
        if (pl == null) return false;
        pl.StartCoroutine(DeferredBatteryItemPickupCo(body, it, slot, desiredCond, desiredBatType, desiredBatMax));
        return true;
    }

    /// <summary>
    /// Waits two frames and logs the item's state on each one. It aborts if the body or item was
    /// destroyed in the meantime, which Unity's overloaded equality reports as null. It then writes
    /// the overlay, picks the item up, writes it again, and after one more frame writes it a third
    /// time.
    /// </summary>
    private static IEnumerator DeferredBatteryItemPickupCo(Body body, Item it, int slot,
        float desiredCond = -1f, string desiredBatType = null, float desiredBatMax = 0f)
    {
        string idPre = it != null ? it.id : "<null>";
        float cond0 = it != null ? it.condition : -1f;
        string bat0 = (it != null && it.battery != null) ? it.battery.batteryType : "<none>";
        float max0 = (it != null && it.battery != null) ? it.battery.maxCharge : 0f;
        if (ProstheticsPlugin.Log != null)
        {
            ProstheticsPlugin.Log.LogInfo($"[AugmentEject] deferred-co frame0 item={idPre} cond={cond0:F3} bat={bat0}/{max0:F2}");
        }
        // Each null yield waits one frame; the pickup happens after the second.
        yield return null;
        float cond1 = it != null ? it.condition : -1f;
        string bat1 = (it != null && it.battery != null) ? it.battery.batteryType : "<none>";
        float max1 = (it != null && it.battery != null) ? it.battery.maxCharge : 0f;
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[AugmentEject] deferred-co frame1 item={idPre} cond={cond1:F3} bat={bat1}/{max1:F2}");
        yield return null;
        if (body == null || it == null || it.gameObject == null)
        {
            if (ProstheticsPlugin.Log != null)
                ProstheticsPlugin.Log.LogInfo($"[AugmentEject] DeferredBatteryItemPickupCo aborted body={body != null} it={it != null} go={it != null && it.gameObject != null}");
            yield break;
        }
        // The pre-pickup values captured next are used for the log and for the fallback after the
        // pickup.
        ReassertBatteryState(it, desiredCond, desiredBatType, desiredBatMax);
        string preId = it.id;
        float preCond = it.condition;
        string preBatT = it.battery != null ? it.battery.batteryType : "<no-batt-comp>";
        float preBatM = it.battery != null ? it.battery.maxCharge : 0f;
        // Example of the fallback when no overlay is given: an item with a non-empty battery type
        // and condition 0.7 before pickup gets its condition set back to 0.7 right after. An item
        // without a battery component keeps whatever condition the pickup left.
        if (slot < 0) body.AutoPickUpItem(it); else body.PickUpItem(it, slot, true);
        // Re-assert after pickup: either the explicit desiredCond / desiredBatType
        // overlay, or the captured preCond for an item with a battery.
        if (desiredCond >= 0f || !string.IsNullOrEmpty(desiredBatType))
            ReassertBatteryState(it, desiredCond, desiredBatType, desiredBatMax);
        else if (it != null && it.battery != null && !string.IsNullOrEmpty(preBatT) && preBatT != "<no-batt-comp>")
            it.condition = Mathf.Clamp01(preCond);
        string postBatT = it.battery != null ? it.battery.batteryType : "<no-batt-comp>";
        float postBatM = it.battery != null ? it.battery.maxCharge : 0f;
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[AugmentEject] post-pickup item={preId} preCond={preCond:F3} postCond={it.condition:F3} preBat={preBatT}/{preBatM:F2} postBat={postBatT}/{postBatM:F2} slot={slot}");
        yield return null;
        // The write one frame after pickup repeats only the explicit overlay; the preCond fallback
        // is not repeated.
        if (it != null && (desiredCond >= 0f || !string.IsNullOrEmpty(desiredBatType)))
            ReassertBatteryState(it, desiredCond, desiredBatType, desiredBatMax);
    }
        /// <summary>
        /// Entry point for a battery eject. With Gallanix enabled on a connected client, the eject
        /// becomes an augment-eject intent with an empty battery type and max 0, and nothing spawns
        /// locally. Otherwise the battery item spawns at the body with a clamped condition. It is
        /// picked up through the deferred path when Gallanix is enabled, or directly when it is
        /// not.
        /// </summary>
        public static void RouteOrSpawnBatteryEject(Body body, string batteryItemId, float condition)
        {
            if (body == null || string.IsNullOrEmpty(batteryItemId)) return;
            // On an MP client the battery eject is routed to the server as a spawn
            // intent; the client does not spawn the battery itself.
            if (ProstheticsPlugin.GallanixEnabled && ClientRouteAugmentEject(body, batteryItemId, condition, "", 0f))
                return;
            // SP / server-side fallback: spawn locally and pick it up.
            Vector2 pos = body.transform.position;
            GameObject it = ProstheticsSpawn.Create(batteryItemId, pos, 0f);
            Item item = it?.GetComponent<Item>();
            if (item == null) return;
            item.condition = Mathf.Clamp01(condition);
            if (ProstheticsPlugin.GallanixEnabled)
                DeferredBatteryItemPickup(body, item, desiredCond: Mathf.Clamp01(condition));
            else
                body.AutoPickUpItem(item);
        }
        /// <summary>
        /// Client intent to remove one eye socket. Only the net id is sent; the server resolves the
        /// eye itself from limb 0 of the sender's body.
        /// </summary>
        public static void SendRemoveEyeSocket(Body body)
        {
            if (!ProstheticsPlugin.GallanixEnabled) return;
            SendRemoveEyeSocket_Impl(body);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendRemoveEyeSocket_Impl(Body body)
        {
            if (!Net.IsRunning) return;
            if (Net.IsServer) return;
            if (body == null) return;
            NetBody nb = NetReady(body);
            if (nb == null) return;
            var w = Writer(MSG_CLIENT_REMOVE_EYE_SOCKET);
            w.Put((ushort)nb.netId);
            var dm = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref dm, ref w);
        }

        private static void ServerReceive_RemoveEyeSocket(knetid from, ref NetDataReader r)
        {
            ushort netId = r.GetUShort();
            if (!NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nb) || nb.body == null)
                return;
            // A player removes a socket only from his own eye.
            if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(from, out _, out NetBody own) || own != nb)
                return;
            Body body = nb.body;
            // The eye is always looked up on limb 0. A body with no limbs, no ProstheticEye there,
            // or zero installed sockets ignores the request. Nothing is sent back from this
            // handler.
            Limb limb0 = (body.limbs != null && body.limbs.Length > 0) ? body.limbs[0] : null;
            ProstheticEye eye = limb0 != null ? limb0.GetComponent<ProstheticEye>() : null;
            if (eye == null || eye.SocketsInstalled == 0) return;
            // The host removes one socket on the client's body.
            eye.RemoveOneSocket();
            if (ProstheticsPlugin.Log != null)
                ProstheticsPlugin.Log.LogInfo($"[EyeSocket] server removed socket for netId={netId}");
        }

    /// <summary>
    /// Reads the hook restore fields: net id, limb index, condition, battery type and max. Unlike
    /// the augment mod messages, there is no flag field. An unresolved body defers through the
    /// retry coroutine with all fields captured.
    /// </summary>
    private static void ClientReceive_RestoreHook(knetid from, ref NetDataReader r)
    {
        ushort netId = r.GetUShort();
        int limbIdx = r.GetInt();
        float cond = r.GetFloat();
        string batT = r.GetString();
        float batM = r.GetFloat();
        bool nbResolved = NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody pendNB) && pendNB != null && pendNB.body != null;
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[HookRestore] ClientReceive_RestoreHook netId={netId} limb={limbIdx} cond={cond:F3} bat={batT}/{batM:F2} nbResolved={nbResolved}");
        if (!nbResolved)
        {
            RetryWhenResolved(netId, "RestoreHook", b => ApplyRestoreHook(netId, b, limbIdx, cond, batT, batM));
            return;
        }
        ApplyRestoreHook(netId, pendNB.body, limbIdx, cond, batT, batM);
    }

    /// <summary>
    /// Applies a restored grappling hook. The own body restores it through
    /// RestoreOwnHookCo; a remote body gets the hook mod state and visual, or the
    /// hook is queued as pending when the target limb is not a ProstheticLimb yet.
    /// </summary>
    private static void ApplyRestoreHook(ushort netId, Body body, int limbIdx, float cond, string batT, float batM)
    {
        bool own = (body == (PlayerCamera.main?.body));
        if (ProstheticsPlugin.Log != null)
            ProstheticsPlugin.Log.LogInfo($"[HookRestore] netId={netId} isOwn={own} body={body?.name}");
        if (own)
        {
            ProstheticsPlugin pl = ProstheticsPlugin.Instance;
            if (pl != null)
                pl.StartCoroutine(RestoreOwnHookCo(netId, limbIdx, cond, batT, batM));
            else if (ProstheticsPlugin.Log != null)
                ProstheticsPlugin.Log.LogWarning("[HookRestore] plugin instance missing — own-hook restore dropped");
            return;
        }
        // The target limb must exist and be a ProstheticLimb, else pend the hook.
        Limb hl = (body.limbs != null && limbIdx >= 0 && limbIdx < body.limbs.Length) ? body.limbs[limbIdx] : null;
        if (hl == null || hl.GetComponent<ProstheticLimb>() == null)
        {
            // Queued under the hook-mod message id with installed true and the received condition
            // and battery values.
            EnqueuePendingMod(MSG_SERVER_HOOK_MOD, netId, limbIdx, true, cond, batT, batM);
            return;
        }
        // The remote path writes the slot state first and then the visual.
        ApplyHookModState(body, limbIdx, true, cond, batT, batM);
        RemoteHookVisual.Apply(body, limbIdx, true);
    }

    /// <summary>
    /// Own-body restore of a hook. Waits (up to the pending TTL) until the world
    /// exists and the body's limb at limbIdx is a ProstheticLimb with mod slots,
    /// then writes the hook slot state, creates the hook item and initializes the
    /// GrapplingHookArm with it.
    /// </summary>
    private static IEnumerator RestoreOwnHookCo(ushort netId, int limbIdx, float cond, string batT, float batM)
        {
            // Each pass looks the body up again by net id instead of keeping an earlier result,
            // and a limb only counts once the world exists. The loop breaks as soon as the limb
            // has a ProstheticLimb with at least one mod slot. A failed pass resets pl to null, so
            // a null pl after the loop means the deadline ran out.
            float deadline = Time.realtimeSinceStartup + PENDING_TTL_SECONDS;
            Body body = null;
            Limb limb = null;
            ProstheticLimb pl = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                body = (NetBody.NetIdToNetBody.TryGetValue((knetid)netId, out NetBody nbNow) && nbNow != null)
                    ? nbNow.body
                    : null;
                bool worldReady = WorldGeneration.world != null
                    && WorldGeneration.world.worldExists;
                limb = (worldReady && body != null && body.limbs != null && limbIdx >= 0 && limbIdx < body.limbs.Length)
                    ? body.limbs[limbIdx]
                    : null;
                pl = limb != null ? limb.GetComponent<ProstheticLimb>() : null;
                if (pl != null && pl.modSlots != null && pl.modSlots.Length > 0)
                    break;
                pl = null;
                yield return new WaitForSeconds(RETRY_INTERVAL_SECONDS);
            }
            if (pl == null)
            {
                ProstheticsPlugin.Log?.LogWarning($"[HookRestore] own-hook restore gave up: netId={netId} limb={limbIdx} (world/limb/ProstheticLimb never became ready)");
                yield break;
            }
            // One extra frame passes after the limb is ready before it is touched, and the
            // references are checked again afterwards.
            yield return null;

            if (body == null || limb == null || pl == null) yield break;

            // Skip the duplicate-create if the GrapplingHookArm already has a hook on this limb.
            GrapplingHookArm existingGha = body.GetComponent<GrapplingHookArm>();
            if (existingGha != null && existingGha.GetHookItemForLimb(limb) != null)
            {
                ProstheticsPlugin.Log?.LogInfo($"[HookRestore] own hook already live on limb {limbIdx} — skipping duplicate restore");
                yield break;
            }
            // Uses the slot FindModSlot reports for the hook, else the slot FirstEmptyModSlot
            // reports. A negative result from both ends the restore with nothing written.
            int slot = pl.FindModSlot("grapplinghook");
            if (slot < 0) slot = pl.FirstEmptyModSlot();
            if (slot < 0) yield break;
            pl.modSlots[slot] = "grapplinghook";
            // The slot stores the clamped condition; the live item created below gets cond as
            // received.
            pl.SetModCondition(slot, Mathf.Clamp01(cond));
            pl.SetModBatteryType(slot, batT ?? "");
            pl.SetModBatteryMax(slot, batM);

            GameObject hookGo = ProstheticsSpawn.Create("grapplinghook", body.transform.position, 0f);
            if (hookGo == null)
            {
                ProstheticsPlugin.Log?.LogWarning("[HookRestore] ProstheticsSpawn.Create(grapplinghook) returned null — hook restored as slot state only (no live item)");
                yield break;
            }
            Item hookItem = hookGo.GetComponent<Item>();
            if (hookItem == null) yield break;
            // Battery fields on the item are written only when it has a battery component and the
            // received type is non-empty.
            if (hookItem.battery != null && !string.IsNullOrEmpty(batT))
            {
                hookItem.battery.batteryType = batT;
                hookItem.battery.maxCharge = batM;
            }
            hookItem.condition = cond;

            // Reuses the body's GrapplingHookArm, or adds one when there is none.
            GrapplingHookArm gha = body.GetComponent<GrapplingHookArm>()
                ?? body.gameObject.AddComponent<GrapplingHookArm>();
            gha.Init(hookItem, limb);

            // Called after Init has been given the hook item.
            SendDestroyItemAndUnregisterLocal(hookItem);

            ProstheticsPlugin.Log?.LogInfo($"[HookRestore] own hook restored (deferred): limb={limbIdx} cond={cond:F3} bat={batT}/{batM:F2}");
        }

        // Eye-state apply on a remote body: adds the ProstheticEye to limb 0 if missing,
        // writes both sockets, the flashlight mode and the biological-missing count,
        // then refreshes the vision flags.
        private static void RemoteApplyEyeState(Body body,
            bool s0i, string s0bt, float s0mc, float s0c,
            bool s1i, string s1bt, float s1mc, float s1c,
            bool flashlightMode, int biologicalMissing)
        {
            // Returns with no change when there are no limbs or limb 0 is null. Socket indices 0
            // and 1 are written, so eye.sockets must hold at least two entries. ApplyVisionFlags
            // runs last, after every socket and mode field is set.
            if (body.limbs == null || body.limbs.Length == 0) return;
            Limb limb = body.limbs[0];
            if (limb == null) return;
            ProstheticEye eye = limb.GetComponent<ProstheticEye>()
                ?? limb.gameObject.AddComponent<ProstheticEye>();
            eye.sockets[0].installed = s0i;
            eye.sockets[0].batteryType = s0bt ?? "";
            eye.sockets[0].maxCharge  = s0mc;
            eye.sockets[0].condition = s0c;
            eye.sockets[1].installed = s1i;
            eye.sockets[1].batteryType = s1bt ?? "";
            eye.sockets[1].maxCharge  = s1mc;
            eye.sockets[1].condition = s1c;
            eye.flashlightMode = flashlightMode;
            eye.biologicalMissing = biologicalMissing;
            eye.ApplyVisionFlags();
        }

        // MP rejoin body-restore: capture-only snapshot cache.

        // Rejoin body-restore CAPTURE (no apply).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RejoinRestore_OnPlayerLeft(ScavPlayer plr)
        {
            if (!Net.IsServer) return;            // server-driven capture — clients don't write this cache
            if (plr == null || plr.IsLocal) return; // host's own body is not captured
            Body b = plr.body;
            if (b == null) return;                // nothing alive to capture
            string pid = plr.GetPersistentId();
            if (string.IsNullOrEmpty(pid)) return; // can't key the snapshot — skip rather than collide on ""
            // Before the new entry is stored, entries older than RejoinSnapshotMaxAgeSeconds of
            // real time are removed. Keys are collected first because the dictionary cannot be
            // changed while it is enumerated. Example: capturedAt 100, now 400 and a max age of
            // 240 give 300 > 240, so that entry is removed.
            double now = Time.realtimeSinceStartupAsDouble;
            if (_rejoinSnapshots.Count > 0)
            {
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, RejoinSnapshot> kv in _rejoinSnapshots)
                    if (now - kv.Value.capturedAt > RejoinSnapshotMaxAgeSeconds) stale.Add(kv.Key);
                foreach (string k in stale) _rejoinSnapshots.Remove(k);
            }
            // A null capture stores nothing, though stale entries have already been pruned by
            // then.
            RejoinSnapshot snap = RejoinRestore_Capture(b);
            if (snap == null) return;
            // The timestamp is set here, from the same now used for pruning, rather than inside
            // the capture.
            snap.capturedAt = (double)now;
            _rejoinSnapshots[pid] = snap;   // replace any stale entry for this pid (rejoin reuses the pid)
            ProstheticsPlugin.Log?.LogInfo($"[Rejoin] captured pid={pid} player={plr.playerName} limbs={snap.limbs.Count} bios={snap.bios.Count} eye={snap.hasEye} chip={snap.hasChip} torso={snap.torsoOpened} prion={snap.prionStage} deus={snap.deusAchieved}");
        }
}
