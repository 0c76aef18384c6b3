// Stand-in for BepInEx's plugin base: BaseUnityPlugin, the BepInPlugin attribute and PluginInfo.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // Marks a class as a plugin: its GUID names its settings file, its Name its log lines.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    // What the chainloader knows about one plugin: its attribute and, once made, the live instance.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Made in the constructor, as BepInEx does, so that Awake already finds them.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");

            // The chainloader lists a plugin before it makes it; a plugin made some other way
            // (a test adding the component itself) gets an info of its own that is not listed.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo listed) && listed.Instance == null)
                Info = listed;
            else
                Info = new PluginInfo { Metadata = metadata };
            Info.Instance = this;

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
