/*
 * Defines the message-name strings that server and client exchange for prosthetics, augments,
 * surgery and related game state over the multiplayer library, plus the helpers that create named
 * writers and register receivers for them. OnServer and OnClient wrap each receiver into one
 * MsgHandler shape, passing the sender's playerId on the server side and a default id on the
 * client side, and both add to one pair of success and failure counters. TryInit is the guarded
 * entry point: it checks that the multiplayer plugin is loaded, then calls Init, and turns any
 * exception into a logged warning and a false result. The class is partial, and the static fields
 * here hold brain-mod challenge state, cached reflection handles and timing constants.
 */
using System;
using HarmonyLib;
using UnityEngine;
using LiteNetLib.Utils;
using Together;

/// <summary>
/// CasualtiesMP integration bridge. Server and client message names, receiver
/// registration and the guarded entry point.
/// </summary>
internal static partial class GallanixMPBridge
{
    // ---- message names (wire-protocol contract — byte-identical strings) ----
    private const string MSG_CLIENT_APPLY = "ValsarelsProsthetics/client_apply";
    /// <summary>
    /// Most names come in client_/server_ pairs for one feature, but some exist on one side only,
    /// for example client_destroy_item, client_stomp and server_restore_eye. Writer and the
    /// OnServer/OnClient registrations both take these strings as the message key, so a renamed
    /// constant has to change on every peer at once.
    /// </summary>
    private const string MSG_CLIENT_BREAK = "ValsarelsProsthetics/client_break";
    private const string MSG_SERVER_APPLY = "ValsarelsProsthetics/server_apply";
    private const string MSG_SERVER_BREAK = "ValsarelsProsthetics/server_break";
    private const string MSG_CLIENT_EYE_STATE = "ValsarelsProsthetics/client_eye_state";
    private const string MSG_SERVER_EYE_STATE = "ValsarelsProsthetics/server_eye_state";
    private const string MSG_CLIENT_EYE_GONE = "ValsarelsProsthetics/client_eye_gone";
    private const string MSG_SERVER_EYE_GONE = "ValsarelsProsthetics/server_eye_gone";
    private const string MSG_CLIENT_REMOVE_CLEAN = "ValsarelsProsthetics/client_remove_clean";
    private const string MSG_SERVER_REMOVE_CLEAN = "ValsarelsProsthetics/server_remove_clean";
    private const string MSG_CLIENT_NATIVE_INSTALL = "ValsarelsProsthetics/client_native_install";
    private const string MSG_SERVER_NATIVE_INSTALL = "ValsarelsProsthetics/server_native_install";
    /// <summary>
    /// The server_restore_* names have no client_ twin in this list; of the server_ names it is the
    /// only group that has none.
    /// </summary>
    private const string MSG_SERVER_CHALLENGE_APPLY = "ValsarelsProsthetics/server_challenge_apply";
    private const string MSG_SERVER_RESTORE_EYE = "ValsarelsProsthetics/server_restore_eye";
    private const string MSG_CLIENT_CHIP_STATE = "ValsarelsProsthetics/client_chip_state";
    private const string MSG_SERVER_CHIP_STATE = "ValsarelsProsthetics/server_chip_state";
    private const string MSG_CLIENT_HOOK_MOD = "ValsarelsProsthetics/client_hook_mod";
    private const string MSG_SERVER_HOOK_MOD = "ValsarelsProsthetics/server_hook_mod";
    private const string MSG_CLIENT_HOOK_ROPE = "ValsarelsProsthetics/client_hook_rope";
    private const string MSG_SERVER_HOOK_ROPE = "ValsarelsProsthetics/server_hook_rope";
    private const string MSG_SERVER_RESTORE_CHIP = "ValsarelsProsthetics/server_restore_chip";
    private const string MSG_SERVER_RESTORE_HOOK = "ValsarelsProsthetics/server_restore_hook";
    private const string MSG_CLIENT_CHIP_EJECT_DROP = "ValsarelsProsthetics/client_chip_eject_drop";
    private const string MSG_CLIENT_HOOK_COND = "ValsarelsProsthetics/client_hook_cond";
    private const string MSG_SERVER_HOOK_COND = "ValsarelsProsthetics/server_hook_cond";
    private const string MSG_CLIENT_DESTROY_ITEM = "ValsarelsProsthetics/client_destroy_item";
    private const string MSG_CLIENT_REMOVE_EYE_SOCKET = "ValsarelsProsthetics/client_remove_eye_socket";
    private const string MSG_CLIENT_HAND_MOD = "ValsarelsProsthetics/client_hand_mod";
    private const string MSG_SERVER_HAND_MOD = "ValsarelsProsthetics/server_hand_mod";
    private const string MSG_CLIENT_HAND_COND = "ValsarelsProsthetics/client_hand_cond";
    private const string MSG_SERVER_HAND_COND = "ValsarelsProsthetics/server_hand_cond";
    private const string MSG_CLIENT_FW_MOD = "ValsarelsProsthetics/client_fw_mod";
    private const string MSG_SERVER_FW_MOD = "ValsarelsProsthetics/server_fw_mod";
    private const string MSG_CLIENT_FW_COND = "ValsarelsProsthetics/client_fw_cond";
    private const string MSG_SERVER_FW_COND = "ValsarelsProsthetics/server_fw_cond";
    private const string MSG_CLIENT_FW_ACTIVE = "ValsarelsProsthetics/client_fw_active";
    private const string MSG_SERVER_FW_ACTIVE = "ValsarelsProsthetics/server_fw_active";
    private const string MSG_CLIENT_HK_MOD = "ValsarelsProsthetics/client_hk_mod";
    private const string MSG_SERVER_HK_MOD = "ValsarelsProsthetics/server_hk_mod";
    private const string MSG_CLIENT_HK_COND = "ValsarelsProsthetics/client_hk_cond";
    private const string MSG_SERVER_HK_COND = "ValsarelsProsthetics/server_hk_cond";
    private const string MSG_CLIENT_BIO_SLOT = "ValsarelsProsthetics/client_bio_slot";
    private const string MSG_SERVER_BIO_SLOT = "ValsarelsProsthetics/server_bio_slot";
    private const string MSG_CLIENT_PS_MOD = "ValsarelsProsthetics/client_ps_mod";
    private const string MSG_SERVER_PS_MOD = "ValsarelsProsthetics/server_ps_mod";
    private const string MSG_CLIENT_PS_COND = "ValsarelsProsthetics/client_ps_cond";
    private const string MSG_SERVER_PS_COND = "ValsarelsProsthetics/server_ps_cond";
    private const string MSG_CLIENT_PS_ACTIVE = "ValsarelsProsthetics/client_ps_active";
    private const string MSG_SERVER_PS_ACTIVE = "ValsarelsProsthetics/server_ps_active";
    private const string MSG_CLIENT_AUGMENT_EJECT_DROP = "ValsarelsProsthetics/client_augment_eject_drop";
    private const string MSG_SERVER_RESTORE_HAND_MOD = "ValsarelsProsthetics/server_restore_hand_mod";
    private const string MSG_SERVER_RESTORE_FW_MOD = "ValsarelsProsthetics/server_restore_fw_mod";
    private const string MSG_SERVER_RESTORE_FW_ACTIVE = "ValsarelsProsthetics/server_restore_fw_active";
    private const string MSG_SERVER_RESTORE_HK_MOD = "ValsarelsProsthetics/server_restore_hk_mod";
    private const string MSG_SERVER_RESTORE_PS_MOD = "ValsarelsProsthetics/server_restore_ps_mod";
    private const string MSG_SERVER_RESTORE_PS_ACTIVE = "ValsarelsProsthetics/server_restore_ps_active";
    private const string MSG_CLIENT_SCAN_ITEM = "ValsarelsProsthetics/client_scan_item";
    private const string MSG_SERVER_SCAN_ITEM = "ValsarelsProsthetics/server_scan_item";
    private const string MSG_CLIENT_HACK_OPENABLE = "ValsarelsProsthetics/client_hack_openable";
    private const string MSG_CLIENT_HACK_BIOTERMINAL = "ValsarelsProsthetics/client_hack_bioterminal";
    private const string MSG_CLIENT_HACK_SCRAPEATER = "ValsarelsProsthetics/client_hack_scrapeater";
    private const string MSG_SERVER_WELD_EVENT = "ValsarelsProsthetics/server_weld_event";
    private const string MSG_CLIENT_TITANIUM_CRAFT = "ValsarelsProsthetics/client_titanium_craft";
    private const string MSG_CLIENT_TM_MOD = "ValsarelsProsthetics/client_tm_mod";
    private const string MSG_SERVER_TM_MOD = "ValsarelsProsthetics/server_tm_mod";
    private const string MSG_CLIENT_TM_COND = "ValsarelsProsthetics/client_tm_cond";
    private const string MSG_SERVER_TM_COND = "ValsarelsProsthetics/server_tm_cond";
    private const string MSG_CLIENT_TM_ACTIVE = "ValsarelsProsthetics/client_tm_active";
    private const string MSG_SERVER_TM_ACTIVE = "ValsarelsProsthetics/server_tm_active";
    private const string MSG_SERVER_RESTORE_TM_MOD = "ValsarelsProsthetics/server_restore_tm_mod";
    private const string MSG_SERVER_RESTORE_TM_ACTIVE = "ValsarelsProsthetics/server_restore_tm_active";
    private const string MSG_CLIENT_WELD_REPAIR = "ValsarelsProsthetics/client_weld_repair";
    private const string MSG_CLIENT_PROSTHESIS_PATCH = "ValsarelsProsthetics/client_prosthesis_patch";
    private const string MSG_CLIENT_WELD_EVENT = "ValsarelsProsthetics/client_weld_event";
    private const string MSG_CLIENT_WELD_STATS = "ValsarelsProsthetics/client_weld_stats";
    private const string MSG_CLIENT_TORSO_STATE = "ValsarelsProsthetics/client_torso_state";
    private const string MSG_SERVER_TORSO_STATE = "ValsarelsProsthetics/server_torso_state";
    private const string MSG_CLIENT_BALLISTIC_FLASH = "ValsarelsProsthetics/client_ballistic_flash";
    private const string MSG_SERVER_BALLISTIC_FLASH = "ValsarelsProsthetics/server_ballistic_flash";
    private const string MSG_SERVER_DISABLE_BRAINMODS = "ValsarelsProsthetics/server_disable_brainmods";
    private const string MSG_SERVER_LAYER_OMEN = "ValsarelsProsthetics/server_layer_omen";
    private const string MSG_CLIENT_WELD_FLASH = "ValsarelsProsthetics/client_weld_flash";
    private const string MSG_SERVER_WELD_FLASH = "ValsarelsProsthetics/server_weld_flash";
    private const string MSG_CLIENT_STOMP = "ValsarelsProsthetics/client_stomp";
    private const string MSG_SERVER_SURGERY_STATE = "ValsarelsProsthetics/server_surgery_state";
    private const string MSG_CLIENT_SURGERY_USE = "ValsarelsProsthetics/client_surgery_use";
    private const string MSG_CLIENT_SURGERY_HEAL = "ValsarelsProsthetics/client_surgery_heal";
    private const string MSG_CLIENT_SURGERY_REPAIR = "ValsarelsProsthetics/client_surgery_repair";
    private const string MSG_CLIENT_SURGERY_SAY = "ValsarelsProsthetics/client_surgery_say";
    private const string MSG_SERVER_SURGERY_SAY = "ValsarelsProsthetics/server_surgery_say";
    private const string MSG_CLIENT_CRATE_UNLOCK = "ValsarelsProsthetics/client_crate_unlock";
    private const string MSG_CLIENT_VITALS = "ValsarelsProsthetics/client_vitals";
    private const string MSG_CLIENT_DEUS = "ValsarelsProsthetics/client_deus";
    private const string MSG_SERVER_DEUS = "ValsarelsProsthetics/server_deus";
    private const string MSG_CLIENT_DEUS_VOICE = "ValsarelsProsthetics/client_deus_voice";
    private const string MSG_CLIENT_BODY_FX = "ValsarelsProsthetics/client_body_fx";
    private const string MSG_SERVER_BODY_FX = "ValsarelsProsthetics/server_body_fx";
    private const string MSG_CLIENT_CAPSULE_OPENED = "ValsarelsProsthetics/client_capsule_opened";
    private const string MSG_CLIENT_PRION = "ValsarelsProsthetics/client_prion";
    private const string MSG_SERVER_PRION = "ValsarelsProsthetics/server_prion";
    private const string MSG_CLIENT_PANDORA_PROMISE = "ValsarelsProsthetics/client_pandora_promise";
    private const string MSG_SERVER_PANDORA_VISION = "ValsarelsProsthetics/server_pandora_vision";
    private const string MSG_CLIENT_CORPSE_EXTRACT = "ValsarelsProsthetics/client_corpse_extract";
    private const string MSG_CLIENT_ADD_LIQUID = "ValsarelsProsthetics/client_add_liquid";
    private const string MSG_CLIENT_PRION_SYMPTOM = "ValsarelsProsthetics/client_prion_symptom";
    private const string MSG_CLIENT_ITEM_DRAIN = "ValsarelsProsthetics/client_item_drain";
    /// <summary>
    /// The constant name says DMG, but the string spells out trader_corpse_damage; the string is
    /// what goes on the wire.
    /// </summary>
    private const string MSG_CLIENT_TRADER_CORPSE_DMG = "ValsarelsProsthetics/client_trader_corpse_damage";

    // ---- lifecycle ----
    private static int _msgRegistered, _msgFailed;

    // ---- Disable Brain Mods challenge sync ----
    internal static bool _challengeActive;
    /// <summary>
    /// Together with _challengeActive above, these track the Disable Brain Mods challenge;
    /// _disableBrainModsSynced is the backing field that the DisableBrainModsSynced property
    /// exposes read-only.
    /// </summary>
    private static bool _challengeApplied;
    private static bool _disableBrainModsSynced;

    /// <summary>
    /// A Body reference kept statically, so it survives between calls on this class.
    /// </summary>
    private static Body _forceHealer;
    private const byte OurProstheticCode = 250;
    private static bool _woundGateSwapped;
    private static int _dislocationCallsSwapped;
    private static System.Reflection.PropertyInfo _sessionLimb;
    /// <summary>
    /// Holding the Coroutine handle is what allows a running retry loop to be found and stopped
    /// later, since Unity stops a specific coroutine through the handle it returned.
    /// </summary>
    private static UnityEngine.Coroutine _retryCoroutine;
    /// <summary>
    /// Both are float seconds; a 30-second TTL spans 60 retry intervals of 0.5 seconds.
    /// </summary>
    private const float PENDING_TTL_SECONDS = 30f;
    private const float RETRY_INTERVAL_SECONDS = 0.5f;
    /// <summary>
    /// 21600 seconds is 6 hours (6 × 3600). It is a double, unlike the float constants above.
    /// </summary>
    private const double RejoinSnapshotMaxAgeSeconds = 21600d;
    private static System.Reflection.MethodInfo _spawnResultMi;
    private static System.Reflection.MethodInfo _betterDismember;
    /// <summary>
    /// A separate bool is needed to record that a reflection lookup was attempted, because a null
    /// MethodInfo alone reads the same whether the lookup found nothing or never ran;
    /// _queueHealthSyncResolved pairs with _queueHealthSync in the same way.
    /// </summary>
    private static bool _betterDismemberResolved;
    private static float _nextRadLog;
    private static System.Reflection.MethodInfo _queueHealthSync;
    private static bool _queueHealthSyncResolved;

    /// <summary>
    /// Each outgoing message starts from a writer created for one of the MSG_ names above; the name
    /// passed here is the one the receiving side must have registered.
    /// </summary>
    private static NetDataWriter Writer(string name)
        => Together.Multiplayer.CreateNamedWriter(name);

    /// <summary>
    /// Registers a server receiver. A failed registration is logged and counted
    /// so that it doesn't stop the remaining registrations.
    /// </summary>
    private static void OnServer(string name, MsgHandler handler)
    {
        try
        {
            // The adapter lambda reduces the library's callback of (player, reader) to MsgHandler
            // by passing only plr.playerId. Because r is the lambda's own parameter, a handler
            // that reassigns its ref argument changes only that local, not anything the library
            // holds.
            Together.Multiplayer.RegisterCustomServerReceiver(name,
                (plr, r) => handler(plr.playerId, ref r));
            // _msgRegistered and _msgFailed are shared with OnClient, so after all registrations
            // they hold one total across server and client receivers.
            _msgRegistered++;
        }
        catch (Exception e)
        {
            // Counting the failure and logging its exception type and message, instead of
            // rethrowing, lets the caller go on registering the remaining receivers; a single bad
            // name then costs only that one receiver.
            _msgFailed++;
            ProstheticsPlugin.Log?.LogError($"[MP] could not register server receiver '{name}': {e.GetType().Name}: {e.Message}");
        }
    }

    // client counterpart — client receivers carry no sender.
    private static void OnClient(string name, MsgHandler handler)
    {
        try
        {
            // Client receivers get no sender from the library, so handlers on this path receive
            // default(knetid); any sender id a handler reads here is the type's default value, not
            // a real peer.
            Together.Multiplayer.RegisterCustomClientReceiver(name,
                (r) => handler(default(knetid), ref r));
            _msgRegistered++;
        }
        catch (Exception e)
        {
            _msgFailed++;
            ProstheticsPlugin.Log?.LogError($"[MP] could not register client receiver '{name}': {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>The brain-mod challenge state as pushed to us by the server.</summary>
    internal static bool DisableBrainModsSynced => _disableBrainModsSynced;

    /// <summary>
    /// NoInlining keeps TryInit compiled as its own method rather than folded into its caller, so
    /// the caller's compilation does not pull in the multiplayer library's types; the plugin check
    /// below must run before any method touching those types is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool TryInit()
    {
        // PluginInfos is BepInEx's loaded-plugin dictionary keyed by plugin id. When the key is
        // absent the method returns false at once and Init is never reached.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("CasualtiesMP"))
            return false;
        // Success is reported only when Init returns normally. Any exception thrown from it is
        // caught below, logged as a warning with the full exception text including stack trace,
        // and reported as false, the same result the caller sees when the plugin is absent.
        try { Init(); return true; }
        catch (Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning($"GallanixMP bridge failed to init: {e}");
            return false;
        }
    }
}
