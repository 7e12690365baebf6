/*
 * Stand-in for the BepInEx mod loader (a host program, not rebuilt here): the plug-in attribute,
 * the plug-in base class with its log source writing to the console, and the manager object that
 * the loader adds plug-ins to.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's settings file; src/ imports this namespace but binds no setting.</summary>
    public sealed class ConfigFile { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;
        /// <summary>The object that the loader adds every plug-in component to.</summary>
        public static GameObject ManagerObject => manager ? manager : (manager = new GameObject("BepInEx_Manager"));
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// BepInEx ships its own Harmony build, which can unpatch an instance's own patches in one
    /// call; with the plain Lib.Harmony package that is UnpatchAll of the instance's id.
    /// </summary>
    public static class BepInExHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
