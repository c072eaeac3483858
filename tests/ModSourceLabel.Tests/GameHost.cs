// Starts the game once per run as the program joins it: the game's code is loaded from Managed/,
// the loader starts the plug-in and the add-ons from a temporary BepInEx folder (with verbose
// logging set in its config), and the content database is loaded. Tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModSourceLabel.Tests
{
    /// <summary>A mod's own component.</summary>
    public class ModPart : MonoBehaviour { }

    [BepInPlugin("test.modplugin", "Test Mod Plugin", "1.0.0")]
    public class TestModPlugin : BaseUnityPlugin { }

    internal static class ManagedFolder
    {
        [ModuleInitializer]
        internal static void ResolveGameFromManaged()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Managed", name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
        }
    }

    internal static class GameHost
    {
        internal const string TestAssembly = "ModSourceLabel.Tests";
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "modlabel-" + Guid.NewGuid().ToString("N"));

        static GameHost()
        {
            foreach (string name in new[] { "ModSourceLabel", "TGCore", "Terren-UFoxLib", "SLMACore", "UCM", "PropEditor", "HeMoDingDingMod", "IDK", "MoveEditor" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(Root, "plugins", name)).FullName;
                File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(folder, name + ".dll"));
            }
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", Plugin.PluginGuid + ".cfg"), "[General]\nVerboseLogging = true\n");
            Chainloader.Start(Root);
            DM.ContentDatabase.Instance().LoadDatabase();
        }

        internal static void Start() { }

        internal static string Log { get { return File.ReadAllText(Path.Combine(Root, "LogOutput.log")); } }

        internal static LandfallContentDatabase Database { get { return DM.ContentDatabase.Instance().LandfallContentDatabase; } }

        internal static CharacterItem Item(string name, params Type[] components)
        {
            CharacterItem item = CharacterItem.Create(name, CharacterItem.ItemType.Prop);
            foreach (Type t in components) item.gameObject.AddComponent(t);
            return item;
        }

        internal static string Source(CharacterItem item)
        {
            ModSourceResolver.Resolve(item, out string source, out _);
            return source;
        }

        /// <summary>The unit editor with the items equipped, each with the first palette colour.</summary>
        internal static UnitEditorGameMode Editor(params CharacterItem[] items)
        {
            UnitEditorGameMode editor = UnitEditorGameMode.Open();
            foreach (CharacterItem item in items)
                editor.Manager.Equip(item, new PropItemData { m_colors = new[] { 0 }, m_isTeamColor = new[] { false } });
            return editor;
        }

        /// <summary>The text of the named object under root, active or not.</summary>
        internal static TextMeshProUGUI Text(Component root, string name)
        {
            return root.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == name);
        }

        /// <summary>
        /// A plug-in entry as the loader records one, for a DLL in a folder of its own with an
        /// optional manifest.json. Disposing removes it and rebuilds the resolver's plug-in map.
        /// </summary>
        internal static IDisposable Mod(string guid, string dll, string manifest = null, BaseUnityPlugin instance = null, params BepInDependency[] dependencies)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Root, "mods", Guid.NewGuid().ToString("N"), guid)).FullName;
            if (manifest != null) File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
            Chainloader.PluginInfos[guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, guid, "1.0.0"),
                Dependencies = dependencies,
                Location = Path.Combine(folder, dll + ".dll"),
                Instance = instance,
            };
            return new Removal(guid);
        }

        private sealed class Removal : IDisposable
        {
            private readonly string m_guid;

            internal Removal(string guid) { m_guid = guid; }

            public void Dispose()
            {
                Chainloader.PluginInfos.Remove(m_guid);
                ModSourceResolver.DisplayNameForAssembly(string.Empty);
            }
        }
    }
}
