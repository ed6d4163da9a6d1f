/*
 * After the game's Item.SetupItems builds its item table, this Harmony postfix makes sure the
 * cybernetics UI object exists, changes a few vanilla items, and registers the mod's prosthetics,
 * augments, neuromods and surgical tools through ItemRegistry. Each item is an ItemInfo template:
 * Describe fills in its localized text, and Register hands it to the registry and stores an
 * optional spawn handler. The use actions on these templates run later. Limb prostheticsgo through
 * ApplyProsthetic, an INT check and InstallProstheticAtRoot. Eyes fill sockets on a ProstheticEye
 * component, and neuromods install into a BrainChip through MakeMod. When GallanixEnabled is set,
 * installs are also sent through GallanixMPBridge, and the loot pool is rebuilt and filtered
 * before a registration count is logged.
 */
using System;
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

// ============================================================
//  Item registration (Harmony postfix on Item.SetupItems).
// ============================================================
[HarmonyPatch(typeof(Item), "SetupItems")]
public class ProstheticsSetupPatch
{
    // Diagnostic — incremented per successful ItemRegistry.Register call.
    private static int _registerCallCount;

    /// <summary>
    /// INT thresholds passed to PassesIntCheck: ApplyEyeProsthetic uses EyeInstallInt and the
    /// copper jaw path uses JawInstallInt. An operator whose INT reaches the value passes outright.
    /// Below it, the pass chance is INT / value * 0.4, so INT 7 against the eye's 11 passes about
    /// 25% of the time (7 / 11 * 0.4 ≈ 0.25).
    /// </summary>
    public const int EyeInstallInt = 11;
    public const int JawInstallInt = 7;
    public const int ImplantInstallInt = 5;

    /// <summary>
    /// When set, PassesIntCheck always passes.
    /// </summary>
    internal static bool SkipIntCheck;

    /// <summary>
    /// The icon is looked up in ProstheticsPlugin.Sprites at call time, so a sprite written into
    /// that table before this call is the one registered; an id with no entry registers with a null
    /// sprite. A throwing ItemRegistry.Register is logged and swallowed so the rest of Postfix
    /// keeps going, and _registerCallCount only rises when the call returns normally.
    /// </summary>
    private static void Register(string id, ItemInfo info,
        System.Action<GameObject, string> onSpawn = null)
    {
        ProstheticsPlugin.Sprites.TryGetValue(id, out Sprite sprite);
        try
        {
            ItemRegistry.Register(id, info, sprite: sprite);
            _registerCallCount++;
        }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"ItemRegistry.Register({id}) failed: {ex.GetType().Name}: {ex.Message}");
        }
        if (onSpawn != null)
        {
            // The handler is stored whether or not registration succeeded, keyed by item id, so a
            // later Register of the same id replaces it. The wrapper passes only the spawned
            // GameObject and a null string.
            ProstheticsPlugin._onSpawnHandlers[id] =
                go => onSpawn(go, null);
        }
    }

    /// <summary>
    /// Localized name and description, no rotting, optional tags, then tag setup.
    /// </summary>
    private static ItemInfo Describe(ItemInfo info, string nameKey, string descKey, string tags = null)
    {
        info.fullName = ModLocale.Get("main", nameKey);
        info.description = ModLocale.Get("main", descKey);
        info.rotSpeed = 0f;
        // Tags are set before SetTags so that call sees the new comma-separated list, e.g.
        // "tool,belttool,medicine" for the bonesaws. With tags null the template keeps the tags it
        // already had. The same instance is mutated and returned, which is why most callers ignore
        // the return value.
        if (tags != null) info.tags = tags;
        info.SetTags();
        return info;
    }

    /// <summary>
    /// As a postfix this runs after the vanilla SetupItems, so Item.GlobalItems already holds the
    /// vanilla entries looked up and changed below.
    /// </summary>
    private static void Postfix()
    {
        // Make sure the cybernetics UI (controller + hotbar) exists and survives scene loads.
        if (UnityEngine.Object.FindObjectOfType<CyberneticsUIController>() == null)
        {
            // The single root object carries both the controller and the hotbar. The
            // FindObjectOfType check stops a later run of this postfix from creating a second one,
            // because DontDestroyOnLoad keeps the first alive across scenes.
            var uiRoot = new GameObject("CyberneticsUIController");
            uiRoot.AddComponent<CyberneticsUIController>();
            uiRoot.AddComponent<CyberneticsHotbar>();
            UnityEngine.Object.DontDestroyOnLoad(uiRoot);
        }

        // Cleared on every run of this postfix, before any item below is registered.
        ProstheticsRepairSetup._done = false;

        // Rebuild the implant tool sprite with the bone-welding tool's pixels-per-unit
        // (pixel dimensions unchanged) so both render at the same scale.
        try
        {
            ProstheticsPlugin.Sprites.TryGetValue("augment_implant_tool", out Sprite implantSprite);
            if (implantSprite != null && implantSprite.texture != null)
            {
                var boneTool = Resources.Load<GameObject>("boneweldingtool");
                var boneSr = boneTool != null ? boneTool.GetComponentInChildren<SpriteRenderer>() : null;
                // A missing prefab, renderer or sprite leaves boneToolPpu at 0, and the check
                // below then skips the rebuild entirely.
                float boneToolPpu = (boneSr != null && boneSr.sprite != null)
                    ? boneSr.sprite.pixelsPerUnit : 0f;

                // Rebuilding is skipped when the two values already match, e.g. both 100. The new
                // sprite covers the whole texture with a centered pivot, and only pixels-per-unit
                // differs from the original.
                if (boneToolPpu > 0f && !Mathf.Approximately(boneToolPpu, implantSprite.pixelsPerUnit))
                {
                    Texture2D tex = implantSprite.texture;
                    var resized = Sprite.Create(tex,
                        new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), boneToolPpu);
                    // Both the sprite table and the registered icon need updating:
                    ProstheticsPlugin.Sprites["augment_implant_tool"] = resized;
                    // RegisteredItems is read by reflection as a non-generic IDictionary. If the
                    // implant tool is already registered from an earlier run, its stored icon is
                    // swapped here. Otherwise only the sprite table changes, and the Register call
                    // for augment_implant_tool later in this method picks the resized sprite up
                    // from that table.
                    var rim = AccessTools.Field(typeof(ItemRegistry), "RegisteredItems");
                    var regDict = rim?.GetValue(null) as System.Collections.IDictionary;
                    if (regDict != null && regDict.Contains("augment_implant_tool"))
                    {
                        var info = regDict["augment_implant_tool"] as CustomItemInfo;
                        if (info != null) info.Icon = resized;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any reflection or sprite error is logged as a warning, and item setup continues with
            // the original sprite.
            ProstheticsPlugin.Log?.LogWarning($"implant_tool ppu match failed: {ex.Message}");
        }

        // Runs before the Describe calls below, which read every name and description through
        // ModLocale.Get.
        ModLocale.ApplyToGame();

        // Ripped dressing can be used on the body to dry it off.
        if (Item.GlobalItems.TryGetValue("rippeddressing", out ItemInfo rd))
        {
            rd.usable = true;
            rd.useAction = (body, item) =>
            {
                // Each use removes 25 wetness, floored at 0, so wetness 60 becomes 35 and wetness
                // 10 becomes 0. Each use also costs the dressing 0.1 condition.
                body.wetness = Mathf.Max(0f, body.wetness - 25f);
                item.condition -= 0.1f;
                Sound.Play("splint", item.transform.position);
            };
        }

        // Neural booster: prosthetic limbs keep their muscle HP across the vanilla use.
        if (Item.GlobalItems.TryGetValue("neuralbooster", out ItemInfo nb) && nb.useAction != null)
        {
            // The vanilla action is captured once here and called from inside the wrapper. The
            // outer check skips the wrap when either the item or its action is missing.
            ItemInfo.Use orig = nb.useAction;
            nb.useAction = (body, item) =>
            {
                // The prion cure runs before the vanilla action, and only while the booster still
                // has condition and the disease is active on that body.
                if (item != null && item.condition > 0f && PrionDisease.Active(body))
                    PrionDisease.Cure(body, 3);
                // Before the vanilla action runs, the muscle HP of every limb with a
                // ProstheticLimb component is recorded, and it is written back afterwards.
                // Whatever the vanilla use does to muscle HP is therefore undone on
                // prostheticsonly, while natural limbs keep the change. A limb destroyed in
                // between compares equal to null and is skipped.
                List<(Limb, float)> prosthetics = new List<(Limb, float)>();
                if (body?.limbs != null)
                    foreach (Limb l in body.limbs)
                    {
                        if (l == null) continue;
                        if (l.GetComponent<ProstheticLimb>() != null)
                            prosthetics.Add((l, l.muscleHealth));
                    }
                orig(body, item);
                foreach ((Limb l, float mh) in prosthetics)
                    if (l != null) l.muscleHealth = mh;
            };
        }

        // Arm / leg prosthetic item templates; titanium is "custom", the others "medical".
        ItemInfo CreateArm(string kind, string nameKey, string descKey, float weight, int value, int cat) => Describe(new ItemInfo
        {
            category = kind == "titanium" ? "custom" : "medical",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = weight,
            scaleWeightWithCondition = false,
            value = value,
            rec = new Recognition(cat),
            useLimbAction = (limb, item) => ApplyProsthetic(limb, item, true, kind)
        }, nameKey, descKey);

        // CreateLeg differs from CreateArm only in passing isArm false to ApplyProsthetic. Both
        // local functions capture kind, so each template's useLimbAction carries its own kind id.
        ItemInfo CreateLeg(string kind, string nameKey, string descKey, float weight, int value, int cat) => Describe(new ItemInfo
        {
            category = kind == "titanium" ? "custom" : "medical",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = weight,
            scaleWeightWithCondition = false,
            value = value,
            rec = new Recognition(cat),
            useLimbAction = (limb, item) => ApplyProsthetic(limb, item, false, kind)
        }, nameKey, descKey);

        // Arms
        var armScrap = CreateArm("scrap", "prosthetic_arm_scrap", "prosthetic_arm_scrapdsc", 1.2f, 21, 5);
        // The kind string ("scrap", "wood", "titanium") is what ApplyProsthetic later passes to
        // ProstheticKinds.Get and InstallIntRequired; the latter maps these kinds to INT 5, 1 and
        // 10.
        Register("prosthetic_arm_scrap", armScrap);

        var legScrap = CreateLeg("scrap", "prosthetic_leg_scrap", "prosthetic_leg_scrapdsc", 2.5f, 20, 5);
        Register("prosthetic_leg_scrap", legScrap);

        var armWood = CreateArm("wood", "prosthetic_arm_wood", "prosthetic_arm_wooddsc", 0.6f, 12, 2);
        Register("prosthetic_arm_wood", armWood);

        var legWood = CreateLeg("wood", "prosthetic_leg_wood", "prosthetic_leg_wooddsc", 1.4f, 18, 3);
        Register("prosthetic_leg_wood", legWood);

        var armTi = CreateArm("titanium", "prosthetic_arm_titanium", "prosthetic_arm_titaniumdsc", 1.0f, 55, 13);
        Register("prosthetic_arm_titanium", armTi);

        var legTi = CreateLeg("titanium", "prosthetic_leg_titanium", "prosthetic_leg_titaniumdsc", 2.0f, 60, 13);
        Register("prosthetic_leg_titanium", legTi);

        // Jaw
        var jawCopper = new ItemInfo
        {
            category = "custom",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.4f,
            scaleWeightWithCondition = false,
            value = 20,
            rec = new Recognition(10),
            useLimbAction = (limb, item) => ApplyProsthetic(limb, item, false, "copper")
        };
        // The jaw template is built inline rather than through CreateArm or CreateLeg. Its kind
        // "copper" sends ApplyProsthetic down the head-only jaw branch, which never reads the
        // isArm argument.
        Describe(jawCopper, "prosthetic_jaw_copper", "prosthetic_jaw_copperdsc");
        Register("prosthetic_jaw_copper", jawCopper);

        // --- Copper eye prosthetic ---
        var eye = new CustomItemInfo
        {
            category = "custom",
            usable = false,
            usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.1f,
            scaleWeightWithCondition = false,
            value = 30,
            rec = new Recognition(7),
            useLimbAction = (limb, item) => ApplyEyeProsthetic(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.AnyBattery,
                MaxCharge = 100f,
                SpawnWithBattery = false
            }
        };
        // Unlike the limb templates, the eye is not destroyed at zero condition and carries
        // battery settings. ApplyEyeProsthetic moves its charge into a socket and destroys the
        // item itself. ProstheticEyeBatteryAttach.Apply is stored as its spawn handler.
        Describe(eye, "prosthetic_eye", "prosthetic_eyedsc");
        Register("prosthetic_eye", eye,
            onSpawn: ProstheticEyeBatteryAttach.Apply);

        // --- Augments ---
        var steadyHand = new CustomItemInfo
        {
            category = "augment",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.3f,
            scaleWeightWithCondition = false,
            value = 35,
            rec = new Recognition(8),
            useLimbAction = (limb, item) => ApplySteadyHandMod(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.AnyBattery,
                MaxCharge = 100f,
                StartCharge = 0f,
                SpawnWithBattery = false
            }
        };
        // The five arm and leg augments follow one pattern. Each has a battery that starts at 0
        // charge, a spawn handler that attaches that battery, and a useLimbAction that only shows
        // a hint to the local player. Steady hand, power grip and hacking point to a prosthetic
        // arm; power steps and treadmill point to a prosthetic leg.
        Describe(steadyHand, "augment_steadyhand", "augment_steadyhanddsc");
        Register("augment_steadyhand", steadyHand,
            onSpawn: SteadyHandBatteryAttach.Apply);

        var powerGrip = new CustomItemInfo
        {
            category = "augment",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.3f,
            scaleWeightWithCondition = false,
            value = 40,
            rec = new Recognition(8),
            useLimbAction = (limb, item) => ApplyPowergripMod(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.AnyBattery,
                MaxCharge = 100f,
                StartCharge = 0f,
                SpawnWithBattery = false
            }
        };
        Describe(powerGrip, "augment_powergrip", "augment_powergripdsc");
        Register("augment_powergrip", powerGrip,
            onSpawn: PowergripBatteryAttach.Apply);

        var hacking = new CustomItemInfo
        {
            category = "augment",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.3f,
            scaleWeightWithCondition = false,
            value = 40,
            rec = new Recognition(8),
            useLimbAction = (limb, item) => ApplyHackingMod(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.AnyBattery,
                MaxCharge = 100f,
                StartCharge = 0f,
                SpawnWithBattery = false
            }
        };
        Describe(hacking, "augment_hacking", "augment_hackingdsc");
        Register("augment_hacking", hacking,
            onSpawn: HackingBatteryAttach.Apply);

        var powerSteps = new CustomItemInfo
        {
            category = "augment",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.3f,
            scaleWeightWithCondition = false,
            value = 40,
            rec = new Recognition(8),
            useLimbAction = (limb, item) => ApplyPowerstepsMod(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.HighCapacity,
                MaxCharge = 300f,
                StartCharge = 0f,
                SpawnWithBattery = false
            }
        };
        // The two leg augments use the HighCapacity preset with MaxCharge 300, three times the 100
        // of the arm augments and the eye.
        Describe(powerSteps, "augment_powersteps", "augment_powerstepsdsc");
        Register("augment_powersteps", powerSteps,
            onSpawn: PowerstepsBatteryAttach.Apply);

        var treadmill = new CustomItemInfo
        {
            category = "augment",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.3f,
            scaleWeightWithCondition = false,
            value = 40,
            rec = new Recognition(8),
            useLimbAction = (limb, item) => ApplyTreadmillMod(limb, item),
            Battery = new BatteryProperties
            {
                Preset = BatteryItem.BatteryPreset.HighCapacity,
                MaxCharge = 300f,
                StartCharge = 0f,
                SpawnWithBattery = false
            }
        };
        Describe(treadmill, "augment_treadmill", "augment_treadmilldsc");
        Register("augment_treadmill", treadmill,
            onSpawn: TreadmillBatteryAttach.Apply);

        // --- Torso augments (installed via TorsoAugmentItem.Apply) ---
        var rtg = new CustomItemInfo
        {
            category = "augment", usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false, combineable = false, weight = 0.6f,
            scaleWeightWithCondition = false, value = 60, rec = new Recognition(9),
            useLimbAction = (limb, item) => TorsoAugmentItem.Apply(limb, item)
        };
        // All four torso augments share TorsoAugmentItem.Apply as their limb action and have no
        // battery or spawn handler.
        Describe(rtg, "augment_rtg", "augment_rtgdsc");
        Register("augment_rtg", rtg);

        // Damaged RTG: scrap only, not usable or installable.
        var rtgScrap = new CustomItemInfo
        {
            category = "rtgscrap", usable = false, usableOnLimb = false,
            destroyAtZeroCondition = false, combineable = false, weight = 0.6f,
            scaleWeightWithCondition = false, value = 15, rec = new Recognition(9),
        };
        // rtg_damaged has neither a useAction nor a useLimbAction, and sits in its own "rtgscrap"
        // category.
        Describe(rtgScrap, "rtg_damaged", "rtg_damageddsc");
        Register("rtg_damaged", rtgScrap);

        var ballistic = new CustomItemInfo
        {
            category = "augment", usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false, combineable = false, weight = 0.8f,
            scaleWeightWithCondition = false, value = 70, rec = new Recognition(9),
            useLimbAction = (limb, item) => TorsoAugmentItem.Apply(limb, item)
        };
        Describe(ballistic, "augment_ballistic", "augment_ballisticdsc");
        Register("augment_ballistic", ballistic);

        var regen = new CustomItemInfo
        {
            category = "augment", usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false, combineable = false, weight = 0.6f,
            scaleWeightWithCondition = false, value = 65, rec = new Recognition(9),
            useLimbAction = (limb, item) => TorsoAugmentItem.Apply(limb, item)
        };
        Describe(regen, "augment_regen", "augment_regendsc");
        Register("augment_regen", regen);

        var ts = new CustomItemInfo
        {
            category = "augment", usable = false, usableOnLimb = true,
            destroyAtZeroCondition = false, combineable = false, weight = 0.6f,
            scaleWeightWithCondition = false, value = 65, rec = new Recognition(9),
            useLimbAction = (limb, item) => TorsoAugmentItem.Apply(limb, item)
        };
        Describe(ts, "augment_ts", "augment_tsdsc");
        Register("augment_ts", ts);

        // --- Augment implant tool (used by dragging onto a limb) ---
        var augmentImplantTool = new ItemInfo
        {
            category = "medical",
            usable = false, usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.5f,
            scaleWeightWithCondition = false,
            value = 25,
            rec = new Recognition(2),
            useLimbAction = (limb, item) => AugmentImplantToolItem.Apply(limb, item)
        };
        // This Register runs after the sprite rebuild at the top of Postfix, so it reads the
        // resized augment_implant_tool sprite from the table.
        Describe(augmentImplantTool, "augment_implant_tool", "augment_implant_tooldsc");
        Register("augment_implant_tool", augmentImplantTool);

        // --- Neuromods ---
        var painBlockMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 45,
            useAction = MakeMod("neuromod_painblock")
        };
        // Neuromods are used on the body rather than dragged onto a limb. Their useAction comes
        // from MakeMod, and the fourth Describe argument gives each one the tag "neuromod".
        Describe(painBlockMod, "neuromod_painblock", "neuromod_painblockdsc", "neuromod");
        Register("neuromod_painblock", painBlockMod);

        var crackedPainMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(4),
            value = 20,
            useAction = MakeMod("neuromod_crackedpainmod")
        };
        Describe(crackedPainMod, "neuromod_crackedpainmod", "neuromod_crackedpainmoddsc", "neuromod");
        Register("neuromod_crackedpainmod", crackedPainMod);

        var trapDetectMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 50,
            useAction = MakeMod("neuromod_trapdetect")
        };
        Describe(trapDetectMod, "neuromod_trapdetect", "neuromod_trapdetectdsc", "neuromod");
        Register("neuromod_trapdetect", trapDetectMod);

        // --- Sonic Screamer ---
        var sonicScreamerMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 60,
            useAction = MakeMod("neuromod_sonicscreamer",
                (body, item) => SonicScreamerMod.OnInstall(body, item))
        };
        // Passing a hook to MakeMod does two things: it stores the hook in InstallHooks under the
        // mod id now, and it runs the hook after a successful chip install at use time.
        Describe(sonicScreamerMod, "neuromod_sonicscreamer", "neuromod_sonicscreamerdsc", "neuromod");
        Register("neuromod_sonicscreamer", sonicScreamerMod);

        // --- Adrenaline Surge ---
        var adrenalineSurgeMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 55,
            useAction = MakeMod("neuromod_adrenalinesurge",
                (body, item) => AdrenalineSurgeMod.OnInstall(body, item))
        };
        Describe(adrenalineSurgeMod, "neuromod_adrenalinesurge", "neuromod_adrenalinesurgedsc", "neuromod");
        Register("neuromod_adrenalinesurge", adrenalineSurgeMod);

        // --- Lockin Mod ---
        var lockinMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 70,
            useAction = MakeMod("neuromod_lockin",
                (body, item) => LockinMod.OnInstall(body, item))
        };
        Describe(lockinMod, "neuromod_lockin", "neuromod_lockindsc", "neuromod");
        Register("neuromod_lockin", lockinMod);

        // --- Sandivistian: limited time slow mo mod (disabled in multiplayer) ---
        // The chip stays on the body, hidden, and is driven by SandivistianWatcher.
        var sniffMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 90,
            useAction = (body, item) =>
            {
                // With GallanixEnabled set, the chip is refused with an alert and a log line, and
                // neither the body nor the item changes.
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    PlayerCamera.main?.DoAlert(
                        ModLocale.T("alert.steve_jobs_says_no_to_slow"), false);
                    ProstheticsPlugin.Log?.LogInfo("Steve Jobs says NO to slow mo in multiplayer");
                    return;
                }
                // A body without a BrainChip, or a chip whose TryInstall rejects the id, leaves
                // the item as it was.
                BrainChip chip = body?.GetComponent<BrainChip>();
                if (chip == null) return;
                if (!chip.TryInstall("neuromod_sandivistian")) return;
                AugmentInstallSound.Play();
                // Unlike MakeMod items, this chip item is not zeroed. It is hidden, taken out of
                // 2D physics and parented to the body, and the watcher keeps a reference to it.
                // Its template sets destroyAtZeroCondition false. This path neither sends chip
                // state to peers nor records an install hook.
                SpriteRenderer sr = item.GetComponent<SpriteRenderer>();
                if (sr != null) sr.enabled = false;
                Rigidbody2D rb = item.GetComponent<Rigidbody2D>();
                if (rb != null) rb.simulated = false;
                item.transform.SetParent(body.transform);
                // An existing watcher is reused, so a later install only repoints its Chip field.
                SandivistianWatcher watcher = body.GetComponent<SandivistianWatcher>()
                    ?? body.gameObject.AddComponent<SandivistianWatcher>();
                watcher.Chip = item;
            }
        };
        Describe(sniffMod, "neuromod_sandivistian", "neuromod_sandivistiandsc", "neuromod");
        Register("neuromod_sandivistian", sniffMod);

        // --- Scanning Chip ---
        var scanMod = new ItemInfo
        {
            category = "neuromod",
            usable = true,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            rec = new Recognition(8),
            value = 70,
            useAction = MakeMod("neuromod_scanningchip",
                (body, item) =>
                {
                    // The hook attaches a ScanningChipWatcher or reuses an existing one, then
                    // points it at the installed item. MakeMod zeroes that item's condition after
                    // the hook returns.
                    ScanningChipWatcher watcher =
                        body.gameObject.GetComponent<ScanningChipWatcher>() ?? body.gameObject.AddComponent<ScanningChipWatcher>();
                    watcher.Chip = item;
                })
        };
        Describe(scanMod, "neuromod_scanningchip", "neuromod_scanningchipdsc", "neuromod");
        Register("neuromod_scanningchip", scanMod);

        // ----- AMPUTATION -----

        // Shared by both bonesaws: never on head/torso; a prosthetic is detached
        // directly, a natural limb goes through the amputation minigame.
        ItemInfo.UseLimb bonesawAction = (limb, item) =>
        {
            // Both saws share this one delegate, so they behave the same on limbs. They differ
            // only in weight, value and cutting quality: 4 for the makeshift saw and 9 for the
            // bonesaw.
            if (Array.IndexOf(limb.body.limbs, limb) <= 2) return; // head/torso
            if (limb.prostheticInfo.hasProsthetic)
            {
                Item.DoAmputate(item, limb);
                return;
            }
            MinigameBase.main.StartMinigame(new AmputationMinigame(limb), item);
        };

        // --- Makeshift bonesaw ---
        var makeshiftBonesaw = new ItemInfo
        {
            category = "medical",
            usable = false,
            usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.6f,
            scaleWeightWithCondition = false,
            value = 15,
            rec = new Recognition(5),
            useLimbAction = bonesawAction
        };
        makeshiftBonesaw.qualities = new List<CraftingQuality>
        {
            new CraftingQuality("cutting", 4f)
        };
        Describe(makeshiftBonesaw, "makeshiftbonesaw", "makeshiftbonesawdsc", "tool,belttool,medicine");
        Register("makeshiftbonesaw", makeshiftBonesaw);

        // --- Bonesaw ---
        var bonesaw = new ItemInfo
        {
            category = "medical",
            usable = false,
            usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.5f,
            scaleWeightWithCondition = false,
            value = 25,
            rec = new Recognition(5),
            useLimbAction = bonesawAction
        };
        bonesaw.qualities = new List<CraftingQuality>
        {
            new CraftingQuality("cutting", 9f)
        };
        Describe(bonesaw, "bonesaw", "bonesawdsc", "tool,belttool,medicine");
        Register("bonesaw", bonesaw);

        // --- Plastic fork --- removes an eye when used on the head.
        var plasticfork = new ItemInfo
        {
            category = "tool",
            usable = false,
            usableOnLimb = true,
            destroyAtZeroCondition = true,
            combineable = false,
            weight = 0.05f,
            scaleWeightWithCondition = false,
            value = 0,
            rec = new Recognition(3),
            useLimbAction = (limb, item) =>
            {
                // Only a head with at least one eye left is affected. The first use sets eyeGone;
                // the second sets bothEyesGone while eyeGone stays true; a third does nothing.
                // Each successful use costs 15 skin, adds 9 bleeding and 20 pain, and takes 1
                // condition from the fork.
                if (!limb.isHead) return;
                Body body = limb.body;
                if (body.bothEyesGone) return;
                bool secondEye = body.eyeGone;
                if (secondEye) body.bothEyesGone = true;
                else body.eyeGone = true;
                limb.skinHealth -= 15f;
                limb.bleedAmount += 9f;
                limb.pain += 20f;
                item.condition -= 1f;
                Sound.Play("gore", limb.transform.position);
                // The eye loss is sent to peers before the alert, and the alert appears only when
                // the head belongs to the local player's body.
                if (ProstheticsPlugin.GallanixEnabled)
                    GallanixMPBridge.SendEyeGone(body);
                if (body == PlayerCamera.main?.body)
                    PlayerCamera.main.DoAlert(
                        secondEye
                            ? ModLocale.T("alert.both_eyes_removed")
                            : ModLocale.T("alert.eye_removed"),
                        false);
            }
        };
        Describe(plasticfork, "plasticfork", "plasticforkdsc");
        Register("plasticfork", plasticfork);

        // --- Welding goggles: wearable on the head's eye slot.
        var weldingGoggles = new ItemInfo
        {
            category = "utility",
            usable = false,
            usableOnLimb = false,
            destroyAtZeroCondition = true,
            combineable = false,
            wearable = true,
            desiredWearLimb = "Head",
            wearSlotId = "eyes",
            weight = 0.3f,
            wearableArmor = 0.25f,
            wearableHitDurabilityLossMultiplier = 0.45f,
            wearableVisualOffset = 5,
            value = 10,
            rec = new Recognition(2)
        };
        // The goggles have no use action and are only worn, in the "eyes" slot of the Head. They
        // give 0.25 armor, and their durability loss per hit is scaled by 0.45.
        Describe(weldingGoggles, "welding_goggles", "welding_gogglesdsc");
        Register("welding_goggles", weldingGoggles);

        // Allow these vanilla items to be dragged onto limbs.
        if (Item.GlobalItems.TryGetValue("makeshiftwrench", out ItemInfo mw))
            mw.usableOnLimb = true;
        if (Item.GlobalItems.TryGetValue("grapplinghook", out ItemInfo gh))
            gh.usableOnLimb = true;
        // Ids missing from GlobalItems are skipped silently here, as they are for the wrench and
        // the grappling hook above.
        foreach (string batName in new[] { "smallbattery", "mediumbattery" })
            if (Item.GlobalItems.TryGetValue(batName, out ItemInfo bat))
                bat.usableOnLimb = true;

        // InitializePool runs after every registration above, and the RemoveAll filters below edit
        // the lists it produced.
        ScannedRegistry.ApplyAll();
        ItemLootPool.InitializePool();

        // The slow-mo chip is disabled in multiplayer, so keep it out of the loot pool there.
        if (ProstheticsPlugin.GallanixEnabled &&
            ItemLootPool.pool.TryGetValue("neuromod", out List<string> neuromodPool))
        {
            neuromodPool.RemoveAll(id => id == "neuromod_sandivistian");
        }

        // Wooden prosthetics are kept out of the medical loot pool.
        if (ItemLootPool.pool.TryGetValue("medical", out List<string> medPool))
        {
            // RemoveAll drops every occurrence, so duplicate entries of the wooden prostheticsare
            // all removed.
            medPool.RemoveAll(id => id == "prosthetic_arm_wood" ||
                                    id == "prosthetic_leg_wood");
        }

        // Counts how many of the 24 listed ids ended up in Item.GlobalItems, and logs that beside
        // the number of Register calls that returned normally. The torso augments, rtg_damaged and
        // welding_goggles are registered but not in this list, so the Register count can exceed
        // 24.
        int igc = 0;
        foreach (string regId in new[] { "prosthetic_arm_scrap", "prosthetic_leg_scrap",
            "prosthetic_arm_wood", "prosthetic_leg_wood",
            "prosthetic_arm_titanium", "prosthetic_leg_titanium",
            "prosthetic_jaw_copper", "prosthetic_eye",
            "augment_steadyhand", "augment_powergrip",
            "augment_hacking", "augment_powersteps", "augment_treadmill",
            "augment_implant_tool",
            "neuromod_painblock", "neuromod_crackedpainmod",
            "neuromod_trapdetect", "neuromod_sonicscreamer", "neuromod_adrenalinesurge",
            "neuromod_sandivistian", "neuromod_scanningchip",
            "makeshiftbonesaw", "bonesaw", "plasticfork" })
            if (Item.GlobalItems.ContainsKey(regId)) igc++;
        ProstheticsPlugin.Log?.LogInfo(
            $"ProstheticsSetupPatch: Register calls={_registerCallCount}, " +
            $"in GlobalItems={igc}/24, GlobalItems.Count={Item.GlobalItems.Count}");
    }

    /// <summary>
    /// None of the five augment limb actions installs anything. For the local player's body they
    /// show a hint alert; for any other body, or a null limb or body, they return silently. The
    /// item is left unchanged in both cases.
    /// </summary>
    private static void ApplySteadyHandMod(Limb limb, Item item)
    {
        if (limb == null || limb.body == null) return;
        if (limb.body != PlayerCamera.main?.body) return;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.drag_onto_a_prosthetic_arm_to"), false);
    }

    private static void ApplyPowergripMod(Limb limb, Item item)
    {
        if (limb == null || limb.body == null) return;
        if (limb.body != PlayerCamera.main?.body) return;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.drag_onto_a_prosthetic_arm_to"), false);
    }

    private static void ApplyHackingMod(Limb limb, Item item)
    {
        if (limb == null || limb.body == null) return;
        if (limb.body != PlayerCamera.main?.body) return;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.drag_onto_a_prosthetic_arm_to"), false);
    }

    /// <summary>
    /// The two leg augment actions differ from the arm ones only in the alert key they show.
    /// </summary>
    private static void ApplyPowerstepsMod(Limb limb, Item item)
    {
        if (limb == null || limb.body == null) return;
        if (limb.body != PlayerCamera.main?.body) return;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.drag_onto_a_prosthetic_leg_to"), false);
    }

    private static void ApplyTreadmillMod(Limb limb, Item item)
    {
        if (limb == null || limb.body == null) return;
        if (limb.body != PlayerCamera.main?.body) return;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.drag_onto_a_prosthetic_leg_to"), false);
    }

    /// <summary>
    /// Checks run in this order: a head limb, a missing eye, a free socket, an open socket index,
    /// then the INT check. Alerts go only to the local player. A ProstheticEye component created by
    /// this call is destroyed again when the free-socket check or the INT check fails.
    /// </summary>
    private static void ApplyEyeProsthetic(Limb limb, Item item)
    {
        // Must be on the head.
        if (limb == null || !limb.isHead)
        {
            if (limb?.body == PlayerCamera.main?.body)
                PlayerCamera.main?.DoAlert(
                    ModLocale.T("alert.apply_on_the_head"), false);
            return;
        }
        Body body = limb.body;
        if (body == null) return;

        // Require one of the eyes to be missing.
        if (!body.eyeGone && !body.bothEyesGone)
        {
            if (body == PlayerCamera.main?.body)
                PlayerCamera.main?.DoAlert(
                    ModLocale.T("alert.not_missing_an_eye"), false);
            return;
        }

        // The socket component lives on the head Limb itself.
        ProstheticEye comp = limb.GetComponent<ProstheticEye>();
        // added records whether this call created the component, so the failure paths can remove
        // it again. For the next statement: with one powered socket and only eyeGone set,
        // biologicalMissing is min(2, 1 + 1) = 2. With one socket already installed, a second
        // install is then allowed.
        bool added = comp == null;
        if (added)
            comp = limb.gameObject.AddComponent<ProstheticEye>();
        // Record how many biological eyes are missing: the body's flags count those that no powered
        // socket covers, so an eye lost since an earlier install (the Servitor's) counts too.
        comp.biologicalMissing = Mathf.Min(2, comp.SocketsPowered + (body.bothEyesGone ? 2 : 1));

        // Refuse if every missing-eye socket is already filled, and drop the
        // just-added component if we created it.
        if (comp.SocketsInstalled >= comp.biologicalMissing)
        {
            if (body == PlayerCamera.main?.body)
                PlayerCamera.main?.DoAlert(
                    ModLocale.T("alert.no_empty_eye_sockets_left"), false);
            if (added) UnityEngine.Object.Destroy(comp);
            return;
        }

        // A negative index means no socket is open, and the method returns before the INT check.
        int socketIndex = comp.OpenSocketIndex();
        if (socketIndex < 0) return;

        // The INT check runs only after every slot check has passed, so a failed check hurts the
        // head only when an install was otherwise possible.
        if (!PassesIntCheck(limb, EyeInstallInt))
        {
            if (added) UnityEngine.Object.Destroy(comp);
            return;
        }

        // Move the dragged eye's battery (if any) into the socket; charge is carried on condition.
        ProstheticEye.Socket socket = comp.sockets[socketIndex];
        socket.installed = true;
        BatteryItem incomingBs = item != null ? item.GetComponent<BatteryItem>() : null;
        // The battery's charge travels as the item's condition. A dragged eye at condition 0.6
        // fills the socket with condition 0.6, together with its battery's type and max charge.
        if (incomingBs != null && incomingBs.hasBattery)
        {
            socket.batteryType = incomingBs.batteryType;
            socket.maxCharge   = incomingBs.maxCharge;
            socket.condition   = item.condition;
        }
        else
        {
            socket.batteryType = "";   // sentinel: no battery
            socket.maxCharge   = 0f;
            socket.condition   = 0f;
        }
        item.condition = 0f;   // consume the dragged prosthetic on install
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
        // The peer message goes out before the local Destroy, while the item still exists.
        UnityEngine.Object.Destroy(item.gameObject);

        // Vision flags are applied only once the socket state is final, and the eye state sent to
        // peers reflects that final state.
        comp.ApplyVisionFlags();
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendEyeState(body);
        AugmentInstallSound.Play();
        Sound.Play("scrapmetal", body.transform.position, false, true, null, 1f, 1.2f);
    }

    /// <summary>
    /// kindId "copper" installs the jaw prosthetic on a disfigured head; any other
    /// kind replaces a missing arm or leg.
    /// </summary>
    private static void ApplyProsthetic(Limb limb, Item item, bool isArm, string kindId)
    {
        // The jaw branch calls InstallProstheticAtRoot on the head with no install condition, so
        // the jaw gets full start HP. That call clears disfigured and adds the ProstheticLimb
        // component that the already-wearing check below looks for on a later try.
        if (kindId == "copper")
        {
            // Jaw prosthetic: dragged onto the head.
            if (limb == null || !limb.isHead)
            {
                if (limb?.body == PlayerCamera.main?.body)
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.apply_on_the_head"), false);
                return;
            }
            if (limb.body == null || !limb.body.disfigured)
            {
                if (limb.body == PlayerCamera.main?.body)
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.not_missing_a_jaw"), false);
                return;
            }
            if (limb.GetComponent<ProstheticLimb>() != null)
            {
                if (limb.body == PlayerCamera.main?.body)
                    PlayerCamera.main?.DoAlert(
                        ModLocale.T("alert.already_wearing_a_copper_jaw"), false);
                return;
            }
            if (!PassesIntCheck(limb, JawInstallInt)) return;
            InstallProstheticAtRoot(limb, false, ProstheticKinds.Get("copper"));
            if (ProstheticsPlugin.GallanixEnabled)
                GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
            // Condition is zeroed after the peer message, the same order as the limb path at the
            // end of this method.
            item.condition = 0f;
            return;
        }

        // Find the missing limb to replace: the dragged limb itself, or the first
        // missing limb of the right kind further from the heart.
        Limb toReplace = null;

        // A drop on a missing limb installs there directly, after the arm/leg type check. A drop
        // on an intact limb searches the limbs below it instead.
        if (limb.dismembered)
        {
            if (isArm && !limb.isArm)
            {
                PlayerCamera.main.DoAlert(
                    ModLocale.T("alert.this_prosthetic_is_for_arms"), false);
                return;
            }
            if (!isArm && !limb.isLegLimb)
            {
                PlayerCamera.main.DoAlert(
                    ModLocale.T("alert.this_prosthetic_is_for_legs"), false);
                return;
            }
            toReplace = limb;
        }
        else
        {
            // The drag hit an intact limb — breadth-first walk away from the heart.
            HashSet<int> seen = new HashSet<int>();
            Queue<Limb> queue = new Queue<Limb>();
            queue.Enqueue(limb);

            // The breadth-first walk only follows links to limbs with a larger distanceToHeart, so
            // it never climbs toward the torso, and seen guards against a limb being reached
            // twice. Example: an arm prosthetic dropped on an intact arm limb whose child arm limb
            // is missing finds that child at depth one, before any deeper missing limb.
            while (queue.Count > 0 && toReplace == null)
            {
                Limb current = queue.Dequeue();
                if (current == null) continue;

                int currentId = current.GetInstanceID();
                if (seen.Contains(currentId)) continue;
                seen.Add(currentId);

                // The first (shallowest) missing limb of the matching kind wins.
                if (current != limb && current.dismembered)
                {
                    // A missing limb of the wrong kind does not end the search; its children are
                    // still queued below.
                    bool sideMatches = isArm ? current.isArm : current.isLegLimb;
                    if (sideMatches)
                    {
                        toReplace = current;
                        break;
                    }
                }

                if (current.connectedLimbs != null)
                {
                    foreach (Limb conn in current.connectedLimbs)
                    {
                        if (conn != null && conn.distanceToHeart > current.distanceToHeart)
                            queue.Enqueue(conn);
                    }
                }
            }

            // An intact limb with no missing limb of the matching kind below it is rejected with
            // an alert.
            if (toReplace == null)
            {
                PlayerCamera.main.DoAlert(
                    ModLocale.T("alert.limb_is_not_missing"),
                    false);
                return;
            }
        }

        // A prosthetic can't hang off another prosthetic further up the chain.
        if (HasProstheticUpstream(toReplace))
        {
            PlayerCamera.main.DoAlert(
                ModLocale.T("alert.can_t_attach_a_prosthetic_to"),
                false);
            return;
        }

        // The INT check is applied to the limb above the replacement root, and nothing is
        // installed unless it passes.
        if (!PassesInstallIntCheck(toReplace, kindId)) return;

        // The dragged item's condition scales the start HP of the restored pieces; see the targets
        // at the top of InstallProstheticAtRoot.
        InstallProstheticAtRoot(toReplace, isArm, ProstheticKinds.Get(kindId), item.condition);

        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
        item.condition = 0f;
    }

    /// <summary>
    /// INT required to install an arm/leg prosthetic of the given kind.
    /// </summary>
    private static int InstallIntRequired(string kindId) => kindId switch
    {
        "wood" => 1,
        "scrap" => 5,
        "titanium" => 10,
        _ => 0   // unknown kinds have no requirement
    };

    /// <summary>
    /// INT check for an arm/leg install, applied to the limb nearer the heart than the
    /// replacement root (or the root itself if there is none).
    /// </summary>
    private static bool PassesInstallIntCheck(Limb root, string kindId)
    {
        if (root == null) return true;
        Limb first = null;
        if (root.connectedLimbs != null)
            foreach (Limb conn in root.connectedLimbs)
                if (conn != null && conn.distanceToHeart < root.distanceToHeart) { first = conn; break; }
        // If no connected limb is nearer the heart, the root itself is checked and hurt on
        // failure. Unknown kinds map to 0 and always pass. Example: titanium needs INT 10, so an
        // operator with INT 4 passes with chance 4 / 10 * 0.4 = 0.16.
        return PassesIntCheck(first ?? root, InstallIntRequired(kindId));
    }

    /// <summary>
    /// Passes when the operator's INT meets the requirement, otherwise with a chance of
    /// INT / req * 0.4. A failure hurts the limb and alerts the operator.
    /// </summary>
    internal static bool PassesIntCheck(Limb hurt, int req)
    {
        Body hit = hurt?.body;
        if (SkipIntCheck || req <= 0 || hit == null) return true;   // bypass / no requirement
        Body holder = GallanixMPBridge.LimbItemOperator();
        // Fall back to the limb's own body when no operator with skills is available.
        if (holder?.skills == null) holder = hit;
        var skills = holder.skills;
        if (skills == null) return true;
        int intel = skills.INT;
        // Example: INT 5 against req 10 gives 5 / 10 * 0.4 = 0.2, so the check passes when
        // Random.value, which lies in 0..1, is at most 0.2. The float cast keeps 5/10 from
        // truncating to 0. INT 0 passes only when Random.value is exactly 0.
        bool ok = intel >= req
            || UnityEngine.Random.value <= (float)intel / req * 0.4f;
        if (!ok)
        {
            // The penalties land on the limb being operated on, not on the operator: −8 skin, −5
            // muscle, +10 pain and +2 bleeding. The alert goes to the operator only when that is
            // the local player, with the requirement put in place of "<>".
            hit.DoGoreSound();
            hurt.skinHealth -= 8f;
            hurt.muscleHealth -= 5f;
            hurt.pain += 10f;
            hurt.bleedAmount += 2f;
            if (holder == PlayerCamera.main?.body)
                PlayerCamera.main.DoAlert(Locale.GetOther("alertprosthesisfail").Replace("<>", req.ToString()), false);
        }
        return ok;
    }

    /// <summary>
    /// True if the parent limb chain contains a prosthetic component.
    /// </summary>
    private static bool HasProstheticUpstream(Limb root)
    {
        // The walk goes only toward the heart, following strictly smaller distanceToHeart. root is
        // marked as seen in advance and is never tested itself. Dismembered limbs are passed
        // through, but only an attached limb carrying ProstheticLimb counts, e.g. a missing limb
        // whose attached parent is a prosthetic returns true.
        if (root?.connectedLimbs == null) return false;

        HashSet<int> seen = new HashSet<int> { root.GetInstanceID() };
        Queue<Limb> queue = new Queue<Limb>();

        foreach (Limb conn in root.connectedLimbs)
            if (conn != null && conn.distanceToHeart < root.distanceToHeart) queue.Enqueue(conn);

        while (queue.Count > 0)
        {
            Limb current = queue.Dequeue();
            int id = current.GetInstanceID();
            if (seen.Contains(id)) continue;
            seen.Add(id);

            if (!current.dismembered && current.GetComponent<ProstheticLimb>() != null)
                return true;

            if (current.connectedLimbs == null) continue;
            foreach (Limb conn in current.connectedLimbs)
                if (conn != null && conn.distanceToHeart < current.distanceToHeart) queue.Enqueue(conn);
        }

        return false;
    }

    public static void InstallProstheticAtRoot(Limb root, bool isArm, ProstheticKind kind, float installCondition = -1f)
    {
        Body body = root.body;
        // An installCondition below 0 (the default, used by the jaw path) means full start HP.
        // Example with muscleStartHp 60, skinStartHp 50 and installCondition 0.5: muscle becomes
        // 30, and skin becomes min(0.5*50+10, 50) = 35. The +10 gives skin at least 10 even at
        // condition 0, and Min caps it at the kind's start value.
        float muscleTarget = installCondition >= 0f ? installCondition * kind.muscleStartHp : kind.muscleStartHp;
        float skinTarget = installCondition >= 0f ? Mathf.Min(installCondition * kind.skinStartHp + 10f, kind.skinStartHp) : kind.skinStartHp;

        // Remove any augment slot and augment overlays from the root first.
        BioAugmentSlot slot = root.GetComponent<BioAugmentSlot>();
        // The augment slot and overlays are removed from the root only, before the chain is
        // processed.
        if (slot != null) UnityEngine.Object.Destroy(slot);
        BioAugmentOps.ScrubAllAugmentOverlays(root);

        // Limbs that received a prosthetic component.
        List<Limb> touched = new List<Limb>();

        // Only two kinds of chain entries get a ProstheticLimb component. The head (jaw case)
        // keeps its state but loses broken, dislocated and the body's disfigured flag. Dismembered
        // limbs are fully reset and reactivated. Attached non-head limbs are skipped.
        foreach (Limb chainLimb in ProstheticLimb.GetDownstreamChain(root))
        {
            if (chainLimb.isHead)
            {
                // Heads are never dismembered — only clear the jaw-related damage.
                chainLimb.broken = false;
                chainLimb.dislocated = false;
                if (chainLimb.body != null) chainLimb.body.disfigured = false;
            }
            else if (chainLimb.dismembered)
            {
                chainLimb.dismembered = false;
                chainLimb.broken = false;
                chainLimb.splinted = false;
                chainLimb.dislocated = false;
                chainLimb.infected = false;
                chainLimb.infectionAmount = 0f;
                chainLimb.bleedAmount = 0f;
                chainLimb.furBloodAmount = 0f;
                chainLimb.pain = 0f;
                chainLimb.muscleHealth = muscleTarget;
                chainLimb.skinHealth = skinTarget;
                // The restored limb is placed at the body's position with zero linear and angular
                // velocity, so it carries no leftover motion.
                chainLimb.gameObject.SetActive(true);
                chainLimb.rb.position = body.transform.position;
                chainLimb.rb.velocity = Vector2.zero;
                chainLimb.rb.angularVelocity = 0f;
            }
            else
            {
                // Limb still attached — leave it alone.
                continue;
            }

            // An existing component is reused rather than duplicated. rootLimb ties every piece of
            // the chain to the limb the install started from. EnsureModSlotCount runs for new and
            // reused components alike.
            ProstheticLimb comp = chainLimb.GetComponent<ProstheticLimb>();
            bool added = comp == null;
            if (added) comp = chainLimb.gameObject.AddComponent<ProstheticLimb>();
            comp.rootLimb = root;
            comp.kindId = kind.id;
            comp.EnsureModSlotCount();
            // A reused component needs its sprite refreshed for the new kind.
            if (!added) comp.ApplyKindSprite();
            touched.Add(chainLimb);
        }

        // Prosthetic pieces of the same body should not collide with each other.
        IgnoreInterProstheticCollisions(body);

        // Gallanix: tell the other peers which limb got which prosthetic kind.
        if (ProstheticsPlugin.GallanixEnabled)
        {
            // Peers identify the root by its index in body.limbs; a root missing from that array
            // (index −1) sends nothing.
            int ri = Array.IndexOf(body.limbs, root);
            if (ri >= 0) GallanixMPBridge.SendApply(body, ri, isArm, kind.id);
        }

        // The local player hears the install sound directly; others hear it at the body.
        if (body == PlayerCamera.main?.body)
            Sound.Play("prostheticapply", Vector2.zero, true);
        else Sound.Play("prostheticapply", body.transform.position);
        // The achievement unlock is attempted on every install onto the local player's body.
        if (body == PlayerCamera.main?.body)
            SteamManager.TryUnlockAchievement("TRANSHUMANIST", false);
    }

    /// <summary>
    /// Stops the colliders of a body's prosthetic limbs from colliding with each other.
    /// </summary>
    private static void IgnoreInterProstheticCollisions(Body body)
    {
        // Collects every Collider2D on limbs that carry a ProstheticLimb component and turns off
        // collision for each unordered pair, including pairs on the same limb. n colliders make
        // n(n−1)/2 calls, e.g. 5 colliders give 10. It runs after the chain loop has added
        // components, so newly installed pieces are included.
        if (body?.limbs == null) return;

        List<Collider2D> colliders = new List<Collider2D>();
        foreach (Limb l in body.limbs)
        {
            if (l == null || l.GetComponent<ProstheticLimb>() == null) continue;
            colliders.AddRange(l.GetComponents<Collider2D>());
        }

        for (int i = 0; i < colliders.Count; i++)
            for (int j = i + 1; j < colliders.Count; j++)
                Physics2D.IgnoreCollision(colliders[i], colliders[j], true);
    }

    /// <summary>
    /// Use action for a brain chip: installs the mod into the body's BrainChip,
    /// runs the optional install hook and consumes the item.
    /// </summary>
    internal static ItemInfo.Use MakeMod(string modId, System.Action<Body, Item> onInstall = null)
    {
        // The hook is kept by id too, so a drop on the cybernetics panel installs as a use does.
        if (onInstall != null) InstallHooks[modId] = onInstall;
        // InstallHooks is written when MakeMod is called during Postfix, not at use time, and a
        // repeated call for the same id replaces the entry. In the returned action the hook runs
        // only after TryInstall succeeds and before the item's condition is zeroed. The chip state
        // is sent to peers last.
        return (body, item) =>
        {
            BrainChip chip = body?.GetComponent<BrainChip>();
            if (chip == null) return;
            if (!chip.TryInstall(modId)) return;
            AugmentInstallSound.Play();
            onInstall?.Invoke(body, item);
            item.condition = 0f;
            if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendChipState(body);
        };
    }

    /// <summary>Each neuromod's install hook by id (the ones MakeMod is given).</summary>
    internal static readonly Dictionary<string, System.Action<Body, Item>> InstallHooks = new Dictionary<string, System.Action<Body, Item>>();
}
