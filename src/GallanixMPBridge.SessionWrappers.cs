/*
 * Bridges the prosthetics mod to the Together multiplayer layer. Harmony prefix, postfix and
 * transpiler hooks adjust wound-item use, prosthetic encoding, attack power and dislocation
 * minigames. Gated wrappers expose player lookup, save paths, chat lines and network messages.
 * Most wrappers return a neutral value when ProstheticsPlugin.GallanixEnabled is off and otherwise
 * call a NoInlining _Impl method that holds the Together references. Senders build a message from
 * Writer(MSG_...) plus fields in a fixed order: the server sends to every client but the host, a
 * client sends to the server, and the ClientReceive_ handlers read those fields back in the same
 * order. Static fields such as _forceHealer, _challengeActive, _challengeApplied,
 * _disableBrainModsSynced and _woundGateSwapped carry state between hooks, handlers and
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using CUCoreLib;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;


internal static partial class GallanixMPBridge
{
    /// <summary>
    /// Returns true for a null object or one without the
    /// KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE component, and false only when that
    /// marker component is present.
    /// </summary>
    private static bool NewGO_SkipNetworkIgnored(GameObject obj)
    {
        return obj == null || !obj.TryGetComponent(out KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE _);
    }

    // CharacterLimbHealthState.Apply 후위 — 의수의 마지막 근육/피부 체력 값을 기록한다.
    private static void CharacterLimbHealthState_Apply_Postfix(Limb limb)
    {
        if (limb == null) return;
        // Only limbs that carry a ProstheticLimb component are recorded; null limbs and ordinary
        // limbs leave nothing behind.
        ProstheticLimb prosthetic = limb.GetComponent<ProstheticLimb>();
        if (prosthetic == null) return;

        prosthetic._lastSeenMuscle = limb.muscleHealth;
        prosthetic._lastSeenSkin = limb.skinHealth;
    }

    /// <summary>
    /// Clears the healer that the prefix stored. Harmony runs postfixes even when the prefix
    /// returned false, so the override does not outlive the call.
    /// </summary>
    private static void ForceApplyWoundItem_Postfix() => _forceHealer = null;

    /// <summary>
    /// Returns the body performing the current wound-item application. While ForceApplyWoundItem is
    /// in progress this is the stored healer; otherwise it is the local player's body, or null when
    /// there is no main camera.
    /// </summary>
    public static Body LimbItemOperator() =>
        _forceHealer != null ? _forceHealer : PlayerCamera.main?.body;

    private static bool ForceApplyWoundItem_Prefix(Body healer, Limb limb, Item item)
    {
        // Stored before any early return, so LimbItemOperator reports this healer for the whole
        // call, including the paths that skip the original.
        _forceHealer = healer;

        // A battery applied to a head that has a ProstheticEye is handled here entirely: the
        // original method is skipped whether or not a socket took the battery.
        if (limb != null && limb.isHead && item?.Stats != null && item.Stats.HasTag("battery"))
        {
            ProstheticEye eye = limb.GetComponent<ProstheticEye>();
            if (eye != null)
            {
                Body local = PlayerCamera.main?.body;
                // Only a non-local healer inserts the battery and broadcasts the eye state; when
                // the local player is the healer, nothing is inserted in this path.
                if (healer != local && eye.InsertBatteryIntoFirstEmptySocket(item))
                    SendEyeState(limb.body);
                return false;
            }
        }

        // The grappling hook is never applied as a wound item through this call.
        if (item != null && item.id == "grapplinghook") return false;

        // For every other item, the original runs only when IsItemAllowedOnProstheticLimb accepts
        // the item for this limb.
        return ProstheticItemBlockPatch.IsItemAllowedOnProstheticLimb(limb, item);
    }

    // (ENCODE) 의수 → 250 인코딩 후위.
    private static void EncodeProsthetic_Postfix(Limb limb, ref byte __result)
    {
        // Zero means no prosthetic and passes through. Any other code on a limb the mod owns
        // becomes 250, the marker ApplyProstheticKind_Prefix refuses to apply, so a vanilla kind
        // never lands on these limbs.
        if (__result != 0 && NativeProsthetics.IsOurs(limb)) __result = 250;
    }

    private static void CalculateAttackPower_Postfix(object[] __args, ref float __result)
    {
        // The multiplier applies only on a running server, so clients keep the unmodified value.
        // An empty argument list, or a first argument that is not a Body, leaves the result
        // untouched. Example: a result of 10 with a multiplier of 1.5 becomes 15.
        if (!Net.IsRunning || !Net.IsServer || __args == null || __args.Length == 0) return;
        if (__args[0] is Body body) __result *= ProstheticAttackMult.For(body);
    }

    // (APPLY) 0이면 바닐라 오버레이를 숨기고, 250이나 우리 의수면 원래 적용을 건너뛴다.
    private static bool ApplyProstheticKind_Prefix(Limb limb, byte kind)
    {
        // A null limb lets the original run unchanged.
        if (limb == null) return true;
        if (kind == 0) NativeProsthetics.HideVanillaOverlay(limb);
        // Returning false skips the original. Kind 250 always skips it, as does any limb the mod
        // owns. Kind 0 on a vanilla limb hides the overlay first and then still runs the original.
        return kind != 250 && !NativeProsthetics.IsOurs(limb);
    }

    // (WOUND GATE) DoApplyWoundItemChecks의 HasProsthetic 호출을 ProstheticBlocksWoundItem으로 IL 교체.
    private static IEnumerable<CodeInstruction> WoundItemChecks_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Looked up by name and private static binding, so renaming ProstheticBlocksWoundItem or
        // changing its visibility would leave helper null in the emitted call.
        MethodInfo helper = typeof(GallanixMPBridge).GetMethod("ProstheticBlocksWoundItem",
            BindingFlags.NonPublic | BindingFlags.Static);

        foreach (CodeInstruction ci in instructions)
        {
            // Only the first HasProsthetic call is replaced. The static flag also stays set after
            // the first run, so a later pass over the method swaps nothing and logs no warning.
            if (!_woundGateSwapped && ci.opcode == OpCodes.Call
                && ci.operand is MethodInfo mi && mi.Name == "HasProsthetic")
            {
                // The value the removed call would have consumed stays on the stack as the
                // helper's first argument, and argument 2 is pushed as its second. The helper's
                // bool then takes HasProsthetic's place on the stack.
                yield return new CodeInstruction(OpCodes.Ldarg_2);   // item
                // Branch labels from the removed instruction move onto the helper call, so jumps
                // that targeted HasProsthetic still have a target.
                yield return new CodeInstruction(OpCodes.Call, helper)
                    .WithLabels(ci.ExtractLabels());
                _woundGateSwapped = true;
            }
            else
            {
                yield return ci;
            }
        }

        if (!_woundGateSwapped)
            ProstheticsPlugin.Log?.LogWarning("[MP] DoApplyWoundItemChecks: HasProsthetic call not found — Together's prosthetic gate stays active");
    }

    /// <summary>
    /// Returns true when the wound item must be blocked. No prosthetic means no block. A mod-owned
    /// limb blocks whatever IsItemAllowedOnProstheticLimb rejects. Any other prosthetic blocks
    /// every item except the wrench, plasma cutter and mini laser drill. Example: a wrench on a
    /// vanilla prosthetic returns false, while any other id returns true.
    /// </summary>
    private static bool ProstheticBlocksWoundItem(Limb limb, Item item)
    {
        if (limb == null || !limb.prostheticInfo.hasProsthetic) return false;
        if (NativeProsthetics.IsOurs(limb))
            return !ProstheticItemBlockPatch.IsItemAllowedOnProstheticLimb(limb, item);
        if (item != null && (item.id == "wrench" || item.id == "plasmacutter" || item.id == "minilaserdrill"))
            return false;
        return true;
    }

    private static void TooSpentToUse_Postfix(Item item, ref bool __result)
    {
        // A cerebral extractor at or below 0.0001 condition is reported as not too spent, so it
        // stays usable when fully drained. Every other item keeps the original answer.
        if (__result && item != null && item.id == "cerebral_extractor" && item.condition <= 0.0001f)
            __result = false;
    }

    private static Vector2 DislocationFinishSpot(Limb limb)
    {
        // Prosthetic limbs use a target 51.6 units lower on the y axis than natural ones; x is 375
        // in both cases.
        return limb != null && limb.prostheticInfo.hasProsthetic ? new Vector2(375f, 3f) : new Vector2(375f, 54.6f);
    }

    private static float DislocationTimerFor(Vector2 bonePos, Limb limb)
    {
        // The timer is one fifth of the bone's distance to the finish spot, capped at 100.
        // Example: a bone at (375, 203) gives 148.4 × 0.2 = 29.68 on a natural limb and 200 × 0.2
        // = 40 on a prosthetic one.
        return Mathf.Clamp(Vector2.Distance(bonePos, DislocationFinishSpot(limb)) * 0.2f, 0f, 100f);
    }

    private static void DislocationSessionDamping_Prefix(
        Together.MinigameMPManager.DislocationMinigameSession __instance)
    {
        Limb limb = SessionLimb(__instance);
        // Natural limbs, and sessions whose limb cannot be read, keep the original damping.
        if (limb == null || !limb.prostheticInfo.hasProsthetic) return;
        float dt = Time.fixedDeltaTime;
        // Both factors have the form 1 − dt·k, with k of 3.5 and 35. With dt = 0.02 they are 0.93
        // and 0.3, so velocity is multiplied by about 0.3226 before the original step runs,
        // damping prosthetic bones much harder.
        float eps = 1f - Mathf.Clamp01(dt * 3.5f);
        float newEps = 1f - Mathf.Clamp01(dt * 35f);
        // Guards the division: once dt reaches about 0.2857, the weaker factor is clamped to zero
        // and no scaling is done.
        if (eps > 0.0001f)
            __instance.boneVelocity *= newEps / eps;
    }

    private static Limb SessionLimb(object session)
    {
        // The PropertyInfo is resolved from the first session's type and reused for every later
        // session, which holds while all sessions share that type. A missing property leaves the
        // cache null, so the lookup is retried on the next call.
        if (_sessionLimb == null)
            _sessionLimb = AccessTools.Property(session.GetType(), "limb");
        // Returns null when the property is absent or its value is not a Limb.
        return _sessionLimb?.GetValue(session) as Limb;
    }

    private static Vector2 DislocationFinishSpotOfSession(object session)
    {
        // Falls back to the natural-limb finish spot when the session's limb cannot be read, since
        // DislocationFinishSpot treats null as not prosthetic.
        return DislocationFinishSpot(SessionLimb(session));
    }

    // --- 멀티플레이 전용 래퍼 ----------------------------------------------
    // Together 타입을 쓰는 본체는 NoInlining _Impl에 두고, 래퍼가 ProstheticsPlugin.GallanixEnabled를 먼저 확인한다.
    // --------------------------------------------------------------------

    internal static string GetPlayerSaveDir(Body body, bool create = false)
    {
        // Returns null when the bridge is disabled, the same value the Impl returns on any
        // failure, so callers need only one null check.
        if (!ProstheticsPlugin.GallanixEnabled) return null;
        return GetPlayerSaveDir_Impl(body, create);
    }

    /// <summary>
    /// Keeping this body out of its wrapper means the runtime resolves Together types only when
    /// this method is compiled. That happens only after the enabled check has passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string GetPlayerSaveDir_Impl(Body body, bool create)
    {
        // Each lookup step (NetBody, player, persistent id) logs which link was missing and
        // returns null. Example: a persistent id of abc yields persistentDataPath/mp_save/abc.
        Together.NetBody net = NetReady(body);
        if (net == null) { ProstheticsPlugin.Log?.LogWarning("[MPSave] GetPlayerSaveDir: no NetBody on " + body?.name); return null; }
        Together.ScavPlayer plr = net.plr;
        if (plr == null) { ProstheticsPlugin.Log?.LogWarning("[MPSave] GetPlayerSaveDir: NetBody.plr is null for " + body?.name); return null; }
        string pid = plr.GetPersistentId();
        if (string.IsNullOrEmpty(pid)) { ProstheticsPlugin.Log?.LogWarning("[MPSave] GetPlayerSaveDir: empty persistent ID for " + plr.playerName); return null; }
        string dir = Path.Combine(Application.persistentDataPath, "mp_save", pid);
        ProstheticsPlugin.Log?.LogInfo("[MPSave] GetPlayerSaveDir: " + plr.playerName + " → " + dir);
        // Directory creation is opt-in, so read-only callers leave no empty folders behind;
        // creating a directory that already exists does nothing.
        if (create) Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string GetPlayerPid(Body body)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return null;
        return GetPlayerPid_Impl(body);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string GetPlayerPid_Impl(Body body)
    {
        // Follows the same lookup chain as GetPlayerSaveDir_Impl without logging, returning null
        // at the first missing link.
        Together.NetBody net = NetReady(body);
        if (net == null) return null;
        Together.ScavPlayer plr = net.plr;
        if (plr == null) return null;
        return plr.GetPersistentId();
    }

    internal static void CacheAllMpSaveData(Dictionary<string, (string[] limbs, string[] eyes, string[] brain)> target)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        CacheAllMpSaveData_Impl(target);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CacheAllMpSaveData_Impl(Dictionary<string, (string[] limbs, string[] eyes, string[] brain)> target)
    {
        string baseDir = Path.Combine(Application.persistentDataPath, "mp_save");
        if (!Directory.Exists(baseDir)) { ProstheticsPlugin.Log?.LogInfo("[MPSave] CacheAllMpSaveData: mp_save dir does not exist"); return; }
        int count = 0;
        // Each subdirectory name is taken as a persistent id. Its three save files are read line
        // by line, and a missing file counts as no lines.
        foreach (string dir in Directory.GetDirectories(baseDir))
        {
            string storedPid = Path.GetFileName(dir);
            string limbPath  = Path.Combine(dir, "prosthetics.sv");
            string eyePath   = Path.Combine(dir, "prosthetic_eyes.sv");
            string chipPath  = Path.Combine(dir, "brainchip.sv");
            string[] limbs = File.Exists(limbPath) ? File.ReadAllLines(limbPath) : System.Array.Empty<string>();
            string[] eyes  = File.Exists(eyePath)  ? File.ReadAllLines(eyePath)  : System.Array.Empty<string>();
            string[] brain = File.Exists(chipPath) ? File.ReadAllLines(chipPath) : System.Array.Empty<string>();
            // Directories with no lines in any file, including ones holding only empty files, are
            // not cached.
            if (limbs.Length == 0 && eyes.Length == 0 && brain.Length == 0) continue;
            // Indexer assignment overwrites any entry already in target for this id, so the disk
            // contents win.
            target[storedPid] = (limbs, eyes, brain);
            ProstheticsPlugin.Log?.LogInfo($"[MPSave] cached pid={storedPid}: {limbs.Length} limbs {eyes.Length} eyes {brain.Length} chip");
            count++;
        }
        ProstheticsPlugin.Log?.LogInfo($"[MPSave] CacheAllMpSaveData: {count} players with data");
    }

    public static bool CanCheat()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return CanCheat_Impl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CanCheat_Impl() => Together.Con.CanCheat();

    public static void PopulatePlayerNames(List<string> target)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        PopulatePlayerNames_Impl(target);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void PopulatePlayerNames_Impl(List<string> target)
    {
        // The list is cleared only when the bridge is enabled; with it disabled, the caller's list
        // is left as it was.
        target.Clear();
        // Players with a null name are skipped, so the list can be shorter than the player count.
        foreach (Together.ScavPlayer plr in Together.ScavPlayer.AllLivingPlayers)
            if (plr?.playerName != null) target.Add(plr.playerName);
    }

    public static Body FindPlayerBodyByName(string fragment)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return null;
        return FindPlayerBodyByName_Impl(fragment);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Body FindPlayerBodyByName_Impl(string fragment)
    {
        // Matching is a case-insensitive substring test, and the first living player in
        // enumeration order wins. Example: fragment ALI matches a player named Valiant. Players
        // with no body are passed over.
        if (string.IsNullOrEmpty(fragment)) return null;
        string lower = fragment.ToLower();
        foreach (Together.ScavPlayer plr in Together.ScavPlayer.AllLivingPlayers)
            if (plr?.body != null && plr.playerName?.ToLower().Contains(lower) == true) return plr.body;
        return null;
    }

    public static Body GetTraderFocusedBody(TraderScript trader)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return null;
        return GetTraderFocusedBody_Impl(trader);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Body GetTraderFocusedBody_Impl(TraderScript trader)
    {
        // Returns the body the trader's Together tracker is focused on, or null when the trader or
        // the tracker is absent.
        if (trader == null) return null;
        Together.TrackerTrader together = trader.GetComponent<Together.TrackerTrader>();
        return together?.focused_body;
    }

    internal static void RegisterBox(GameObject go)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        RegisterBox_Impl(go);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterBox_Impl(GameObject go)
    {
        Together.NetObjectRegistry.Server_EnsureItemIsNetworkRegistered(go);
    }

    internal static void ResetChallenge()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        ResetChallenge_Impl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ResetChallenge_Impl()
    {
        // Returns the challenge and brain-mod flags to their idle state, so the next session
        // starts with no challenge active or applied and brain mods not disabled by sync.
        _challengeActive = false;
        _challengeApplied = false;
        _disableBrainModsSynced = false;
    }

    internal static bool IsServer()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        // Requires a running network; a stopped Net reports false here and in IsClient.
        return IsServer_Impl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsServer_Impl() => Together.Net.IsRunning && Together.Net.IsServer;

    /// <summary>
    /// Compares against the camera's body, so it is false for every body when there is no main
    /// camera.
    /// </summary>
    internal static bool IsBodyLocal(Body body) =>
        body != null && body == PlayerCamera.main?.body;

    public static bool IsNetReady(Body body)
    {
        // Readiness matters only in multiplayer. A disabled bridge or a stopped network reports
        // every body ready; only a running session with no synced NetBody reports false.
        if (!ProstheticsPlugin.GallanixEnabled) return true;
        return IsNetReady_Impl(body);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsNetReady_Impl(Body body) => !Together.Net.IsRunning || NetReady(body) != null;

    private static void DeferUntilNetReady(Body body, System.Action send)
    {
        var plugin = ProstheticsPlugin.Instance;
        // The coroutine is hosted on the plugin, so when the plugin is missing or inactive the
        // deferred send is dropped without retry.
        if (plugin != null && plugin.isActiveAndEnabled)
            plugin.StartCoroutine(DeferUntilNetReadyCo(body, send));
    }

    private static System.Collections.IEnumerator DeferUntilNetReadyCo(Body body, System.Action send)
    {
        // Polls once per frame for up to 60 real seconds, unaffected by time scale.
        float until = Time.realtimeSinceStartup + 60f;
        while (body != null && NetReady(body) == null && Time.realtimeSinceStartup < until)
            yield return null;
        // Readiness is checked again because the loop also ends on timeout or a destroyed body.
        // The send fires only if the network is still running and the body has become ready.
        if (body != null && Together.Net.IsRunning && NetReady(body) != null)
            send();
    }

    private static Together.NetBody NetReady(Body body)
    {
        if (body == null) return null;
        var net = body.GetComponent<Together.NetBody>();
        // A NetBody counts as ready only once its syncBody is set; before that it is treated the
        // same as having no NetBody.
        return net != null && net.syncBody != null ? net : null;
    }

    internal static void SayOwn(Body body, string line, bool announce = true)
    {
        if (string.IsNullOrEmpty(line)) return;
        // The announce argument is passed on as the force flag of the list overload.
        SayOwn(body, new List<string> { line }, announce);
    }

    internal static void SayOwn(Body body, List<string> lines, bool force = true)
    {
        if (body?.talker == null || lines == null || lines.Count == 0) return;
        // isOwn is true for any body other than the local camera's body.
        bool isOwn = body != PlayerCamera.main?.body;
        // On a client, another player's lines go through Together's forced talk path, and nothing
        // more is done here.
        if (isOwn && ProstheticsPlugin.GallanixEnabled && IsClient()) { SayOwn_Impl(body, lines, force); return; }
        // On the server the line is relayed through ServerMain. If the relay is refused, or the
        // body is not a ready player, the lines fall through to the local talker.
        if (isOwn && ProstheticsPlugin.GallanixEnabled && IsServer() && SayRemote_Impl(body, lines)) return;
        // The local body, and every body when the bridge is disabled or the network is not
        // running, simply talks locally.
        body.talker.Talk(lines, null, force, false);
    }

    internal static List<Body> AllPlayerBodies()
    {
        List<Body> list = new List<Body>();
        if (ProstheticsPlugin.GallanixEnabled) AllPlayerBodies_Impl(list);
        // When Together supplies no bodies, the local camera body is used, so single-player
        // callers still get one entry; with no camera the list is empty.
        Body firstBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (list.Count == 0 && firstBody != null) list.Add(firstBody);
        return list;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AllPlayerBodies_Impl(List<Body> list)
    {
        if (!Together.Net.IsRunning) return;
        foreach (var kvp in Together.ScavPlayer.BodyToPlayerDict)
            if (kvp.Key != null && !list.Contains(kvp.Key)) list.Add(kvp.Key);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SayOwn_Impl(Body body, List<string> lines, bool force)
    {
        Together.Talker_Talk_MultiplayerPatch.Force(body.talker, lines, null, force, false);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool SayRemote_Impl(Body body, List<string> lines)
    {
        var net = NetReady(body);
        // Only ready player bodies are relayed; anything else returns false so the caller falls
        // back to local talk.
        if (net == null || !net.IsPlayer) return false;
        // Only one line is relayed. Range with int bounds excludes the upper bound, so the index
        // runs from 0 to Count − 1.
        string line = lines[UnityEngine.Random.Range(0, lines.Count)];
        return ServerMain.ForceTalkerSayAndAnnounce(ref net, ref line, null);
    }

    internal static bool IsClient()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return false;
        return IsClient_Impl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsClient_Impl() => Together.Net.IsRunning && !Together.Net.IsServer;

    public static void SendChallengeApply()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendChallengeApply_Impl();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendChallengeApply_Impl()
    {
        // Only the server marks the challenge active; that flag also makes OnPlayerJoined_Snapshot
        // send the challenge to late joiners.
        if (!Net.IsRunning || !Net.IsServer) return;
        _challengeActive = true;
        var plugin = ProstheticsPlugin.Instance;
        if (plugin != null) plugin.StartCoroutine(BroadcastChallenge());
    }

    private static void ClientReceive_Challenge(knetid _, ref NetDataReader reader)
    {
        // The flag makes repeated challenge messages a no-op, so the start loadout is applied at
        // most once until ResetChallenge.
        if (_challengeApplied) return;
        _challengeApplied = true;
        // The pending flag is set before the plugin check, so it is raised even when no coroutine
        // can be started.
        WoodenStartMod._pendingApply = true;
        var plugin = ProstheticsPlugin.Instance;
        if (plugin == null) return;
        plugin.StartCoroutine(WaitForBodyAndApply());
    }

    public static void SyncDisableBrainMods(bool on)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SyncDisableBrainMods_Impl(on);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SyncDisableBrainMods_Impl(bool on)
    {
        if (!Net.IsRunning || !Net.IsServer) return;
        // The payload is a single bool, read back by ClientReceive_DisableBrainMods.
        var w = Writer(MSG_SERVER_DISABLE_BRAINMODS);
        w.Put(on);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
    }

    private static void ClientReceive_DisableBrainMods(knetid _, ref NetDataReader reader)
    {
        // The latest message wins, and the value stays until ResetChallenge clears it.
        _disableBrainModsSynced = reader.GetBool();
    }

    public static void SendLayerOmen(int depth, bool capsule, bool servitor)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendLayerOmen_Impl(depth, capsule, servitor);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendLayerOmen_Impl(int depth, bool capsule, bool servitor)
    {
        if (!Net.IsRunning || !Net.IsServer) return;
        // Field order here (depth int, capsule bool, servitor bool) must match the reads in
        // ClientReceive_LayerOmen.
        var w = Writer(MSG_SERVER_LAYER_OMEN);
        w.Put(depth);
        w.Put(capsule);
        w.Put(servitor);
        Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
    }

    private static void ClientReceive_LayerOmen(knetid _, ref NetDataReader reader)
    {
        int depth = reader.GetInt();
        bool capsule = reader.GetBool();
        bool servitor = reader.GetBool();
        LayerOmens.RemoteOmen(depth, capsule, servitor);
    }

    private static System.Collections.IEnumerator WaitForBodyAndApply()
    {
        // Checks for the local body every 0.25 s for up to 60 real seconds. If none appears,
        // nothing is applied, and because _challengeApplied is already set, a later challenge
        // message will not retry.
        float deadline = Time.realtimeSinceStartup + 60f;
        while (Time.realtimeSinceStartup < deadline)
        {
            Body body = PlayerCamera.main?.body;
            if (body != null)
            {
                // The apply coroutine runs on the body itself, so it stops if that body's
                // GameObject is destroyed.
                body.StartCoroutine(WoodenStartBodyPatch.ApplyDelayed(body));
                yield break;
            }
            yield return new WaitForSeconds(0.25f);
        }
    }

    private static void OnPlayerJoined_Snapshot(ScavPlayer plr)
    {
        ProstheticsPlugin.Log?.LogInfo(
            $"[Snapshot] OnPlayerJoined fired: plr={(plr == null ? "null" : "ok")}, is_local={plr?.IsLocal}, clientId={plr?.playerId}, late_joined={plr?.LateJoin}, Net.IsServer={Net.IsServer}");
        // Only the server reacts, and only to remote players; the local player's own join is
        // ignored.
        if (!Net.IsServer) return;
        if (plr == null || plr.IsLocal) return;

        var plugin = ProstheticsPlugin.Instance;
        if (plugin == null) { ProstheticsPlugin.Log?.LogWarning("[Snapshot] no ProstheticsPlugin.Instance — cannot start coroutine"); return; }

        var pid = plr.GetPersistentId();
        // A player with a stored rejoin snapshot is treated as returning and is not sent the
        // challenge again.
        bool restorable = !string.IsNullOrEmpty(pid) && _rejoinSnapshots.ContainsKey(pid);
        if (_challengeActive && !restorable)
        {
            var match = Writer(MSG_SERVER_CHALLENGE_APPLY);
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, ref match, plr.playerId);
            ProstheticsPlugin.Log?.LogInfo($"[Challenge] sent challenge to late joiner clientId={plr.playerId}");
        }
        // Only the on state is pushed to the joiner. When brain mods are enabled nothing is sent,
        // and the client keeps its own flag.
        if (ProstheticsPlugin.DisableBrainMods)
        {
            var disableBrainMods = Writer(MSG_SERVER_DISABLE_BRAINMODS);
            disableBrainMods.Put(true);
            Net.Server_SendTo(DeliveryMethod.ReliableOrdered, ref disableBrainMods, plr.playerId);
        }
        ProstheticsPlugin.Log?.LogInfo($"[Snapshot] scheduling snapshot for clientId={plr.playerId} in 5s");
        // The snapshot goes out 5 seconds after the join rather than immediately.
        plugin.StartCoroutine(SendSnapshotAfterDelay(plr, 5f));
    }

    public static void SendApply(Body body, int rootLimbIdx, bool isArm, string kindId)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendApply_Impl(body, rootLimbIdx, isArm, kindId);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendApply_Impl(Body body, int rootLimbIdx, bool isArm, string kindId)
    {
        if (!Net.IsRunning) return;
        NetBody net = NetReady(body);
        // A body whose NetBody is not yet synced is retried through DeferUntilNetReady with the
        // same arguments. A body with no NetBody at all is dropped.
        if (net == null) { if (body != null && body.GetComponent<NetBody>() != null) DeferUntilNetReady(body, () => SendApply_Impl(body, rootLimbIdx, isArm, kindId)); return; }
        // Null kind ids are sent as empty strings, so the payload always carries a string field.
        kindId ??= "";
        if (Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_APPLY);
            // Payload order is net id, root limb index, arm flag, then kind id. Only the low 16
            // bits of netId are written.
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            w.Put(isArm);
            w.Put(kindId);
            // The server sends the change to every client except the host; a client instead sends
            // it to the server.
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_APPLY);
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            w.Put(isArm);
            w.Put(kindId);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, ref w);
        }
    }

    public static void SendBreak(Body body, int rootLimbIdx, bool byWrench = false)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendBreak_Impl(body, rootLimbIdx, byWrench);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendBreak_Impl(Body body, int rootLimbIdx, bool byWrench)
    {
        if (!Net.IsRunning) return;
        NetBody net = NetReady(body);
        // Unlike SendApply, a body that is not yet ready drops the break message instead of
        // deferring it.
        if (net == null) return;
        if (Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_BREAK);
            // Payload order is 16-bit net id, root limb index, then whether a wrench caused the
            // break.
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            w.Put(byWrench);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_BREAK);
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            w.Put(byWrench);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, ref w);
        }
    }

    public static void SendRemoveClean(Body body, int rootLimbIdx)
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        SendRemoveClean_Impl(body, rootLimbIdx);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SendRemoveClean_Impl(Body body, int rootLimbIdx)
    {
        if (!Net.IsRunning) return;
        NetBody net = NetReady(body);
        // A body that is not yet ready drops the removal without deferral.
        if (net == null) return;
        if (Net.IsServer)
        {
            NetDataWriter w = Writer(MSG_SERVER_REMOVE_CLEAN);
            // The payload carries only the 16-bit net id and the root limb index.
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, ref w, ServerMain.AllClientIdsExceptHost);
        }
        else
        {
            NetDataWriter w = Writer(MSG_CLIENT_REMOVE_CLEAN);
            w.Put((ushort)net.netId);
            w.Put(rootLimbIdx);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, ref w);
        }
    }
}
