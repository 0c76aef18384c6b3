// Stand-in for BepInEx's Chainloader: makes the plugins of the given assemblies and lists them by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // All plugins live as components of this one GameObject, as in the game.
        private static GameObject _manager;
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // The host's call: every [BepInPlugin] type of the assemblies, in the order given, is
        // listed and then added to the manager object (its Awake runs then).
        public static void Load(params Assembly[] assemblies)
        {
            if (_manager == null)
            {
                // The world was torn down without Unload: the old plugins are gone with it.
                PluginInfos.Clear();
                _manager = new GameObject("BepInEx_Manager");
            }
            foreach (Assembly assembly in assemblies)
                foreach (Type type in PluginTypes(assembly))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning("Skipping " + type.FullName + ": a plugin with GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    // Listed first, so the plugin's constructor picks this info up and fills in Instance.
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    try
                    {
                        _manager.AddComponent(type);
                    }
                    catch (Exception e)
                    {
                        // As in BepInEx, one plugin failing does not stop the others.
                        PluginInfos.Remove(metadata.GUID);
                        Log.LogError("Error loading [" + metadata.Name + "]: " + (e.InnerException ?? e));
                    }
                }
        }

        // The game closing: every plugin gets OnDestroy, and none is listed any more.
        public static void Unload()
        {
            if (_manager != null) UnityEngine.Object.Destroy(_manager);
            _manager = null;
            PluginInfos.Clear();
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
