// Replaces the core-library mod (GUID net.cucorelib): its data classes, only the members this plug-in uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CUCoreLib.Data
{
    public class BatteryProperties
    {
        public BatteryItem.BatteryPreset Preset;
        public float MaxCharge = 100f;
        public float StartCharge = 100f;
        public bool SpawnWithBattery = true;
    }

    // An item definition with the library's extras: its icon and battery.
    public class CustomItemInfo : ItemInfo
    {
        public Sprite Icon;
        public BatteryProperties Battery;
    }

    public class CustomLiquidInfo
    {
        public string name, description;
        public Color color = Color.white;
        public float valuePerLiter, injectionSickness;
        public bool injectable, healthUsable, unobtainable;
        public LiquidType.OnDrink onDrink;
        public Action<float, Limb> onHealthUse;
    }

    public class CustomBuildingEntityDefinition
    {
        public string Name, Description;
        public Sprite Sprite;
        public int SortingOrder;
        public Vector3 Scale = Vector3.one;
        public int Layer;
        public float Health = 100f;
        public bool Metallic, RequireGround, AddRigidbody2D;
        public string[] ItemCategoriesToAdd = Array.Empty<string>();
        public int GuaranteedDropAmount;
        public float DropChanceMultiplier = 1f;
        public AudioClip HitSound;
        public Action<GameObject> ConfigureInstance;
    }

    // One moodle shown on a body's status panel.
    public class StatusMoodleDefinition
    {
        public int Intensity;
        public string Icon, Name, Description;
        public bool Critical, ChippedOnly, Important;
    }

    // Per-body state a moodle builder is registered against (one instance per body and type).
    public abstract class BodyStatus { }

    [AttributeUsage(AttributeTargets.Class)]
    public class StatusOptionsAttribute : Attribute
    {
        public bool SaveEnabled { get; set; } = true;
    }

    // A console command built the library's way; it is a game command, so it joins the console's list.
    public class Command : global::Command
    {
        public Command(string name, string help, global::Command.Action action, Dictionary<int, List<string>> argAutofill, params (string, string)[] args)
            : base(name, help, action, argAutofill, args) { }
    }
}
