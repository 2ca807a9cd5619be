// Stand-in for BepInEx's plug-in base, attributes and paths (plain, not BepInEx's code).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is dropped here; BepInEx keeps it in the Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        /// <summary>The game's folder; BepInEx keeps its files below it.</summary>
        public static string GameRootPath { get; set; } = ".";
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}
