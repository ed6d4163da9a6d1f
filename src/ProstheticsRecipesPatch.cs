/*
 * Defines crafting recipes for prosthetic limbs, a prosthetic jaw and eye, implant items and a few
 * tools, and hooks the game's recipe setup. A Harmony postfix on Recipes.SetUpRecipes runs
 * PersistentRecipeReset.Apply and then ScannedRegistry.ApplyAll each time SetUpRecipes runs.
 * RegisterAll builds each recipe with one reused local variable. Each recipe gets a RecipeResult,
 * a list of RecipeItem entries, a category and an INT value, and then goes to
 * RecipeRegistry.Register. RegisterAll ends by handing two more recipe groups to
 * CerebralExtractorRecipe and ConnectomeRecipe.
 */
using CUCoreLib.Registries;
using HarmonyLib;

/// <summary>
/// The target method is named by a string, so renaming SetUpRecipes or changing its overloads is
/// not caught at compile time; Harmony only resolves it when the patch is applied.
/// </summary>
[HarmonyPatch(typeof(Recipes), "SetUpRecipes")]
internal class ProstheticsRecipesPatch
{
    /// <summary>
    /// Harmony's priority 200 is its Low level, below the default 400, so this postfix runs after
    /// postfixes of normal or higher priority on the same method. Harmony finds the method by the
    /// name Postfix, so it must keep that name and stay static.
    /// </summary>
    [HarmonyPriority(200)]
    private static void Postfix()
    {
        // Runs only after SetUpRecipes has returned, so it sees the recipe setup the game and any
        // higher-priority postfixes have already finished.
        PersistentRecipeReset.Apply();
        // Called second in the same postfix, so the reset step always comes first and both run
        // once for each SetUpRecipes call.
        ScannedRegistry.ApplyAll();
    }

    /// <summary>
    /// Each block starts with new Recipe(); without that, any field a block does not reassign would
    /// keep the previous recipe's value, such as resultCondition from the titanium arm or
    /// specialKnown from the fork. Nothing here checks for ids that are already registered, so
    /// calling this twice passes every recipe to RecipeRegistry.Register again. List is written
    /// with its full namespace because the file has no using directive for
    /// System.Collections.Generic.
    /// </summary>
    public static void RegisterAll()
    {
        // ---------------------------------------------------------------
        // AN-1: Scrap Prosthetic Arm
        // ---------------------------------------------------------------
        var recipe = new Recipe();
        // The result id prosthetic_arm_scrap is also the first ingredient of the titanium arm
        // recipe further down.
        recipe.result        = new RecipeResult { id = "prosthetic_arm_scrap", amount = 1 };
        // Quantities are written by repeating entries, one RecipeItem per unit: 2 scrappanel, 2
        // scraptube, 1 scrapcube, 2 bundleofwires, 1 scrapmetal and 1 nails, then a tool entry.
        // Only the wires and scrap metal carry the 0.77 minimumCondition; the rest leave it at its
        // default. The tool entry assigns a bare string to quality, which compiles only through an
        // implicit conversion from string, and it sets destroyItem to false, which no ingredient
        // entry here does.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scraptube" },
            new RecipeItem(0f) { specific = true, specificId = "scraptube" },
            new RecipeItem(0f) { specific = true, specificId = "scrapcube" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires", minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires", minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "scrapmetal",    minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "nails" },
            new RecipeItem(0f) { quality = "hammering", destroyItem = false },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 13;
        // The recipe must be registered here, before the next block points the local variable at a
        // new Recipe; after that this method has no reference to it.
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-2: Scrap Prosthetic Leg
        // ---------------------------------------------------------------
        recipe = new Recipe();
        // The titanium leg recipe looks for this id as its first ingredient.
        recipe.result        = new RecipeResult { id = "prosthetic_leg_scrap", amount = 1 };
        // Compared with the arm's 2/2/1/2 of panels, tubes, cubes and wires, the leg takes 3
        // scrappanel, 3 scraptube, 2 scrapcube and only 1 bundleofwires. Scrap metal and nails
        // stay at one each, and the same string-form hammering entry ends the list.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scraptube" },
            new RecipeItem(0f) { specific = true, specificId = "scraptube" },
            new RecipeItem(0f) { specific = true, specificId = "scraptube" },
            new RecipeItem(0f) { specific = true, specificId = "scrapcube" },
            new RecipeItem(0f) { specific = true, specificId = "scrapcube" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires", minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "scrapmetal",    minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "nails" },
            new RecipeItem(0f) { quality = "hammering", destroyItem = false },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 17;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-3: Wood Prosthetic Arm
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "prosthetic_arm_wood", amount = 1 };
        // The wood limbs have no tool entry. The last entry is a liquid: isLiquid is set and the
        // constructor gets 35f, while every solid entry in this list passes 0f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "woodpanel" },
            new RecipeItem(0f) { specific = true, specificId = "stick" },
            new RecipeItem(0f) { specific = true, specificId = "stick" },
            new RecipeItem(0f) { specific = true, specificId = "scrapmetal", minimumCondition = 0.77f },
            new RecipeItem(35f) { specific = true, specificId = "biochem",   isLiquid = true },
        };
        // INT 8 is the lowest value among the prosthesis recipes here; the wood leg uses 10.
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 8;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-4: Wood Prosthetic Leg
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "prosthetic_leg_wood", amount = 1 };
        // Same as the wood arm except that rope, with no condition threshold, replaces the 0.77
        // scrap metal; the liquid biochem entry again passes 35f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "woodpanel" },
            new RecipeItem(0f) { specific = true, specificId = "stick" },
            new RecipeItem(0f) { specific = true, specificId = "stick" },
            new RecipeItem(0f) { specific = true, specificId = "rope" },
            new RecipeItem(35f) { specific = true, specificId = "biochem", isLiquid = true },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 10;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-5: Titanium Prosthetic Arm (upgrade from prosthetic_arm_scrap)
        // ---------------------------------------------------------------
        recipe = new Recipe();
        // This is the only result in this method that sets resultCondition, here to 1f.
        recipe.result        = new RecipeResult { id = "prosthetic_arm_titanium", amount = 1, resultCondition = 1f };
        // An upgrade recipe: the first entry takes a scrap arm at minimumCondition 0.5, which is
        // lower than the 0.8 on the circuit board and the 0.77 on the titanium and wire parts. The
        // rest are 2 titaniumsheet, 1 titaniumrod, 2 bundleofwires, 1 plasticchunk and nails, then
        // two tool entries.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f)
            {
                // This specificId must equal the scrap arm recipe's result id; nothing in code
                // ties the two strings together.
                specific           = true,
                specificId         = "prosthetic_arm_scrap",
                minimumCondition   = 0.5f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "circuitboard",
                minimumCondition   = 0.8f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumsheet",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumsheet",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumrod",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "bundleofwires",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "bundleofwires",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "plasticchunk",
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "nails",
            },
            new RecipeItem(0.9f)
            {
                quality          = new CraftingQuality("hammering", 4f),
                destroyItem      = false,
                minimumCondition = 0f,
            },
            new RecipeItem(0.9f)
            {
                quality          = new CraftingQuality("cutting", 4f),
                destroyItem      = false,
                minimumCondition = 0f,
            },
        };
        // The two tool entries above use CraftingQuality with an explicit second argument of 4f.
        // They pass 0.9f to the constructor, set minimumCondition to 0f and keep destroyItem
        // false. The titanium, jaw, implant tool and eye recipes use this form; the scrap limbs,
        // fork and bonesaw use the bare string. The INT of 20 is shared with the titanium leg.
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 20;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-6: Titanium Prosthetic Leg (upgrade from prosthetic_leg_scrap)
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "prosthetic_leg_titanium", amount = 1 };
        // Compared with the titanium arm, this takes 3 titaniumsheet and 2 titaniumrod, but only 1
        // bundleofwires and 2 plasticchunk. The scrap part, the 0.8 circuit board, nails and both
        // 4f tool entries are the same.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f)
            {
                // This specificId must equal the scrap leg recipe's result id exactly, or the
                // upgrade has no matching ingredient.
                specific           = true,
                specificId         = "prosthetic_leg_scrap",
                minimumCondition   = 0.5f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "circuitboard",
                minimumCondition   = 0.8f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumsheet",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumsheet",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumsheet",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumrod",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "titaniumrod",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "bundleofwires",
                minimumCondition   = 0.77f,
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "plasticchunk",
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "plasticchunk",
            },
            new RecipeItem(0f)
            {
                specific           = true,
                specificId         = "nails",
            },
            new RecipeItem(0.9f)
            {
                quality          = new CraftingQuality("hammering", 4f),
                destroyItem      = false,
                minimumCondition = 0f,
            },
            new RecipeItem(0.9f)
            {
                quality          = new CraftingQuality("cutting", 4f),
                destroyItem      = false,
                minimumCondition = 0f,
            },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 20;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-7: Copper Prosthetic Jaw
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "prosthetic_jaw_copper", amount = 1 };
        // The circuit board threshold of 0.6 is the lowest one for circuit boards in this method,
        // and bundleofwires has none. The jaw takes 2 processedcopper and one hammering entry
        // whose CraftingQuality second argument is 1f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",   minimumCondition = 0.6f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "scrapcube" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires" },
            new RecipeItem(0f) { specific = true, specificId = "nails" },
            new RecipeItem(0.9f) { quality = new CraftingQuality("hammering", 1f), destroyItem = false, minimumCondition = 0f },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 15;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-11: APro Implant Tool
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_implant_tool", amount = 1 };
        // Needs a 0.9 circuit board, 2 titaniumsheet and 2 bundleofwires at 0.77. It has two
        // CraftingQuality tool entries: nails with 1f and hammering with 2f, each with destroyItem
        // false. Nails appear here only as a quality entry, not as a specificId ingredient.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard", minimumCondition = 0.9f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet", minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet", minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",   minimumCondition = 0.77f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",   minimumCondition = 0.77f },
            new RecipeItem(0.9f) { quality = new CraftingQuality("nails", 1f), destroyItem = false, minimumCondition = 0f },
            new RecipeItem(0.9f) { quality = new CraftingQuality("hammering", 2f), destroyItem = false, minimumCondition = 0f },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 16;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-12: Prosthetic Eye
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "prosthetic_eye", amount = 1 };
        // Adds single lightbulb, autoinjector, bundleofwires and flexiglass entries with no
        // thresholds to a 0.8 circuit board. It needs two tools, hammering at 3f and cutting at
        // 4f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard", minimumCondition = 0.8f },
            new RecipeItem(0f) { specific = true, specificId = "lightbulb" },
            new RecipeItem(0f) { specific = true, specificId = "autoinjector" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires" },
            new RecipeItem(0f) { specific = true, specificId = "flexiglass" },
            new RecipeItem(0.9f) { quality = new CraftingQuality("hammering", 3f), destroyItem = false, minimumCondition = 0f },
            new RecipeItem(0.9f) { quality = new CraftingQuality("cutting", 4f), destroyItem = false, minimumCondition = 0f },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 19;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-40a: Plastic Fork
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "plasticfork", amount = 1 };
        // The smallest recipe in the method: one plasticchunk plus a string-form cutting tool
        // entry.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "plasticchunk" },
            new RecipeItem(0f) { quality = "cutting", destroyItem = false },
        };
        // Only this recipe and the welding goggles use the Initial category and set specialKnown.
        // Every other recipe here is Specialist and leaves specialKnown at its default.
        recipe.category     = Recipes.RecipeCategory.Initial;
        recipe.INT          = 2;
        recipe.specialKnown = true;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-40b: Welding Goggles
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "welding_goggles", amount = 1 };
        // No tool entry; the liquid biochem entry passes 20f to the constructor, where the wood
        // limbs pass 35f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "flexiglass" },
            new RecipeItem(0f) { specific = true, specificId = "plasticchunk" },
            new RecipeItem(20f) { specific = true, specificId = "biochem", isLiquid = true },
        };
        recipe.category     = Recipes.RecipeCategory.Initial;
        recipe.INT          = 4;
        recipe.specialKnown = true;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // AN-44: Makeshift Bonesaw
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "makeshiftbonesaw", amount = 1 };
        // flimsyknife is listed as a specificId ingredient, not as a quality entry, and it has no
        // destroyItem setting; only the hammering entry sets destroyItem false.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "scrappanel" },
            new RecipeItem(0f) { specific = true, specificId = "scrapcube" },
            new RecipeItem(0f) { specific = true, specificId = "flimsyknife" },
            new RecipeItem(0f) { quality = "hammering", destroyItem = false },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 8;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-1: SteadyHand item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_steadyhand", amount = 1 };
        // The implant recipes share a base: a circuit board at 0.8 or 0.9, processedcopper, and
        // titanium parts at 1f, the highest threshold used in this method. None of them has a tool
        // entry. SteadyHand adds 2 bundleofwires and 2 titaniumsheet at 1f and one autoinjector.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",   minimumCondition = 0.8f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",   minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",   minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",   minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",   minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "autoinjector" },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 16;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-2: PowerGrip item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_powergrip", amount = 1 };
        // PowerGrip uses one titaniumrod and one titaniumsheet at 1f, a turbulentcrystalshard at
        // 0.7, a plasticchunk and a liquid biochem entry that passes 10f.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",            minimumCondition = 0.8f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",            minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",            minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumrod",              minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",              minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "turbulentcrystalshard",    minimumCondition = 0.7f },
            new RecipeItem(0f) { specific = true, specificId = "plasticchunk" },
            new RecipeItem(10f) { specific = true, specificId = "biochem", isLiquid = true },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 19;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-3: Hacking item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_hacking", amount = 1 };
        // Hacking adds an emissivecrystalshard at 0.68, an lcdscreen with no threshold and a
        // lockpickingkit at 0.5 to two titaniumsheet. Its INT of 21 ties with the RTG recipe for
        // the highest in this method.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",          minimumCondition = 0.8f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",          minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",          minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "emissivecrystalshard", minimumCondition = 0.68f },
            new RecipeItem(0f) { specific = true, specificId = "lcdscreen" },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "lockpickingkit",          minimumCondition = 0.5f },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 21;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-4: PowerSteps item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_powersteps", amount = 1 };
        // PowerSteps doubles PowerGrip's titanium to 2 rods and 2 sheets, keeps the 0.7
        // turbulentcrystalshard and the 10f biochem, and drops the plasticchunk. INT stays at 19.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",           minimumCondition = 0.8f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumrod",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumrod",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",             minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "turbulentcrystalshard",  minimumCondition = 0.7f },
            new RecipeItem(10f) { specific = true, specificId = "biochem", isLiquid = true },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 19;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-5: Treadmill item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_treadmill", amount = 1 };
        // Treadmill takes a 0.9 circuit board, 2 titaniumsheet and 1 titaniumrod at 1f, and a
        // biochem entry that passes 20f. Unlike PowerGrip and PowerSteps, it has no crystal shard.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",         minimumCondition = 0.9f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "bundleofwires",           minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumrod",             minimumCondition = 1f },
            new RecipeItem(20f) { specific = true, specificId = "biochem", isLiquid = true },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 19;
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-6: RTG item recipe
        // ---------------------------------------------------------------
        recipe = new Recipe();
        recipe.result        = new RecipeResult { id = "augment_rtg", amount = 1 };
        // The RTG recipe is the only implant recipe without bundleofwires. It starts from an
        // rtg_damaged item with no threshold and adds a digestioncrystalshard at 0.5 and a 0.9
        // circuit board.
        recipe.items         = new System.Collections.Generic.List<RecipeItem>
        {
            new RecipeItem(0f) { specific = true, specificId = "rtg_damaged" },
            new RecipeItem(0f) { specific = true, specificId = "titaniumrod",          minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",          minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "titaniumsheet",          minimumCondition = 1f },
            new RecipeItem(0f) { specific = true, specificId = "digestioncrystalshard", minimumCondition = 0.5f },
            new RecipeItem(0f) { specific = true, specificId = "circuitboard",           minimumCondition = 0.9f },
            new RecipeItem(0f) { specific = true, specificId = "processedcopper" },
        };
        recipe.category = Recipes.RecipeCategory.Specialist;
        recipe.INT      = 21;
        // This is the last recipe built inline. The cerebral extractor and connectome recipes that
        // follow are registered through their own classes' Register methods, after everything
        // above.
        RecipeRegistry.Register(recipe);

        // ---------------------------------------------------------------
        // IMPL-7: Cerebral Extractor
        // ---------------------------------------------------------------
        CerebralExtractorRecipe.Register();

        // ---------------------------------------------------------------
        // IMPL-8: Connectome Implants
        // ---------------------------------------------------------------
        ConnectomeRecipe.Register();
    }
}
