// Stand-in for the BepInEx members the plugin's class and the host's loader use: the [BepInPlugin]
// attribute, a plugin's Info and the config folder. Written from the plugin's calls; no code taken
// from BepInEx.
using System;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder the plugins' .cfg files go in (the host sets it).</summary>
        public static string ConfigPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plugin's DLL.</summary>
        public string Location { get; set; }
        public BepInPlugin Metadata { get; set; }
    }
}
