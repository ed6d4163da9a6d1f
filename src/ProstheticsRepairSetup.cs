/*
 * Wraps the useLimbAction of a set of global items so that they act on prosthetic limbs, and calls
 * the previously stored delegate for limbs they don't handle. Repair materials are matched to a
 * prosthetic kindId and start a native repair with a hole count for each material. Bundle of
 * wires, the two laser tools and the lrd get custom wrappers. The public tick methods carry out
 * single weld steps: WeldRepairTick drains the tool and either sends the repair over the network
 * session or applies it through ApplyWeldRepairCore, WeldMendTick patches breaks, and WeldHitFX
 * plays effects. EnsureHooked can be called repeatedly, and the _done flag stops wrappers from
 * stacking.
 */
using System;
using HarmonyLib;
using UnityEngine;

// Hooks native repair materials and welding tools so they repair our custom prosthetic limbs.
// Each material is gated by the prosthetic's kindId (scrap, titanium, wood); other limbs fall
// through to the item's original limb action.

static class ProstheticsRepairSetup
{
    /// <summary>
    /// Set only after every hook is installed, because wrapping again would chain a new wrapper
    /// around the old one.
    /// </summary>
    public static bool _done;

    public static void EnsureHooked()
    {
        if (_done) return;
        // When the item table is not filled yet, the method returns without setting _done, so a
        // later call can try again.
        if (Item.GlobalItems == null || Item.GlobalItems.Count == 0) return;

        // Scrap materials repair scrap prosthetics.
        HookNativeRepair("scrapmetal",   "scrap",   16);
        HookNativeRepair("scrapcube",    "scrap",   16);
        HookNativeRepair("scrappanel",   "scrap",   2);
        HookNativeRepair("scraptube",    "scrap",   6);
        // Bundle of Wires: direct repair on a scrap limb, half of it on its neighbours in the same group.
        if (Item.GlobalItems.TryGetValue("bundleofwires", out var wires))
        {
            // The previous delegate is kept so that limbs other than scrap prosthetics still get
            // the item's earlier behaviour.
            var orig = wires.useLimbAction;
            wires.usableOnLimb = true;
            wires.useLimbAction = (limb, item) =>
            {
                var prosthetic = limb.GetComponent<ProstheticLimb>();
                if (prosthetic != null && prosthetic.kindId == "scrap")
                {
                    // One use spends at most 0.34 condition. At condition 1, cap = 0.34 and muscle
                    // = 25.5 + 10 = 35.5, with 17.75 for each neighbour. At condition 0.17, muscle
                    // = 12.75 + 5 = 17.75.
                    float cap     = Mathf.Min(0.34f, item.condition);
                    float muscle  = cap * 75f + cap / 0.34f * 10f;
                    prosthetic.RepairMuscle(muscle);
                    int idx = Array.IndexOf(limb.body.limbs, limb);
                    if (idx >= 3 && idx <= 14)
                    {
                        // Indices 3 to 14 form four triples (3–5, 6–8, 9–11, 12–14), and
                        // islandBase is the first index of the limb's triple. Index 7 gives base
                        // 6, so limbs 6 and 8 are repaired. Index 5 gives base 3, so only limb 4
                        // is repaired and limb 6 is skipped.
                        int islandBase  = 3 + ((idx - 3) / 3) * 3;
                        float childMuscle = muscle * 0.5f;
                        for (int d = -1; d <= 1; d += 2)
                        {
                            int c = idx + d;
                            if (c < islandBase || c > islandBase + 2) continue;
                            var child = limb.body.limbs[c];
                            var childProsthetic = child != null ? child.GetComponent<ProstheticLimb>() : null;
                            // Neighbours of any prosthetic kind are repaired here, unlike the
                            // titanium-only rule in ApplyWeldRepairCore.
                            if (childProsthetic == null) continue;
                            childProsthetic.RepairMuscle(childMuscle);
                        }
                    }
                    item.condition = Mathf.Max(0f, item.condition - cap);
                    Sound.Play("scrapmetal", limb.body.transform.position);
                }
                else orig?.Invoke(limb, item);
            };
        }

        // Titanium sheet/rod/slab are gated by kindId == "titanium".
        HookNativeRepair("titaniumsheet", "titanium", 10);
        HookNativeRepair("titaniumrod",   "titanium", 25);
        HookNativeRepair("titaniumslab",  "titanium", 50);

        // Wood scraps / cubes are gated by kindId == "wood".
        HookNativeRepair("woodscraps",    "wood",     10);
        HookNativeRepair("woodcube",      "wood",     10);
        HookNativeRepair("stick",         "wood",     4);
        HookNativeRepair("woodpanel",     "wood",     1);

        // Laser tools: weld minigame on titanium prosthetics and vanilla metal prosthetics.
        HookTitaniumLaserTool("plasmacutter");
        HookTitaniumLaserTool("minilaserdrill");

        HookLrdSkipProsthetics();

        _done = true;
    }

    static void HookNativeRepair(string id, string kind, int holes)
    {
        // An item id that is not in the table is skipped without any hook.
        if (!Item.GlobalItems.TryGetValue(id, out var item)) return;
        var orig = item.useLimbAction;
        item.usableOnLimb = true;
        item.useLimbAction = (limb, item) =>
        {
            var prosthetic = limb.GetComponent<ProstheticLimb>();
            // All three checks must pass: the limb has a ProstheticLimb, its kind matches the
            // material, and NativeProsthetics.IsOurs accepts it.
            if (prosthetic != null && prosthetic.kindId == kind && NativeProsthetics.IsOurs(limb))
                StartNativeRepair(limb, item, holes);
            else
                orig?.Invoke(limb, item);
        };
    }

    public static void StartNativeRepair(Limb limb, Item item, int holes)
    {
        if (limb == null || item == null) return;
        var prosthetic = limb.GetComponent<ProstheticLimb>();

        // A bent limb is refused before any repair or any use of the item.
        if (limb.dislocated)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.it_s_bent_straighten_it_with"), false);
            return;
        }

        // Muscle below 99 goes to the hole-based repair, and only the local weld operator
        // continues; other clients return without an alert. Skin is mended only once muscle is at
        // 99 or more.
        if (limb.muscleHealth < 99f)
        {
            if (!GallanixMPBridge.IsLocalWeldOperator()) return;
            Item.TryProsthesisRepair(item, limb, holes, limb.prostheticInfo.itemId);
        }
        else if (prosthetic != null && limb.skinHealth < 99f && item.condition > 0f)
        {
            prosthetic.RepairSkin(100f);
            // A skin repair fully restores skin for 0.25 condition, clamped at zero, so an item at
            // 0.1 drops to 0.
            item.condition = Mathf.Max(0f, item.condition - 0.25f);
            Sound.Play("scrapmetal", limb.body.transform.position);
        }
        else
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_to_repair"), false);
    }

    /// Titanium and vanilla metal prosthetics only — plasma cutter / laser drill weld minigame.
    static void HookTitaniumLaserTool(string id)
    {
        if (!Item.GlobalItems.TryGetValue(id, out var item)) return;
        var orig = item.useLimbAction;
        item.usableOnLimb = true;
        item.useLimbAction = (limb, item) =>
        {
            // Vanilla metal means a limb with no ProstheticLimb that SurgeryOps treats as a
            // vanilla prosthetic, made from steelprosthesis or peo.
            bool vanillaMetal = limb.GetComponent<ProstheticLimb>() == null
                                && SurgeryOps.IsVanillaProsthetic(limb)
                                && (limb.prostheticInfo.itemId == "steelprosthesis"
                                    || limb.prostheticInfo.itemId == "peo");

            if (limb.GetComponent<ProstheticLimb>()?.kindId == "titanium" || vanillaMetal)
            {
                if (!GallanixMPBridge.IsLocalWeldOperator()) return;
                if (vanillaMetal)
                {
                    if (limb.dislocated)
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.it_s_bent_straighten_it_with"), false);
                        return;
                    }
                    // For vanilla metal, a limb that is unbroken and has muscle and skin both at
                    // 99 or more is reported as needing no repair.
                    if (!limb.broken && limb.muscleHealth >= 99f && limb.skinHealth >= 99f)
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_to_repair"), false);
                        return;
                    }
                }

                // Reject if the battery can't pay the per-action drain.
                var bat = item.GetComponent<BatteryItem>();
                // 0.2 is also the fallback when the preset matches none of the three cases.
                float need = 0.2f;
                if (bat != null)
                {
                    switch (bat.preset)
                    {
                        case BatteryItem.BatteryPreset.Micro:
                            need = 0.05f;
                            break;
                        case BatteryItem.BatteryPreset.Normal:
                            need = 0.2f;
                            break;
                        case BatteryItem.BatteryPreset.Big:
                            need = 0.3f;
                            break;
                    }
                }
                // A tool with no BatteryItem is refused. The threshold is compared to the item's
                // condition, so a Micro tool at 0.04 is refused and one at 0.05 is accepted.
                if (bat == null || !bat.hasCharge || item.condition < need)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_too_low"), false);
                    return;
                }

                // The same threshold is passed on to the minigame as the drain it uses.
                WeldingMinigame.StartLocal(limb, item, need);
            }
            else if (limb.GetComponent<ProstheticLimb>() != null || limb.prostheticInfo.hasProsthetic)
            {
                // Non-titanium prosthetic — don't fall through to the vanilla action.
                if (GallanixMPBridge.IsLocalWeldOperator())
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_to_repair"), false);
            }
            else
                orig?.Invoke(limb, item);
        };
    }

    /// Weld tick: drain the tool, then broadcast the repair in a session or apply it locally.
    public static void WeldRepairTick(Limb limb, Item item, float muscle, float skin, float drainTick)
    {
        if (limb == null) return;
        if (item != null)
        {
            // Condition is clamped at zero before the same drain is routed through the bridge.
            item.condition = Mathf.Max(0f, item.condition - drainTick);
            GallanixMPBridge.RouteItemDrain(item, drainTick);
        }
        Sound.Play("scrapmetal", limb.body.transform.position);

        // In a running net session the repair is sent by limb index and not applied here;
        // otherwise it is applied directly.
        if (GallanixMPBridge.NetSessionRunning())
        {
            int idx = Array.IndexOf(limb.body.limbs, limb);
            GallanixMPBridge.SendWeldRepair(limb.body, idx, muscle, skin);
        }
        else ApplyWeldRepairCore(limb, muscle, skin);
    }

    /// Weld mend: patches a broken limb and announces when the break is healed.
    public static void WeldMendTick(Limb limb, float bone)
    {
        // Limbs that are not broken and non-positive bone amounts are ignored.
        if (limb == null || !limb.broken || bone <= 0f) return;

        NativeRepairMinigameSyncPatch.ApplyPatchCore(limb, 0f, bone, false);
        // Healed is read after the patch, so the alert fires on the tick that clears the break.
        bool healed = !limb.broken;
        GallanixMPBridge.RouteProsthesisPatch(limb, bone, healed);
        if (healed)
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.weld_break_mended"), false);
    }

    public static void ApplyWeldRepairCore(Limb limb, float muscle, float skin)
    {
        if (limb == null) return;
        var prosthetic = limb.GetComponent<ProstheticLimb>();
        // A limb without ProstheticLimb gets raw health capped at 100, but only when it is a
        // vanilla prosthetic; other limbs are left unchanged.
        if (prosthetic == null)
        {
            if (!SurgeryOps.IsVanillaProsthetic(limb)) return;
            limb.muscleHealth = Mathf.Min(100f, limb.muscleHealth + muscle);
            limb.skinHealth   = Mathf.Min(100f, limb.skinHealth + skin);
            return;
        }

        prosthetic.RepairMuscle(muscle);
        prosthetic.RepairSkin(skin);

        int idx = Array.IndexOf(limb.body.limbs, limb);
        if (idx >= 3 && idx <= 14)
        {
            int islandBase = 3 + ((idx - 3) / 3) * 3;
            for (int d = -1; d <= 1; d += 2)
            {
                int c = idx + d;
                if (c < islandBase || c > islandBase + 2) continue;
                var child = limb.body.limbs[c];
                var childProsthetic = child != null ? child.GetComponent<ProstheticLimb>() : null;
                // Only titanium neighbours in the same triple get 75%, so a muscle step of 20
                // gives them 15.
                if (childProsthetic == null || childProsthetic.kindId != "titanium") continue;
                childProsthetic.RepairMuscle(muscle * 0.75f);
                childProsthetic.RepairSkin(skin * 0.75f);
            }
        }
    }

    /// <summary>
    /// Temperature is added unclamped. Pain goes to limbs[0], capped at 100. Mood is subtracted
    /// from happiness with a floor of -100, so -95 minus 10 gives -100. Radiation sickness is
    /// floored at 0.
    /// </summary>
    public static void ApplyBodyStatsLocal(Body body, float temp, float pain, float mood,
                                           float radiation = 0f)
    {
        if (body == null) return;
        if (temp != 0f) body.temperature += temp;
        if (pain != 0f && body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null)
            body.limbs[0].pain = Mathf.Min(body.limbs[0].pain + pain, 100f);
        if (mood != 0f) body.happiness = Math.Max(body.happiness - mood, -100f);
        if (radiation != 0f)
            body.radiationSickness = Math.Max(0f, body.radiationSickness + radiation);
    }

    /// Impact FX after welding hit: UI first (only the limb window), then world light/sparks.
    public static void WeldHitFX(Limb limb)
    {
        if (limb == null) return;

        // The wound-view half always plays locally; the world half and the flash play here only
        // when RouteWeldFX returns false.
        LimbWeldFX.PlayUIOnlyAt(limb);

        int limbIndex = Array.IndexOf(limb.body.limbs, limb);
        // The flash distance is measured from the welded body's position.
        Vector2 operatorPos = limb.body.transform.position;

        if (!GallanixMPBridge.RouteWeldFX(limb.body, limbIndex, operatorPos))
        {
            LimbWeldFX.PlayWorldOnlyAt(limb);
            FlashbangOverlay.PlayVisual(operatorPos);
        }
    }

    /// The LRD heals connected limbs; keep our prosthetics' stats as they were before it ran.
    static void HookLrdSkipProsthetics()
    {
        if (!Item.GlobalItems.TryGetValue("lrd", out var lrd)) return;
        var orig = lrd.useLimbAction;
        // Without an original action there is nothing to wrap, so the lrd is left unhooked.
        if (orig == null) return;
        lrd.useLimbAction = (limb, item) =>
        {
            // Snapshots the muscle, skin, infection and disinfection values of connected
            // prosthetics before the original action runs and writes them back afterwards, so any
            // change it makes to them is undone. The list is allocated only when there is such a
            // limb.
            System.Collections.Generic.List<(Limb l, float m, float s, float inf, float dis)> hold = null;
            var conn = limb != null ? limb.connectedLimbs : null;
            if (conn != null)
                foreach (var c in conn)
                {
                    if (c == null || c.GetComponent<ProstheticLimb>() == null) continue;
                    (hold ??= new System.Collections.Generic.List<(Limb, float, float, float, float)>())
                        .Add((c, c.muscleHealth, c.skinHealth, c.infectionAmount, c.disinfectionTime));
                }
            orig(limb, item);
            if (hold != null)
                foreach (var h in hold)
                {
                    h.l.muscleHealth         = h.m;
                    h.l.skinHealth           = h.s;
                    h.l.infectionAmount      = h.inf;
                    h.l.disinfectionTime     = h.dis;
                }
        };
    }
}
