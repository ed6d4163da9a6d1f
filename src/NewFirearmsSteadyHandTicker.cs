/*
 * Halves the knockback and muzzle rise of one ammo entry for part of a frame, while the arm
 * holding a gun has a powered Steady Hand. It also drains the augment when a round is fired.
 * Update first restores any earlier change, then saves the first loaded round's ammo values and
 * writes halves. LateUpdate restores them and lowers condition if the chamber slot went from
 * loaded to empty. DefaultExecutionOrder(-100) puts this Update before default-order scripts, so
 * their Update calls see the halved values.
 */
using System;
using System.Collections;
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class NewFirearmsSteadyHandTicker : MonoBehaviour {
    /// <summary>
    /// The ammo object whose fields are currently halved; null means there is nothing to restore.
    /// </summary>
    private object _mutatedAmmo;
    private float _origKnockback, _origMuzzleRise;
    private Component _trackedGun;
    private sbyte _trackedChamberStart;
    private object _trackedAmmoAtStart;

    private void Update() {
        ClearMutation();
        // Cleared every frame, so LateUpdate does nothing unless this frame's checks all passed.
        _trackedGun = null;
        if (!NewFirearmsBridge.Present) return;
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null) return;
        var heldItem = body.GetItem(body.handSlot);
        if (heldItem == null) return;
        var gun = heldItem.GetComponent(NewFirearmsBridge._tRshGun);
        if (gun == null) return;
        if (!SteadyHandRuntime.ArmHoldingHasPoweredSteadyHandForHeldGo(heldItem.gameObject, out var h)) return;

        var prop = NewFirearmsBridge._fRshGun_prop.GetValue(gun);
        var rounds = NewFirearmsBridge._fRshGun_rounds.GetValue(gun) as IList;
        if (prop == null || rounds == null || rounds.Count == 0) return;
        var ammoTypes = NewFirearmsBridge._fGunJson_ammoTypes.GetValue(prop) as IList;
        if (ammoTypes == null) return;

        // Slot 0 is treated as the chamber; its starting value lets LateUpdate detect a shot.
        var chamberStart = (sbyte)rounds[0];
        _trackedGun = gun;
        _trackedChamberStart = chamberStart;
        _trackedAmmoAtStart = chamberStart >= 0 && chamberStart < ammoTypes.Count ? ammoTypes[chamberStart] : null;

        // Only the first round with a valid ammo entry is changed. With rounds [-1, 3, 3] and five
        // ammo types, ammoTypes[3] is halved and the loop stops.
        for (int i = 0; i < rounds.Count; i++) {
            sbyte roundIdx = (sbyte)rounds[i];
            if (roundIdx < 0 || roundIdx >= ammoTypes.Count) continue;
            var ammo = ammoTypes[roundIdx];
            if (ammo == null) continue;
            _mutatedAmmo = ammo;
            _origKnockback = (float)NewFirearmsBridge._fAmmoInfo_knockback.GetValue(ammo);
            _origMuzzleRise = (float)NewFirearmsBridge._fAmmoInfo_muzzleRise.GetValue(ammo);
            NewFirearmsBridge._fAmmoInfo_knockback.SetValue(ammo, _origKnockback * 0.5f);
            NewFirearmsBridge._fAmmoInfo_muzzleRise.SetValue(ammo, _origMuzzleRise * 0.5f);
            break;
        }
    }

    private void LateUpdate() {
        ClearMutation();
        if (_trackedGun == null) return;

        var rounds = NewFirearmsBridge._fRshGun_rounds.GetValue(_trackedGun) as IList;
        if (rounds == null || rounds.Count == 0) return;
        var chamberNow = (sbyte)rounds[0];
        // A shot is counted only when the chamber started loaded and is now negative; a chamber
        // that stays loaded or starts empty drains nothing.
        bool consumedByFire = _trackedChamberStart >= 0 && chamberNow < 0;
        if (!consumedByFire) return;

        var gunGo = (_trackedGun as Component)?.gameObject;
        if (gunGo == null) return;
        if (!SteadyHandRuntime.ArmHoldingHasPoweredSteadyHandForHeldGo(gunGo, out var h) || !h.IsValid) return;

        float btMax = h.GetBatteryMax("augment_steadyhand");
        // Each shot lowers condition by 1 / max(1, batteryMax * 1.2). A battery max of 50 gives
        // 60, so about 0.0167 per shot; a max of 0 removes a whole 1. Condition never goes below
        // 0.
        float drainPerRound = Mathf.Max(1f, btMax * 1.2f);
        float cond = h.GetCondition("augment_steadyhand");
        float newCond = Mathf.Max(0f, cond - (1f / drainPerRound));
        h.SetConditionAndSync("augment_steadyhand", newCond, PlayerCamera.main != null ? PlayerCamera.main.body : null);
    }

    /// <summary>
    /// Runs at the start of both Update and LateUpdate, so values are restored even when a frame
    /// exits early. The reference is cleared even if a write throws, so the restore is not retried.
    /// </summary>
    private void ClearMutation() {
        if (_mutatedAmmo == null) return;
        try {
            NewFirearmsBridge._fAmmoInfo_knockback.SetValue(_mutatedAmmo, _origKnockback);
            NewFirearmsBridge._fAmmoInfo_muzzleRise.SetValue(_mutatedAmmo, _origMuzzleRise);
        } catch { }
        _mutatedAmmo = null;
    }
}
