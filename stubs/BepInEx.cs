// Stand-in for the BepInEx mod loader, not the loader itself: the plug-in attributes and base class,
// its log, the paths a host sets and the chain loader that adds each plug-in to a game object.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute {
        public string DependencyGUID;
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths {
        public static string BepInExRootPath, GameRootPath, PluginPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) => Engine.Report("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile { }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        /// <summary>Loads every DLL in the folder and adds each [BepInPlugin] class to one game object,
        /// which runs their Awake. Assemblies that cannot be read are passed over.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string folder) {
            GameObject manager = new GameObject("BepInEx_Manager");
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f)) {
                System.Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); } catch (System.Exception) { continue; }
                foreach (System.Type t in types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(t));
            }
            return plugins;
        }
    }
}
