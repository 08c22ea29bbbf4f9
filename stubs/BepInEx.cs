// Stand-in for BepInEx: the plugin attributes, the log source and a loader that adds each plugin
// class of an assembly to a new object, as BepInEx does at game start.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub; BepInEx uses dependencies to order plugin
        /// loading and to skip a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }

    public static class PluginLoader
    {
        public static void Load(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                new GameObject(t.Name).AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
