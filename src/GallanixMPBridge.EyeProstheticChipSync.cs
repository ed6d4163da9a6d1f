/*
 * Keeps prosthetic eye sockets, eye-loss flags, brain-chip slots and limb prosthetic apply, break,
 * clean-removal and native-install events in step between a LiteNetLib host and its clients. Local
 * changes leave through the Send*_Impl methods: a host broadcasts a server opcode to every client
 * but itself, and a client sends a client opcode to the host only. The host's ServerReceive_*
 * handlers apply a frame to the named body and then relay the same fields to all non-host clients,
 * while ClientReceive_* handlers only apply. Bodies are found by a ushort net id in
 * Together.NetBody.NetIdToNetBody; some frames for ids not present yet are parked in pending lists
 * with a deadline, and a single retry coroutine is started for them. Every frame is
 * ReliableOrdered, and each reader must match its writer field for field.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;

internal static partial class GallanixMPBridge
{
    // =========================================================================
    // Eye state
    // =========================================================================
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendEyeState_Impl(Body body)
    {
        // Nothing is sent when no session is running, and the change is not queued here, so it is
        // lost unless sent again later.
        if (!Together.Net.IsRunning) return;
        Together.NetBody netBody = NetReady(body);
        // NetReady gives null while the body cannot be addressed on the network yet; if the body
        // at least carries a NetBody component, the same call is handed to DeferUntilNetReady,
        // otherwise the update is dropped.
        if (netBody == null)
        {
            if (body != null && body.GetComponent<Together.NetBody>() != null)
                DeferUntilNetReady(body, () => SendEyeState_Impl(body));
            return;
        }

        // The eye is looked up on limbs[0] only; a body with no limbs, a null first limb or no
        // ProstheticEye there sends nothing.
        Limb head = body.limbs != null && body.limbs.Length > 0 ? body.limbs[0] : null;
        ProstheticEye eye = head != null ? head.GetComponent<ProstheticEye>() : null;
        if (eye == null) return;

        NetDataWriter w;
        DeliveryMethod dm;
        // A host addresses every client except itself under the server opcode, so its own state is
        // not echoed back to it; a client sends only to the host under the client opcode and
        // leaves relaying to the host.
        if (Together.Net.IsServer)
        {
            w = Writer(MSG_SERVER_EYE_STATE);
            WriteEyePayload(ref w, (ushort)netBody.netId, eye);
            dm = DeliveryMethod.ReliableOrdered;
            IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            w = Writer(MSG_CLIENT_EYE_STATE);
            WriteEyePayload(ref w, (ushort)netBody.netId, eye);
            dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    /// <summary>
    /// Writes the fixed eye layout: the ushort net id, then per socket the four fields that
    /// ReadEyePayload reads back as bool, string, float, float, then the flashlight bool and the
    /// biologicalMissing int. ServerReceive_EyeState re-serializes the same order by hand, so a
    /// layout change must be made here, there and in ReadEyePayload together.
    /// </summary>
    private static void WriteEyePayload(ref NetDataWriter w, ushort netId, ProstheticEye eye)
    {
        w.Put(netId);
        // eye.sockets must hold at least two entries; only indices 0 and 1 are written, so any
        // further sockets are never synced.
        for (int i = 0; i < 2; i++)
        {
            ProstheticEye.Socket s = eye.sockets[i];
            w.Put(s.installed);
            // A null battery type is written as an empty string, so the receiver never gets null
            // back from this field.
            w.Put(s.batteryType ?? "");
            w.Put(s.maxCharge);
            w.Put(s.condition);
        }
        w.Put(eye.flashlightMode);
        w.Put(eye.biologicalMissing);
    }

    /// <summary>
    /// Reads exactly the fields WriteEyePayload puts, in the same order. Nothing is validated, the
    /// method always returns true, and every caller here ignores the result.
    /// </summary>
    private static bool ReadEyePayload(ref NetDataReader r, out ushort netId,
        out bool s0i, out string s0bt, out float s0mc, out float s0c,
        out bool s1i, out string s1bt, out float s1mc, out float s1c,
        out bool flashlightMode, out int biologicalMissing)
    {
        netId = r.GetUShort();
        s0i = r.GetBool();
        s0bt = r.GetString();
        s0mc = r.GetFloat();
        s0c = r.GetFloat();
        s1i = r.GetBool();
        s1bt = r.GetString();
        s1mc = r.GetFloat();
        s1c = r.GetFloat();
        flashlightMode = r.GetBool();
        biologicalMissing = r.GetInt();
        return true;
    }

    // =========================================================================
    // Server: apply locally, then re-broadcast to the other clients.
    // =========================================================================
    private static void ServerReceive_Apply(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        bool isArm = reader.GetBool();
        string kindId = reader.GetString();
        // On the host the prosthetic is applied with reanimate false, so dismembered limbs in the
        // chain are not revived here; a body that does not resolve is parked with a null kind
        // turned into an empty string.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteApplyProsthetic(nb.body, rootLimbIdx, isArm, kindId, false);
        else
            EnqueuePendingApply(netBodyId, rootLimbIdx, isArm, kindId ?? "");
        // The relay is sent whether or not the host found the body, so clients still get it; the
        // target list is every client except the host and the sender is not left out.
        NetDataWriter w = Writer(MSG_SERVER_APPLY);
        w.Put(netBodyId);
        w.Put(rootLimbIdx);
        w.Put(isArm);
        w.Put(kindId ?? "");
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ServerReceive_Break(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        bool byWrench = reader.GetBool();
        // Unlike the apply handler, a break for a body the host cannot resolve is not parked: it
        // is skipped locally but still relayed below.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteBreakProsthetic(nb.body, rootLimbIdx, byWrench);
        NetDataWriter w = Writer(MSG_SERVER_BREAK);
        w.Put(netBodyId);
        w.Put(rootLimbIdx);
        w.Put(byWrench);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ServerReceive_RemoveClean(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        // An unresolved body is skipped locally rather than parked; the relay still goes out.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteRemoveCleanProsthetic(nb.body, rootLimbIdx);
        NetDataWriter w = Writer(MSG_SERVER_REMOVE_CLEAN);
        w.Put(netBodyId);
        w.Put(rootLimbIdx);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ServerReceive_NativeInstall(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        string id = reader.GetString();
        // Replayed on the host with reanimate false, so a dismembered root is not reattached on
        // the host's copy.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteNativeInstall(nb.body, rootLimbIdx, id, false);
        NetDataWriter w = Writer(MSG_SERVER_NATIVE_INSTALL);
        w.Put(netBodyId);
        w.Put(rootLimbIdx);
        w.Put(id ?? "");
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    // ----- deferred-snapshot pending lists -----
    // A snapshot/per-op frame that arrives before its body exists is parked here
    // and re-applied by the retry coroutine until its deadline passes.

    private static void StartRetryCoroutineIfNeeded()
    {
        // Only one retry coroutine runs at a time: a new one starts only while _retryCoroutine is
        // null. With no ProstheticsPlugin.Instance nothing starts, and the entry just added simply
        // stays in its list.
        ProstheticsPlugin p = ProstheticsPlugin.Instance;
        if (p != null && _retryCoroutine == null)
            _retryCoroutine = p.StartCoroutine(RetryPending());
    }

    private static void EnqueuePendingApply(ushort netBodyId, int rootLimbIdx, bool isArm, string kindId)
    {
        // Each call appends a new entry even for a body that is already waiting, so duplicates are
        // kept in arrival order. The deadline is now plus PENDING_TTL_SECONDS on
        // realtimeSinceStartup, which keeps running while Time.timeScale is zero, so a pause does
        // not stretch it.
        _pendingApplies.Add(new PendingApply
        {
            netBodyId = netBodyId, rootLimbIdx = rootLimbIdx, isArm = isArm,
            kindId = kindId, deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    private static void EnqueuePendingEyeGone(ushort netBodyId, bool eyeGone, bool bothGone)
    {
        // Same deadline rule as the other pending lists.
        _pendingEyeGones.Add(new PendingEyeGone
        {
            netBodyId = netBodyId, eyeGone = eyeGone, bothGone = bothGone,
            deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    private static void EnqueuePendingEyeState(ushort netBodyId, bool s0i, string s0bt,
        float s0mc, float s0c, bool s1i, string s1bt, float s1mc, float s1c,
        bool flashlightMode, int biologicalMissing)
    {
        // The whole eye payload is stored field by field so it can later be applied exactly as
        // received.
        _pendingEyeStates.Add(new PendingEyeState
        {
            netBodyId = netBodyId, s0i = s0i, s0bt = s0bt, s0mc = s0mc, s0c = s0c,
            s1i = s1i, s1bt = s1bt, s1mc = s1mc, s1c = s1c,
            flashlightMode = flashlightMode, biologicalMissing = biologicalMissing,
            deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    private static void EnqueuePendingBioSlot(ushort netBodyId, int limbIdx, bool slotPresent,
        string modId, float condition, string batteryType, float batteryMax, bool active)
    {
        _pendingBioSlots.Add(new PendingBioSlot
        {
            netBodyId = netBodyId, limbIdx = limbIdx, slotPresent = slotPresent,
            modId = modId, condition = condition, batteryType = batteryType,
            batteryMax = batteryMax, active = active,
            deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    private static void EnqueuePendingMod(string opcode, ushort netBodyId, int limbIdx,
        bool installed, float condition, string batteryType, float batteryMax)
    {
        // The opcode is kept with each entry, so one list can hold frames for every mod kind.
        _pendingMods.Add(new PendingMod
        {
            opcode = opcode, netBodyId = netBodyId, limbIdx = limbIdx,
            installed = installed, condition = condition,
            batteryType = batteryType, batteryMax = batteryMax,
            deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    private static void EnqueuePendingActive(string opcode, ushort netBodyId, int limbIdx,
        bool active, bool forceOwn = false)
    {
        // forceOwn defaults to false and is only stored here.
        _pendingActives.Add(new PendingActive
        {
            opcode = opcode, netBodyId = netBodyId, limbIdx = limbIdx,
            active = active, forceOwn = forceOwn,
            deadline = UnityEngine.Time.realtimeSinceStartup + PENDING_TTL_SECONDS
        });
        StartRetryCoroutineIfNeeded();
    }

    // ----- shared mod/active apply dispatch -----
    private static void ApplyModByOpcode(string opcode, Body body, int limbIdx, bool installed,
        float condition, string batteryType, float batteryMax, bool isOwn)
    {
        // Case labels are the MSG_SERVER_*_MOD constants, so these must be compile-time constant
        // strings; an opcode that matches none of them does nothing.
        switch (opcode)
        {
            case MSG_SERVER_HOOK_MOD:
                ApplyHookModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                // isOwn matters only for the hook: the local player's body skips
                // RemoteHookVisual.Apply, and every other body gets it after the state is applied.
                if (!isOwn) RemoteHookVisual.Apply(body, limbIdx, installed);
                break;
            case MSG_SERVER_HAND_MOD:
                ApplyHandModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                break;
            case MSG_SERVER_FW_MOD:
                ApplyFwModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                break;
            case MSG_SERVER_HK_MOD:
                ApplyHkModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                break;
            case MSG_SERVER_PS_MOD:
                ApplyPsModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                break;
            case MSG_SERVER_TM_MOD:
                ApplyTmModState(body, limbIdx, installed, condition, batteryType, batteryMax);
                break;
        }
    }

    private static void ApplyActiveByOpcode(string opcode, Body body, int limbIdx, bool active)
    {
        // Only the FW, PS and TM opcodes have an active toggle; any other opcode, including the
        // HOOK, HAND and HK mod ones, is ignored.
        switch (opcode)
        {
            case MSG_SERVER_FW_ACTIVE: ApplyFwActive(body, limbIdx, active); break;
            case MSG_SERVER_PS_ACTIVE: ApplyPsActive(body, limbIdx, active); break;
            case MSG_SERVER_TM_ACTIVE: ApplyTmActive(body, limbIdx, active); break;
        }
    }

    // Client: full prosthetic state snapshot received (rootLimbIdx + kindId).
    // Re-apply visuals/stats; a body that is not resolved yet is parked for retry.
    private static void ClientReceive_Apply(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        bool isArm = reader.GetBool();
        string kindId = reader.GetString();
        // TryGetValue can succeed with a null entry, so bodyOk also requires nb and nb.body to be
        // non-null; isOwn is computed only for the log line.
        bool resolved = Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb);
        bool bodyOk = resolved && nb != null && nb.body != null;
        bool isOwn = bodyOk && nb.body == PlayerCamera.main?.body;
        ProstheticsPlugin.Log?.LogInfo($"[Snapshot] ClientReceive_Apply netId={netBodyId} resolved={resolved} bodyOk={bodyOk} isOwn={isOwn} rootIdx={rootLimbIdx} kind='{kindId}'");
        if (!bodyOk)
        {
             // Parked with the kind id exactly as read, without the null-to-empty conversion the
             // host applies.
             EnqueuePendingApply(netBodyId, rootLimbIdx, isArm, kindId);
             return;
        }
        // Uses the default reanimate of true, so on clients dismembered limbs in the chain are
        // revived, and this includes the local player's own body.
        RemoteApplyProsthetic(nb.body, rootLimbIdx, isArm, kindId);
    }

    // Client: prosthetic broken — break the remote body's prosthetic at rootLimb.
    private static void ClientReceive_Break(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        bool byWrench = reader.GetBool();
        // Unlike apply frames, a break for a body that is not known yet is dropped, not parked.
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            || nb.body == null) return;
        // Own body: only act on a valid limb that still carries a ProstheticLimb.
        bool isOwn = nb.body == PlayerCamera.main?.body;
        if (isOwn
            && (rootLimbIdx < 0 || nb.body.limbs == null || rootLimbIdx >= nb.body.limbs.Length
                || nb.body.limbs[rootLimbIdx]?.GetComponent<ProstheticLimb>() == null))
            return;
        RemoteBreakProsthetic(nb.body, rootLimbIdx, byWrench);
    }

    // Client: prosthetic removed cleanly — drop it on the remote body.
    private static void ClientReceive_RemoveClean(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        // A frame for an unknown body is dropped rather than parked.
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            || nb.body == null) return;
        // Own body: only act on a valid limb that still carries a ProstheticLimb.
        bool isOwn = nb.body == PlayerCamera.main?.body;
        if (isOwn
            && (rootLimbIdx < 0 || nb.body.limbs == null || rootLimbIdx >= nb.body.limbs.Length
                || nb.body.limbs[rootLimbIdx]?.GetComponent<ProstheticLimb>() == null))
            return;
        RemoteRemoveCleanProsthetic(nb.body, rootLimbIdx);
    }

    // Client: replay a vanilla prosthesis install (by catalog id) on a remote body.
    // The own body already did it locally and is skipped.
    private static void ClientReceive_NativeInstall(Together.knetid sender, ref NetDataReader reader)
    {
        ushort netBodyId = reader.GetUShort();
        int rootLimbIdx = reader.GetInt();
        string id = reader.GetString();
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            || nb.body == null) return;
        if (nb.body == PlayerCamera.main?.body) return;
        // Passes reanimate true, so a dismembered root is reattached before the vanilla values are
        // applied.
        RemoteNativeInstall(nb.body, rootLimbIdx, id, true);
    }

    // Native-install replay: strip our prosthetic comps from the subtree,
    // reattach the root if reanimating, then apply the vanilla ProstheticInfo
    // to every limb of the subtree.
    private static void RemoteNativeInstall(Body body, int rootLimbIdx, string id, bool reanimate = true)
    {
        // An out-of-range index, missing body or limbs array, null root, or id unknown to
        // VanillaProstheses makes the whole replay a no-op before anything is removed.
        if (rootLimbIdx < 0 || body?.limbs == null || rootLimbIdx >= body.limbs.Length) return;
        Limb root = body.limbs[rootLimbIdx];
        if (root == null) return;
        if (!VanillaProstheses.TryGetInfo(id, out Limb.ProstheticInfo info)) return;

        // The subtree list is taken once and reused by both loops, so the limbs that are stripped
        // are the same limbs that get the vanilla values.
        List<Limb> subtree = TourniquetScript.GetLowerLimbs(root, null);
        foreach (Limb sl in subtree)
        {
            ProstheticLimb pl = sl != null ? sl.GetComponent<ProstheticLimb>() : null;
            // DestroyImmediate removes the component within this call, whereas Object.Destroy
            // would only remove it at the end of the frame, so the component is already gone when
            // the values below are applied.
            if (pl != null) UnityEngine.Object.DestroyImmediate(pl);
        }

        // Reattach runs only for a dismembered root and only when reanimate is set; the host's
        // replay passes false.
        if (reanimate && root.dismembered) root.Reattach();

        foreach (Limb sl in subtree)
            if (sl != null) ApplyProstheticValuesMethod?.Invoke(sl, new object[] { info });

        ProstheticsPlugin.Log?.LogInfo($"[Surgery] native install replayed: body={body.name} root={rootLimbIdx} id={id}");
    }

    private static void ClearVanillaProsthesis(Limb l)
    {
        if (l == null) return;
        // Only a vanilla prosthesis is wiped: prostheticInfo is reset to default when it reports a
        // prosthetic that NativeProsthetics.IsOurs does not claim. The vanilla overlay is hidden
        // in every case.
        if (l.prostheticInfo.hasProsthetic && !NativeProsthetics.IsOurs(l))
            l.prostheticInfo = default(Limb.ProstheticInfo);
        NativeProsthetics.HideVanillaOverlay(l);
    }

    private static void RemoteApplyProsthetic(Body body, int rootLimbIdx, bool isArm, string kindId, bool reanimate = true)
    {
        // body itself is not null-checked here, only in the log text, so callers must pass a
        // non-null body; every caller in this code checks nb.body first.
        if (rootLimbIdx < 0 || body.limbs == null || rootLimbIdx >= body.limbs.Length)
        {
            ProstheticsPlugin.Log?.LogWarning($"[Snapshot] RemoteApply rejected: rootIdx={rootLimbIdx} limbsLen={body?.limbs?.Length}");
            return;
        }

        Limb root = body.limbs[rootLimbIdx];
        ProstheticsPlugin.Log?.LogInfo($"[Snapshot] RemoteApply rootIdx={rootLimbIdx} root={(root == null ? "null" : "ok")} rootDismem={root?.dismembered} kind='{kindId}' reanimate={reanimate}");

        // An empty or unregistered kind id is replaced by "scrap" rather than rejected, so the
        // chain always ends up with some kind.
        if (string.IsNullOrEmpty(kindId) || ProstheticKinds.Get(kindId) == null)
        {
            ProstheticsPlugin.Log?.LogWarning($"GallanixMP: unknown remote kind '{kindId}', falling back to scrap");
            kindId = "scrap";
        }

        int chainLen = 0;
        int freshAdded = 0;
        // The counters only feed the summary log. Example: a chain of three limbs in which only
        // the root already has a ProstheticLimb ends with chainLen 3 and freshAdded 2.
        foreach (Limb limb in ProstheticLimb.GetDownstreamChain(root))
        {
            chainLen++;
            // Revival happens only for dismembered limbs when reanimate is set: wounds, infection,
            // bleeding and pain are cleared, and muscle and skin health are set to the fixed 80
            // and 60. The limb is then reactivated and placed at the body's position with no
            // leftover linear or angular velocity.
            if (reanimate && limb.dismembered)
            {
                limb.dismembered = false;
                limb.broken = false;
                limb.splinted = false;
                limb.dislocated = false;
                limb.infected = false;
                limb.infectionAmount = 0f;
                limb.bleedAmount = 0f;
                limb.furBloodAmount = 0f;
                limb.pain = 0f;
                limb.muscleHealth = 80f;
                limb.skinHealth = 60f;
                limb.gameObject.SetActive(true);
                limb.rb.position = (UnityEngine.Vector2)body.transform.position;
                limb.rb.velocity = UnityEngine.Vector2.zero;
                limb.rb.angularVelocity = 0f;
            }
            // Vanilla prosthesis data is cleared before our component is added or updated, so the
            // limb does not carry both.
            ClearVanillaProsthesis(limb);
            ProstheticLimb pl = limb.GetComponent<ProstheticLimb>();
            bool fresh = pl == null;
            if (fresh)
            {
                pl = limb.gameObject.AddComponent<ProstheticLimb>();
                freshAdded++;
            }
            // rootLimb and kindId are reassigned on existing components too, so a frame with a
            // different kind changes the whole chain; only existing components get ApplyKindSprite
            // here, and freshly added ones do not.
            pl.rootLimb = root;
            pl.kindId = kindId;
            pl.EnsureModSlotCount();
            if (!fresh) pl.ApplyKindSprite();
        }
        ProstheticsPlugin.Log?.LogInfo($"[Snapshot] RemoteApply done: chainLen={chainLen} freshAdded={freshAdded}");
    }

    private static void RemoteBreakProsthetic(Body body, int rootLimbIdx, bool byWrench = false)
    {
        // Only the root limb's component is called; an out-of-range index, a null root or a
        // missing component makes this a no-op.
        if (rootLimbIdx < 0 || body.limbs == null || rootLimbIdx >= body.limbs.Length) return;
        Limb root = body.limbs[rootLimbIdx];
        ProstheticLimb pl = root?.GetComponent<ProstheticLimb>();
        if (pl != null) pl.Break(byWrench, false);
    }

    private static void RemoteRemoveCleanProsthetic(Body body, int rootLimbIdx)
    {
        // Same guards as the break path; only the root's component is asked to remove itself.
        if (rootLimbIdx < 0 || body.limbs == null || rootLimbIdx >= body.limbs.Length) return;
        Limb root = body.limbs[rootLimbIdx];
        ProstheticLimb pl = root?.GetComponent<ProstheticLimb>();
        if (pl != null) pl.RemoveCleanly();
    }

    private static void ServerReceive_EyeState(Together.knetid sender, ref NetDataReader r)
    {
        ReadEyePayload(ref r, out ushort netBodyId,
            out bool s0i, out string s0bt, out float s0mc, out float s0c,
            out bool s1i, out string s1bt, out float s1mc, out float s1c,
            out bool flashlightMode, out int biologicalMissing);
        // Applied on the host when the body resolves, otherwise parked; the relay below goes out
        // in both cases.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteApplyEyeState(nb.body, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
        else
            EnqueuePendingEyeState(netBodyId, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
        // WriteEyePayload needs a live ProstheticEye, so the received values are re-serialized by
        // hand in the same order, and null battery strings again become empty strings.
        NetDataWriter w = Writer(MSG_SERVER_EYE_STATE);
        w.Put(netBodyId);
        w.Put(s0i);
        w.Put(s0bt ?? "");
        w.Put(s0mc);
        w.Put(s0c);
        w.Put(s1i);
        w.Put(s1bt ?? "");
        w.Put(s1mc);
        w.Put(s1c);
        w.Put(flashlightMode);
        w.Put(biologicalMissing);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ClientReceive_EyeState(Together.knetid sender, ref NetDataReader r)
    {
        ReadEyePayload(ref r, out ushort netBodyId,
            out bool s0i, out string s0bt, out float s0mc, out float s0c,
            out bool s1i, out string s1bt, out float s1mc, out float s1c,
            out bool flashlightMode, out int biologicalMissing);
        // Clients apply eye state to every body, their own included; there is no own-body skip
        // here, unlike the chip and native-install handlers.
        bool bodyOk = Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb?.body != null;
        if (!bodyOk)
        {
            EnqueuePendingEyeState(netBodyId, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
            return;
        }
        RemoteApplyEyeState(nb.body, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
    }

    public static void SendRestoreEyeState(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendRestoreEyeState_Impl(body);
    }

    // Server only: push the restored eye state of a body to all clients.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendRestoreEyeState_Impl(Body body)
    {
        // Only the host sends restore frames, and unlike SendEyeState_Impl this does not defer, so
        // a body that is not net-ready yet gets nothing.
        if (!Together.Net.IsRunning || !Together.Net.IsServer) return;
        Together.NetBody netBody = NetReady(body);
        if (netBody == null) return;
        Limb head = body.limbs != null && body.limbs.Length != 0 ? body.limbs[0] : null;
        ProstheticEye eye = head?.GetComponent<ProstheticEye>();
        if (eye == null) return;
        // Same payload as an eye-state frame under the restore opcode, matching
        // ClientReceive_RestoreEye, which reads it with ReadEyePayload.
        NetDataWriter w = Writer(MSG_SERVER_RESTORE_EYE);
        WriteEyePayload(ref w, (ushort)netBody.netId, eye);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ClientReceive_RestoreEye(Together.knetid sender, ref NetDataReader r)
    {
        ReadEyePayload(ref r, out ushort netBodyId,
            out bool s0i, out string s0bt, out float s0mc, out float s0c,
            out bool s1i, out string s1bt, out float s1mc, out float s1c,
            out bool flashlightMode, out int biologicalMissing);
        // Handled exactly like a normal eye-state frame: applied if the body resolves, otherwise
        // parked in the same pending eye-state list.
        bool bodyOk = Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb?.body != null;
        if (!bodyOk)
        {
            EnqueuePendingEyeState(netBodyId, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
            return;
        }
        RemoteApplyEyeState(nb.body, s0i, s0bt, s0mc, s0c, s1i, s1bt, s1mc, s1c, flashlightMode, biologicalMissing);
    }

    // =========================================================================
    // Eye-gone flags
    // =========================================================================
    public static void SendEyeGone(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendEyeGone_Impl(body);
    }

    /// <summary>
    /// NoInlining keeps this body, with its references to the Together networking types, out of
    /// SendEyeGone, so the GallanixEnabled check there runs without the JIT having to resolve those
    /// types while compiling the caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendEyeGone_Impl(Body body)
    {
        if (!Together.Net.IsRunning) return;
        Together.NetBody netBody = NetReady(body);
        // Deferred the same way as SendEyeState_Impl when the body has a NetBody but is not ready
        // yet.
        if (netBody == null)
        {
            if (body != null && body.GetComponent<Together.NetBody>() != null)
                DeferUntilNetReady(body, () => SendEyeGone_Impl(body));
            return;
        }

        NetDataWriter w;
        DeliveryMethod dm;
        // The payload is the ushort net id followed by eyeGone and bothEyesGone;
        // ServerReceive_EyeGone and ClientReceive_EyeGone read the same three fields in this
        // order.
        if (Together.Net.IsServer)
        {
            w = Writer(MSG_SERVER_EYE_GONE);
            w.Put((ushort)netBody.netId);
            w.Put(body.eyeGone);
            w.Put(body.bothEyesGone);
            dm = DeliveryMethod.ReliableOrdered;
            IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
            Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
        }
        else
        {
            w = Writer(MSG_CLIENT_EYE_GONE);
            w.Put((ushort)netBody.netId);
            w.Put(body.eyeGone);
            w.Put(body.bothEyesGone);
            dm = DeliveryMethod.ReliableOrdered;
            Together.Net.Client_Send(ref dm, ref w);
        }
    }

    private static void ServerReceive_EyeGone(Together.knetid sender, ref NetDataReader r)
    {
        ushort netBodyId = r.GetUShort();
        bool eyeGone = r.GetBool();
        bool bothGone = r.GetBool();
        // Applied or parked on the host, then relayed to every non-host client either way.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
            RemoteApplyEyeGone(nb.body, eyeGone, bothGone);
        else
            EnqueuePendingEyeGone(netBodyId, eyeGone, bothGone);
        NetDataWriter w = Writer(MSG_SERVER_EYE_GONE);
        w.Put(netBodyId);
        w.Put(eyeGone);
        w.Put(bothGone);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ClientReceive_EyeGone(Together.knetid sender, ref NetDataReader r)
    {
        ushort netBodyId = r.GetUShort();
        bool eyeGone = r.GetBool();
        bool bothGone = r.GetBool();
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            || nb.body == null)
        {
            // Eye-gone frames for unknown bodies are parked, unlike break and chip frames.
            EnqueuePendingEyeGone(netBodyId, eyeGone, bothGone);
            return;
        }
        RemoteApplyEyeGone(nb.body, eyeGone, bothGone);
    }

    private static void RemoteApplyEyeGone(Body body, bool eyeGone, bool bothEyesGone)
    {
        // Both flags are written straight from the frame, replacing whatever the body had.
        body.eyeGone = eyeGone;
        body.bothEyesGone = bothEyesGone;
    }

    // =========================================================================
    // Brain chip state ('|'-separated payload)
    // =========================================================================
    private static void ServerReceive_ChipState(Together.knetid sender, ref NetDataReader r)
    {
        ushort netBodyId = r.GetUShort();
        string payload = r.GetString();
        // Payload fields by index: 0 and 1 fill chip mod slots, 3 and 4 are use counts, and 5 is
        // the relic flag; index 2 is not read in this code.
        if (Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            && nb.body != null)
        {
            RemoteApplyChipState(nb.body, payload);
            string[] parts = payload.Split('|', StringSplitOptions.None);
            // Use counts are restored only on the host and only when there are at least five
            // fields; a field that is not an integer or is negative leaves that count as it was.
            // Example: "a|b|x|2|-1|1" restores 2 screamer uses, skips the surge count, and
            // RemoteApplyChipState sets slots "a" and "b" and relicInstalled true.
            if (parts.Length >= 5)
            {
                if (int.TryParse(parts[3], out int screamerUses) && screamerUses >= 0)
                    SonicScreamerMod.RestoreUses(nb.body, screamerUses);
                if (int.TryParse(parts[4], out int surgeUses) && surgeUses >= 0)
                    AdrenalineSurgeMod.RestoreUses(nb.body, surgeUses);
            }
        }
        // The raw payload string is relayed unchanged even when the host could not find the body;
        // chip frames for unknown bodies are never parked.
        NetDataWriter w = Writer(MSG_SERVER_CHIP_STATE);
        w.Put(netBodyId);
        w.Put(payload);
        DeliveryMethod dm = DeliveryMethod.ReliableOrdered;
        IEnumerable<Together.knetid> targets = Together.ServerMain.AllClientIdsExceptHost;
        Together.Net.Server_SendToClients(ref dm, ref w, ref targets);
    }

    private static void ClientReceive_ChipState(Together.knetid sender, ref NetDataReader r)
    {
        ushort netBodyId = r.GetUShort();
        string payload = r.GetString();
        if (!Together.NetBody.NetIdToNetBody.TryGetValue((Together.knetid)netBodyId, out Together.NetBody nb)
            || nb.body == null) return;
        // Clients ignore chip state for their own body, and for other bodies they apply only the
        // slots and the relic flag, not the use counts.
        if (nb.body == PlayerCamera.main?.body) return;
        RemoteApplyChipState(nb.body, payload);
    }

    private static void RemoteApplyChipState(Body body, string payload)
    {
        string[] parts = payload.Split('|', StringSplitOptions.None);
        // A BrainChip is added on first use, so a frame for a body without one creates it.
        BrainChip chip = body.GetComponent<BrainChip>() ?? body.gameObject.AddComponent<BrainChip>();
        // Only the first two fields are written, and only those that exist: a one-field payload
        // updates slot 0 and leaves slot 1 untouched. chip.modSlots must hold at least two
        // entries, and an empty field clears its slot to an empty string.
        for (int i = 0; i < 2 && i < parts.Length; i++)
            chip.modSlots[i] = string.IsNullOrEmpty(parts[i]) ? "" : parts[i];
        // relicInstalled changes only when a sixth field exists; with five or fewer fields it
        // keeps its previous value, and any sixth field other than "1" turns it off.
        if (parts.Length > 5)
            chip.relicInstalled = parts[5] == "1";
    }
}
