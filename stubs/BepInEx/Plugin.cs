// Stand-in for BepInEx's BaseUnityPlugin and the chainloader's part: it finds the [BepInPlugin] class in a
// plug-in DLL, makes its GameObject, and the plug-in gets its Info (Location = the DLL's path), Logger and
// Config before its Awake runs. Written from the plugin's calls; no code taken from BepInEx.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).First();
            Info = new PluginInfo { Metadata = metadata, Location = Bootstrap.Chainloader.Loading ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string Loading;

        /// <summary>Loads the plug-in in <paramref name="dllPath"/> as BepInEx does; its Awake runs.</summary>
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            Assembly assembly = Assembly.LoadFrom(dllPath);
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) &&
                                                       t.GetCustomAttributes(typeof(BepInPlugin), true).Length > 0);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Loading = dllPath;
            try { return (BaseUnityPlugin)manager.AddComponent(type); }
            finally { Loading = null; }
        }
    }
}
