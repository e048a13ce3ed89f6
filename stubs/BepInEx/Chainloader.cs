// Stand-in for BepInEx.Bootstrap.Chainloader: the table of loaded plug-ins, which the host program
// fills, and the loading of a plug-in class onto the shared manager object, as BepInEx does.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        private static GameObject? _manager;

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads a plug-in class: checks its hard dependencies against PluginInfos, records it there
        /// and adds it as a component of the manager object, which runs its Awake. Returns null when
        /// the plug-in could not be loaded (the reason is logged).
        /// </summary>
        public static BaseUnityPlugin? LoadPlugin(Type pluginType, string location)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                       ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");
            string title = "[" + meta.Name + " " + meta.Version + "]";
            var missing = new List<string>();
            foreach (var dep in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                bool ok = PluginInfos.TryGetValue(dep.DependencyGUID, out var found)
                          && (dep.MinimumVersion == null || (found.Metadata.Version != null && found.Metadata.Version >= dep.MinimumVersion));
                if (!ok) missing.Add(dep.DependencyGUID + (dep.MinimumVersion != null ? " (v" + dep.MinimumVersion + " or newer)" : ""));
            }
            if (missing.Count > 0)
            {
                Log.LogError("Could not load " + title + " because it has missing dependencies: " + string.Join(", ", missing));
                return null;
            }

            Log.LogInfo("Loading " + title);
            var info = new PluginInfo(meta, location);
            PluginInfos[meta.GUID] = info;
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            try
            {
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(pluginType);
                return info.Instance;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                Log.LogError("Error loading " + title + ": " + (e is TargetInvocationException { InnerException: { } inner } ? inner : e));
                return null;
            }
        }
    }
}
