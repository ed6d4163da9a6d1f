/*
 * Detects the optional firearms plugin by its plugin ID. When it is found, its gun, gun-definition
 * and ammo types and five fields are resolved by reflection for the Steady Hand ticker and for
 * callers here. Any failed lookup or exception sets Present back to false. GetRshGun, GetMagCount
 * and the ticker's Update check Present before using the cached FieldInfo values. A successful
 * Init also creates the persistent ticker object.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

internal static class NewFirearmsBridge {
    /// <summary>
    /// Null until Init resolves them; they are internal so the ticker can read them.
    /// </summary>
    internal static Type _tRshGun, _tGunJson, _tAmmoInfo;
    internal static FieldInfo _fRshGun_prop, _fRshGun_rounds;
    internal static FieldInfo _fGunJson_ammoTypes;
    internal static FieldInfo _fAmmoInfo_knockback, _fAmmoInfo_muzzleRise;
    public static bool Present { get; private set; }

    public static void Init(Harmony harmony) {
        // Present starts from whether the plugin is installed and is cleared by any later lookup
        // failure.
        Present = Chainloader.PluginInfos.ContainsKey("com.exampleauthor.newfirearms");
        ProstheticsPlugin.Log?.LogInfo($"NewFirearms: {(Present ? "INSTALLED" : "NOT INSTALLED")}");
        if (!Present) return;
        try {
            _tRshGun      = AccessTools.TypeByName("NewFirearms.RshGun");
            _tGunJson     = AccessTools.TypeByName("NewFirearms.GunJson");
            _tAmmoInfo    = AccessTools.TypeByName("NewFirearms.AmmoInfo");
            if (_tRshGun == null || _tGunJson == null || _tAmmoInfo == null) {
                ProstheticsPlugin.Log?.LogWarning("[NewFirearmsBridge] type lookup failed; disabling integration");
                Present = false;
                return;
            }
            _fRshGun_prop         = AccessTools.Field(_tRshGun, "prop");
            _fRshGun_rounds     = AccessTools.Field(_tRshGun, "rounds");
            _fGunJson_ammoTypes   = AccessTools.Field(_tGunJson, "ammoTypes");
            _fAmmoInfo_knockback  = AccessTools.Field(_tAmmoInfo, "knockback");
            _fAmmoInfo_muzzleRise = AccessTools.Field(_tAmmoInfo, "muzzleRise");
            if (_fRshGun_prop == null || _fRshGun_rounds == null || _fGunJson_ammoTypes == null ||
                _fAmmoInfo_knockback == null || _fAmmoInfo_muzzleRise == null) {
                ProstheticsPlugin.Log?.LogWarning("[NewFirearmsBridge] field lookup failed; disabling integration");
                Present = false;
                return;
            }
            var go = new GameObject("NewFirearmsSteadyHandTicker");
            // Keeps the ticker alive across scene loads; each successful Init call creates another
            // one.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<NewFirearmsSteadyHandTicker>();
            ProstheticsPlugin.Log?.LogInfo("[NewFirearmsBridge] Steady Hand polling driver attached");
        } catch (Exception ex) {
            ProstheticsPlugin.Log?.LogWarning($"[NewFirearmsBridge] init failed: {ex.GetType().Name}: {ex.Message}; disabling integration");
            Present = false;
        }
    }

    public static Component GetRshGun(GameObject heldItemGo) {
        if (!Present || heldItemGo == null) return null;
        return heldItemGo.GetComponent(_tRshGun);
    }

    /// <summary>
    /// Each entry in rounds is an sbyte ammo index, and a negative value is counted as an empty
    /// slot. For example, [0, -1, 2, -1] gives (2, 4). A missing or empty list gives (0, 0).
    /// </summary>
    public static (int loaded, int capacity) GetMagCount(Component rshGun) {
        if (!Present || rshGun == null) return (0, 0);
        var rounds = _fRshGun_rounds.GetValue(rshGun) as IList;
        if (rounds == null || rounds.Count == 0) return (0, 0);
        int loaded = 0;
        for (int i = 0; i < rounds.Count; i++) {
            if ((sbyte)rounds[i] >= 0) loaded++;
        }
        return (loaded, rounds.Count);
    }
}
