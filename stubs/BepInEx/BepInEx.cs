// Stand-in for the BepInEx loader: only the members this plug-in uses.
// The plug-in and the stand-ins are patched here with Lib.Harmony (the served package), not with the loader's HarmonyX.
// They differ once a prefix returns false: HarmonyX still runs every later prefix; Lib.Harmony skips the later ones that
// return a value or take an object or ref argument (other than __instance, __state, __runOriginal). So a stand-in's prefix
// that skips the original is marked [HarmonyPriority(Priority.Last)] and runs after the plug-in's own prefixes, as they
// would run; one that must pass the arguments on before the plug-in's prefixes change them stays first.
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ManualLogSource _logger;
        protected ManualLogSource Logger =>
            _logger ??= new ManualLogSource(MetadataHelper.GetMetadata(GetType())?.Name ?? GetType().Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's part: installs each plug-in class in dependency order on one GameObject,
        // as BepInEx does, so that each Awake runs with the plug-ins it depends on already present. The manager object
        // is kept through scene loads (DontDestroyOnLoad), as BepInEx keeps it.
        public static void Load(UnityEngine.GameObject manager, params Type[] pluginTypes)
        {
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var byGuid = new Dictionary<string, Type>();
            foreach (Type t in pluginTypes) byGuid[MetadataHelper.GetMetadata(t).GUID] = t;
            foreach (Type t in pluginTypes) Install(manager, t, byGuid);
        }

        static void Install(UnityEngine.GameObject manager, Type t, Dictionary<string, Type> byGuid)
        {
            BepInPlugin meta = MetadataHelper.GetMetadata(t);
            if (PluginInfos.ContainsKey(meta.GUID)) return;
            foreach (BepInDependency dep in Attribute.GetCustomAttributes(t, typeof(BepInDependency)))
            {
                if (byGuid.TryGetValue(dep.DependencyGUID, out Type d)) Install(manager, d, byGuid);
                else if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    throw new InvalidOperationException(meta.Name + " needs " + dep.DependencyGUID);
            }
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        public void LogDebug(object data) => Write("Debug  ", data);
    }
}
