// Stand-in for the NewFirearms mod (GUID com.exampleauthor.newfirearms): one gun item whose RshGun component holds its
// rounds and reads knockback and muzzle rise from its ammo types; only the members this plug-in reaches by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NewFirearms
{
    [BepInPlugin("com.exampleauthor.newfirearms", "NewFirearms", "1.0.0")]
    public class NewFirearmsPlugin : BaseUnityPlugin
    {
        public const string PistolId = "nf_pistol";
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Harmony("com.exampleauthor.newfirearms").Patch(AccessTools.Method(typeof(Item), nameof(Item.SetupItems)),
                postfix: new HarmonyMethod(typeof(NewFirearmsPlugin), nameof(AddGuns)));
        }

        // The mod's guns join the game's items when the game sets its items up.
        static void AddGuns()
        {
            var info = new ItemInfo { category = "weapon", fullName = PistolId, weight = 1f, value = 50f, usable = true, usableWithLMB = true, rec = new Recognition(1),
                useAction = (body, item) => item.GetComponent<RshGun>()?.Fire(body) };
            info.SetTags();
            Item.GlobalItems[PistolId] = info;
            var prefab = Item.BuildPrefab(PistolId, info);
            var gun = prefab.AddComponent<RshGun>();
            gun.prop = new GunJson { ammoTypes = { new AmmoInfo { name = "9mm", knockback = 4f, muzzleRise = 6f }, new AmmoInfo { name = "9mm+P", knockback = 6f, muzzleRise = 9f } } };
            for (int i = 0; i < 8; i++) gun.rounds.Add(0);
            Object.DontDestroyOnLoad(prefab);
            Resources.Add(PistolId, prefab);
        }
    }

    public class GunJson
    {
        public List<AmmoInfo> ammoTypes = new List<AmmoInfo>();
    }

    public class AmmoInfo
    {
        public string name;
        public float knockback, muzzleRise;
    }

    // rounds[0] is the chamber, the rest the magazine; each entry is an index into prop.ammoTypes, negative when empty.
    public class RshGun : MonoBehaviour
    {
        public GunJson prop;
        public List<sbyte> rounds = new List<sbyte>();

        // The chambered round goes off: its ammo type's knockback pushes the shooter back and its muzzle rise lifts the gun.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(Body shooter)
        {
            if (rounds.Count == 0 || rounds[0] < 0 || rounds[0] >= prop.ammoTypes.Count) { NewFirearmsPlugin.Log?.LogInfo("click"); return; }
            var ammo = prop.ammoTypes[rounds[0]];
            rounds[0] = -1;
            if (shooter != null && shooter.rb != null) shooter.rb.velocity += new Vector2(shooter.isRight ? -ammo.knockback : ammo.knockback, 0f);
            transform.localEulerAngles += new Vector3(0f, 0f, ammo.muzzleRise);
            NewFirearmsPlugin.Log?.LogInfo($"fired {ammo.name}: knockback {ammo.knockback}, muzzle rise {ammo.muzzleRise}");
        }

        // The action cycles at the end of the shot's frame: the next round in the magazine moves into the chamber.
        void LateUpdate()
        {
            if (rounds.Count == 0 || rounds[0] >= 0) return;
            int next = rounds.FindIndex(1, r => r >= 0);
            if (next < 0) return;
            rounds[0] = rounds[next];
            rounds[next] = -1;
        }
    }
}
