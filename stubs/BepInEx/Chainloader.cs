// Stand-in for BepInEx's chainloader: finds the plug-ins under BepInEx/plugins and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads every DLL under root/plugins, orders the plug-in classes so that their
        /// dependencies come first, skips one whose hard dependency is missing, and adds each to
        /// the manager object, where its Awake runs.
        /// </summary>
        public static void Start(string root)
        {
            Paths.BepInExRootPath = root;
            Directory.CreateDirectory(Paths.PluginPath);
            File.Delete(Path.Combine(root, "LogOutput.log"));
            var log = new ManualLogSource("BepInEx");
            var found = new List<KeyValuePair<PluginInfo, Type>>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) { log.LogWarning("Could not load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var deps = Attribute.GetCustomAttributes(t, typeof(BepInDependency)).Cast<BepInDependency>().ToList();
                    found.Add(new KeyValuePair<PluginInfo, Type>(new PluginInfo { Metadata = meta, Dependencies = deps, Location = Path.GetFullPath(dll) }, t));
                }
            }

            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            // A GUID found twice starts once, from the first file.
            var byGuid = new Dictionary<string, KeyValuePair<PluginInfo, Type>>();
            foreach (var plugin in found)
            {
                // BepInEx itself keeps the copy with the highest version of a duplicated GUID, not
                // the one from the first file found.
                if (!byGuid.ContainsKey(plugin.Key.Metadata.GUID)) byGuid[plugin.Key.Metadata.GUID] = plugin;
            }
            var visited = new HashSet<string>();
            foreach (var plugin in byGuid.Values) StartInOrder(plugin, byGuid, visited, log);
        }

        private static void StartInOrder(KeyValuePair<PluginInfo, Type> plugin, Dictionary<string, KeyValuePair<PluginInfo, Type>> byGuid, HashSet<string> visited, ManualLogSource log)
        {
            PluginInfo info = plugin.Key;
            if (!visited.Add(info.Metadata.GUID)) return;
            foreach (BepInDependency dep in info.Dependencies)
            {
                KeyValuePair<PluginInfo, Type> other;
                if (byGuid.TryGetValue(dep.DependencyGUID, out other)) StartInOrder(other, byGuid, visited, log);
            }
            foreach (BepInDependency dep in info.Dependencies)
            {
                // Only the presence of a hard dependency is checked here; BepInEx also skips a
                // plug-in whose dependency is older than the minimum version it asks for.
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0 || PluginInfos.ContainsKey(dep.DependencyGUID)) continue;
                log.LogError("Skipping " + info.Metadata.Name + ": missing dependency " + dep.DependencyGUID);
                return;
            }
            log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
            PluginInfos[info.Metadata.GUID] = info;
            try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(plugin.Value); }
            catch (Exception e) { log.LogError("Error loading [" + info.Metadata.Name + "]: " + e); }
        }
    }
}
