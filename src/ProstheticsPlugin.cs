/*
 * Boots the prosthetics plugin. When BepInEx loads it, Awake detects optional companion plugins
 * and applies Harmony patching to each type in the assembly separately. It then adds three boolean
 * run settings, fills the material-kind registry, and loads PNGs and sounds from a prosthetics
 * folder beside the plugin DLL. The PNGs go into the shared Sprites dictionary or into static
 * fields of other types. Next it registers hotbar slots whose callbacks find augments on a body's
 * limbs, torso or brain chip, toggle them, and send the new state over the multiplayer bridge when
 * GallanixEnabled is true. Sprites must be filled before the slot definitions copy their icons,
 * and GallanixEnabled is settled only on Awake's last statement, so callbacks read it at press
 * time.
 */
global using Prosthetics;
global using ProstheticsLoader;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// BepInEx identifies the plugin by this first string, and Awake creates its Harmony instance with
/// the same id, so every patch applied here is owned under this GUID.
/// </summary>
[BepInPlugin("com.ValsarelsProsthetics", "ValsarelsProsthetics", "1.1.5")]
[BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.HardDependency)]
// Soft dependencies: load before us when installed, never required.
[BepInDependency(MpPluginGuid, BepInDependency.DependencyFlags.SoftDependency)]        // multiplayer puppet sync
[BepInDependency("org.bepinex.plugins.qol_unknown", BepInDependency.DependencyFlags.SoftDependency)] // QoL Unknown
[BepInDependency("com.exampleauthor.newfirearms", BepInDependency.DependencyFlags.SoftDependency)] // NewFirearms
public class ProstheticsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned near the start of Awake, before PatchAllResilient, which logs its failures through
    /// it; anything that logs before that assignment would find it null.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    // True when the "disablebrainmods" run setting is on, or when the host's synced value says so.
    internal static bool DisableBrainMods
    {
        // Reads the run setting fresh on every access. A null runSettings, a missing key or a
        // value that is not a bool all leave setOff false. Example: runSettings holding
        // disablebrainmods = true gives true whatever the synced flag says; runSettings null with
        // the synced flag true also gives true.
        get {
            bool setOff = false;
            object v;
            if (WorldGeneration.runSettings != null && WorldGeneration.runSettings.TryGetValue("disablebrainmods", out v)) {
                // The type pattern accepts only a boxed bool, so a value stored in any other form,
                // such as a string, leaves setOff false.
                if (v is bool b) setOff = b;
            }
            // host-synced value counts too — headless has its own (empty) preset file.
            return setOff || GallanixMPBridge.DisableBrainModsSynced;
        }
    }

    // GUID of the multiplayer mod, detected at Awake.
    internal const string MpPluginGuid = "CasualtiesMP";
    /// <summary>
    /// Stays false for all of Awake and is assigned on its final statement. Hotbar callbacks
    /// registered earlier read it when pressed, not when registered, so they see the settled value.
    /// </summary>
    internal static bool GallanixEnabled;      // installed, not user-disabled, and the handshake succeeded
    /// <summary>
    /// Filled from Chainloader.PluginInfos before any patching, and used only as an input to the
    /// final GallanixEnabled decision and the state log.
    /// </summary>
    internal static bool GallanixInstalled;    // CasualtiesMP present
    /// <summary>
    /// Any nonzero value of that PlayerPrefs int counts as disabled; a key that was never written
    /// reads as the default 0, meaning enabled.
    /// </summary>
    internal static bool GallanixUserDisabled; // user opted out via the multiplayer mod's menu (PlayerPref)

    // QoL Unknown (org.bepinex.plugins.qol_unknown) detected at Awake
    internal static bool QoLInstalled;

    /// <summary>
    /// Holds the plugin component; it is the first thing Awake assigns.
    /// </summary>
    internal static ProstheticsPlugin Instance;

    // The grappling-hook item icon; also the fallback icon for augments without their own art.
    internal static Sprite GrapplingHookHotbarIcon;

    /// <summary>
    /// Icon lookup keyed by item or augment id. Dictionary.Add throws on a repeated key, so each id
    /// added with Add can be added only once, while the RTG, ballistic, regen and TS icons use the
    /// indexer and overwrite instead. Hotbar slots copy their icon out of this dictionary when
    /// registered, so a sprite added afterwards does not reach an existing slot.
    /// </summary>
    internal static Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
    internal static Dictionary<string, System.Action<GameObject>> _onSpawnHandlers = new Dictionary<string, System.Action<GameObject>>();

    /// <summary>
    /// Builds one Harmony class processor per type in the executing assembly and patches each
    /// inside its own try/catch. A type whose patching throws adds one to skipped and is logged by
    /// full name, and the loop moves on to the next type. Example: two failing classes among many
    /// end with skipped = 2 and one summary error.
    /// </summary>
    private static void PatchAllResilient(Harmony harmony)
    {
        // Patch each class independently so one class that fails to load loses only that
        // one feature and every other patch still registers.
        int skipped = 0;
        foreach (System.Type t in AccessTools.GetTypesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly())) {
            try { harmony.CreateClassProcessor(t).Patch(); }
            catch (System.Exception e) {
                skipped++;
                Log.LogError("Harmony: patch class '" + t.FullName + "' FAILED and was SKIPPED — "
                             + e.GetType().Name + ": " + e.Message);
            }
        }
        // The summary is logged only when at least one class failed; a clean run adds nothing here
        // beyond any per-class errors.
        if (skipped > 0)
            Log.LogError($"Harmony: {skipped} patch class(es) skipped — those features are inactive. "
                         + "Everything else patched normally.");
    }

    /// <summary>
    /// Setup runs in a fixed order: logging first, then mod detection, then patching. The optional
    /// bridges extend the same Harmony instance, assets load before the hotbar slots that copy
    /// them, and the multiplayer handshake comes last. Moving a step earlier can leave a later
    /// reader with a null or missing value.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        // Log must be set before PatchAllResilient runs, since that method writes its failures
        // through it.
        Log = this.Logger;
        // Added as a component of the plugin's own GameObject, so it shares that object's
        // lifetime.
        gameObject.AddComponent<LayerOmenWatcher>();

        // Detect the multiplayer mod. GallanixEnabled is decided after the handshake at the end of Awake.
        GallanixInstalled   = Chainloader.PluginInfos.ContainsKey(MpPluginGuid);
        GallanixUserDisabled = PlayerPrefs.GetInt("CasualtiesMP_FORCE_DISABLE_MP_MOD", 0) != 0;
        // NOT INSTALLED wins over the user flag, so a leftover disable pref with no multiplayer
        // mod present still logs NOT INSTALLED.
        string mpState = !GallanixInstalled ? "NOT INSTALLED"
                        : (GallanixUserDisabled ? "INSTALLED BUT USER-DISABLED" : "INSTALLED AND ACTIVE");
        Log.LogInfo("GallanixMP state: " + mpState);

        // Detected by GUID the same way as the multiplayer mod, but no handshake follows; the flag
        // is simply stored.
        QoLInstalled = Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.qol_unknown");
        Log.LogInfo("QoL Unknown: " + (QoLInstalled ? "INSTALLED" : "NOT INSTALLED"));

        // Same id as the plugin GUID; the compatibility bridges below receive this instance, so
        // their patches share one owner.
        var harmony = new Harmony("com.ValsarelsProsthetics");
        // Runs before the bridges so the assembly's own patch classes are applied whether or not
        // any optional mod is installed.
        PatchAllResilient(harmony);

        // Optional compatibility bridges; each checks for its mod itself.
        QoLSlotMirror.TryApply(harmony);
        QoLHammerPhantomBridge.TryApply(harmony);
        NewFirearmsBridge.Init(harmony);
        GunsawGeneticsBridge.Init(harmony);

        // Body-wide cyberbrain-mod moodles (Adrenaline Surge / Crazy Cracked / Lock-in)
        Moodles.Init();

        // The Exists guard keeps the setting from being inserted twice if it is already in the
        // list. Insert(0) puts it first, and because the next two settings also insert at 0, the
        // final order is disablestructs, structsalways, disablebrainmods, then the existing
        // settings.
        if (!RunSettings.settingTypes.Exists((RunSetting s) => s.name == "disablebrainmods")) {
            RunSettings.settingTypes.Insert(0, new RunSettingBool("disablebrainmods"));
            foreach (var preset in RunSettings.presets) {
                // Presets that lack the key get an explicit false, so reading any preset finds the
                // key; presets that already hold a value keep it untouched.
                if (!preset.presetValues.ContainsKey("disablebrainmods")) preset.presetValues["disablebrainmods"] = false;
            }
        }
        // Structs Always (Abandoned Structures).
        if (!RunSettings.settingTypes.Exists((RunSetting s) => s.name == "structsalways")) {
            // Same pattern as disablebrainmods: inserted once at index 0, pushing disablebrainmods
            // down by one, with false written into every preset missing the key.
            RunSettings.settingTypes.Insert(0, new RunSettingBool("structsalways"));
            foreach (var preset in RunSettings.presets) {
                if (!preset.presetValues.ContainsKey("structsalways")) preset.presetValues["structsalways"] = false;
            }
        }

        // Disable Structures.
        if (!RunSettings.settingTypes.Exists((RunSetting s) => s.name == "disablestructs")) {
            // Inserted last and therefore ends up at the very top of the settings list, with the
            // same default of false in presets that lack it.
            RunSettings.settingTypes.Insert(0, new RunSettingBool("disablestructs"));
            foreach (var preset in RunSettings.presets) {
                if (!preset.presetValues.ContainsKey("disablestructs")) preset.presetValues["disablestructs"] = false;
            }
        }

        // Set the plugin directory we load sprites and sounds from.
        string pluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // Only logged; Awake carries on with the same value.
        if (string.IsNullOrEmpty(pluginDir))
            Log.LogError("could not resolve the plugin directory — NO sprites or sounds will load");

        // Every later sprite path, and LoadItemIcon itself, resolves relative to this folder, so
        // it must be set before any icon loads.
        ProstheticLimb.SpritesFolder = Path.Combine(pluginDir, "prosthetics"); 
        Log.LogInfo("prosthetic sprites folder: " + ProstheticLimb.SpritesFolder);

        // Write the default locale entries.
        ModLocale.WriteDefaults();

        // Prosthetic materials (scrap / wood / titanium / copper): the kind registry plus per-kind
        // item icons (per-kind sprite folders fall back to the prosthetics/ root).
        ProstheticKinds.Registry["scrap"] = new ProstheticKind {
            id = "scrap",
            muscleStartHp = 100f, skinStartHp = 100f, allowsTools = true, legSpeedMultiplier = 1f,
            breakShrapnel = 0,
            breakDropItems = new string[] { "bundleofwires", "scrapmetal" },
            spriteSubfolder = "scrap",
            damageMultiplier = 1f,
            buoyancyDelta = -0.55f };
        // All four kinds start at 100 muscle and 100 skin HP with allowsTools true; they differ in
        // legSpeedMultiplier, breakShrapnel, breakDropItems, damageMultiplier and buoyancyDelta.
        // Wood is the only kind with nonzero shrapnel (3) and a positive buoyancyDelta (0.5). Keys
        // match each id, and indexer assignment replaces any existing entry.
        ProstheticKinds.Registry["wood"] = new ProstheticKind {
            id = "wood",
            muscleStartHp = 100f, skinStartHp = 100f, allowsTools = true, legSpeedMultiplier = 0.70f,
            breakShrapnel = 3,
            breakDropItems = new string[] { "stick" },
            spriteSubfolder = "wood",
            damageMultiplier = 1.25f,
            buoyancyDelta = 0.5f };
        // Titanium has the largest legSpeedMultiplier (1.125) and the smallest damageMultiplier
        // (0.50) of the four kinds, and the most negative buoyancyDelta (-1).
        ProstheticKinds.Registry["titanium"] = new ProstheticKind {
            id = "titanium",
            muscleStartHp = 100f, skinStartHp = 100f, allowsTools = true, legSpeedMultiplier = 1.125f,
            breakShrapnel = 0,
            breakDropItems = new string[] { "titaniumsheet" },
            spriteSubfolder = "titanium",
            damageMultiplier = 0.50f,
            buoyancyDelta = -1f }; // titanium sinks
        // Copper sits between scrap and titanium on damage (0.75), keeps the base leg speed of 1,
        // and is the only kind with a buoyancyDelta of exactly zero.
        ProstheticKinds.Registry["copper"] = new ProstheticKind {
            id = "copper",
            muscleStartHp = 100f, skinStartHp = 100f, allowsTools = true, legSpeedMultiplier = 1f,
            breakShrapnel = 0,
            breakDropItems = new string[] { "processedcopper" },
            spriteSubfolder = "copper",
            damageMultiplier = 0.75f,
            buoyancyDelta = 0f };
        // The kind registry must be filled first, because LoadKindItemIcon reads each kind's
        // spriteSubfolder. Arms load at 13 pixels per unit and legs at 11, so equal pixel widths
        // come out larger for legs: 22 px is 2 world units at 11 ppu but about 1.7 at 13.
        Sprites.Add("prosthetic_arm_scrap", LoadKindItemIcon("scrap", "item_arm.png", 13));
        Sprites.Add("prosthetic_leg_scrap", LoadKindItemIcon("scrap", "item_leg.png", 11));
        Sprites.Add("prosthetic_arm_wood", LoadKindItemIcon("wood", "item_arm.png", 13));
        Sprites.Add("prosthetic_leg_wood", LoadKindItemIcon("wood", "item_leg.png", 11));
        Sprites.Add("prosthetic_arm_titanium", LoadKindItemIcon("titanium", "item_arm.png", 13));
        Sprites.Add("prosthetic_leg_titanium", LoadKindItemIcon("titanium", "item_leg.png", 11));
        // Copper registers only a jaw icon, through TryRegisterKindIcon, which checks the copper
        // folder and then the root and adds nothing when neither file exists.
        TryRegisterKindIcon("prosthetic_jaw_copper", "copper", "item_jaw.png", 13);
        // Eye icon: prosthetics/eye/item_eye.png.
        string eyeIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "eye", "item_eye.png");
        // Existence is tested first because LoadItemIcon reads the file unconditionally; a missing
        // eye icon leaves prosthetic_eye out of Sprites, and the flashlight slot then gets a null
        // icon.
        if (File.Exists(eyeIconPath))
            Sprites.Add("prosthetic_eye", LoadItemIcon(Path.Combine("eye", "item_eye.png"), 13));
        else
            Log.LogInfo("icon not found for prosthetic_eye: " + eyeIconPath);
        // Neuromod item icons (prosthetics/augments/...).
        string pbIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "neuromod_painblock.png");
        // Painblock and trapdetect load before the other neuromods because they are the fallback
        // icons for the blocks that follow.
        if (File.Exists(pbIconPath))
            Sprites.Add("neuromod_painblock", LoadItemIcon(Path.Combine("augments", "neuromod_painblock.png"), 26));
        else
            Log.LogInfo("icon not found for neuromod_painblock: " + pbIconPath);
        string td = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "neuromod_trapdetect.png");
        // Trapdetect is needed only as the sonic screamer's fallback; none of the other neuromods
        // read it.
        if (File.Exists(td))
            Sprites.Add("neuromod_trapdetect", LoadItemIcon(Path.Combine("augments", "neuromod_trapdetect.png"), 26));
        else
            Log.LogInfo("icon not found for neuromod_trapdetect: " + td);

        // Each of the following falls back to a previously-loaded neuromod icon only when its own
        // file is absent, so a registered mod never shows the missing-icon sprite.
        string screamerIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "sonic_screamer", "sonic_screamer.png");
        // Sonic screamer falls back to the trapdetect icon, and the four neuromods after it fall
        // back to painblock. TryGetValue finds only what was already loaded above, so reordering
        // these blocks changes which fallback applies.
        if (File.Exists(screamerIconPath))
            Sprites.Add("neuromod_sonicscreamer", LoadItemIcon(Path.Combine("augments", "sonic_screamer", "sonic_screamer.png"), 26));
        else if (Sprites.TryGetValue("neuromod_trapdetect", out Sprite fallbackScreamer))
            Sprites.Add("neuromod_sonicscreamer", fallbackScreamer);
        else     Log.LogInfo("no icon for neuromod_sonicscreamer  - supply augments/sonic_screamer/sonic_screamer.png");

        string crackedIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "neuromod_crackedpainmod.png");
        // When both this file and painblock are missing, the key stays absent and only an info
        // line is logged.
        if (File.Exists(crackedIconPath))
            Sprites.Add("neuromod_crackedpainmod", LoadItemIcon(Path.Combine("augments", "neuromod_crackedpainmod.png"), 26));
        else if (Sprites.TryGetValue("neuromod_painblock", out Sprite fallbackCracked))
            Sprites.Add("neuromod_crackedpainmod", fallbackCracked);
        else Log.LogInfo("no icon for neuromod_crackedpainmod  - supply cmods/neuromod_crackedpainmod.png");

        string adrenalineIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "neuromod_adrenalinesurge.png");
        // Falls back to painblock when absent; the Adrenaline Surge hotbar slot later reads this
        // key for its icon.
        if (File.Exists(adrenalineIconPath))
            Sprites.Add("neuromod_adrenalinesurge", LoadItemIcon(Path.Combine("augments", "neuromod_adrenalinesurge.png"), 26));
        else if (Sprites.TryGetValue("neuromod_painblock", out Sprite fallbackAdrenaline))
            Sprites.Add("neuromod_adrenalinesurge", fallbackAdrenaline);
        else Log.LogInfo("no icon for neuromod_adrenalinesurge  - supply cmods/neuromod_adrenalinesurge.png");

        string sandivistianIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "sandivistian", "neuromod_sandivistian.png");
        // Lives in its own sandivistian subfolder, unlike painblock and trapdetect, which sit
        // directly in augments.
        if (File.Exists(sandivistianIconPath))
            Sprites.Add("neuromod_sandivistian", LoadItemIcon(Path.Combine("augments", "sandivistian", "neuromod_sandivistian.png"), 26));
        else if (Sprites.TryGetValue("neuromod_painblock", out Sprite fallbackSandivistian))
            Sprites.Add("neuromod_sandivistian", fallbackSandivistian);
        else Log.LogInfo("no icon for neuromod_sandivistian  - supply cmods/neuromod_sandivistian.png");

        string scanningChipIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "scanning_chip", "item.png");
        // Uses the generic file name item.png inside the scanning_chip subfolder, with painblock
        // as the fallback.
        if (File.Exists(scanningChipIconPath))
            Sprites.Add("neuromod_scanningchip", LoadItemIcon(Path.Combine("augments", "scanning_chip", "item.png"), 26));
        else if (Sprites.TryGetValue("neuromod_painblock", out Sprite fallbackScanning))
            Sprites.Add("neuromod_scanningchip", fallbackScanning);
        else Log.LogInfo("no icon for neuromod_scanningchip  - supply cmods/scanning_chip/item.png");

        string lockinIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "john_locke", "john_locke.png");
        // Registered under neuromod_lockin, the key the Lock-in hotbar slot later reads for its
        // icon.
        if (File.Exists(lockinIconPath))
            Sprites.Add("neuromod_lockin", LoadItemIcon(Path.Combine("augments", "john_locke", "john_locke.png"), 26));
        else if (Sprites.TryGetValue("neuromod_painblock", out Sprite fallbackLockIn))
            Sprites.Add("neuromod_lockin", fallbackLockIn);
        else Log.LogInfo("no icon for neuromod_lockin  - supply augments/john_locke/john_locke.png");

        // Receives the plugin directory rather than the sprites folder, as do the other sound and
        // building initialisers below.
        SonicScreamerMod.Init(pluginDir);

        // Sandivistian toggle sounds: the first on/off file found (.ogg, then .wav).
        string sandOn  = Path.Combine(pluginDir, "prosthetics", "augments", "sandivistian");
        // Array order is priority: .ogg is taken over .wav when both exist, and break stops at the
        // first hit. When neither exists the watcher's path is not assigned here.
        string[] sandExts = new[] { ".ogg", ".wav" };
        foreach (string e in sandExts) {
            string p = Path.Combine(sandOn, "on" + e);
            if (File.Exists(p)) { SandivistianWatcher.OnAudioPath = p; break; }
        }
        // Probed separately from the on sound, so the two may end up in different formats, e.g.
        // on.ogg with off.wav.
        foreach (string e in sandExts) {
            string p = Path.Combine(sandOn, "off" + e);
            if (File.Exists(p)) { SandivistianWatcher.OffAudioPath = p; break; }
        }

        // Scanning chip sound, same probing.
        string scanDir = Path.Combine(pluginDir, "prosthetics", "augments", "scanning_chip");
        // Reuses the same extension list, so scan.ogg wins over scan.wav.
        foreach (string e in sandExts) {
            string p = Path.Combine(scanDir, "scan" + e);
            if (File.Exists(p)) { ScanningChipWatcher.AudioPath = p; break; }
        }

        AugmentInstallSound.Init(pluginDir);

        // One folder and stem pair can back several keys: treadmill_off here, and ballistic_off,
        // regen_off and ts_off further down, all pass augment_treadmill and off.
        AugmentSfx.Register("hack", pluginDir, "augment_hacking", "hack");
        AugmentSfx.Register("powergrip_on", pluginDir, "augment_powergrip", "powergrip_on");
        AugmentSfx.Register("powergrip_off", pluginDir, "augment_powergrip", "powergrip_off");
        AugmentSfx.Register("treadmill_on", pluginDir, "augment_treadmill", "on");
        AugmentSfx.Register("treadmill_off", pluginDir, "augment_treadmill", "off");

        // Keyed by the neuromod id itself rather than an _on or _off name.
        AugmentSfx.Register("neuromod_lockin", pluginDir, "john_locke", "john_locke");

        // Welding minigame sprites (torch tip / mini-laser tip / re-weld node)
        string weldPlasmaPath = Path.Combine(ProstheticLimb.SpritesFolder, "minigames", "welding", "plasma.png");
        // Welding sprites load at 40 ppu except the node at 26; each is optional, and a missing
        // file leaves its static field as it was.
        if (File.Exists(weldPlasmaPath))
            WeldingMinigame.TorchSprite = LoadItemIcon(Path.Combine("minigames", "welding", "plasma.png"), 40);
        else Log.LogInfo("no welding torch sprite - supply minigames/welding/plasma.png (hand falls back to blade)");
        string laserMiniPath = Path.Combine(ProstheticLimb.SpritesFolder, "minigames", "welding", "minilaser.png");
        // The mini-laser and node sprites log nothing when their files are absent, unlike the
        // torch.
        if (File.Exists(laserMiniPath)) WeldingMinigame.MiniLaserSprite = LoadItemIcon(Path.Combine("minigames", "welding", "minilaser.png"), 40);
        string nodePath = Path.Combine(ProstheticLimb.SpritesFolder, "minigames", "welding", "node.png");
        if (File.Exists(nodePath)) WeldingMinigame.NodeSprite = LoadItemIcon(Path.Combine("minigames", "welding", "node.png"), 26);

        // Welding sounds.
        WeldingAudio.Register(pluginDir); 

        // Registered with the plugin directory like the other sound registries above.
        TreadmillChargeSound.Register(pluginDir);
        
        // Each crate and machine here gets Initialize with the plugin directory before its
        // RegisterBuilding call; the pairs keep that order.
        NeuromodCrate.Initialize(pluginDir);
        NeuromodCrate.RegisterBuilding();
        AugmentCrate.Initialize(pluginDir);
        AugmentCrate.RegisterBuilding();
        CerebralExtractor.Initialize(pluginDir);

        // Brain-fluid liquid tiers.
        PandoraLiquids.Register();

        // The Grunt's cyst.
        PandoraBox.Initialize(pluginDir);

        // The Relic Chip.
        RelicChip.Initialize(pluginDir);

        // Pandora Capsule and its containment crate (custom building).
        PandoraCapsule.Initialize(pluginDir);
        // Like the crates, the capsule's building is registered right after its Initialize.
        PandoraCapsule.RegisterBuilding();

        // The Surgery Machine (custom building).
        SurgeryMachine.Initialize(pluginDir);
        SurgeryMachine.RegisterBuilding();
        SpriteDump.Register();
        PrionConsole.Register();

        DeusEstMachina.Init(pluginDir);
        StructureSetup.Init();

        ModSave.Init();

        // Grappling hook sprites — the item icon feeds the hotbar slot, the arm sprites feed the
        // deployed-arm overlay.
        string ghDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "grappling_hook");
        // Loads before the augment icons below because steady hand, power grip, hacking,
        // powersteps, treadmill and the implant tool fall back to it when their own item.png is
        // missing. If this file is absent too, those ids get no entry and only log.
        string ghIconPath = Path.Combine(ghDir, "item.png");
        if (File.Exists(ghIconPath))
            GrapplingHookHotbarIcon = LoadItemIcon(Path.Combine("augments", "grappling_hook", "item.png"), 13);
        else
            Log.LogInfo("icon not found for grappling_hook: " + ghIconPath);

        // The overlay, launched and hook sprites are optional and missing ones log nothing.
        string ghOverlayPath = Path.Combine(ghDir, "overlay.png");
        if (File.Exists(ghOverlayPath))
            GrapplingHookArm.DefaultSprite = LoadItemIcon(Path.Combine("augments", "grappling_hook", "overlay.png"), 13);

        string ghLaunchedPath = Path.Combine(ghDir, "grappling-hook-launched.png");
        if (File.Exists(ghLaunchedPath))
            GrapplingHookArm.LaunchedSprite = LoadItemIcon(Path.Combine("augments", "grappling_hook", "grappling-hook-launched.png"), 13);

        string ghHookPath = Path.Combine(ghDir, "hook.png");
        if (File.Exists(ghHookPath))
            GrapplingHookArm.HookSprite = LoadItemIcon(Path.Combine("augments", "grappling_hook", "hook.png"), 13);

        // Steady hand: icon + front/back arm overlays.
        string shDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_steadyhand");
        string shIconPath = Path.Combine(shDir, "item.png");
        // A missing item.png uses the grappling-hook icon instead; both missing means no
        // steady-hand entry.
        if (File.Exists(shIconPath))
            Sprites.Add("augment_steadyhand", LoadItemIcon(Path.Combine("augments", "augment_steadyhand", "item.png"), 13));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_steadyhand", GrapplingHookHotbarIcon);
        else Log.LogInfo("icon not found for augment_steadyhand: " + shIconPath);
        // Missing arm overlays are logged as warnings, whereas missing icons only log info.
        string shFPath = Path.Combine(shDir, "experimentHandF.png");
        if (File.Exists(shFPath))
            SteadyHandArmOverlay.FrontSprite = LoadItemIcon(Path.Combine("augments", "augment_steadyhand", "experimentHandF.png"), 13);
        else
            Log.LogWarning("steadyhand front overlay not found: " + shFPath);

        string shBPath = Path.Combine(shDir, "experimentHandB.png");
        if (File.Exists(shBPath))
            SteadyHandArmOverlay.BackSprite = LoadItemIcon(Path.Combine("augments", "augment_steadyhand", "experimentHandB.png"), 13);
        else
            Log.LogWarning("steadyhand back overlay not found: " + shBPath);
        // Reports whether front and back overlay textures are set, as true or false.
        Log.LogInfo($"steadyhand sprites: front={SteadyHandArmOverlay.FrontTex!=null} back={SteadyHandArmOverlay.BackTex!=null}");

        // Power grip: icon + overlay sprites.
        string pgDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_powergrip");
        string pgIconPath = Path.Combine(pgDir, "item.png");
        // Power grip follows the same icon fallback chain as steady hand; both hotbar slots for
        // the grip read this key.
        if (File.Exists(pgIconPath))
            Sprites.Add("augment_powergrip", LoadItemIcon(Path.Combine("augments", "augment_powergrip", "item.png"), 13));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_powergrip", GrapplingHookHotbarIcon);
        else Log.LogInfo("icon not found for augment_powergrip: " + pgIconPath);

        // Front and back overlays come from the same file names as steady hand, inside the
        // power-grip folder.
        string pgFPath = Path.Combine(pgDir, "experimentHandF.png");
        if (File.Exists(pgFPath))
            PowergripArmOverlay.FrontSprite = LoadItemIcon(Path.Combine("augments", "augment_powergrip", "experimentHandF.png"), 13);
        else Log.LogWarning("powergrip front overlay not found: " + pgFPath);

        string pgBPath = Path.Combine(pgDir, "experimentHandB.png");
        if (File.Exists(pgBPath))
            PowergripArmOverlay.BackSprite = LoadItemIcon(Path.Combine("augments", "augment_powergrip", "experimentHandB.png"), 13);
        else Log.LogWarning("powergrip back overlay not found: " + pgBPath);
        Log.LogInfo($"powergrip sprites: front={PowergripArmOverlay.FrontTex!=null} back={PowergripArmOverlay.BackTex!=null}");

        // The down-arm overlays are optional and silent when missing; the summary line after them
        // shows what loaded.
        string pgDownFPath = Path.Combine(pgDir, "DownArmF.png");
        if (File.Exists(pgDownFPath))
            PowergripDownArmOverlay.FrontSprite = LoadItemIcon(Path.Combine("augments", "augment_powergrip", "DownArmF.png"), 13);
        string pgDownBPath = Path.Combine(pgDir, "DownArmB.png");
        if (File.Exists(pgDownBPath))
            PowergripDownArmOverlay.BackSprite = LoadItemIcon(Path.Combine("augments", "augment_powergrip", "DownArmB.png"), 13);
        Log.LogInfo($"powergrip downarm sprites: front={PowergripDownArmOverlay.FrontTex!=null} back={PowergripDownArmOverlay.BackTex!=null}");

        // Hacking: icon + overlay sprites.
        string hDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_hacking");
        string hIconPath = Path.Combine(hDir, "item.png");
        // Hacking uses the same grappling-hook fallback for its icon, and no hotbar slot reads
        // this key here.
        if (File.Exists(hIconPath))
            Sprites.Add("augment_hacking", LoadItemIcon(Path.Combine("augments", "augment_hacking", "item.png"), 13));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_hacking", GrapplingHookHotbarIcon);
        else Log.LogInfo("icon not found for augment_hacking: " + hIconPath);

        string hFPath = Path.Combine(hDir, "experimentHandF.png");
        if (File.Exists(hFPath))
            HackingArmOverlay.FrontSprite = LoadItemIcon(Path.Combine("augments", "augment_hacking", "experimentHandF.png"), 13);
        else Log.LogWarning("hacking front overlay not found: " + hFPath);

        string hBPath = Path.Combine(hDir, "experimentHandB.png");
        if (File.Exists(hBPath))
            HackingArmOverlay.BackSprite = LoadItemIcon(Path.Combine("augments", "augment_hacking", "experimentHandB.png"), 13);
        else Log.LogWarning("hacking back overlay not found: " + hBPath);
        Log.LogInfo($"hacking sprites: front={HackingArmOverlay.FrontTex!=null} back={HackingArmOverlay.BackTex!=null}");

        // Powersteps: icon + thigh overlay pair.
        string plDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_powersteps");
        string plIconPath = Path.Combine(plDir, "item.png");
        // Powersteps swaps the arm overlay pair for a thigh pair, ThighF and ThighB.
        if (File.Exists(plIconPath))
            Sprites.Add("augment_powersteps", LoadItemIcon(Path.Combine("augments", "augment_powersteps", "item.png"), 13));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_powersteps", GrapplingHookHotbarIcon);
        else Log.LogInfo("icon not found for augment_powersteps: " + plIconPath);

        string plFPath = Path.Combine(plDir, "ThighF.png");
        if (File.Exists(plFPath))
            PowerstepsThighOverlay.FrontSprite = LoadItemIcon(Path.Combine("augments", "augment_powersteps", "ThighF.png"), 13);
        else Log.LogWarning("powersteps front overlay not found: " + plFPath);

        string plBPath = Path.Combine(plDir, "ThighB.png");
        if (File.Exists(plBPath))
            PowerstepsThighOverlay.BackSprite = LoadItemIcon(Path.Combine("augments", "augment_powersteps", "ThighB.png"), 13);
        else Log.LogWarning("powersteps back overlay not found: " + plBPath);
        Log.LogInfo($"powersteps sprites: front={PowerstepsThighOverlay.FrontTex!=null} back={PowerstepsThighOverlay.BackTex!=null}");

        // Treadmill: icon + idle/charging thigh overlays, all optional.
        string tmBase = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_treadmill");
        string tmIconPath = Path.Combine(tmBase, "item.png");
        // The treadmill icon follows the same fallback; its thigh overlays are loaded through the
        // helper below.
        if (File.Exists(tmIconPath))
            Sprites.Add("augment_treadmill", LoadItemIcon(Path.Combine("augments", "augment_treadmill", "item.png"), 13));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_treadmill", GrapplingHookHotbarIcon);
        else Log.LogInfo("icon not found for augment_treadmill: " + tmIconPath);

        // Loads a treadmill file only if it exists and hands the sprite to the setter; an absent
        // file calls nothing, leaving the field as it was.
        void tmLoad(string file, System.Action<Sprite> setter) {
            string path = Path.Combine(tmBase, file);
            if (File.Exists(path)) setter(LoadItemIcon(Path.Combine("augments", "augment_treadmill", file), 13));
        }
        // Both naming schemes: ThighF/ThighB, plus the *_not_charging / *_charging files.
        tmLoad("ThighF.png", s => TreadmillThighOverlay.FrontNotChargingSprite = s);
        tmLoad("ThighB.png", s => TreadmillThighOverlay.BackNotChargingSprite = s);
        tmLoad("ThighF_not_charging.png", s => TreadmillThighOverlay.FrontNotChargingSprite = s);
        tmLoad("ThighB_not_charging.png", s => TreadmillThighOverlay.BackNotChargingSprite = s);
        tmLoad("ThighF_charging.png", s => TreadmillThighOverlay.FrontChargingSprite = s);
        tmLoad("ThighB_charging.png", s => TreadmillThighOverlay.BackChargingSprite = s);
        Log.LogInfo($"treadmill sprites: front(idle={TreadmillThighOverlay.FrontNotChargingTex!=null} charge={TreadmillThighOverlay.FrontChargingTex!=null}) back(idle={TreadmillThighOverlay.BackNotChargingTex!=null} charge={TreadmillThighOverlay.BackChargingTex!=null})");

        // Implant tool icon
        string toolIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "implant_tool.png");
        // Loaded at 100 ppu: a 100 px image spans one world unit, where at 13 ppu it would span
        // about 7.7.
        if (File.Exists(toolIconPath))
            Sprites.Add("augment_implant_tool", LoadItemIcon(Path.Combine("augments", "implant_tool.png"), 100));
        else if (GrapplingHookHotbarIcon != null)
            Sprites.Add("augment_implant_tool", GrapplingHookHotbarIcon); // placeholder icon until art
        else Log.LogInfo("icon not found for augment_implant_tool: " + toolIconPath);

        // Bio implant overlays and wound-view sprites (limb_implanted/).
        string tbBase = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "limb_implanted");
        // Bio implant overlays load at 13 ppu, while the wound-view sprites further down use 8.
        string tbFUp = Path.Combine(tbBase, "experimentUpArmF.png");
        if (File.Exists(tbFUp)) BioImplantOverlay.UpArmFSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "experimentUpArmF.png"), 13);
        string tbBUp = Path.Combine(tbBase, "experimentUpArmB.png");
        if (File.Exists(tbBUp)) BioImplantOverlay.UpArmBSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "experimentUpArmB.png"), 13);
        string tbFTh = Path.Combine(tbBase, "experimentThigh.png");
        if (File.Exists(tbFTh)) BioImplantOverlay.ThighFSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "experimentThigh.png"), 13);
        string tbBTh = Path.Combine(tbBase, "experimentThighB.png");
        if (File.Exists(tbBTh)) BioImplantOverlay.ThighBSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "experimentThighB.png"), 13);
        Log.LogInfo($"bio implant overlay sprites: UpArmF={BioImplantOverlay.UpArmFTex!=null} UpArmB={BioImplantOverlay.UpArmBTex!=null} ThighF={BioImplantOverlay.ThighFTex!=null} ThighB={BioImplantOverlay.ThighBTex!=null}");
        // Wound-view sprites come in plain and augmented variants for the mid arm and the thigh,
        // each optional.
        string tbArm = Path.Combine(tbBase, "armMiddle.png");
        if (File.Exists(tbArm)) BioImplantWoundView.ArmSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "armMiddle.png"), 8);
        string tbThigh = Path.Combine(tbBase, "thighMiddle.png");
        if (File.Exists(tbThigh)) BioImplantWoundView.ThighSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "thighMiddle.png"), 8);
        string tbArmAug = Path.Combine(tbBase, "armMiddle_augmented.png");
        if (File.Exists(tbArmAug)) BioImplantWoundView.ArmAugmentedSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "armMiddle_augmented.png"), 8);
        string tbThighAug = Path.Combine(tbBase, "thighMiddleAugmented.png");
        if (File.Exists(tbThighAug)) BioImplantWoundView.ThighAugmentedSprite = LoadItemIcon(Path.Combine("augments", "limb_implanted", "thighMiddleAugmented.png"), 8);
        Log.LogInfo($"bio implant wound-view sprites: arm={BioImplantWoundView.ArmSprite!=null} thigh={BioImplantWoundView.ThighSprite!=null} armAug={BioImplantWoundView.ArmAugmentedSprite!=null} thighAug={BioImplantWoundView.ThighAugmentedSprite!=null}");

        // Torso sprite from limb_implanted/ at 8 ppu, or null when the file is absent.
        Sprite TorsoWoundSprite(string file) {
            string path = Path.Combine(tbBase, file);
            // Unlike the if-guarded loads elsewhere, this returns null for a missing file and the
            // caller assigns that null, so a field set earlier would be cleared.
            return File.Exists(path) ? LoadItemIcon(Path.Combine("augments", "limb_implanted", file), 8) : null;
        }

        // Torso wound-view overlays — one PNG per slot count and filled count. Absent file → its
        // field stays null.
        TorsoWoundView.S1_0 = TorsoWoundSprite("thorax.png");
        // Field names read S{slots}_{filled}: S2_1 takes thorax_2_augmented_1.png, the two-slot
        // torso with one slot filled. The summary log checks only the empty variants.
        TorsoWoundView.S1_1 = TorsoWoundSprite("thorax_augmented.png");
        TorsoWoundView.S2_0 = TorsoWoundSprite("thorax_2.png");
        TorsoWoundView.S2_1 = TorsoWoundSprite("thorax_2_augmented_1.png");
        TorsoWoundView.S2_2 = TorsoWoundSprite("thorax_2_augmented_2.png");
        TorsoWoundView.S3_0 = TorsoWoundSprite("thorax_3.png");
        TorsoWoundView.S3_1 = TorsoWoundSprite("thorax_3_augmented_1.png");
        TorsoWoundView.S3_2 = TorsoWoundSprite("thorax_3_augmented_2.png");
        TorsoWoundView.S3_3 = TorsoWoundSprite("thorax_3_augmented_3.png");
        Log.LogInfo($"torso wound-view sprites: 1slot={TorsoWoundView.S1_0!=null} 2slot={TorsoWoundView.S2_0!=null} 3slot={TorsoWoundView.S3_0!=null}");

        // In-world torso overlays: torso_1 for slot 1, torso_23 for slots 2/3.
        TorsoInWorldOverlay.Torso1Sprite = TorsoWoundSprite("torso_1.png");
        // Both torso base overlays go through the same helper, so either can end up null.
        TorsoInWorldOverlay.Torso23Sprite = TorsoWoundSprite("torso_23.png");

        // RTG augment: active/inactive torso overlays, icons item.png = augment_rtg,
        // broken_item.png = rtg_damaged, and wound_ui/rtg*.png for the wound view.
        string rtgDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "RTG");
        // In-world RTG overlays load at 13 ppu, while the wound-view variants load at 8.
        if (File.Exists(Path.Combine(rtgDir, "Torso_RTG_ACTIVE.png")))
            TorsoInWorldOverlay.RtgActiveSprite = LoadItemIcon(Path.Combine("augments", "RTG", "Torso_RTG_ACTIVE.png"), 13);
        if (File.Exists(Path.Combine(rtgDir, "Torso_RTG_INACTIVE.png")))
            TorsoInWorldOverlay.RtgInactiveSprite = LoadItemIcon(Path.Combine("augments", "RTG", "Torso_RTG_INACTIVE.png"), 13);
        // RTG icons use the dictionary indexer rather than Add, so running these lines again
        // overwrites instead of throwing.
        if (File.Exists(Path.Combine(rtgDir, "item.png")))
            Sprites["augment_rtg"] = LoadItemIcon(Path.Combine("augments", "RTG", "item.png"), 13);
        if (File.Exists(Path.Combine(rtgDir, "broken_item.png")))
            Sprites["rtg_damaged"] = LoadItemIcon(Path.Combine("augments", "RTG", "broken_item.png"), 13);
        if (File.Exists(Path.Combine(rtgDir, "wound_ui", "rtg.png")))
            TorsoWoundView.RtgWound = LoadItemIcon(Path.Combine("augments", "RTG", "wound_ui", "rtg.png"), 8);
        if (File.Exists(Path.Combine(rtgDir, "wound_ui", "rtg_active.png")))
            TorsoWoundView.RtgWoundActive = LoadItemIcon(Path.Combine("augments", "RTG", "wound_ui", "rtg_active.png"), 8);
        RtgLoopSound.Register(pluginDir);
        // icon reports whether augment_rtg reached Sprites; it has no fallback, so a missing
        // item.png leaves the RTG slot without an icon.
        Log.LogInfo($"RTG assets: base1={TorsoInWorldOverlay.Torso1Tex!=null} base23={TorsoInWorldOverlay.Torso23Tex!=null} active={TorsoInWorldOverlay.RtgActiveTex!=null} inactive={TorsoInWorldOverlay.RtgInactiveTex!=null} icon={Sprites.ContainsKey("augment_rtg")}");

        // Ballistic Protection: icon and shine-line overlay.
        string balDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "Ballistic Protection");
        // Ballistic, regen and TS icons have no fallback; a missing item.png leaves the key absent
        // and their hotbar slots get a null icon.
        if (File.Exists(Path.Combine(balDir, "item.png")))
            Sprites["augment_ballistic"] = LoadItemIcon(Path.Combine("augments", "Ballistic Protection", "item.png"), 13);
        // The shine line loads at 24 ppu, unlike the other ballistic assets.
        if (File.Exists(Path.Combine(balDir, "shine_line.png")))
            BallisticOverlay.AuthoredLine = LoadItemIcon(Path.Combine("augments", "Ballistic Protection", "shine_line.png"), 24);
        // SFX on/off/hit.
        AugmentSfx.Register("ballistic_on", pluginDir, "Ballistic Protection", "turn_on");
        // The off sound is the treadmill's off file, shared with regen_off and ts_off.
        AugmentSfx.Register("ballistic_off", pluginDir, "augment_treadmill", "off");
        AugmentSfx.Register("ballistic_hit", pluginDir, "Ballistic Protection", "hit");
        BallisticLoopSound.Register(pluginDir);
        Log.LogInfo($"Ballistic assets: icon={Sprites.ContainsKey("augment_ballistic")} shineLine={BallisticOverlay.AuthoredLine != null}");
        // Regeneration: icon only.
        string regDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "augment_recovery");
        if (File.Exists(Path.Combine(regDir, "item.png")))
            Sprites["augment_regen"] = LoadItemIcon(Path.Combine("augments", "augment_recovery", "item.png"), 13);
        // SFX — activate/deactivate only.
        AugmentSfx.Register("regen_on", pluginDir, "augment_recovery", "turn_on");
        // Regeneration's off sound also comes from the treadmill folder.
        AugmentSfx.Register("regen_off", pluginDir, "augment_treadmill", "off");
        RegenLoopSound.Register(pluginDir);
        RegenStatusSprite.Init(pluginDir);
        Log.LogInfo($"Regen assets: icon={Sprites.ContainsKey("augment_regen")}");
        // Temperature Stabiliser: optional icon.
        string tsDir = Path.Combine(ProstheticLimb.SpritesFolder, "augments", "Temperature Stabiliser");
        if (File.Exists(Path.Combine(tsDir, "item.png")))
            Sprites["augment_ts"] = LoadItemIcon(Path.Combine("augments", "Temperature Stabiliser", "item.png"), 13);
        AugmentSfx.Register("ts_on", pluginDir, "Temperature Stabiliser", "turn_on");
        // The TS off sound reuses the treadmill off file as well.
        AugmentSfx.Register("ts_off", pluginDir, "augment_treadmill", "off");
        TsLoopSound.Register(pluginDir);
        Log.LogInfo($"TS assets: icon={Sprites.ContainsKey("augment_ts")}");

        // Hotbar slots.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "eye_flashlight",
            icon = Sprites.TryGetValue("prosthetic_eye", out Sprite flEyeIcon) ? flEyeIcon : null,
            isPresent = body => body.limbs != null && body.limbs.Length > 0
                && body.limbs[0]?.GetComponent<ProstheticEye>()?.SocketsInstalled > 0,
            activate = body => { var e = (body.limbs != null && body.limbs.Length > 0) ? body.limbs[0]?.GetComponent<ProstheticEye>() : null; e?.ToggleFlashlight(); },
            isActive = body => { var e = (body.limbs != null && body.limbs.Length > 0) ? body.limbs[0]?.GetComponent<ProstheticEye>() : null; return e != null && e.flashlightMode; }
        });
        // isPresent always returns false, so this slot acts only through onEject. Ejecting takes 5
        // brain health, floored at 0, and adds 15 pain to limbs[0], capped at 100. Example:
        // brainHealth 3 becomes 0, pain 92 becomes 100.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_crackedpainmod",
            icon = null,              // missing-icon sprite until art lands
            isPresent = body => false, // never auto-populates
            safeRemove = false,
            onEject = body => {
                body.brainHealth = Mathf.Max(0f, body.brainHealth - 5f);
                GallanixMPBridge.RouteBodyFx(body, 1);
                // body.limbs[0] can be null; guard the dereference.
                if (body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null)
                    body.limbs[0].pain = Mathf.Min(body.limbs[0].pain + 15f, 100f);
            }
        });
        // Present only while the body's BrainChip lists the mod; a missing body or chip yields
        // null, which ?? turns into false. isActive is constant false, so the slot never reports
        // an active state.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_adrenalinesurge",
            icon = Sprites.TryGetValue("neuromod_adrenalinesurge", out Sprite adrenalineIcon) ? adrenalineIcon : null,
            isPresent = body => body?.GetComponent<BrainChip>()?.HasMod("neuromod_adrenalinesurge") ?? false,
            activate = body => AdrenalineSurgeMod.Activate(body),
            isActive = body => false,
            safeRemove = false,
            onEject = body => AdrenalineSurgeMod.OnEject(body)
        });
        // Lock-in is the only slot registered with allowWhenIncapacitated; it also keeps its place
        // when incapacitated, and its active state comes from LockinMod.IsHolding.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_lockin",
            icon = Sprites.TryGetValue("neuromod_lockin", out Sprite lockIcon) ? lockIcon : null,
            isPresent = body => body?.GetComponent<BrainChip>()?.HasMod("neuromod_lockin") ?? false,
            activate = body => LockinMod.Activate(body),
            isActive = body => LockinMod.IsHolding(body),
            safeRemove = false,
            onEject = body => LockinMod.OnEject(body),
            allowWhenIncapacitated = true,
            keepWhenIncapacitated = true
        });
        // Same brain-chip presence test as adrenaline; activation and ejection go to
        // SonicScreamerMod, and isActive is constant false.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_sonicscreamer",
            icon = Sprites.TryGetValue("neuromod_sonicscreamer", out Sprite sonicIcon) ? sonicIcon : null,
            isPresent = body => body?.GetComponent<BrainChip>()?.HasMod("neuromod_sonicscreamer") ?? false,
            activate = body => SonicScreamerMod.Activate(body),
            isActive = body => false,
            safeRemove = false,
            onEject = body => SonicScreamerMod.OnEject(body)
        });
        // The scanning chip is the only slot with safeRemove true, and it registers no onEject.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_scanningchip",
            icon = Sprites.TryGetValue("neuromod_scanningchip", out Sprite scanningChipIcon) ? scanningChipIcon : null,
            isPresent = body => body?.GetComponent<BrainChip>()?.HasMod("neuromod_scanningchip") ?? false,
            activate = body => {
                if (body == null) return;

                BrainChip chip = body.GetComponent<BrainChip>();
                // activate rechecks body, chip and mod itself, so a press without a chip or
                // without the mod does nothing.
                if (chip == null || !chip.HasMod("neuromod_scanningchip")) return;

                // The watcher is added on first use and reused afterwards; TryStart decides
                // whether a scan begins, and isActive reads its IsScanning.
                ScanningChipWatcher watcher = body.GetComponent<ScanningChipWatcher>() ?? body.gameObject.AddComponent<ScanningChipWatcher>();
                watcher.TryStart();
            },
            isActive = body => body != null && body.GetComponent<ScanningChipWatcher>()?.IsScanning == true,
            safeRemove = true
        });
        // Toggles a SandivistianWatcher already on the body; without one, activate does nothing
        // and isActive reports false.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "neuromod_sandivistian",
            icon = Sprites.TryGetValue("neuromod_sandivistian", out Sprite sandivistianIcon) ? sandivistianIcon : null,
            isPresent = body => body?.GetComponent<BrainChip>()?.HasMod("neuromod_sandivistian") ?? false,
            activate = body => body?.GetComponent<SandivistianWatcher>()?.Toggle(),
            isActive = body => body != null && body.GetComponent<SandivistianWatcher>()?.IsActive == true,
            safeRemove = false,
            onEject = body => {
            // Ejection tears down in order: the chip's GameObject, then the Chip reference, then
            // the watcher component; null-conditionals cover a body with no watcher or no chip.
            var watcher = (body)?.GetComponent<SandivistianWatcher>();
            if (watcher != null) {
                if (watcher.Chip?.gameObject != null) UnityEngine.Object.Destroy(watcher.Chip.gameObject);
                watcher.Chip = null;
                UnityEngine.Object.Destroy(watcher);
            }
            // The effect routing runs before the body null check; the vomit call runs only for a
            // non-null body with a non-null vomiter.
            GallanixMPBridge.RouteBodyFx(body, 1);
            if (body == null) return;
            body.vomiter?.Vomit();
        }        
        });
        // Returns the first limb, in body.limbs order, on the given chain that carries modId as a
        // prosthetic mod or as a bio augment; on a single limb the prosthetic component is checked
        // first. An unrooted chain returns null without scanning. Example: the hook on a
        // prosthetic in armF returns that limb.
        System.Func<Body, string, string, Limb> findAugmentHost = (body, chainId, modId) => {
            if (body?.limbs == null) return null;
            if (!LimbChainUtil.IsChainRooted(body, chainId)) return null;

            foreach (var limb in body.limbs) {
                if (limb == null) continue;
                if (LimbChainUtil.GetChainId(limb) != chainId) continue;

                var prosthetic = limb.GetComponent<ProstheticLimb>();
                if (prosthetic != null && prosthetic.HasMod(modId)) return limb;

                var bio = limb.GetComponent<BioAugmentSlot>();
                if (bio != null && bio.HasAugment(modId)) return limb;
            }

            return null;
        };
        // Presence is just a non-null host from the lookup above, so presence and activation
        // always agree on the limb.
        System.Func<Body, string, bool> ghPresent = (body, chainId) =>
            findAugmentHost(body, chainId, "grapplinghook") != null;
        // armF maps to the R label and armB to L; the two slots share one icon and differ only in
        // chain id and label.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "grapplinghook",
            icon = GrapplingHookHotbarIcon,
            isPresent = body => ghPresent(body, "armF"),
            activate = body => {
                // The host is looked up fresh on every press and every active check, so the result
                // follows the body's current limbs; the body's GrapplingHookArm component does the
                // deploying for that host.
                var host = findAugmentHost(body, "armF", "grapplinghook");
                if (host != null) body?.GetComponent<GrapplingHookArm>()?.ToggleDeploy(host);
            },
            isActive = body => {
                var host = findAugmentHost(body, "armF", "grapplinghook");
                return host != null && (body?.GetComponent<GrapplingHookArm>()?.IsDeployedFor(host) == true);
            },
            sideLabel = "R"
        });
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "grapplinghook2",
            icon = GrapplingHookHotbarIcon,
            isPresent = body => ghPresent(body, "armB"),
            activate = body => {
                var host = findAugmentHost(body, "armB", "grapplinghook");
                if (host != null) body?.GetComponent<GrapplingHookArm>()?.ToggleDeploy(host);
            },
            isActive = body => {
                var host = findAugmentHost(body, "armB", "grapplinghook");
                return host != null && (body?.GetComponent<GrapplingHookArm>()?.IsDeployedFor(host) == true);
            },
            sideLabel = "L"
        });
        // Same chain walk as findAugmentHost with the mod fixed to the power grip, answering only
        // yes or no.
        System.Func<Body, string, bool> pgPresent = (body, chainId) => {
            if (body?.limbs == null) return false;
            if (!LimbChainUtil.IsChainRooted(body, chainId)) return false;

            foreach (var limb in body.limbs) {
                if (limb == null) continue;
                if (LimbChainUtil.GetChainId(limb) != chainId) continue;

                var prosthetic = limb.GetComponent<ProstheticLimb>();
                if (prosthetic != null && prosthetic.HasMod("augment_powergrip")) return true;

                var bio = limb.GetComponent<BioAugmentSlot>();
                if (bio != null && bio.HasAugment("augment_powergrip")) return true;
            }

            return false;
        };

        // True as soon as any limb on the rooted chain reports its grip on, checking a prosthetic
        // before a bio slot.
        System.Func<Body, string, bool> pgOn = (body, chainId) => {
            if (body?.limbs == null) return false;
            if (!LimbChainUtil.IsChainRooted(body, chainId)) return false;

            foreach (var limb in body.limbs) {
                if (limb == null) continue;
                if (LimbChainUtil.GetChainId(limb) != chainId) continue;

                var prosthetic = limb.GetComponent<ProstheticLimb>();
                if (prosthetic != null && prosthetic.IsPowergripOn()) return true;

                var bio = limb.GetComponent<BioAugmentSlot>();
                if (bio != null && bio.IsPowergripOn()) return true;
            }

            return false;
        };

        // Toggles only the first power grip found on the chain and then stops. Turning on a grip
        // that IsPowergripPowered rejects returns at once, with no sound and no sync; turning off
        // never checks power.
        System.Action<Body, string> pgToggle = (body, chainId) => {
            if (body?.limbs == null) return;
            if (!LimbChainUtil.IsChainRooted(body, chainId)) return;

            foreach (var limb in body.limbs) {
                if (limb == null) continue;
                if (LimbChainUtil.GetChainId(limb) != chainId) continue;

                var prosthetic = limb.GetComponent<ProstheticLimb>();
                if (prosthetic != null && prosthetic.HasMod("augment_powergrip")) {
                    int slot = prosthetic.FindModSlot("augment_powergrip");
                    // A mod with no slot index is skipped and the search continues down the chain.
                    if (slot < 0) continue;

                    // Example: slot active, so next is false; the slot is set inactive, the off
                    // sound plays and false is synced.
                    bool next = !prosthetic.GetModActive(slot);
                    if (next && !prosthetic.IsPowergripPowered()) return;

                    prosthetic.SetModActive(slot, next);
                    AugmentSfx.Play(next ? "powergrip_on" : "powergrip_off");

                    // GallanixEnabled is read when the button is pressed, not when the slot is
                    // registered. It only becomes true at the very end of Awake.
                    if (GallanixEnabled) {
                        // Sync sends the limb's index in body.limbs; a limb not found gives -1 and
                        // nothing is sent.
                        int limbIndex = System.Array.IndexOf(body.limbs, limb);
                        if (limbIndex >= 0) GallanixMPBridge.SendFwActive(body, limbIndex, next);
                    }

                    break;
                }

                // A prosthetic limb without the grip is skipped before any bio lookup, so bio
                // augments are checked only on limbs without a ProstheticLimb.
                if (prosthetic != null) continue;

                var bio = limb.GetComponent<BioAugmentSlot>();
                if (bio == null || !bio.HasAugment("augment_powergrip")) continue;

                // Bio slots carry a single modActive flag instead of per-slot flags, so the toggle
                // flips that flag directly.
                bool bioNext = !bio.modActive;
                if (bioNext && !bio.IsPowergripPowered()) return;

                bio.modActive = bioNext;
                AugmentSfx.Play(bioNext ? "powergrip_on" : "powergrip_off");

                if (GallanixEnabled) {
                    int limbIndex = System.Array.IndexOf(body.limbs, limb);
                    // Bio changes sync the whole slot state: mod id, condition, battery type and
                    // max, and the new active flag.
                    if (limbIndex >= 0) GallanixMPBridge.SendBioSlot(body, limbIndex, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
                }

                break;
            }
        };

        // Both grip slots keep their place when incapacitated, and their R and L labels follow the
        // grappling-hook pair.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_powergrip",
            icon = Sprites.TryGetValue("augment_powergrip", out Sprite pgIcon) ? pgIcon : null,
            isPresent = body => pgPresent(body, "armF"),
            activate = body => pgToggle(body, "armF"),
            isActive = body => pgOn(body, "armF"),
            keepWhenIncapacitated = true,
            sideLabel = "R"
        });
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_powergrip2",
            icon = Sprites.TryGetValue("augment_powergrip", out Sprite pgIcon2) ? pgIcon2 : null,
            isPresent = body => pgPresent(body, "armB"),
            activate = body => pgToggle(body, "armB"),
            isActive = body => pgOn(body, "armB"),
            keepWhenIncapacitated = true,
            sideLabel = "L"
        });

        // Powersteps: one toggle for every leg carrying the augment.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_powersteps",
            icon = Sprites.TryGetValue("augment_powersteps", out Sprite psIcon) ? psIcon : null,
            isPresent = body => AugmentLookup.LegsWithAugment(body, "augment_powersteps").Any(h => h.IsValid),
            activate = body => {
                if (body == null) return;
                // One press drives every leg to the same state: if any leg is on, all go off; only
                // when none is on do they all try to turn on. Example: left on, right off gives
                // next false; left turns off, right is skipped as already off, changed becomes
                // true and the off sound plays.
                bool wasOn = AugmentLookup.LegsWithAugment(body, "augment_powersteps").Any(h => h.IsPowerstepsOn());
                bool next = !wasOn;

                bool changed = false;
                // Unlike the power-grip toggle, an unpowered leg is skipped instead of aborting,
                // so powered legs still turn on.
                foreach (var handle in AugmentLookup.LegsWithAugment(body, "augment_powersteps")) {
                    // Turning on needs power; shutting down is always allowed.
                    if (next && !handle.IsPowerstepsPowered()) continue;

                    if (handle.prosthetic != null) {
                        int slot = handle.prosthetic.FindModSlot("augment_powersteps");
                        // Legs already in the target state are skipped, so they neither resync nor
                        // count as changed.
                        if (slot < 0 || handle.prosthetic.GetModActive(slot) == next) continue;

                        handle.prosthetic.SetModActive(slot, next);
                        changed = true;

                        if (GallanixEnabled) {
                            // The index synced is that of the handle's rootLimb in body.limbs.
                            int limbIndex = System.Array.IndexOf(body.limbs, handle.rootLimb);
                            if (limbIndex >= 0) GallanixMPBridge.SendPsActive(body, limbIndex, next);
                        }
                    } else if (handle.bio != null) {
                        if (handle.bio.modActive == next) continue;

                        handle.bio.modActive = next;
                        changed = true;

                        if (GallanixEnabled) {
                            int limbIndex = System.Array.IndexOf(body.limbs, handle.rootLimb);
                            if (limbIndex >= 0) GallanixMPBridge.SendBioSlot(body, limbIndex, true, handle.bio.modId, handle.bio.condition, handle.bio.batteryType, handle.bio.batteryMax, handle.bio.modActive);
                        }
                    }
                }

                // Powersteps reuse the power-grip sounds, played once per press and only when some
                // leg changed, so pressing on with every leg unpowered is silent.
                if (changed) AugmentSfx.Play(next ? "powergrip_on" : "powergrip_off");
            },
            isActive = body => AugmentLookup.LegsWithAugment(body, "augment_powersteps").Any(h => h.IsPowerstepsOn()),
            keepWhenIncapacitated = true
        });

        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_treadmill",
            icon = Sprites.TryGetValue("augment_treadmill", out Sprite tmIcon) ? tmIcon : null,
            isPresent = body => {
                return AugmentLookup.LegsWithAugment(body, "augment_treadmill").Any(h => h.IsValid);
            },
            activate = body => {
                if (body == null) return;
                // Same all-legs-follow-any rule as powersteps: any treadmill on means the press
                // turns them all off.
                bool wasOn = AugmentLookup.LegsWithAugment(body, "augment_treadmill").Any(h => h.IsTreadmillOn());
                bool next = !wasOn;

                bool changed = false;
                // Turning on is gated by IsTreadmillActivatable rather than a plain powered check;
                // unpowered legs are skipped, not aborted.
                foreach (var handle in AugmentLookup.LegsWithAugment(body, "augment_treadmill")) {
                    // Turning on needs real power; shutting down is allowed even on a dead cell.
                    if (next && !handle.IsTreadmillActivatable()) continue;

                    if (handle.prosthetic != null) {
                        int slot = handle.prosthetic.FindModSlot("augment_treadmill");
                        if (slot < 0 || handle.prosthetic.GetModActive(slot) == next) continue;

                        handle.prosthetic.SetModActive(slot, next);
                        changed = true;

                        if (GallanixEnabled) {
                            int limbIndex = System.Array.IndexOf(body.limbs, handle.rootLimb);
                            if (limbIndex >= 0) GallanixMPBridge.SendTmActive(body, limbIndex, next);
                        }
                    } else if (handle.bio != null) {
                        if (handle.bio.modActive == next) continue;

                        handle.bio.modActive = next;
                        changed = true;

                        if (GallanixEnabled) {
                            int limbIndex = System.Array.IndexOf(body.limbs, handle.rootLimb);
                            if (limbIndex >= 0) GallanixMPBridge.SendBioSlot(body, limbIndex, true, handle.bio.modId, handle.bio.condition, handle.bio.batteryType, handle.bio.batteryMax, handle.bio.modActive);
                        }
                    }
                }

                // The treadmill plays its own on and off sounds, once per press and only after a
                // change.
                if (changed) AugmentSfx.Play(next ? "treadmill_on" : "treadmill_off");
            },
            isActive = body => AugmentLookup.LegsWithAugment(body, "augment_treadmill").Any(h => h.IsTreadmillOn()),
            keepWhenIncapacitated = true
        });

        // Torso augments — RTG, Ballistic Protection, Regeneration, Temperature Stabiliser.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_rtg",
            icon = Sprites.TryGetValue("augment_rtg", out Sprite rtgIcon) ? rtgIcon : null,
            isPresent = body => TorsoAugmentOps.Get(body)?.HasAug("augment_rtg") ?? false,
            activate = body => RtgRules.Toggle(body),
            isActive = body => RtgRules.IsActive(body),
            keepWhenIncapacitated = true
        });
        // Torso slots test TorsoAugmentOps.Get(body), where a null result counts as not present;
        // toggling and active state are handled entirely by each rules class.
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_ballistic",
            icon = Sprites.TryGetValue("augment_ballistic", out Sprite ballIcon) ? ballIcon : null,
            isPresent = body => TorsoAugmentOps.Get(body)?.HasAug("augment_ballistic") ?? false,
            activate = body => BallisticRules.Toggle(body),
            isActive = body => BallisticRules.IsActive(body),
            keepWhenIncapacitated = true
        });
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_regen",
            icon = Sprites.TryGetValue("augment_regen", out Sprite regenIcon) ? regenIcon : null,
            isPresent = body => TorsoAugmentOps.Get(body)?.HasAug("augment_regen") ?? false,
            activate = body => RegenRules.Toggle(body),
            isActive = body => RegenRules.IsActive(body),
            keepWhenIncapacitated = true
        });
        CyberneticsHotbar.Register(new CyberneticsHotbar.SlotDef {
            id = "augment_ts",
            icon = Sprites.TryGetValue("augment_ts", out Sprite tsIcon) ? tsIcon : null,
            isPresent = body => TorsoAugmentOps.Get(body)?.HasAug("augment_ts") ?? false,
            activate = body => TsRules.Toggle(body),
            isActive = body => TsRules.IsActive(body),
            keepWhenIncapacitated = true
        });

        // Tool item icons
        string bsPath = Path.Combine(ProstheticLimb.SpritesFolder, "tools", "bonesaw.png");
        // Saw pivots sit 10% in from the left edge at mid height: on a 40 px wide image, 4 px from
        // the left.
        if (File.Exists(bsPath))
            Sprites.Add("bonesaw", LoadItemIcon(Path.Combine("tools", "bonesaw.png"), 13, pivot: new Vector2(0.1f, 0.5f)));
        else Log.LogInfo("icon not found for bonesaw: " + bsPath);

        string msPath = Path.Combine(ProstheticLimb.SpritesFolder, "tools", "makeshiftbonesaw.png");
        if (File.Exists(msPath))
            Sprites.Add("makeshiftbonesaw", LoadItemIcon(Path.Combine("tools", "makeshiftbonesaw.png"), 13, pivot: new Vector2(0.1f, 0.5f)));
        else Log.LogInfo("icon not found for makeshiftbonesaw: " + msPath);

        string fkPath = Path.Combine(ProstheticLimb.SpritesFolder, "tools", "plasticfork.png");
        // The fork loads at 16 ppu with the default centred pivot.
        if (File.Exists(fkPath))
            Sprites.Add("plasticfork", LoadItemIcon(Path.Combine("tools", "plasticfork.png"), 16));
        else Log.LogInfo("icon not found for plasticfork: " + fkPath);

        // Welding goggles (tools/welding_goggles/): item icon and the worn head overlay.
        string wgIconPath = Path.Combine(ProstheticLimb.SpritesFolder, "tools", "welding_goggles", "item.png");
        // One Sprite object is shared by the dictionary entry and the goggles visual.
        if (File.Exists(wgIconPath)) {
            Sprite weldGoggleIcon = LoadItemIcon(Path.Combine("tools", "welding_goggles", "item.png"), 13);
            Sprites.Add("welding_goggles", weldGoggleIcon);
            WeldingGogglesVisual.IconSprite = weldGoggleIcon;
        }
        else Log.LogInfo("icon not found for welding_goggles: " + wgIconPath);
        string wgOverlayPath = Path.Combine(ProstheticLimb.SpritesFolder, "tools", "welding_goggles", "experimentHead.png");
        // The worn overlay loads at 8 ppu with an explicit centre pivot, the same as
        // LoadItemIcon's default.
        if (File.Exists(wgOverlayPath))
            WeldingGogglesVisual.WornSprite = LoadItemIcon(Path.Combine("tools", "welding_goggles", "experimentHead.png"), 8, pivot: new Vector2(0.5f, 0.5f));
        else Log.LogInfo("worn overlay not found for welding_goggles: " + wgOverlayPath);

        // Locale keys follow runset plus the setting name, with dsc appended for the description,
        // and are registered under the other category.
        CUCoreLib.Registries.LocaleRegistry.Register("other", "runsetdisablebrainmods", "Disable Brain Mods");
        CUCoreLib.Registries.LocaleRegistry.Register("other", "runsetdisablebrainmodsdsc", "No neuromods or neuromod crates spawn this run, and traders won't stock neuromods.");

        // Recipes and console commands register after every icon above has been loaded.
        ProstheticsRecipesPatch.RegisterAll();
        ProstheticsConsoleCommandPatch.RegisterAll();

        // Multiplayer sync is enabled only when the mod is installed, not user-disabled,
        // and its protocol handshake succeeds.
        GallanixEnabled = GallanixInstalled && !GallanixUserDisabled
                      && GallanixMPBridge.TryInit();
        // && short-circuits, so TryInit runs only when the mod is installed and not user-disabled;
        // a failed handshake leaves sync off and logs nothing here.
        if (GallanixEnabled) Log.LogInfo("GallanixMP detected  - prosthetic sync enabled");
    }

    // Load an item icon through a material kind's sprite folder, falling back to the
    // prosthetics/ root.
    private static Sprite LoadKindItemIcon(string kindId, string filename, int ppu)
    {
        // The kind is looked up on each call. Example: wood with item_arm.png at 13 tries
        // prosthetics/wood/item_arm.png, then prosthetics/item_arm.png.
        ProstheticKind kind = ProstheticKinds.Get(kindId);
        if (!string.IsNullOrEmpty(kind.spriteSubfolder)) {
            string kindPath = Path.Combine(ProstheticLimb.SpritesFolder, kind.spriteSubfolder, filename);
            if (File.Exists(kindPath))
                return LoadItemIcon(Path.Combine(kind.spriteSubfolder, filename), ppu);
        }
        // The root file is loaded without an existence check, so it must exist whenever the kind
        // file does not.
        return LoadItemIcon(filename, ppu);
    }

    // Register a kind-subfolder icon under an output item id, falling back to the root.
    private static void TryRegisterKindIcon(string itemId, string kindId, string filename, int ppu)
    {
        // Unlike LoadKindItemIcon, both paths are checked, and nothing is added when neither
        // exists. kindPath is null for a kind with no subfolder, and the log then shows an empty
        // first path.
        ProstheticKind kind = ProstheticKinds.Get(kindId);
        string kindPath = !string.IsNullOrEmpty(kind.spriteSubfolder) ? Path.Combine(ProstheticLimb.SpritesFolder, kind.spriteSubfolder, filename) : null;
        string rootPath = Path.Combine(ProstheticLimb.SpritesFolder, filename);
        if (kindPath != null && File.Exists(kindPath))
            Sprites.Add(itemId, LoadItemIcon(Path.Combine(kind.spriteSubfolder, filename), ppu));
        else if (File.Exists(rootPath))
            Sprites.Add(itemId, LoadItemIcon(filename, ppu));
        else
            Log.LogInfo("icon not found for " + itemId + ": looked at " + kindPath + " and " + rootPath);
    }

    // Load an item icon as a Sprite (default centered pivot).
    private static Sprite LoadItemIcon(string filename, int ppu, Vector2? pivot = null)
    {
        // Reads the file with no existence check; File.ReadAllBytes throws on a missing file,
        // which is why callers test File.Exists first.
        string spritePath = Path.Combine(ProstheticLimb.SpritesFolder, filename);
        // The 2x2 size is only initial; LoadImage replaces it with the decoded image's dimensions,
        // so the Rect below spans the whole picture.
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(spritePath));
        // Point filtering applies to the texture itself, so every sprite made from it shares the
        // setting.
        tex.filterMode = FilterMode.Point; // keeps pixel art crisp
        Vector2 anchor = pivot ?? new Vector2(0.5f, 0.5f);
        // ppu sets world size: a 26 px icon at 26 ppu spans one unit, and at 13 ppu it spans two.
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), anchor, ppu);
    }
}
