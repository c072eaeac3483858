/*
 * BepInEx entry point for the label feature. Awake binds the label settings, installs the
 * content-tool hooks, applies three Harmony patch classes and then runs the description button
 * installer. With verbose logging on, a coroutine later writes diagnostic lines for a sample of
 * loaded items. FormatLabel turns a source name into label text using the configured format, and
 * the static log helpers drop messages while no logger is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ModSourceLabel
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("teamgrad.core", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("terren.ufoxlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.SLMAcore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.UCM", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("PropEditorMOD", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("TotallyAccurateBattleSimulator.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "obvotor.uniteditor.modlabel";
        public const string PluginName = "WhatsMod";
        public const string PluginVersion = "1.7.1";

        /// <summary>
        /// Set at the start of Awake; the log helpers below drop messages while it is null.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<string> CfgFormat;
        internal static ConfigEntry<float> CfgFontScale;
        internal static ConfigEntry<float> CfgOffsetY;
        internal static ConfigEntry<bool> CfgVerbose;

        private void Awake()
        {
            Log = Logger;

            CfgEnabled = Config.Bind("General", "Enabled", true,
                "Show the source mod name on the equipped clothing / weapon / ability page.");
            CfgFormat = Config.Bind("General", "LabelFormat", "{0}",
                "Label text. {0} is replaced with the mod name. Rich text tags are supported.");
            // The ranges appear only in the description text; nothing in this method clamps the
            // values.
            CfgFontScale = Config.Bind("General", "FontScale", 0.62f,
                "Label font size as a fraction of the item name's font size (0.3 - 1.5).");
            CfgOffsetY = Config.Bind("General", "OffsetY", 6f,
                "Distance in pixels between the bottom of the item name and the label (0 - 40).");
            CfgVerbose = Config.Bind("General", "VerboseLogging", false,
                "Log every resolved item and its source to the BepInEx log.");

            // The hooks are installed before the patch classes. The hooks shown log and return
            // early when their target type is absent.
            TgCoreAddItemsHook.Install();
            UFoxLibAddUnitCreatorPassHook.Install();
            SlmaBundleModHook.Install();
            AssetBundleLoadAllAssetsHook.Install();
            UcmLucmHook.Install();
            TeamColorPaletteHook.Install();
            UnitBaseRegistrationHook.Install();
            HeMoRegistrationHook.Install();
            PropEditorRegistrationHook.Install();
            AbilityCreatorHook.Install();
            MoveEditorHook.Install();

            // Read once at startup, so the dump is scheduled only if the setting was on at launch.
            if (CfgVerbose.Value)
            {
                StartCoroutine(DumpInterestingItems());
            }

            // Each class processor covers only the given patch class. A failure is logged instead of
            // thrown, so the description button below is still installed.
            try
            {
                // Uses the plugin GUID as the Harmony ID, separate from the per-hook IDs.
                var harmony = new Harmony(PluginGuid);
                harmony.CreateClassProcessor(typeof(EquippedPagePatch)).Patch();
                harmony.CreateClassProcessor(typeof(SaveScreenOpenPatch)).Patch();
                harmony.CreateClassProcessor(typeof(SaveScreenEnterPatch)).Patch();
                Log.LogInfo($"[ModLabel] loaded v{PluginVersion} (equipped page + save screen patches)");
            }
            catch (System.Exception e)
            {
                Log.LogError("[ModLabel] Harmony patch failed: " + e);
            }

            DescButtonInstaller.Install(this);
        }

        // schedule the diagnostic dump once
        private System.Collections.IEnumerator DumpInterestingItems()
        {
            // A real-time wait, so a paused or scaled game clock does not delay the dump.
            yield return new UnityEngine.WaitForSecondsRealtime(45f);
            try
            {
                Landfall.TABS.CharacterItem[] items = UnityEngine.Resources.FindObjectsOfTypeAll<Landfall.TABS.CharacterItem>();
                int interesting = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    Landfall.TABS.CharacterItem c = items[i];
                    // Items without an Entity are skipped before any name is read from it.
                    if (c == null || c.Entity == null) continue;
                    string display = c.DisplayName ?? string.Empty;
                    string entity = c.Entity.Name ?? string.Empty;
                    string obj = c.gameObject.name ?? string.Empty;
                    // The object, display and entity names are joined so one search covers all
                    // three.
                    string blob = obj + "|" + display + "|" + entity;
                    // The matching is ordinal; only the Latin terms ignore case.
                    bool sample = blob.IndexOf("感染", System.StringComparison.Ordinal) >= 0
                               || blob.IndexOf("鲜血", System.StringComparison.Ordinal) >= 0
                               || blob.IndexOf("初王", System.StringComparison.Ordinal) >= 0
                               || blob.IndexOf("猩红", System.StringComparison.Ordinal) >= 0
                               || blob.IndexOf("EXAMPLE", System.StringComparison.OrdinalIgnoreCase) >= 0
                               || blob.IndexOf("VAMPIRE", System.StringComparison.OrdinalIgnoreCase) >= 0
                               || blob.IndexOf("CHAKRAM", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!sample) continue;
                    ModSourceResolver.Resolve(c, out string src, out string detail);
                    var asms = new System.Text.StringBuilder();
                    var listed = new System.Collections.Generic.HashSet<string>();
                    // Lists each distinct assembly behind the item's MonoBehaviours, inactive
                    // children included, in first-seen order, comma-separated.
                    UnityEngine.MonoBehaviour[] all = c.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
                    for (int k = 0; k < all.Length; k++)
                    {
                        if (all[k] == null) continue;
                        string n = all[k].GetType().Assembly.GetName().Name;
                        if (!listed.Add(n)) continue;
                        if (asms.Length > 0) asms.Append(',');
                        asms.Append(n);
                    }
                    // A null source is printed as <vanilla>.
                    Log.LogInfo($"[ModLabel] DIAG name='{obj}' display='{display}' entity='{entity}' src='{src ?? "<vanilla>"}' detail={detail} asm={asms}");
                    interesting++;
                    // Stops after 80 matches to bound the log output.
                    if (interesting >= 80) break;
                }
                Log.LogInfo($"[ModLabel] DIAG finished, matches={interesting}");
            }
            catch (System.Exception e)
            {
                Log.LogWarning("[ModLabel] DIAG failed: " + e.Message);
            }
        }

        internal static string FormatLabel(string modName)
        {
            // Null or empty names give an empty label, so the format text never appears on its
            // own.
            if (string.IsNullOrEmpty(modName)) return string.Empty;
            // Falls back to the built-in format when the entry is unbound or set to an empty
            // string.
            string fmt = CfgFormat != null && !string.IsNullOrEmpty(CfgFormat.Value) ? CfgFormat.Value : "模组：{0}";
            try
            {
                // Example: the format '[{0}]' with the name 'X' gives '[X]'; a format such as
                // '{1}' throws a FormatException, and the fixed prefix plus the name is returned
                // instead.
                return string.Format(fmt, modName);
            }
            catch
            {
                return "模组：" + modName;
            }
        }

        internal static void LogInfo(string message)
        {
            // Read into a local once, then null-checked, so a call made before Awake writes
            // nothing.
            var log = Log;
            if (log != null) log.LogInfo(message);
        }

        internal static void LogWarn(string message)
        {
            var log = Log;
            if (log != null) log.LogWarning(message);
        }

        internal static void LogError(string message)
        {
            var log = Log;
            if (log != null) log.LogError(message);
        }
    }
}
