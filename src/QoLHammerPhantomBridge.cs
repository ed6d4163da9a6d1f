/*
 * Lets the QoL mod's crafting plans treat a titanium prosthetic hand as a hammer. TryApply runs
 * once and finds QoL's simulation types by reflection. It caches the two members the postfix needs
 * and attaches CapturePostfix to the static Capture method. After each Capture, the postfix
 * appends a simulated stack of the hammering phantom to the result's item list when the body has a
 * titanium hand.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// When the QoL mod is installed, its CraftingPlanService captures a simulated
// inventory for crafting plans. For a player with a titanium hand, the
// hammering phantom is added to that simulated inventory so the QoL menu
// treats the hand as a hammer.
internal static class QoLHammerPhantomBridge {
    /// <summary>
    /// Set by TryApply. The postfix is patched in only after both this and _itemsField have
    /// resolved, so CapturePostfix uses them without null checks.
    /// </summary>
    private static MethodInfo _fromResult;
    private static FieldInfo _itemsField;

    public static void TryApply(Harmony harmony) {
        if (!ProstheticsPlugin.QoLInstalled) return;
        try {
            Type svc = AccessTools.TypeByName("QoL_Unknown.CraftingPlanService");
            if (svc == null) {
                ProstheticsPlugin.Log?.LogWarning("QoL crafting bridge: CraftingPlanService type not found — hammering phantom won't show in QoL menu");
                return;
            }
            Type sim = svc.GetNestedType("InventorySimulation",
                BindingFlags.NonPublic | BindingFlags.Public);
            Type item = svc.GetNestedType("SimulatedItem",
                BindingFlags.NonPublic | BindingFlags.Public);
            MethodInfo captureMethod = sim?.GetMethod("Capture",
                BindingFlags.Public | BindingFlags.Static);
            _fromResult = item?.GetMethod("FromResult",
                BindingFlags.Public | BindingFlags.Static);
            _itemsField = sim?.GetField("items",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // If any member is missing, TryApply returns before patching, and QoL's Capture runs
            // unchanged.
            if (captureMethod == null || _fromResult == null || _itemsField == null) {
                ProstheticsPlugin.Log?.LogWarning("QoL crafting bridge: InventorySimulation shape changed — hammering phantom won't show in QoL menu");
                return;
            }

            // Harmony binds the postfix's __result to Capture's return value and its body
            // parameter to Capture's parameter of the same name.
            harmony.Patch(captureMethod,
                postfix: new HarmonyMethod(typeof(QoLHammerPhantomBridge)
                    .GetMethod(nameof(CapturePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            ProstheticsPlugin.Log?.LogInfo("QoL crafting bridge: titanium-hand hammering phantom wired into CraftingPlanService");
        } catch (Exception ex) {
            ProstheticsPlugin.Log?.LogWarning("QoL crafting bridge failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void CapturePostfix(object __result, Body body) {
        if (__result == null || body == null) return;
        try {
            if (!TitaniumLegRules.HasTitaniumHand(body)) return;
            // Registers the phantom's ItemInfo first, so the id handed to FromResult is present in
            // Item.GlobalItems.
            TitaniumHammerPhantom.EnsureItemInfo();
            object stack = _fromResult.Invoke(null, new object[] { TitaniumHammerPhantom.PhantomId, 1f });
            if (stack == null) return;
            // The field is read as a non-generic IList, so the stack is added without naming QoL's
            // element type. Any other field type gives null, and nothing is added.
            var items = _itemsField.GetValue(__result) as System.Collections.IList;
            if (items != null) items.Add(stack);
        } catch (Exception ex) {
            ProstheticsPlugin.Log?.LogWarning("QoL crafting bridge Capture postfix failed: " + ex.Message);
        }
    }
}
