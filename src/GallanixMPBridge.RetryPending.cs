/*
 * Queues and replays remote prosthetic, eye, bio-slot, mod and active-state updates whose target
 * body is not yet registered, and holds deferred sends and a repeated server challenge broadcast.
 * RetryPending wakes every RETRY_INTERVAL_SECONDS and walks six pending lists in turn. Each entry
 * is applied and removed once its net id resolves through NetBody.NetIdToNetBody, or removed
 * unapplied once realtimeSinceStartup passes its deadline. The coroutine clears _retryCoroutine
 * when all six lists are empty. The transpiler rewrites dislocation session calls to static
 * replacements and counts the swaps in _dislocationCallsSwapped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Together;
using UnityEngine;
using Object = UnityEngine.Object;

internal static partial class GallanixMPBridge
{
    /// <summary>
    /// Holds a body so SendEyeGone_Impl can be invoked later through Send.
    /// </summary>
    private sealed class DeferredEyeGoneSend
    {
        /// <summary>
        /// Read only when Send runs, so the body assigned here at that moment is the one passed on.
        /// </summary>
        public Body body;

        /// <summary>
        /// Send takes no arguments, so body has to be set on the instance before it is called.
        /// </summary>
        internal void Send() => GallanixMPBridge.SendEyeGone_Impl(body);
    }

    /// <summary>
    /// Holds a body so SendPandoraVisionState_Impl can be invoked later through Send.
    /// </summary>
    private sealed class DeferredPandoraVisionSend
    {
        public Body body;

        internal void Send() => GallanixMPBridge.SendPandoraVisionState_Impl(body);
    }

    private static IEnumerator BroadcastChallenge()
    {
        // Sends up to 8 times with a 2 second wait after each send, so the last send goes out
        // about 14 seconds after the first.
        for (int i = 0; i < 8; i++)
        {
            // Checked before each send, so losing server status stops the remaining repeats.
            if (!Net.IsServer) yield break;
            var w = Writer(MSG_SERVER_CHALLENGE_APPLY);
            // Goes to every client id in the list except the host, with reliable ordered delivery.
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
            yield return new WaitForSeconds(2f);
        }
    }

    // IL pass that replaces every call to GetFinishSpot, CalculateDislocationTimer
    // or the FinishSpot getter with the matching static method on GallanixMPBridge.
    private static IEnumerable<CodeInstruction> DislocationFinishSpot_Transpiler(IEnumerable<CodeInstruction> instructions) {
        // The lookups run once per transpile; if a name is not found, AccessTools returns null,
        // and since mi is non-null after the pattern match, that target never matches.
        var sessType = typeof(MinigameMPManager.DislocationMinigameSession);
        var getGetFinishSpot = AccessTools.Method(sessType, "GetFinishSpot");
        var getCalcTimer     = AccessTools.Method(sessType, "CalculateDislocationTimer");
        var getFinishSpot    = AccessTools.PropertyGetter(sessType, "FinishSpot");
        foreach (var i in instructions) {
            if (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) {
                if (i.operand is MethodInfo mi) {
                    string repl = null;
                    if (mi == getGetFinishSpot) repl = "DislocationFinishSpot";
                    else if (mi == getCalcTimer)     repl = "DislocationTimerFor";
                    else if (mi == getFinishSpot)    repl = "DislocationFinishSpotOfSession";
                    if (repl != null) {
                        // The receiver already pushed for the instance call becomes the first
                        // argument of the static replacement, so each replacement must take the
                        // session followed by the original parameters; callvirt becomes call
                        // because static methods cannot be called virtually.
                        i.opcode = OpCodes.Call;
                        // GetMethod finds the replacement by name among non-public statics, so
                        // there must be exactly one overload with that name, or the lookup throws.
                        i.operand = typeof(GallanixMPBridge).GetMethod(repl, BindingFlags.Static | BindingFlags.NonPublic);
                        // Incremented once per rewritten call site, so three matched calls in one
                        // method add 3.
                        _dislocationCallsSwapped++;
                    }
                }
            }
            // Instructions are edited in place and all are yielded, so the method keeps its length
            // and branch targets.
            yield return i;
        }
    }

    private static IEnumerator RetryPending()
    {
        // Entries queued while the coroutine runs keep it alive; it exits only after a pass leaves
        // all six lists empty.
        while (_pendingApplies.Count > 0 || _pendingEyeStates.Count > 0 || _pendingBioSlots.Count > 0 || _pendingMods.Count > 0 || _pendingActives.Count > 0 || _pendingEyeGones.Count > 0)
        {
            // The wait comes before the first attempt, so nothing is retried until one interval
            // after the coroutine starts.
            yield return new WaitForSeconds(RETRY_INTERVAL_SECONDS);
            // Deadlines are compared against this unscaled clock, so they must be set from
            // realtimeSinceStartup too; pausing timeScale does not delay expiry.
            float now = Time.realtimeSinceStartup;

            // Walking backwards lets RemoveAt(i) run without shifting entries not yet visited:
            // with three entries, removing index 2 leaves indices 1 and 0 unchanged.
            for (int i = _pendingApplies.Count - 1; i >= 0; i--)
            {
                PendingApply p = _pendingApplies[i];
                NetBody nb;
                // Unity's overloaded comparison makes a destroyed NetBody or body count as null, so
                // the entry keeps waiting.
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    ProstheticsPlugin.Log?.LogInfo($"[Snapshot] retried Apply succeeded netId={p.netBodyId} rootIdx={p.rootLimbIdx}");
                    RemoteApplyProsthetic(nb.body, p.rootLimbIdx, p.isArm, p.kindId, !Net.IsServer);
                    _pendingApplies.RemoveAt(i);
                }
                else if (now > p.deadline)
                {
                    // The message reports the configured TTL, not the time the entry actually
                    // waited.
                    ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping unresolved Apply after {PENDING_TTL_SECONDS}s netId={p.netBodyId} rootIdx={p.rootLimbIdx}");
                    _pendingApplies.RemoveAt(i);
                }
            }

            for (int i = _pendingEyeStates.Count - 1; i >= 0; i--)
            {
                PendingEyeState p = _pendingEyeStates[i];
                NetBody nb;
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    ProstheticsPlugin.Log?.LogInfo($"[Snapshot] retried EyeState succeeded netId={p.netBodyId}");
                    RemoteApplyEyeState(nb.body, p.s0i, p.s0bt, p.s0mc, p.s0c, p.s1i, p.s1bt, p.s1mc, p.s1c, p.flashlightMode, p.biologicalMissing);
                    _pendingEyeStates.RemoveAt(i);
                }
                else if (now > p.deadline)
                {
                    ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping unresolved EyeState after {PENDING_TTL_SECONDS}s netId={p.netBodyId}");
                    _pendingEyeStates.RemoveAt(i);
                }
            }

            // Eye-gone entries are applied or expired without any log line.
            for (int i = _pendingEyeGones.Count - 1; i >= 0; i--)
            {
                PendingEyeGone p = _pendingEyeGones[i];
                NetBody nb;
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    RemoteApplyEyeGone(nb.body, p.eyeGone, p.bothGone);
                    _pendingEyeGones.RemoveAt(i);
                }
                else if (now > p.deadline) _pendingEyeGones.RemoveAt(i);
            }

            for (int i = _pendingBioSlots.Count - 1; i >= 0; i--)
            {
                PendingBioSlot p = _pendingBioSlots[i];
                NetBody nb;
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    ProstheticsPlugin.Log?.LogInfo($"[Snapshot] retried BioSlot succeeded netId={p.netBodyId} limb#{p.limbIdx} modId='{p.modId}'");
                    ApplyBioSlotState(nb.body, p.limbIdx, p.slotPresent, p.modId, p.condition, p.batteryType, p.batteryMax, p.active);
                    _pendingBioSlots.RemoveAt(i);
                }
                else if (now > p.deadline)
                {
                    ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping unresolved BioSlot after {PENDING_TTL_SECONDS}s netId={p.netBodyId}");
                    _pendingBioSlots.RemoveAt(i);
                }
            }

            for (int i = _pendingMods.Count - 1; i >= 0; i--)
            {
                PendingMod p = _pendingMods[i];
                NetBody nb;
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    // With no main camera the right side is null, and since nb.body is non-null
                    // here, isOwn is false.
                    bool isOwn = nb.body == PlayerCamera.main?.body;
                    // An out-of-range or negative limbIdx yields no limb, which then counts as a
                    // missing prosthetic below.
                    Limb limbFT = (nb.body.limbs != null && p.limbIdx >= 0 && p.limbIdx < nb.body.limbs.Length)
                        ? nb.body.limbs[p.limbIdx] : null;
                    ProstheticLimb prosFT = (limbFT != null)
                        ? limbFT.GetComponent<ProstheticLimb>() : null;
                    // An install needs the ProstheticLimb component to exist; an entry with
                    // installed false is applied even when the limb has none.
                    if (p.installed && prosFT == null)
                    {
                        if (now > p.deadline)
                        {
                            ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping Mod after {PENDING_TTL_SECONDS}s opcode={p.opcode} netId={p.netBodyId} limb#{p.limbIdx} (prosthetic missing)");
                            _pendingMods.RemoveAt(i);
                        }
                        // Skipping without removal leaves the entry for the next pass, where the
                        // component may have been added.
                        continue;
                    }
                    ApplyModByOpcode(p.opcode, nb.body, p.limbIdx, p.installed, p.condition, p.batteryType, p.batteryMax, isOwn);
                    ProstheticsPlugin.Log?.LogInfo($"[Snapshot] retried Mod succeeded opcode={p.opcode} netId={p.netBodyId} limb#{p.limbIdx} isOwn={isOwn}");
                    _pendingMods.RemoveAt(i);
                }
                else if (now > p.deadline)
                {
                    ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping Mod after {PENDING_TTL_SECONDS}s opcode={p.opcode} netId={p.netBodyId} (body unresolved)");
                    _pendingMods.RemoveAt(i);
                }
            }

            for (int i = _pendingActives.Count - 1; i >= 0; i--)
            {
                PendingActive p = _pendingActives[i];
                NetBody nb;
                if (NetBody.NetIdToNetBody.TryGetValue((Together.knetid)p.netBodyId, out nb) && nb != null && nb.body != null)
                {
                    bool isOwn = nb.body == PlayerCamera.main?.body;
                    Limb limbFA = (nb.body.limbs != null && p.limbIdx >= 0 && p.limbIdx < nb.body.limbs.Length)
                        ? nb.body.limbs[p.limbIdx] : null;
                    ProstheticLimb prosFA = (limbFA != null)
                        ? limbFA.GetComponent<ProstheticLimb>() : null;
                    // Unlike mods, an active-state change needs the prosthetic whatever its value,
                    // so a missing component keeps the entry waiting until its deadline.
                    if (prosFA == null)
                    {
                        if (now > p.deadline)
                        {
                            ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping Active after {PENDING_TTL_SECONDS}s opcode={p.opcode} netId={p.netBodyId} limb#{p.limbIdx} (prosthetic missing)");
                            _pendingActives.RemoveAt(i);
                        }
                        continue;
                    }
                    // For the local player's own body the entry is discarded unapplied unless
                    // forceOwn is set; this runs only after the prosthetic exists, so a forceOwn
                    // entry still waits for it.
                    if (isOwn && !p.forceOwn) { _pendingActives.RemoveAt(i); continue; }
                    ApplyActiveByOpcode(p.opcode, nb.body, p.limbIdx, p.active);
                    ProstheticsPlugin.Log?.LogInfo($"[Snapshot] retried Active succeeded opcode={p.opcode} netId={p.netBodyId} limb#{p.limbIdx}");
                    _pendingActives.RemoveAt(i);
                }
                else if (now > p.deadline)
                {
                    ProstheticsPlugin.Log?.LogWarning($"[Snapshot] dropping Active after {PENDING_TTL_SECONDS}s opcode={p.opcode} netId={p.netBodyId} (body unresolved)");
                    _pendingActives.RemoveAt(i);
                }
            }
        }
        // Reached only after the loop sees all six lists empty.
        _retryCoroutine = null;
    }
}
