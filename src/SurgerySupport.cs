/*
 * Performs the body-level work of surgery: healing chosen limbs, installing prosthetic items onto
 * a limb chain, repairing prostheses and playing a welding sequence. It also supplies a crosshair
 * cursor and two camera patches used while the surgery screen is open. Installs go through
 * InstallUpgrade, which raises ProstheticsSetupPatch.SkipIntCheck for the whole call and then
 * branches on the item id. Items known to VanillaProstheses replace the whole extremity from its
 * top limb, and other non-special items attach at the root found by ResolveInstallRoot. Both paths
 * drop the replaced prostheses as items, mark the old chain dismembered, and then stop bleeding on
 * the limb just above. The repair queries share LimbNeedsRepair and VanillaNeedsRepair, which
 * cover the same two kinds of limb that RepairAll heals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class SurgeryOps
{
    /// <summary>
    /// Heals each listed limb and skips indices outside body.limbs. It then clears internal
    /// bleeding, sickness, septic shock and venom for the whole body, so an empty list still clears
    /// those. Brain health returns to 100 only if one of the listed limbs is a head.
    /// </summary>
    public static void HealLimbs(Body body, List<int> indices)
    {
        if (body == null || body.limbs == null || indices == null) return;
        bool headCleared = false;
        foreach (int idx in indices)
        {
            if (idx < 0 || idx >= body.limbs.Length) continue;
            Limb l = body.limbs[idx];
            HealLimb(l);
            if (l != null && l.isHead) headCleared = true;
        }
        body.internalBleeding = 0f;
        body.sicknessAmount = 0f;
        body.septicShock = 0f;
        body.venomCurrent = 0f;
        body.venomTotal = 0f;
        if (headCleared) body.brainHealth = 100f;
    }

    /// <summary>
    /// Muscle and skin go to the prosthetic kind's starting HP when a ProstheticLimb is present,
    /// otherwise to 100. All fracture, wound, infection, pain and shrapnel state is cleared. Null
    /// or dismembered limbs are left untouched.
    /// </summary>
    public static void HealLimb(Limb l)
    {
        if (l == null || l.dismembered) return;
        ProstheticLimb fk = l.GetComponent<ProstheticLimb>();
        float mCap = fk != null ? fk.Kind.muscleStartHp : 100f;
        float sCap = fk != null ? fk.Kind.skinStartHp : 100f;
        l.muscleHealth = mCap;
        l.skinHealth = sCap;
        l.bleedAmount = 0f;
        l.furBloodAmount = 0f;
        l.infected = false;
        l.infectionAmount = 0f;
        l.broken = false;
        l.dislocated = false;
        l.boneHealTimer = 0f;
        l.dislocationTimer = 0f;
        l.splinted = false;
        l.pain = 0f;
        l.shrapnel = 0;
    }

    /// <summary>
    /// The finally block lowers SkipIntCheck even if the inner install throws, so the flag is
    /// raised only for the length of one install.
    /// </summary>
    public static void InstallUpgrade(Body body, int targetIndex, Item item, Vector3 dropPos)
    {
        ProstheticsSetupPatch.SkipIntCheck = true;
        try { InstallUpgradeInner(body, targetIndex, item, dropPos); }
        finally { ProstheticsSetupPatch.SkipIntCheck = false; }
    }
    private static void InstallUpgradeInner(Body body, int targetIndex, Item item, Vector3 dropPos)
    {
        if (body == null || body.limbs == null || item == null || targetIndex < 0 || targetIndex >= body.limbs.Length) return;
        Limb l = body.limbs[targetIndex];
        if (l == null) return;
        // A null id becomes empty so the Contains checks below do not throw.
        string id = item.id ?? "";

        // The order of checks matters: the brain chip is matched exactly, then any id containing
        // eye or jaw, so those ids never reach the vanilla or generic paths below.
        if (id == "relic_brainchip")
        {
            RelicChipInstall.Install(body, item);
            BandageClosest(l);
            return;
        }
        if (id.Contains("eye"))
        {
            item.Stats.useLimbAction?.Invoke(l, item);
            BandageClosest(l);
            return;
        }
        if (id.Contains("jaw"))
        {
            if (!body.disfigured) body.disfigured = true;
            item.Stats.useLimbAction?.Invoke(l, item);
            BandageClosest(l);
            return;
        }

        // Vanilla prostheses replace the whole extremity, taken from its top limb. Mods on our
        // prostheses in that chain are ejected first, then replaced prostheses are dropped, then
        // every ProstheticLimb component is removed before the chain is cleared and the native
        // prosthesis attached.
        if (VanillaProstheses.TryGetInfo(id, out var vanillaInfo))
        {
            Limb copperRoot = ResolveNativeRoot(l);
            var upChain = ProstheticLimb.GetDownstreamChain(copperRoot);
            foreach (var dl in upChain) EjectAugmentsAndDropOurs(body, dl);
            DropReplacedProsthetics(body, copperRoot, dropPos);
            var chain = ProstheticLimb.GetDownstreamChain(copperRoot);
            foreach (var dl in chain)
            {
                ProstheticLimb prev = dl != null ? dl.GetComponent<ProstheticLimb>() : null;
                // DestroyImmediate removes the component before the calls below run, whereas
                // Object.Destroy would leave it in place until the end of the frame.
                if (prev != null) UnityEngine.Object.DestroyImmediate(prev);
            }
            CleanDismemberChain(copperRoot);
            copperRoot.AttachProsthetic(vanillaInfo, false);
            // The bridge identifies the limb by its index in body.limbs.
            GallanixMPBridge.SendNativeInstall(body, Array.IndexOf(body.limbs, copperRoot), id);
            UnityEngine.Object.Destroy(item.gameObject);
            BandageClosest(UpstreamParent(copperRoot));
            return;
        }

        // Walk up while parent is dismembered, so attaching limb hangs off the dismembered root.
        Limb root = ResolveInstallRoot(l);

        // Recursively drop every same-category replacement/duplicate anywhere in chain.
        DropReplacedProsthetics(body, root, dropPos);
        // The old chain is emptied and marked dismembered before the item's limb action runs on
        // the root.
        CleanDismemberChain(root);

        item.Stats.useLimbAction?.Invoke(root, item);
        FullHealNewProsthetic(root);
        BandageClosest(UpstreamParent(root));
    }
    /// <summary>
    /// Repairs muscle and skin by 100 on every ProstheticLimb in the root's downstream chain. When
    /// SurgeryAuthoritative returns false, the same repair is also sent per limb through
    /// SendWeldRepair.
    /// </summary>
    private static void FullHealNewProsthetic(Limb root)
    {
        if (root == null) return;
        var chain = ProstheticLimb.GetDownstreamChain(root);
        bool solo = !GallanixMPBridge.SurgeryAuthoritative();
        foreach (var l in chain)
        {
            ProstheticLimb fk = l != null ? l.GetComponent<ProstheticLimb>() : null;
            if (fk == null) continue;
            fk.RepairMuscle(100f);
            fk.RepairSkin(100f);
            if (solo) GallanixMPBridge.SendWeldRepair(l.body, Array.IndexOf(l.body.limbs, l), 100f, 100f);
        }
    }
    /// <summary>
    /// Does nothing on a limb that is not bleeding. Otherwise it stops and blocks the bleeding,
    /// clears infection and sets disinfectionTime to 300.
    /// </summary>
    private static void BandageClosest(Limb l)
    {
        if (l == null) return;
        if (l.bleedAmount <= 0f) return;
        l.bleedAmount = 0f;
        l.furBloodAmount = 0f;
        l.blockedBleeding = true;
        l.infected = false;
        l.infectionAmount = 0f;
        l.disinfectionTime = 300f;
    }

    /// <summary>
    /// Adds SocketsInstalled from the first ProstheticEye found to the new install count. A total
    /// of 1 or more sets eyeGone, and 2 or more also sets bothEyesGone; for example, one existing
    /// socket plus one new install sets both. The flags are only ever set here, never cleared.
    /// </summary>
    public static void PrepareEyeSockets(Body body, int newEyeInstalls)
    {
        if (body == null || newEyeInstalls <= 0) return;
        int existing = 0;
        foreach (Limb l in body.limbs)
        {
            ProstheticEye e = l != null ? l.GetComponent<ProstheticEye>() : null;
            if (e != null) { existing = e.SocketsInstalled; break; }
        }
        int total = existing + newEyeInstalls;
        if (total >= 1) body.eyeGone = true;
        if (total >= 2) body.bothEyesGone = true;
    }

    /// <summary>
    /// Spawns an item at dropPos for each replaced prosthesis in the root's chain and hands it to
    /// the body with AutoPickUpItem. A limb is skipped whenever ClientRouteAugmentEject returns
    /// true. Vanilla prostheses are handled in the first pass and our ProstheticLimb components in
    /// the second.
    /// </summary>
    private static void DropReplacedProsthetics(Body body, Limb root, Vector3 dropPos)
    {
        if (root == null) return;
        var chain = ProstheticLimb.GetDownstreamChain(root);
        foreach (Limb l in chain)
        {
            if (!IsVanillaProsthetic(l)) continue;
            Limb prox = UpstreamParent(l);
            // Example: an arm prosthesis whose item spans two limbs has the same itemId on both,
            // so the lower limb is skipped and only the upper one drops an item. The root itself
            // is never skipped.
            if (l != root && prox != null && !prox.dismembered && prox.prostheticInfo.hasProsthetic
                && prox.prostheticInfo.itemId == l.prostheticInfo.itemId) continue;
            string itemId = l.prostheticInfo.itemId;
            if (GallanixMPBridge.ClientRouteAugmentEject(body, itemId, 1f, "", 0f)) continue;
            GameObject o = Utils.Create(itemId, (Vector2)dropPos, 0f);
            Item it = o != null ? o.GetComponent<Item>() : null;
            if (it != null) body.AutoPickUpItem(it);
        }
        foreach (Limb l in chain)
        {
            ProstheticLimb p = l != null ? l.GetComponent<ProstheticLimb>() : null;
            // Only the component sitting on its own rootLimb counts, so a prosthesis spread over
            // several limbs drops a single item.
            if (p == null || p.rootLimb != l) continue;
            string id = ProstheticItemIdFor(p);
            if (id == null) continue;
            if (GallanixMPBridge.ClientRouteAugmentEject(body, id, 1f, "", 0f)) continue;
            GameObject o = Utils.Create(id, (Vector2)dropPos, 0f);
            Item it = o != null ? o.GetComponent<Item>() : null;
            if (it != null) body.AutoPickUpItem(it);
        }
    }
    /// <summary>
    /// Acts only on the root limb of one of our prostheses that has any mod, and then calls all six
    /// eject helpers with the body passed as both arguments.
    /// </summary>
    private static void EjectAugmentsAndDropOurs(Body body, Limb root)
    {
        ProstheticLimb p = root != null ? root.GetComponent<ProstheticLimb>() : null;
        if (p == null || p.rootLimb != root || !p.HasAnyMod()) return;
        ProstheticItemBlockPatch.EjectGrapplingHookIfPresent(p, body, body, null);
        ProstheticItemBlockPatch.EjectSteadyHandModIfPresent(p, body, body, null);
        ProstheticItemBlockPatch.EjectPowergripModIfPresent(p, body, body, null);
        ProstheticItemBlockPatch.EjectHackingModIfPresent(p, body, body, null);
        ProstheticItemBlockPatch.EjectPowerstepsModIfPresent(p, body, body, null);
        ProstheticItemBlockPatch.EjectTreadmillModIfPresent(p, body, body, null);
    }

    /// <summary>
    /// Builds prosthetic_&lt;arm|leg&gt;_&lt;kindId&gt;; for example, kind titanium on an arm root
    /// gives prosthetic_arm_titanium. Kind copper always maps to prosthetic_jaw_copper. A root that
    /// is neither arm nor leg gives null, and callers treat that as nothing to drop.
    /// </summary>
    private static string ProstheticItemIdFor(ProstheticLimb p)
    {
        if (p == null || p.rootLimb == null || string.IsNullOrEmpty(p.kindId)) return null;
        if (p.kindId == "copper") return "prosthetic_jaw_copper";
        string part = p.rootLimb.isArm ? "arm" : (p.rootLimb.isLegLimb ? "leg" : null);
        return part != null ? "prosthetic_" + part + "_" + p.kindId : null;
    }

    /// <summary>
    /// A limb carrying our prosthesis jumps to its rootLimb, and a vanilla prosthesis climbs while
    /// its parent carries the same item. Both then keep climbing through dismembered parents of the
    /// same arm/leg kind as the selection. Example: selected A under dismembered B under intact C,
    /// all arm limbs, returns B.
    /// </summary>
    public static Limb ResolveInstallRoot(Limb sel)
    {
        if (sel == null) return null;
        Limb root = sel;
        ProstheticLimb self = root.GetComponent<ProstheticLimb>();
        if (self != null && self.rootLimb != null) root = self.rootLimb;
        else if (IsVanillaProsthetic(root))
        {
            Limb p;
            while (true)
            {
                p = UpstreamParent(root);
                bool sameCategory = p != null && !p.dismembered && p.prostheticInfo.hasProsthetic
                                    && p.prostheticInfo.itemId == root.prostheticInfo.itemId;
                if (!sameCategory) break;
                root = p;
            }
        }
        while (true)
        {
            Limb p = UpstreamParent(root);
            if (p == null || !p.dismembered) break;
            if (p.isArm != sel.isArm || p.isLegLimb != sel.isLegLimb) break;
            root = p;
        }
        return root;
    }

    /// <summary>
    /// Falls back to the selection itself when it has no body or GetTopOfExtremity returns null.
    /// </summary>
    public static Limb ResolveNativeRoot(Limb sel)
    {
        if (sel?.body == null) return sel;
        return sel.body.GetTopOfExtremity(sel) ?? sel;
    }

    /// <summary>
    /// The parent is the first connected limb with a smaller distanceToHeart, or null when no
    /// connected limb is closer to the heart.
    /// </summary>
    private static Limb UpstreamParent(Limb l)
    {
        if (l?.connectedLimbs == null) return null;
        foreach (Limb c in l.connectedLimbs)
            if (c != null && c.distanceToHeart < l.distanceToHeart) return c;
        return null;
    }

    /// <summary>
    /// Turns every non-head limb in the root's downstream chain, root included, into an empty
    /// stump. Vanilla prosthetic info is reset, the overlay hidden, the GameObject deactivated and
    /// all health and wound values zeroed.
    /// </summary>
    private static void CleanDismemberChain(Limb root)
    {
        if (root == null) return;
        var chain = ProstheticLimb.GetDownstreamChain(root);
        foreach (Limb l in chain)
        {
            if (l == null || l.isHead) continue;
            if (l.prostheticInfo.hasProsthetic) l.prostheticInfo = default;
            NativeProsthetics.HideVanillaOverlay(l);
            l.dismembered = true;
            l.gameObject.SetActive(false);
            l.muscleHealth = 0f;
            l.skinHealth = 0f;
            l.bleedAmount = 0f;
            l.furBloodAmount = 0f;
            l.infected = false;
            l.infectionAmount = 0f;
            l.broken = false;
            l.dislocated = false;
            l.pain = 0f;
        }
    }

    /// <summary>
    /// Fully heals limbs with one of our prostheses, also calling RepairMuscle and RepairSkin on
    /// them, and heals vanilla prostheses other than peglimb. Ordinary limbs are left unchanged.
    /// </summary>
    public static void RepairAll(Body body)
    {
        if (body == null || body.limbs == null) return;
        foreach (Limb l in body.limbs)
        {
            if (l == null) continue;
            ProstheticLimb fk = l.GetComponent<ProstheticLimb>();
            if (fk != null)
            {
                HealLimb(l);
                fk.RepairMuscle(100f);
                fk.RepairSkin(100f);
            }
            else if (IsServitorRepairable(l)) HealLimb(l);
        }
    }

    /// <summary>
    /// Selects the same limbs as DamagedMetalLimbs: our scrap or titanium prostheses, and
    /// non-peglimb vanilla prostheses, that need repair.
    /// </summary>
    public static bool RepairInvolvesWelding(Body body)
    {
        if (body == null || body.limbs == null) return false;
        foreach (Limb l in body.limbs)
        {
            ProstheticLimb fk = l != null ? l.GetComponent<ProstheticLimb>() : null;
            if (fk != null && (fk.kindId == "scrap" || fk.kindId == "titanium") && LimbNeedsRepair(l, fk)) return true;
            if (VanillaNeedsRepair(l) && l.prostheticInfo.itemId != "peglimb") return true;
        }
        return false;
    }

    public static bool IsServitorRepairable(Limb l) => IsVanillaProsthetic(l) && l.prostheticInfo.itemId != "peglimb";
    /// <summary>
    /// Counts only a prosthesis on a non-head, non-dismembered limb that NativeProsthetics.IsOurs
    /// does not claim.
    /// </summary>
    public static bool IsVanillaProsthetic(Limb l) => l != null && !l.isHead && !l.dismembered && l.prostheticInfo.hasProsthetic && !NativeProsthetics.IsOurs(l);
    /// <summary>
    /// The 99 threshold means a limb at 99.5 muscle and skin, with no fracture or dislocation, is
    /// not treated as damaged.
    /// </summary>
    private static bool VanillaNeedsRepair(Limb l) => IsServitorRepairable(l) &&
        (l.muscleHealth < 99f || l.skinHealth < 99f || l.broken || l.dislocated);

    public static bool HasAnyRepairable(Body body)
    {
        if (body == null || body.limbs == null) return false;
        foreach (Limb l in body.limbs)
        {
            if (l == null) continue;
            ProstheticLimb fk = l.GetComponent<ProstheticLimb>();
            if (fk != null && LimbNeedsRepair(l, fk)) return true;
            if (VanillaNeedsRepair(l)) return true;
        }
        return false;
    }
    /// <summary>
    /// A limb within 0.01 of its kind's starting HP counts as full. Any fracture, dislocation,
    /// infection, bleeding or shrapnel still makes it need repair.
    /// </summary>
    private static bool LimbNeedsRepair(Limb l, ProstheticLimb fk)
    {
        if (l == null || fk == null) return false;
        if (l.muscleHealth < fk.Kind.muscleStartHp - 0.01f) return true;
        if (l.skinHealth < fk.Kind.skinStartHp - 0.01f) return true;
        return l.broken || l.dislocated || l.infected || l.bleedAmount > 0f || l.shrapnel > 0;
    }

    public static List<Limb> DamagedMetalLimbs(Body body)
    {
        List<Limb> found = new List<Limb>();
        if (body != null && body.limbs != null)
            foreach (Limb l in body.limbs)
            {
                ProstheticLimb fk = l != null ? l.GetComponent<ProstheticLimb>() : null;
                if (fk != null && (fk.kindId == "scrap" || fk.kindId == "titanium") && LimbNeedsRepair(l, fk)) found.Add(l);
                else if (VanillaNeedsRepair(l) && l.prostheticInfo.itemId != "peglimb") found.Add(l);
            }
        return found;
    }
    /// <summary>
    /// Plays the weld loop on a temporary object at the body and flashes count times, cycling
    /// through metal by i % Count. The 0.6 s waits use real time, so they elapse even when the time
    /// scale is 0. Example: count 5 over 2 limbs flashes 0,1,0,1,0 over about 3 s. An empty list
    /// ends at once.
    /// </summary>
    public static IEnumerator WeldFlashSequence(Body body, List<Limb> metal, int count)
    {
        if (metal == null || metal.Count == 0) yield break;
        var sfxHost = new GameObject("SurgeryWeldSfx");
        sfxHost.transform.position = body.transform.position;
        WeldingAudio.StartLoop(sfxHost.transform, "welding", 0.8f);
        for (int i = 0; i < count; i++)
        {
            WeldFlashOnce(body, metal[i % metal.Count]);
            yield return new WaitForSecondsRealtime(0.6f);
        }
        if (sfxHost != null) UnityEngine.Object.Destroy(sfxHost);
    }
    private const float WeldFlashPain = 5f;
    private const float WeldFlashMood = 0.02f;
    /// <summary>
    /// Each flash shows the weld hit effect and applies WeldFlashPain and WeldFlashMood through
    /// ApplyBodyStats, unless FlashbangOverlay reports the body protected.
    /// </summary>
    private static void WeldFlashOnce(Body body, Limb limb)
    {
        if (limb != null) ProstheticsRepairSetup.WeldHitFX(limb);
        if (body != null && !FlashbangOverlay.IsProtected(body))
            GallanixMPBridge.ApplyBodyStats(body, 0f, WeldFlashPain, WeldFlashMood, 0f);
    }
}

/// <summary>
/// Caches one crosshair texture per surgery mode.
/// </summary>
internal static class SurgeryCursors
{
    private static readonly Dictionary<SurgeryUIView.Mode, Texture2D> _cache = new Dictionary<SurgeryUIView.Mode, Texture2D>();

    /// <summary>
    /// The colour only matters when a mode's texture is first built; later calls return the cached
    /// texture whatever colour is passed. A destroyed texture fails the Unity null check and is
    /// rebuilt.
    /// </summary>
    public static Texture2D Get(SurgeryUIView.Mode mode, Color c)
    {
        if (_cache.TryGetValue(mode, out Texture2D t) && t != null) return t;
        t = Make(c);
        _cache[mode] = t;
        return t;
    }

    /// <summary>
    /// Draws a transparent 28x28 crosshair centred on 14. Each arm is a 5-pixel black band with a
    /// 1-pixel line in the given colour down its middle. Pixels 12 to 16 are left empty, which
    /// leaves a gap at the centre.
    /// </summary>
    private static Texture2D Make(Color c)
    {
        const int s = 28;
        Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Color[] px = new Color[s * s];
        for (int i = 0; i < px.Length; i++) px[i] = new Color(0, 0, 0, 0);
        for (int i = 0; i < s; i++)
            if (i <= 11 || i >= 17) for (int k = -2; k <= 2; k++) { Set(px, s, i, 14 + k, Color.black); Set(px, s, 14 + k, i, Color.black); }
        for (int i = 0; i < s; i++)
            if (i <= 11 || i >= 17) { Set(px, s, i, 14, c); Set(px, s, 14, i, c); }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Writes in row-major order, y * s + x, and ignores coordinates outside the texture.
    /// </summary>
    private static void Set(Color[] px, int s, int x, int y, Color c)
    {
        if (x < 0 || y < 0 || x >= s || y >= s) return;
        px[y * s + x] = c;
    }
}

/// <summary>
/// While surgery is open and not busy, the pause, wound-view or craft key closes it. Returning
/// false then skips PlayerCamera.HandleInput for that frame, while an active console leaves input
/// to the game.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
internal static class SurgeryCloseKeysPatch
{
    private static bool Prefix()
    {
        if (!SurgeryUI.IsOpen || SurgeryUI.Busy) return true;
        if ((bool)ConsoleScript.instance && ConsoleScript.instance.active) return true;
        if (!(Input.GetKeyDown(KeyBinds.GetBind("pause")) ||
              Input.GetKeyDown(KeyBinds.GetBind("woundview")) ||
              Input.GetKeyDown(KeyBinds.GetBind("craft")))) return true;
        SurgeryUI.Close();
        return false;
    }
}

/// <summary>
/// Centres the hotspot, at 14,14 for the 28-pixel cursor, and skips the camera's own cursor
/// handling while a surgery cursor is set.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "HandleCursorIcon")]
internal static class SurgeryCursorPatch
{
    private static bool Prefix()
    {
        if (!SurgeryUI.IsOpen || SurgeryUIView.CurrentCursor == null) return true;
        Texture2D t = SurgeryUIView.CurrentCursor;
        Cursor.SetCursor(t, new Vector2(t.width / 2f, t.height / 2f), CursorMode.Auto);
        return false;
    }
}
