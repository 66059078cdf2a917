// Stand-in for the BepInEx mod loader's plug-in loader (Chainloader, PluginInfo): a small working
// replacement written from its callers. The host names the plug-in types to load.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: the host's entry. Loads the plug-ins in the given order onto the loader's
        /// own "BepInEx_Manager" object (made once, kept across scene loads). Each is registered
        /// under its GUID before it is added, so its Awake sees it and the ones loaded before it.
        /// </summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }

            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
                Log.LogInfo($"Loaded {metadata.Name} {metadata.Version}");
            }
        }
    }
}
