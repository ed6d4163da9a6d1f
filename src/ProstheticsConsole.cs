using System;
using System.Collections.Generic;
using HarmonyLib;
using CUCoreLib.Registries;

// Debug commands.
//
//   kind  [limb] [target]
//         scrap   -> amputate the chosen limb(s) and install a prosthetic_*_scrap
//         wood    -> same, but install *_wood
//         titanium-> same, but install *_titanium
//         eye     -> set bothEyesGone = true and equip two fully-charged
//                    prosthetic eyes with vision flags applied
//         jaw     -> set disfigured = true and equip the copper jaw prosthetic
//         torso   -> open all 3 torso implant slots with rtg, regen and
//                    agx-field
//         (none)  -> amputate the chosen limb(s) without a prosthetic and
//                    strip the prosthetic eyes and the copper jaw from the head
//   limb (optional): armf | armb | legf | legb. Omit for all four.
//   target (optional, MP host only): another player's name.
//
//   cybernetics  -> toggle cybernetics panel
//   neuromods    -> spawn all neuromods

// The prosthetics and neuromods commands are MP-gated: "host only" when Gallanix
// is enabled and the caller isn't the MP server, and cheats must be allowed.
// Without Gallanix (or in singleplayer) they work as before.
internal static class ProstheticsConsoleCommandPatch {
    // The gate message to log, or null when local use is allowed.
    internal static string MpGate() {
        // Singleplayer returns before any bridge call. The host check comes before the cheat
        // check, so a non-host always gets the host-only message, whatever the cheat setting.
        if (!ProstheticsPlugin.GallanixEnabled) return null; // singleplayer
        if (!GallanixMPBridge.IsServer()) return "This command is host-only in multiplayer.";
        if (!GallanixMPBridge.CanCheat()) return "Cheats are disabled on this server (sv_cheats / AllowClientCheatCommands).";
        return null;
    }

    // Target override: with Gallanix enabled, resolve another player's body by
    // name. An empty name or no match falls back to the local player
    // (PlayerCamera.main?.body).
    internal static Body ResolveTarget(string playerName) {
        // Names resolve only with Gallanix enabled. Otherwise a given name is ignored and the
        // command acts on the local player.
        if (ProstheticsPlugin.GallanixEnabled && !string.IsNullOrEmpty(playerName)) {
            Body b = GallanixMPBridge.FindPlayerBodyByName(playerName);
            if (b == null) ProstheticsPlugin.Log?.LogWarning("prosthetics: no player found matching '" + playerName + "'");
            // When no player matches, a warning is logged and the command falls through to the
            // local player rather than aborting.
            if (b != null) return b;
        }
        return PlayerCamera.main?.body;
    }

    // Runs the native "heal" console command when the target is the local
    // player.
    private static void TryHealLocalPlayer(Body targetBody) {
        if (targetBody == null) return;
        // Remote targets never get healed here, because the native heal acts on the local player.
        if (targetBody != PlayerCamera.main?.body) return;
        Command healCmd = null;
        // Finds the registered "heal" command by name. If it is absent or has no action, nothing
        // happens.
        foreach (var c in ConsoleScript.Commands) if (c != null && c.name == "heal") { healCmd = c; break; }
        if (healCmd?.action == null) return;
        // The argument array follows the console layout, where index 0 is the command name.
        try { healCmd.action(new[] { "heal" }); }
        catch (Exception ex) { ProstheticsPlugin.Log?.LogWarning("prosthetics: post-install heal failed: " + ex.Message); }
    }
    public static void RegisterAll() {
        const string cmd = "prosthetics";
        const string help = "Prosthetics debug tool. Args: scrap|wood|titanium  - amputate limbs and install that kind. eye  - set bothEyesGone and equip two fully-charged prosthetic eyes. jaw  - set disfigured and equip the copper jaw. torso  - open all 3 torso implant slots with RTG, Regeneration and AGX-Field. No arg  - strip all prosthetics. MP (host + sv_cheats): optional last arg targets another player by name.";
        Command.Action action = (args) => {
            // MP gate: host-only, cheats allowed.
            string gateKind = MpGate();
            if (gateKind != null) {
                ProstheticsPlugin.Log?.LogWarning("prosthetics: " + gateKind);
                return;
            }
            // args[0] is the command name and args[1] the kind. Lowercasing lets "Eye" or "TORSO"
            // match.
            string rawKind = (args != null && args.Length > 1) ? (args[1] ?? "").ToLower() : "";

            if (rawKind == "eye") {
                string eyeTarget = (args != null && args.Length > 2) ? args[2] ?? "" : "";
                var t = ResolveTarget(eyeTarget);
                if (t?.limbs == null) return;
                // The eye component lives on the head limb.
                Limb head = null;
                foreach (var l in t.limbs) { if (l != null && l.isHead) { head = l; break; } }
                if (head == null) return;
                t.bothEyesGone = true;
                t.eyeGone = true;
                var eyeComp = head.GetComponent<ProstheticEye>() ?? head.gameObject.AddComponent<ProstheticEye>();
                // Matches bothEyesGone set above.
                eyeComp.biologicalMissing = 2;
                // Every socket is filled and charged, however many the component has.
                foreach (var s in eyeComp.sockets) {
                    s.installed = true;            
                    s.batteryType = "mediumbattery";  s.maxCharge = 100f;                              s.condition = 1f;
                }
                eyeComp.ApplyVisionFlags();
                // MP host: push the eye state replication over the network
                // so every other client sees the change.
                if (ProstheticsPlugin.GallanixEnabled) {
                    GallanixMPBridge.SendEyeGone(t);
                    GallanixMPBridge.SendEyeState(t);
                }
                return;
            }

            if (rawKind == "torso") {
                string torsoTarget = (args != null && args.Length > 2) ? args[2] ?? "" : "";
                var t = ResolveTarget(torsoTarget);
                if (t?.limbs == null) return;
                TorsoAugmentOps.DebugFillTorso(t);
                return;
            }

            if (rawKind == "jaw") {
                // Disfigure the body and install the copper jaw on the head.
                // Optional trailing player name targets another.
                string jawTarget = (args != null && args.Length > 2) ? args[2] ?? "" : "";
                var t = ResolveTarget(jawTarget);
                if (t?.limbs == null) return;
                Limb head = null;
                foreach (var l in t.limbs) { if (l != null && l.isHead) { head = l; break; } }
                if (head == null) return;
                // Always (re)install the copper jaw and (re)disfigure; an
                // existing copper jaw is removed first.
                t.disfigured = true;
                var oldLimb = head.GetComponent<ProstheticLimb>();
                // Only a copper jaw is destroyed. Any other ProstheticLimb on the head stays.
                // Destroyed at once, so the install below adds a fresh component instead of reusing the doomed one.
                if (oldLimb != null && oldLimb.kindId == "copper") UnityEngine.Object.DestroyImmediate(oldLimb);
                ProstheticsSetupPatch.InstallProstheticAtRoot(head, false, ProstheticKinds.Get("copper"));
                return;
            }

            // scrap / wood / titanium / (none)
            ProstheticKind def = null;
            // An empty kind leaves def null, which selects the amputate-and-strip path below.
            if (!string.IsNullOrEmpty(rawKind)) {
                // Unknown kind: warn and abort instead of silently clearing.
                if (!ProstheticKinds.Registry.TryGetValue(rawKind, out def)) {
                    ProstheticsPlugin.Log?.LogWarning("prosthetics: unknown arg '" + rawKind + "' (valid: scrap, wood, titanium, eye, jaw, torso)");
                    return;
                }
            }

            // Second arg = optional limb selector; detected by name so the
            // difference from a player-name target is explicit.
            string rawScope = (args != null && args.Length > 2) ? (args[2] ?? "").ToLower() : "";
            // The selector is compared in lowercase, so the autofill values "armF" and "legB"
            // match too.
            bool targeted = rawScope == "armf" || rawScope == "armb" || rawScope == "legf" || rawScope == "legb";
            string scope = targeted ? rawScope : "";

            // Last arg (after a valid limb selector) = optional player name.
            string playerTarget = targeted
                ? ((args != null && args.Length > 3) ? (args[3] ?? "") : "")
                : rawScope;
            var body = ResolveTarget(playerTarget);
            if (body?.limbs == null) return;

            // Resolve target group: which limb names to amputate in this run.
            string[] want;
            // Each selector names the upper segment of the limb, which is what gets dismembered.
            switch (scope) {
                case "armf": want = new[] { "UpArmF" };                     break;
                case "armb": want = new[] { "UpArmB" };                     break;
                case "legf": want = new[] { "ThighF" };                     break;
                case "legb": want = new[] { "ThighB" };                     break;
                default:     want = new[] { "UpArmF", "UpArmB", "ThighF", "ThighB" }; break;
            }

            // Amputate the selected limbs, optionally install the resolved
            // prosthetic kind on top.
            bool installed = false;
            foreach (var name in want) {
                Limb target = null;
                // Limbs are matched by GameObject name. A body without that name is skipped for
                // this entry.
                foreach (var l in body.limbs) if (l != null && l.gameObject.name == name) { target = l; break; }
                if (target == null) continue;
                // An already-dismembered limb is not dismembered again but still receives the
                // prosthetic.
                if (!target.dismembered) target.Dismember();
                if (def == null) continue;
                // A fitted prosthesis broken by that dismember goes at once, so the install below adds
                // fresh components instead of reusing the doomed ones.
                foreach (Limb l in ProstheticLimb.GetDownstreamChain(target))
                {
                    ProstheticLimb doomed = l.GetComponent<ProstheticLimb>();
                    if (doomed != null) UnityEngine.Object.DestroyImmediate(doomed);
                }
                // Arm or leg is decided by the "UpArm" name prefix.
                bool isArm = name.StartsWith("UpArm");
                ProstheticsSetupPatch.InstallProstheticAtRoot(target, isArm, def);
                installed = true;
            }

            // After an install, heal the local player.
            if (def != null) {
                // Heals only if at least one prosthetic was actually installed.
                if (installed) TryHealLocalPlayer(body);
                return;
            }
            // No kind: the selected limbs stay amputated; strip the prosthetic
            // eyes and the copper jaw from the head.
            foreach (var l in body.limbs) {
                if (l == null || !l.isHead) continue;
                // Eye: remove the installed sockets one by one.
                var eyeComp = l.GetComponent<ProstheticEye>();
                if (eyeComp != null) {
                    // The guard caps the loop at the socket count plus 2, so a removal that
                    // doesn't lower SocketsInstalled can't spin forever. The component is
                    // re-fetched each pass so the loop ends if it is gone.
                    int guard = (eyeComp.sockets?.Length ?? 0) + 2;
                    while (eyeComp != null && eyeComp.SocketsInstalled > 0 && guard-- > 0) {
                        eyeComp.RemoveOneSocket();
                        eyeComp = l.GetComponent<ProstheticEye>();
                    }
                    if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendEyeState(body);
                }
                // Face: strip the copper jaw if installed; the face stays disfigured.
                var oldJawLimb = l.GetComponent<ProstheticLimb>();
                if (oldJawLimb != null && oldJawLimb.kindId == "copper") {
                    // The face keeps disfigured = true after the jaw comes off.
                    if (l.body != null) l.body.disfigured = true;
                    if (ProstheticsPlugin.GallanixEnabled) {
                        // The head's index is sent before Destroy, while the component still
                        // exists.
                        int ji = System.Array.IndexOf(body.limbs, l);
                        if (ji >= 0) GallanixMPBridge.SendRemoveClean(body, ji);
                    }
                    UnityEngine.Object.Destroy(oldJawLimb);
                }
            }
        };
        // Autofill lists are keyed by argument position after the command name. Position 2 shares
        // the list that the autofill patch refills in place.
        ConsoleCommandRegistry.Register(new Command(
            cmd,
            help,
            action,
            new Dictionary<int, List<string>> {
                { 0, new List<string> { "scrap", "wood", "titanium", "eye", "jaw", "torso" } },
                { 1, new List<string> { "armF", "armB", "legF", "legB" } },
                { 2, _playerAutofill }
            },
            ("kind [limb] [player]", "scrap | wood | titanium | eye | jaw | torso. Optional limb: armF | armB | legF | legB. MP (host + sv_cheats): optional player name targets another player.")
        ));

        ConsoleCommandRegistry.Register(new Command(
            "cybernetics",
            "Toggle the cybernetics panel",
            (args) => { CyberneticsUIController.ToggleFromConsole(); }
        ));

        // MP-gated: Gallanix + non-host is blocked. Singleplayer / host path
        // is unchanged.
        ConsoleCommandRegistry.Register(new Command(
            "neuromods",
            "Spawn all neuromods into the player's inventory. MP: host + sv_cheats only.",
            (args) => {
                // MP gate: host-only, cheats allowed.
                string gateNm = MpGate();
                if (gateNm != null) {
                    ProstheticsPlugin.Log?.LogWarning("neuromods: " + gateNm);
                    return;
                }

                // Always the local player; this command takes no target.
                var body = PlayerCamera.main?.body;
                if (body == null) return;

                string[] nmIds = {
                    "neuromod_painblock",
                    "neuromod_trapdetect",
                    "neuromod_sonicscreamer",
                    "neuromod_crackedpainmod",
                    "neuromod_adrenalinesurge",
                    "neuromod_sandivistian"
                };

                foreach (var nmId in nmIds) {
                    var go = ProstheticsSpawn.Create(nmId, body.transform.position, 0f);
                    if (go != null) {
                        var item = go.GetComponent<Item>();
                        if (item != null)
                            body.AutoPickUpItem(item);
                    }
                }
            }
        ));
    }

    /// <summary>
    /// Registered by reference in the command's autofill. It must be mutated in place, never
    /// reassigned.
    /// </summary>
    internal static readonly List<string> _playerAutofill = new List<string>();
}

// Fills the player-name autofill list for the `kind [limb] [player]` last
// argument right before the console completes an argument. Only the MP server
// gets names; otherwise the list is cleared.
[HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.TryFinishCommandPart))]
internal class ProstheticsPlayerAutofillPatch {
    private static void Prefix() {
        // The list is cleared rather than replaced, keeping the instance the command holds.
        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.IsServer()) {
            ProstheticsConsoleCommandPatch._playerAutofill.Clear();
        } else GallanixMPBridge.PopulatePlayerNames(ProstheticsConsoleCommandPatch._playerAutofill);
    }
}
