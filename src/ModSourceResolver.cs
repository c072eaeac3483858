/*
 * Maps game objects (character items, projectiles and unit blueprints) to the display name of the
 * mod that most likely supplied them, and returns a short evidence string along with it. Explicit
 * registrations recorded through the Record methods are checked first. Otherwise the resolver
 * builds a map from loaded BepInEx plugin assemblies to display names and tries object-name
 * prefixes, then counts MonoBehaviours per assembly in the object's hierarchy, then looks for
 * assembly names inside object names. Item results are cached by transform instance ID, and the
 * cache is dropped whenever a changed plugin count rebuilds the map. A separate path collects
 * prerequisite mods for a set of source names from hard dependencies, manifest dependency lists
 * and referenced assemblies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;

namespace ModSourceLabel {
    /// <summary>
    /// Holds only static state, which is filled lazily by the first resolve or registration and
    /// kept for the life of the AppDomain.
    /// </summary>
    internal static class ModSourceResolver {
        /// <summary>
        /// Name may be null: a cached negative result also short-circuits later scans of the same
        /// transform.
        /// </summary>
        private sealed class CachedSource {
            internal string Name;
            internal string Detail;
        }

        /// <summary>
        /// Assembly is never empty, because every Record method rejects empty names. DisplayName
        /// may be null, and resolvers then fall back to DisplayNameFor(Assembly); blueprint entries
        /// always leave it null.
        /// </summary>
        private sealed class ExplicitSource {
            internal string Assembly;
            internal string DisplayName;
        }

        /// <summary>
        /// Keyed by the item's Transform instance ID, whereas the explicit item tables below are
        /// keyed by the CharacterItem's own instance ID.
        /// </summary>
        private static readonly Dictionary<int, CachedSource> s_cache = new Dictionary<int, CachedSource>();
        private static readonly Dictionary<int, ExplicitSource> s_explicitSources = new Dictionary<int, ExplicitSource>();
        /// <summary>
        /// Lets a registration made on one instance also apply to any other instance whose entity
        /// has the same GUID string, such as a later copy of the same item.
        /// </summary>
        private static readonly Dictionary<string, ExplicitSource> s_explicitByGuid = new Dictionary<string, ExplicitSource>(StringComparer.Ordinal);
        private static readonly Dictionary<int, ExplicitSource> s_blueprintSources = new Dictionary<int, ExplicitSource>();
        private static readonly Dictionary<int, ExplicitSource> s_projectileSources = new Dictionary<int, ExplicitSource>();
        private static readonly Dictionary<string, ExplicitSource> s_projectileByGuid = new Dictionary<string, ExplicitSource>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by directory path, case-insensitive; only non-empty names found in a manifest are
        /// stored, so folders without a usable manifest are read again on every lookup.
        /// </summary>
        private static readonly Dictionary<string, string> s_manifestNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until EnsurePluginMap first runs; maps an assembly simple name to its display name,
        /// with framework plugins left out. TryFindPrefixedRoot and ProcessBehaviour read it
        /// without a null check, so EnsurePluginMap must have run before them.
        /// </summary>
        private static Dictionary<string, string> s_pluginByAssembly;
        /// <summary>
        /// Plugin count seen when the map was last built; it is compared on each EnsurePluginMap
        /// call to detect newly loaded plugins, and Store caches nothing while it is zero or below.
        /// </summary>
        private static int s_pluginMapCount;
        /// <summary>
        /// Built once by BuildVanillaAssemblySet; null until the first IsGameAssembly call.
        /// </summary>
        private static HashSet<string> s_vanillaAssemblies;
        private static bool s_vanillaBuildTried;
        /// <summary>
        /// Assemblies whose components are never counted, whose names are never matched inside
        /// object names, and whose plugins are dropped from the plugin map. The set is
        /// case-insensitive, so entries that differ only in case collapse into one; HashSet.Add
        /// returns false for them instead of throwing.
        /// </summary>
        private static readonly HashSet<string> s_frameworkAssemblies;
        /// <summary>
        /// Applied by trimmed, case-insensitive exact key to the final display name, so several
        /// manifest, file or metadata names can collapse into one label. Dictionary.Add throws on a
        /// duplicate key, and an exception here in the static constructor would make the whole
        /// class unusable, so keys must stay unique ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> s_displayAliases;
        /// <summary>
        /// Compared with each plugin's metadata GUID in IsFrameworkPlugin.
        /// </summary>
        private static readonly HashSet<string> s_frameworkGuids;

        static ModSourceResolver() {
            // Starting at -1 means Store caches nothing until a map has been built with at least
            // one plugin.
            s_pluginMapCount = -1;

            var fw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            fw.Add("SLMACore");
            fw.Add("SLMAcore");
            fw.Add("TGCore");
            fw.Add("UCM");
            fw.Add("CN");
            fw.Add("CN_UntranslatedLogger");
            fw.Add("UFoxLib");
            fw.Add("Terren-UFoxLib");
            fw.Add("UnityExplorer");
            fw.Add("UniverseLib");
            fw.Add("UniverseLib.Mono");
            fw.Add("Tomlet");
            fw.Add("mcs");
            fw.Add("BepInEx");
            fw.Add("BepInEx.Preloader");
            fw.Add("0Harmony");
            fw.Add("HarmonyLib");
            fw.Add("ModSourceLabel");
            fw.Add("WhatsMod");
            fw.Add("EquipQuickButtons");
            fw.Add("UCMSearch");
            fw.Add("FactionRowScroll");
            fw.Add("FactionUnitSort");
            fw.Add("EditorPossess");
            fw.Add("LanguageSwitch");
            fw.Add("EquipQuick");
            s_frameworkAssemblies = fw;

            var alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            alias.Add("ChouChou_s_Unit", "ChouChou");
            alias.Add("ChouChou's Units", "ChouChou");
            alias.Add("ChouChou's Units-part2", "ChouChou");
            alias.Add("ChouChou's Units-part3", "ChouChou");
            alias.Add("rwdseerfd", "ChouChou");
            alias.Add("fhp.cc.chouchou", "ChouChou");
            alias.Add("Chinese myth", "Chinese_myth");
            alias.Add("Chinese_myth", "Chinese_myth");
            alias.Add("ChineseMythology", "Chinese_myth");
            alias.Add("fhp.cc.monkeyking", "Chinese_myth");
            alias.Add("Terren-HalloweenMod", "SpookifiedMod");
            alias.Add("Terren-UFoxLib", "UFoxLib");
            s_displayAliases = alias;

            var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            guids.Add("org.bepinex.plugins.UCM");
            guids.Add("com.chinese.patch.allinone");
            guids.Add("com.ti.tooltip");
            guids.Add("obvotor.ucm.modelsearch");
            guids.Add("obvotor.uniteditor.equipquick");
            guids.Add("obvotor.uniteditor.modlabel");
            guids.Add("com.supermrcat.tabs.hiddenunitstats");
            s_frameworkGuids = guids;
        }

        /// <summary>
        /// Tries sources in a fixed order: explicit registration by instance, then by entity GUID,
        /// the cache, an owner-name prefix, an IDK component, component counts, the example-name
        /// check and finally assembly names found in object names. Explicit hits are never cached,
        /// so they always reflect the current registrations. The detail string records which step
        /// decided, for example "components:SomeMod x3".
        /// </summary>
        internal static void Resolve(CharacterItem item, out string source, out string detail) {
            source = null;
            // A null item or transform leaves source null with detail "none", and nothing is
            // cached.
            detail = "none";
            if (item == null) return;
            Transform itemT = item.transform;
            if (itemT == null) return;

            ExplicitSource explicitSource;
            // Checked before the cache, so a registration made after a cached guess still takes
            // effect on the next call.
            if (s_explicitSources.TryGetValue(item.GetInstanceID(), out explicitSource)) {
                // Refreshes the map so DisplayNameFor sees plugins loaded since the last build.
                EnsurePluginMap();
                source = !string.IsNullOrEmpty(explicitSource.DisplayName) ? explicitSource.DisplayName : DisplayNameFor(explicitSource.Assembly);
                detail = "registration:" + explicitSource.Assembly;
                return;
            }

            string itemGuid = GetGuid(item);
            if (!string.IsNullOrEmpty(itemGuid) && s_explicitByGuid.TryGetValue(itemGuid, out explicitSource)) {
                EnsurePluginMap();
                source = !string.IsNullOrEmpty(explicitSource.DisplayName) ? explicitSource.DisplayName : DisplayNameFor(explicitSource.Assembly);
                detail = "registration-guid:" + explicitSource.Assembly;
                return;
            }

            // Cache key is the transform's ID, not the item's, matching what RecordExplicitSource
            // removes.
            int key = itemT.GetInstanceID();
            CachedSource cached;
            if (s_cache.TryGetValue(key, out cached)) {
                source = cached.Name;
                detail = cached.Detail;
                return;
            }
            // Must run before the prefix and component steps, which read s_pluginByAssembly
            // directly; a rebuild here also clears the cache.
            EnsurePluginMap();

            Transform root;
            string prefixAssembly;
            string prefixEvidence;
            // When a prefixed object is found, it replaces the item as the root for every later
            // scan, so components are counted across the whole marked subtree.
            bool prefixed = TryFindPrefixedRoot(itemT, out root, out prefixAssembly, out prefixEvidence);
            if (!prefixed) root = itemT;

            // TryFindPrefixedRoot only succeeds when one of the two tests below holds, so a
            // prefixed match always returns here; later steps run only when no prefix was found.
            if (prefixed) {
                string mappedName;
                // Example: an ancestor named "MyMod:Sword" gives prefix "MyMod"; if a plugin
                // assembly has that name its display name is used, otherwise "MyMod" is returned
                // unchanged.
                if (s_pluginByAssembly.TryGetValue(prefixAssembly, out mappedName)) {
                    source = mappedName;
                    detail = prefixEvidence;
                    Store(key, source, detail);
                    return;
                }
                if (IsLikelyModAssembly(prefixAssembly)) {
                    source = prefixAssembly;
                    detail = prefixEvidence;
                    Store(key, source, detail);
                    return;
                }
            }

            // Checked ahead of the counting so that any IDK component in the subtree decides the
            // result, even when other assemblies contribute more components.
            if (HasComponentFromAssembly(root, "IDK")) {
                source = DisplayNameFor("IDK");
                detail = "tool-component:IDK";
                Store(key, source, detail);
                return;
            }

            Dictionary<string, int> pluginHits;
            Dictionary<string, int> customHits;
            // Counts every MonoBehaviour in the root's subtree, inactive ones included, split into
            // loaded-plugin assemblies and other mod assemblies.
            ScanComponents(root, out pluginHits, out customHits);

            Transform walk = root.parent;
            int hops = 0;
            // hops++ < 4 admits hop values 0 to 3, so exactly four ancestors are added; only their
            // own components are counted, not their other children.
            while (walk != null && hops++ < 4) {
                ScanOwnComponents(walk, pluginHits, customHits);
                walk = walk.parent;
            }

            // Plugin hits are preferred over custom hits even when the custom count is higher. The
            // TryGetValue normally succeeds, because pluginHits only receives keys that were in
            // the map during the scan.
            string bestPlugin = PickBest(pluginHits, root.name);
            string mapped;
            if (bestPlugin != null && s_pluginByAssembly.TryGetValue(bestPlugin, out mapped)) {
                source = mapped;
                detail = "components:" + bestPlugin + " x" + pluginHits[bestPlugin];
                Store(key, source, detail);
                return;
            }

            // Custom hits come from assemblies that pass the mod filters but belong to no mapped
            // plugin; their raw assembly name is used as the source without display mapping.
            string bestCustom = PickBest(customHits, root.name);
            if (bestCustom != null) {
                source = bestCustom;
                detail = "components:" + bestCustom + " x" + customHits[bestCustom];
                Store(key, source, detail);
                return;
            }

            // Runs only after component evidence fails, and resolves to the IDK plugin's display
            // name.
            if (IsAbilityCreatorExample(root, item)) {
                source = DisplayNameFor("IDK");
                detail = "abilitycreator-example";
                Store(key, source, detail);
                return;
            }

            // Weakest evidence, so it runs last.
            string nameHit = FindAssemblyInItemName(item, root);
            if (!string.IsNullOrEmpty(nameHit)) {
                source = DisplayNameFor(nameHit);
                detail = "object-name:" + nameHit;
                Store(key, source, detail);
                return;
            }

            // A negative result is cached too, with a null name, so the item is not rescanned
            // until the map is rebuilt.
            Store(key, null, "no-mod-component");
        }

        /// <summary>
        /// Searches the whole subtree, inactive objects included, and returns on the first
        /// component whose assembly name matches, ignoring case; exceptions for single components
        /// or for the whole search count as no match.
        /// </summary>
        private static bool HasComponentFromAssembly(Transform root, string assemblyName) {
            if (root == null) return false;
            try {
                MonoBehaviour[] bs = root.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < bs.Length; i++) {
                    if (bs[i] == null) continue;
                    try {
                        if (bs[i].GetType().Assembly.GetName().Name.Equals(assemblyName, StringComparison.OrdinalIgnoreCase)) {
                            return true;
                        }
                    } catch {
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Returns the longest plugin assembly name found, ignoring case, inside the root object
        /// name, the entity name or the item display name. Names under four characters are skipped
        /// so that short names do not match by chance. Example: with keys "Dragon" and "DragonPack"
        /// and root "DragonPack_Sword", both match and "DragonPack" wins; on equal lengths the key
        /// enumerated first is kept.
        /// </summary>
        private static string FindAssemblyInItemName(CharacterItem item, Transform sourceRoot) {
            if (item == null || s_pluginByAssembly == null) return null;
            string rootName = sourceRoot != null ? sourceRoot.name : item.gameObject.name;
            string entityName = null;
            string displayName = null;
            // Reading Entity or DisplayName may throw; whatever was read before the exception is
            // kept and the rest stays null.
            try {
                if (item.Entity != null) entityName = item.Entity.Name;
                displayName = item.DisplayName;
            } catch {
            }
            string best = null;
            foreach (string assemblyName in s_pluginByAssembly.Keys) {
                if (assemblyName.Length < 4) continue;
                if (s_frameworkAssemblies.Contains(assemblyName)) continue;
                if (IsIgnoredAssembly(assemblyName)) continue;
                if (!Contains(rootName, assemblyName) && !Contains(entityName, assemblyName) && !Contains(displayName, assemblyName)) continue;
                if (best == null || assemblyName.Length > best.Length) best = assemblyName;
            }
            return best;
        }

        /// <summary>
        /// Null or empty text never matches; the value argument must not be null.
        /// </summary>
        private static bool Contains(string text, string value) {
            return !string.IsNullOrEmpty(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Treats the item as an example object from the IDK tool when a rich-text "Example" marker
        /// appears in its names, and only when a plugin with assembly name IDK is loaded.
        /// </summary>
        private static bool IsAbilityCreatorExample(Transform sourceRoot, CharacterItem item) {
            string rootName = sourceRoot != null ? sourceRoot.name : item != null ? item.gameObject.name : null;
            string entityName = null;
            string displayName = null;
            try {
                if (item != null && item.Entity != null) entityName = item.Entity.Name;
                if (item != null) displayName = item.DisplayName;
            } catch {
            }
            bool looksLikeExample =
                Contains(rootName, "<size=8>Example") ||
                Contains(entityName, "<size=8>Example") ||
                Contains(displayName, "<size=8>Example") ||
                Contains(rootName, "Example:<size=");
            if (!looksLikeExample) return false;
            return s_pluginByAssembly != null && s_pluginByAssembly.ContainsKey("IDK");
        }

        /// <summary>
        /// Caches only when the current map came from at least one plugin, so results computed
        /// while no plugins are loaded are never kept.
        /// </summary>
        private static void Store(int key, string name, string detail) {
            if (s_pluginMapCount > 0) {
                s_cache[key] = new CachedSource { Name = name, Detail = detail };
            }
        }

        // Record an explicit source for a CharacterItem.
        // Highest priority: bypasses component scan, registration lookup, and object-name guesses.
        internal static void RecordExplicitSource(CharacterItem item, string assemblyName, string displayName = null) {
            // Empty assembly names are ignored, which keeps ExplicitSource.Assembly non-empty.
            if (item == null || string.IsNullOrEmpty(assemblyName)) return;
            int id = item.GetInstanceID();
            if (s_explicitSources.ContainsKey(id)) return; // first writer wins
            var entry = new ExplicitSource { Assembly = assemblyName, DisplayName = displayName };
            s_explicitSources[id] = entry;
            // The GUID entry also keeps its first writer, so later instances sharing the GUID
            // inherit the first registered assembly even if they are registered differently
            // themselves.
            string guid = GetGuid(item);
            if (!string.IsNullOrEmpty(guid) && !s_explicitByGuid.ContainsKey(guid)) {
                s_explicitByGuid[guid] = entry;
            }
            Transform t = item.transform;
            if (t != null) {
                // Drops any cached guess for the item's transform; the explicit tables are
                // consulted before the cache in any case.
                s_cache.Remove(t.GetInstanceID());
            }
        }

        // Record an explicit source for a projectile.
        internal static void RecordExplicitProjectileSource(ProjectileEntity projectile, string assemblyName, string displayName) {
            // Unlike the item version, a later registration for the same projectile instance
            // replaces the earlier one, while the GUID entry still keeps the first.
            if (projectile == null || string.IsNullOrEmpty(assemblyName)) return;
            var entry = new ExplicitSource { Assembly = assemblyName, DisplayName = displayName };
            s_projectileSources[projectile.GetInstanceID()] = entry;
            // Reading the entity or its GUID may throw; the per-instance entry above is already
            // stored by then.
            try {
                if (projectile.Entity != null) {
                    string guid = projectile.Entity.GUID.ToString();
                    if (!string.IsNullOrEmpty(guid) && !s_projectileByGuid.ContainsKey(guid)) {
                        s_projectileByGuid[guid] = entry;
                    }
                }
            } catch {
            }
        }

        // Resolve a projectile source: explicit registration first, then prefab components, then name.
        internal static string ResolveProjectileSource(ProjectileEntity projectile, out string detail) {
            // Uses a shorter chain than Resolve: no prefix search, no ancestor walk, no cache, and
            // custom hits are collected but ignored, so only components from mapped plugins count.
            detail = "none";
            if (projectile == null) return null;
            // Refreshes the map before any lookup so display names and plugin hits reflect every
            // loaded plugin.
            EnsurePluginMap();
            ExplicitSource explicitSource;
            if (s_projectileSources.TryGetValue(projectile.GetInstanceID(), out explicitSource)) {
                detail = "projectile-registration:" + explicitSource.Assembly;
                return string.IsNullOrEmpty(explicitSource.DisplayName)
                    ? DisplayNameFor(explicitSource.Assembly)
                    : explicitSource.DisplayName;
            }
            try {
                if (projectile.Entity != null) {
                    string guid = projectile.Entity.GUID.ToString();
                    if (!string.IsNullOrEmpty(guid) && s_projectileByGuid.TryGetValue(guid, out explicitSource)) {
                        detail = "projectile-registration-guid:" + explicitSource.Assembly;
                        return string.IsNullOrEmpty(explicitSource.DisplayName)
                            ? DisplayNameFor(explicitSource.Assembly)
                            : explicitSource.DisplayName;
                    }
                }
            } catch {
            }
            GameObject prefabGo = projectile.gameObject;
            if (prefabGo == null) return null;
            Dictionary<string, int> pluginHits;
            Dictionary<string, int> customHits;
            ScanComponents(prefabGo.transform, out pluginHits, out customHits);
            // The prefab name breaks ties between assemblies with equal component counts.
            string bestProjectile = PickBest(pluginHits, prefabGo.name);
            if (!string.IsNullOrEmpty(bestProjectile)) {
                detail = "projectile-components:" + bestProjectile + " x" + pluginHits[bestProjectile];
                return DisplayNameFor(bestProjectile);
            }
            string projectileName = null;
            try {
                projectileName = projectile.DisplayName;
            } catch {
            }
            // Either name may be null; Contains skips null entries.
            string nameHit = FindAssemblyInNames(new[] { prefabGo.name, projectileName });
            if (!string.IsNullOrEmpty(nameHit)) {
                detail = "projectile-name:" + nameHit;
                return DisplayNameFor(nameHit);
            }
            return null;
        }

        /// <summary>
        /// The first registration per blueprint instance wins; later calls are ignored.
        /// </summary>
        internal static void RecordBlueprintSource(UnitBlueprint blueprint, string assemblyName) {
            if (blueprint == null || string.IsNullOrEmpty(assemblyName)) return;
            int id = blueprint.GetInstanceID();
            if (s_blueprintSources.ContainsKey(id)) return;
            s_blueprintSources[id] = new ExplicitSource { Assembly = assemblyName, DisplayName = null };
        }

        /// <summary>
        /// Resolves from the blueprint's UnitBase prefab: explicit registration first, then plugin
        /// components on the base, then assembly names in the base or entity name.
        /// </summary>
        internal static string ResolveBlueprintSource(UnitBlueprint blueprint, out string detail) {
            detail = "none";
            if (blueprint == null) return null;
            EnsurePluginMap();
            ExplicitSource explicitSource;
            if (s_blueprintSources.TryGetValue(blueprint.GetInstanceID(), out explicitSource)) {
                detail = "base-registration:" + explicitSource.Assembly;
                return DisplayNameFor(explicitSource.Assembly);
            }
            // With no UnitBase there is nothing to scan and no name search is attempted.
            GameObject baseGo = blueprint.UnitBase;
            if (baseGo == null) return null;
            Dictionary<string, int> pluginHits;
            Dictionary<string, int> customHits;
            ScanComponents(baseGo.transform, out pluginHits, out customHits);
            string bestBase = PickBest(pluginHits, baseGo.name);
            if (!string.IsNullOrEmpty(bestBase)) {
                detail = "base-components:" + bestBase + " x" + pluginHits[bestBase];
                return DisplayNameFor(bestBase);
            }
            string nameHit = FindAssemblyInNames(new[] { baseGo.name, blueprint.Entity != null ? blueprint.Entity.Name : null });
            if (!string.IsNullOrEmpty(nameHit)) {
                detail = "base-name:" + nameHit;
                return DisplayNameFor(nameHit);
            }
            return null;
        }

        /// <summary>
        /// Same filters as FindAssemblyInItemName, applied over an array of candidate names. When
        /// an assembly matches any name, it replaces the current best only if strictly longer, and
        /// the inner loop then stops. Example: "Knight" found first, then "Knights" matches and
        /// replaces it; an equally long later match is dropped.
        /// </summary>
        private static string FindAssemblyInNames(string[] names) {
            if (names == null || s_pluginByAssembly == null) return null;
            string best = null;
            foreach (string assemblyName in s_pluginByAssembly.Keys) {
                if (assemblyName.Length < 4) continue;
                if (s_frameworkAssemblies.Contains(assemblyName)) continue;
                if (IsIgnoredAssembly(assemblyName)) continue;
                for (int i = 0; i < names.Length; i++) {
                    if (!Contains(names[i], assemblyName)) continue;
                    if (best != null && assemblyName.Length <= best.Length) break;
                    best = assemblyName;
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Any exception while reading the entity or its GUID yields null, which callers treat as
        /// no GUID.
        /// </summary>
        private static string GetGuid(CharacterItem item) {
            try {
                return item != null && item.Entity != null ? item.Entity.GUID.ToString() : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Counts item instance registrations only; GUID, projectile and blueprint entries are not
        /// included.
        /// </summary>
        internal static int ExplicitSourceCount { get { return s_explicitSources.Count; } }

        /// <summary>
        /// Entry point for other classes, refreshing the map first; an unknown assembly name comes
        /// back unchanged.
        /// </summary>
        internal static string DisplayNameForAssembly(string assemblyName) {
            EnsurePluginMap();
            return DisplayNameFor(assemblyName);
        }

        /// <summary>
        /// Does not refresh the map; callers inside this class call EnsurePluginMap first. Without
        /// a map or a match, the assembly name itself is returned.
        /// </summary>
        private static string DisplayNameFor(string assemblyName) {
            string display;
            if (s_pluginByAssembly != null && s_pluginByAssembly.TryGetValue(assemblyName, out display)) return display;
            return assemblyName;
        }

        /// <summary>
        /// Turns a plugin file path into a readable name. Example: "Cool Mod (1).dll" becomes "Cool
        /// Mod" via the first pattern, and "CoolMod_v1.2.3.dll" becomes "CoolMod" via the second. A
        /// number without a dot, as in "Mod2", is kept because the second pattern needs at least
        /// one dotted part.
        /// </summary>
        private static string CleanDllStem(string pluginLocation) {
            if (string.IsNullOrEmpty(pluginLocation)) return null;
            try {
                string stem = Path.GetFileNameWithoutExtension(pluginLocation);
                if (string.IsNullOrEmpty(stem)) return null;
                stem = Regex.Replace(stem, @"\s*\(\d+\)\s*$", "");
                stem = Regex.Replace(stem, @"[ _-]*v?\d+(?:\.\d+)+\s*$", "");
                return stem.Trim();
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Looks up the trimmed name but returns the input untrimmed when no alias exists;
        /// GetPluginDisplayName trims afterwards.
        /// </summary>
        private static string ApplyDisplayAlias(string displayName) {
            if (string.IsNullOrEmpty(displayName)) return displayName;
            string mapped;
            if (s_displayAliases.TryGetValue(displayName.Trim(), out mapped)) return mapped;
            return displayName;
        }

        // Read the manifest name by walking from the plugin folder upward.
        private static string GetManifestName(string pluginLocation) {
            // Checks the plugin's own folder, then its parent and grandparent, returning the first
            // usable name.
            if (string.IsNullOrEmpty(pluginLocation)) return null;
            string dir;
            try {
                dir = Path.GetDirectoryName(pluginLocation);
            } catch {
                return null;
            }
            for (int depth = 0; dir != null && depth < 3; depth++) {
                string cached;
                // Only stored names are reused; directories that failed before are checked again.
                if (s_manifestNames.TryGetValue(dir, out cached) && !string.IsNullOrEmpty(cached)) return cached;
                string candidate = Path.Combine(dir, "manifest.json");
                if (File.Exists(candidate)) {
                    try {
                        string json = File.ReadAllText(candidate);
                        // Takes the first "name" key anywhere in the text, not only at the top
                        // level, and allows escaped quotes inside the value.
                        Match m = Regex.Match(json, "\"name\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                        if (m.Success) {
                            string unescaped = Regex.Unescape(m.Groups[1].Value).Trim();
                            // A name equal to "Rename Me" is rejected, and the search continues
                            // into parent folders.
                            if (!string.IsNullOrEmpty(unescaped) && !unescaped.Equals("Rename Me", StringComparison.OrdinalIgnoreCase)) {
                                s_manifestNames[dir] = unescaped;
                                return unescaped;
                            }
                        }
                    } catch {
                    }
                }
                try {
                    // GetDirectoryName returns null at a path root, which ends the loop.
                    dir = Path.GetDirectoryName(dir);
                } catch {
                    break;
                }
            }
            return null;
        }

        // Walk the stack frames and return the first mod assembly name; stop at game code.
        internal static string FindCallerAssembly(string frameworkAssembly) {
            // Returns the first assembly on the current call stack that passes every filter. Frame
            // 0 is this method, whose assembly is skipped by name. Reaching a game assembly
            // returns null, because a call that arrives through game code before any mod frame is
            // not attributed to a mod. The frameworkAssembly argument lets a caller skip the
            // library whose method triggered the lookup.
            StackTrace trace = new StackTrace(false);
            for (int i = 0; i < trace.FrameCount; i++) {
                StackFrame frame = trace.GetFrame(i);
                if (frame == null) continue;
                MethodBase method = frame.GetMethod();
                if (method == null) continue;
                Type t = method.DeclaringType;
                if (t == null) continue;
                string aname;
                try {
                    aname = t.Assembly.GetName().Name;
                } catch {
                    continue;
                }
                if (string.IsNullOrEmpty(aname)) continue;
                if (!string.IsNullOrEmpty(frameworkAssembly) && aname.Equals(frameworkAssembly, StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.Equals("Assembly-CSharp", StringComparison.OrdinalIgnoreCase)) return null;
                if (aname.Equals("Assembly-CSharp-firstpass", StringComparison.OrdinalIgnoreCase)) return null;
                if (aname.Equals("ModSourceLabel", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.Equals("WhatsMod", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.Equals("System", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("System.", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("Mono.", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("0Harmony", StringComparison.OrdinalIgnoreCase)) continue;
                if (aname.StartsWith("HarmonyLib", StringComparison.OrdinalIgnoreCase)) continue;
                // Also rejects vanilla and framework assemblies not covered by the checks above.
                if (!IsLikelyModAssembly(aname)) continue;
                return aname;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds only when no map exists or the plugin count has changed since the last build.
        /// If enumeration fails partway, the partial map is kept and its count recorded, so no
        /// retry happens until the count changes again.
        /// </summary>
        private static void EnsurePluginMap() {
            int count = 0;
            try {
                count = Chainloader.PluginInfos.Count;
            } catch {
                count = 0;
            }
            if (s_pluginByAssembly != null && count == s_pluginMapCount) return;

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos) {
                    PluginInfo info = kvp.Value;
                    if (info == null || info.Metadata == null) continue;
                    if (IsFrameworkPlugin(info)) continue;
                    string asm = GetPluginAssemblyName(info);
                    if (string.IsNullOrEmpty(asm)) continue;
                    string display = GetPluginDisplayName(info, asm);
                    // When two plugins share an assembly name, the first one enumerated supplies
                    // the display name.
                    if (!map.ContainsKey(asm)) map[asm] = display;
                }
            } catch (Exception e) {
                Plugin.LogWarn("[ModLabel] plugin map failed: " + e.Message);
            }
            s_pluginByAssembly = map;
            s_pluginMapCount = count;
            // Cached results may refer to the old map, so they are all dropped.
            s_cache.Clear();
        }

        /// <summary>
        /// Prefers the loaded instance's real assembly name; otherwise falls back to the DLL file
        /// name, which may differ from the assembly's own name.
        /// </summary>
        private static string GetPluginAssemblyName(PluginInfo info) {
            if (info == null) return null;
            try {
                if (info.Instance != null) {
                    return info.Instance.GetType().Assembly.GetName().Name;
                }
            } catch {
            }
            if (!string.IsNullOrEmpty(info.Location)) {
                return Path.GetFileNameWithoutExtension(info.Location);
            }
            return null;
        }

        /// <summary>
        /// Picks the first non-empty name among manifest name, cleaned DLL name, metadata Name and
        /// assembly name, then applies an alias and flattens line breaks. Example: a plugin at
        /// "plugins/Foo/Foo_v1.0.dll" with no manifest is shown as "Foo".
        /// </summary>
        private static string GetPluginDisplayName(PluginInfo info, string assemblyName = null) {
            if (info == null || info.Metadata == null) return null;
            if (string.IsNullOrEmpty(assemblyName)) assemblyName = GetPluginAssemblyName(info);

            // The manifest name takes precedence over the DLL file name.
            string manifestName = GetManifestName(info.Location);
            string disk = !string.IsNullOrEmpty(manifestName) ? manifestName : CleanDllStem(info.Location);
            string display = disk;
            if (string.IsNullOrEmpty(display)) display = info.Metadata.Name;
            if (string.IsNullOrEmpty(display)) display = assemblyName;
            if (string.IsNullOrEmpty(display)) return null;
            display = ApplyDisplayAlias(display);
            display = display.Trim().Replace("\r", " ").Replace("\n", " ");
            // A name of only whitespace falls back to the assembly name, which may itself be null.
            if (display.Length <= 0) return assemblyName;
            return display;
        }

        /// <summary>
        /// Finds loaded plugins whose display name, compared ignoring case, appears in sourceNames,
        /// and gathers their hard dependencies, manifest dependencies and referenced plugin
        /// assemblies. The sources themselves are never listed, the shared seen set prevents
        /// duplicates across the three passes, and the result is sorted. Framework plugins are not
        /// filtered out here.
        /// </summary>
        internal static List<string> GetPrerequisites(IEnumerable<string> sourceNames) {
            var result = new List<string>();
            if (sourceNames == null) return result;
            var sources = new HashSet<string>(sourceNames, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try {
                foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos) {
                    PluginInfo info = kvp.Value;
                    if (info == null || info.Metadata == null) continue;
                    // Computing display names can read manifest files; names found earlier come
                    // from s_manifestNames.
                    string name = GetPluginDisplayName(info);
                    if (string.IsNullOrEmpty(name) || !sources.Contains(name)) continue;
                    AddDependencies(info, sources, result, seen, 0);
                    AddManifestDependencies(info, sources, result, seen);
                    AddReferencedAssemblyDependencies(info, sources, result, seen);
                }
            } catch (Exception e) {
                Plugin.LogWarn("[ModLabel] prerequisite scan failed: " + e.Message);
            }

            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Works only for plugins with a loaded instance, and lists each referenced assembly that
        /// belongs to another loaded plugin, under that plugin's display name.
        /// </summary>
        private static void AddReferencedAssemblyDependencies(PluginInfo info, HashSet<string> sources, List<string> result, HashSet<string> seen) {
            Assembly assembly = null;
            try {
                if (info.Instance != null) assembly = info.Instance.GetType().Assembly;
            } catch {
                return;
            }
            if (assembly == null) return;

            AssemblyName[] references;
            try {
                references = assembly.GetReferencedAssemblies();
            } catch {
                return;
            }
            for (int i = 0; i < references.Length; i++) {
                string asmName = references[i] != null ? references[i].Name : null;
                if (string.IsNullOrEmpty(asmName)) continue;
                if (IsIgnoredAssembly(asmName)) continue;
                PluginInfo refInfo = FindPluginByAssembly(asmName);
                if (refInfo == null || refInfo.Metadata == null) continue;
                string refDisplay = GetPluginDisplayName(refInfo);
                if (string.IsNullOrEmpty(refDisplay)) continue;
                // Display names under four characters or containing BepInEx or Harmony are not
                // reported.
                if (refDisplay.Length < 4) continue;
                if (refDisplay.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (refDisplay.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (sources.Contains(refDisplay)) continue;
                if (seen.Contains(refDisplay)) continue;
                if (seen.Add(refDisplay)) result.Add(refDisplay);
            }
        }

        /// <summary>
        /// Linear scan over all plugins; the first one whose assembly name matches, ignoring case,
        /// is returned, and any exception gives null.
        /// </summary>
        private static PluginInfo FindPluginByAssembly(string assemblyName) {
            try {
                foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos) {
                    PluginInfo info = kvp.Value;
                    if (info == null) continue;
                    string asm = GetPluginAssemblyName(info);
                    if (!string.IsNullOrEmpty(asm) && asm.Equals(assemblyName, StringComparison.OrdinalIgnoreCase)) {
                        return info;
                    }
                }
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Adds every loaded plugin whose normalized display name occurs inside any normalized
        /// dependency string from the source's manifest. Example: candidate "Unit Lib" becomes
        /// "unitlib"; dependency "Author-UnitLib-2.1.0" becomes "authorunitlib210", which contains
        /// it, so "Unit Lib" is added.
        /// </summary>
        private static void AddManifestDependencies(PluginInfo info, HashSet<string> sources, List<string> result, HashSet<string> seen) {
            List<string> deps = GetManifestDependencyNames(info.Location);
            if (deps.Count == 0) return;
            try {
                foreach (KeyValuePair<string, PluginInfo> kvp in Chainloader.PluginInfos) {
                    PluginInfo candidate = kvp.Value;
                    if (candidate == null || candidate.Metadata == null) continue;
                    string candidateName = GetPluginDisplayName(candidate);
                    if (string.IsNullOrEmpty(candidateName) || candidateName.Length < 4) continue;
                    if (candidateName.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (sources.Contains(candidateName)) continue;
                    if (seen.Contains(candidateName)) continue;
                    string normalized = NormalizeForDependency(candidateName);
                    bool matched = false;
                    for (int di = 0; di < deps.Count; di++) {
                        if (NormalizeForDependency(deps[di]).IndexOf(normalized, StringComparison.Ordinal) >= 0) {
                            matched = true;
                            break;
                        }
                    }
                    if (matched) {
                        seen.Add(candidateName);
                        result.Add(candidateName);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so spacing, dashes and case do
        /// not affect dependency matching.
        /// </summary>
        private static string NormalizeForDependency(string value) {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++) {
                char ch = value[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stops at the first manifest.json found while walking up to three folder levels, even if
        /// it cannot be read or lists no dependencies. The lazy pattern ends at the first closing
        /// bracket, and every quoted string inside is returned as one entry.
        /// </summary>
        private static List<string> GetManifestDependencyNames(string pluginLocation) {
            var result = new List<string>();
            if (string.IsNullOrEmpty(pluginLocation)) return result;
            string dir;
            try {
                dir = Path.GetDirectoryName(pluginLocation);
            } catch {
                return result;
            }
            for (int depth = 0; dir != null && depth < 3; depth++) {
                string candidate = Path.Combine(dir, "manifest.json");
                if (File.Exists(candidate)) {
                    try {
                        string json = File.ReadAllText(candidate);
                        Match m = Regex.Match(json, "\"dependencies\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
                        if (m.Success) {
                            MatchCollection strings = Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"");
                            for (int i = 0; i < strings.Count; i++) {
                                result.Add(strings[i].Groups[1].Value);
                            }
                        }
                    } catch {
                    }
                    return result;
                }
                try {
                    dir = Path.GetDirectoryName(dir);
                } catch {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Follows only hard dependencies, and recurses at most through depths 0 to 3. A dependency
        /// already in sources is neither added nor followed; one already seen is still followed,
        /// with the depth limit bounding cycles.
        /// </summary>
        private static void AddDependencies(PluginInfo info, HashSet<string> sources, List<string> result, HashSet<string> seen, int depth) {
            if (info == null || info.Dependencies == null || depth > 3) return;
            foreach (BepInDependency dep in info.Dependencies) {
                string guid = dep != null ? dep.DependencyGUID : null;
                if (string.IsNullOrEmpty(guid)) continue;
                if ((dep.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0) continue;
                if (guid.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (guid.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                PluginInfo depInfo;
                // Dependencies are looked up by GUID, the key of Chainloader.PluginInfos; plugins
                // that are not loaded are skipped.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out depInfo) || depInfo == null || depInfo.Metadata == null) continue;
                string name = GetPluginDisplayName(depInfo);
                if (string.IsNullOrEmpty(name)) continue;
                if (name.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (name.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (sources.Contains(name)) continue;
                if (seen.Add(name)) result.Add(name);
                AddDependencies(depInfo, sources, result, seen, depth + 1);
            }
        }

        /// <summary>
        /// Returns true for plugins that are left out of the plugin map: a null info, a listed
        /// GUID, a metadata name containing one of the listed substrings, or an assembly in the
        /// framework set.
        /// </summary>
        private static bool IsFrameworkPlugin(PluginInfo info) {
            if (info == null || info.Metadata == null) return true;
            string guid = info.Metadata.GUID ?? string.Empty;
            if (s_frameworkGuids.Contains(guid)) return true;
            string name = info.Metadata.Name ?? string.Empty;
            if (name.IndexOf("汉化", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Tooltip", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Untranslated", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Logger", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("Mod Source", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.Equals("WhatsMod", StringComparison.OrdinalIgnoreCase)) return true;
            if (guid.Equals("obvotor.uniteditor.modlabel", StringComparison.OrdinalIgnoreCase)) return true;
            string asm = null;
            try {
                if (info.Instance != null) asm = info.Instance.GetType().Assembly.GetName().Name;
            } catch {
            }
            // Falls back to the file stem when the assembly cannot be read from an instance,
            // matching GetPluginAssemblyName.
            if (string.IsNullOrEmpty(asm) && !string.IsNullOrEmpty(info.Location)) {
                asm = Path.GetFileNameWithoutExtension(info.Location);
            }
            return !string.IsNullOrEmpty(asm) && s_frameworkAssemblies.Contains(asm);
        }

        /// <summary>
        /// Accepts a prefix that is either a mapped plugin assembly or passes IsLikelyModAssembly.
        /// Reads s_pluginByAssembly without a null check, so EnsurePluginMap must have run first.
        /// </summary>
        private static bool TryFindPrefixedRoot(Transform itemTransform, out Transform sourceRoot, out string assemblyName, out string evidence) {
            sourceRoot = null;
            assemblyName = null;
            evidence = null;
            if (itemTransform == null) return false;

            // Walk up from the item: if any ancestor (including the item itself)
            // is named "<Assembly-or-PluginName>:<...>", that mod owns the item.
            Transform t = itemTransform;
            int hops = 0;
            // The item counts as hop 0, so the item and up to eleven ancestors are checked,
            // nearest first.
            while (t != null && hops++ < 12) {
                string prefix = PrefixOf(t.name);
                if (!string.IsNullOrEmpty(prefix)) {
                    if (s_pluginByAssembly.ContainsKey(prefix) || IsLikelyModAssembly(prefix)) {
                        sourceRoot = t;
                        assemblyName = prefix;
                        evidence = "name-prefix:" + t.name;
                        return true;
                    }
                }
                t = t.parent;
            }

            // Also scan descendants for the convention (some mods nest the marker deeper).
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(itemTransform);
            int seen = 0;
            // Depth-first over the item's subtree, visiting at most 120 transforms; the item
            // itself is visited again first. Children are pushed in order, so the last child is
            // popped first.
            while (stack.Count > 0 && seen < 120) {
                Transform cur = stack.Pop();
                if (cur == null) continue;
                seen++;
                string curPrefix = PrefixOf(cur.name);
                if (!string.IsNullOrEmpty(curPrefix)) {
                    if (s_pluginByAssembly.ContainsKey(curPrefix) || IsLikelyModAssembly(curPrefix)) {
                        sourceRoot = cur;
                        assemblyName = curPrefix;
                        evidence = "name-prefix:" + cur.name;
                        return true;
                    }
                }
                for (int i = 0; i < cur.childCount; i++) stack.Push(cur.GetChild(i));
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed text before the first colon. Examples: "MyMod: Blade" gives "MyMod",
        /// while ":x", "abc:" and names with no colon give null. Prefixes that are empty after
        /// trimming or longer than 80 characters are rejected.
        /// </summary>
        private static string PrefixOf(string objectName) {
            if (string.IsNullOrEmpty(objectName)) return null;
            int colon = objectName.IndexOf(':');
            if (colon <= 0 || colon >= objectName.Length - 1) return null;
            string prefix = objectName.Substring(0, colon).Trim();
            if (prefix.Length == 0 || prefix.Length > 80) return null;
            return prefix;
        }

        // Sweep every MonoBehaviour in the item's subtree; bucket by assembly name.
        private static void ScanComponents(Transform root, out Dictionary<string, int> pluginHits, out Dictionary<string, int> customHits) {
            pluginHits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            customHits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            MonoBehaviour[] behaviours;
            try {
                behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            } catch (Exception e) {
                Plugin.LogWarn("[ModLabel] component scan failed: " + e.Message);
                return;
            }
            for (int i = 0; i < behaviours.Length; i++) {
                ProcessBehaviour(behaviours[i], pluginHits, customHits);
            }
        }

        /// <summary>
        /// Counts only the target's own components, without its children, which lets Resolve add
        /// ancestors without rescanning their sibling subtrees.
        /// </summary>
        private static void ScanOwnComponents(Transform target, Dictionary<string, int> pluginHits, Dictionary<string, int> customHits) {
            if (target == null) return;
            MonoBehaviour[] behaviours;
            try {
                behaviours = target.GetComponents<MonoBehaviour>();
            } catch {
                return;
            }
            for (int i = 0; i < behaviours.Length; i++) {
                ProcessBehaviour(behaviours[i], pluginHits, customHits);
            }
        }

        /// <summary>
        /// Null entries, which Unity can return for missing scripts or destroyed objects, are
        /// skipped. System, game and framework assemblies are skipped too; the rest go to
        /// pluginHits when the plugin map knows the assembly, and to customHits otherwise.
        /// </summary>
        private static void ProcessBehaviour(MonoBehaviour behaviour, Dictionary<string, int> pluginHits, Dictionary<string, int> customHits) {
            if (behaviour == null) return;
            string aname;
            try {
                Type t = behaviour.GetType();
                if (t == null) return;
                Assembly assembly = t.Assembly;
                if (assembly == null) return;
                aname = assembly.GetName().Name;
            } catch {
                return;
            }
            if (string.IsNullOrEmpty(aname)) return;
            if (IsIgnoredAssembly(aname)) return;
            if (IsGameAssembly(aname)) return;
            if (s_frameworkAssemblies.Contains(aname)) return;
            if (s_pluginByAssembly.ContainsKey(aname)) {
                Increment(pluginHits, aname);
            } else {
                Increment(customHits, aname);
            }
        }

        /// <summary>
        /// A missing key makes TryGetValue leave current at 0, so the first hit stores 1.
        /// </summary>
        private static void Increment(Dictionary<string, int> counts, string key) {
            int current;
            counts.TryGetValue(key, out current);
            counts[key] = current + 1;
        }

        // Pick the assembly with the most component hits; on a tie prefer
        // an assembly whose name appears in the item root name.
        private static string PickBest(Dictionary<string, int> counts, string rootName) {
            string best = null;
            int bestScore = -1;
            foreach (KeyValuePair<string, int> kvp in counts) {
                int score = kvp.Value;
                if (score > bestScore) {
                    best = kvp.Key;
                    bestScore = score;
                } else if (score == bestScore && best != null) {
                    bool keyMatch = !string.IsNullOrEmpty(rootName) && rootName.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool bestMatch = !string.IsNullOrEmpty(rootName) && rootName.IndexOf(best, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (keyMatch && !bestMatch) best = kvp.Key;
                }
            }
            return best;
        }

        /// <summary>
        /// Accepts any non-empty name that passes the three filters, so an object-name prefix
        /// counts as a mod whether or not a plugin with that name is loaded.
        /// </summary>
        internal static bool IsLikelyModAssembly(string assemblyName) {
            if (string.IsNullOrEmpty(assemblyName)) return false;
            if (IsIgnoredAssembly(assemblyName)) return false;
            if (IsGameAssembly(assemblyName)) return false;
            if (s_frameworkAssemblies.Contains(assemblyName)) return false;
            return true;
        }

        /// <summary>
        /// Empty names count as ignored. Prefix checks mean that any assembly starting with one of
        /// these prefixes, such as "Unity", is ignored as well.
        /// </summary>
        private static bool IsIgnoredAssembly(string assemblyName) {
            if (string.IsNullOrEmpty(assemblyName)) return true;
            if (assemblyName.Equals("mscorlib", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.Equals("netstandard", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.Equals("System", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("System.", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Mono.", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Unity", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("TMPro", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Unity.TextMeshPro", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Sirenix", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("DOTween", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("DG.Tweening", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("0Harmony", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("HarmonyLib", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("UniverseLib", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("InControl", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Rewired", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Newtonsoft", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("Cinemachine", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.StartsWith("PostProcessing", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.Equals("Assembly-CSharp", StringComparison.OrdinalIgnoreCase)) return true;
            if (assemblyName.Equals("Assembly-CSharp-firstpass", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Empty names count as game assemblies; the vanilla set is built on the first call.
        /// </summary>
        private static bool IsGameAssembly(string assemblyName) {
            if (string.IsNullOrEmpty(assemblyName)) return true;
            BuildVanillaAssemblySet();
            return s_vanillaAssemblies != null && s_vanillaAssemblies.Contains(assemblyName);
        }

        /// <summary>
        /// Runs only once, with the flag set before any work, so a failed or partial build is never
        /// retried. Assemblies loaded after the first call are never added.
        /// </summary>
        private static void BuildVanillaAssemblySet() {
            if (s_vanillaBuildTried) return;
            s_vanillaBuildTried = true;
            s_vanillaAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string gameDir = null;
            try {
                Assembly gameAsm = typeof(CharacterItem).Assembly;
                if (gameAsm != null) {
                    s_vanillaAssemblies.Add(gameAsm.GetName().Name);
                    string loc = gameAsm.Location;
                    // The directory of the assembly defining CharacterItem serves as the game's
                    // assembly folder.
                    if (!string.IsNullOrEmpty(loc)) gameDir = Path.GetDirectoryName(loc);
                }
            } catch {
            }
            if (string.IsNullOrEmpty(gameDir)) return;

            // Adds every loaded assembly whose file path starts with the game folder, compared
            // ignoring case; assemblies with no Location are skipped, and one that throws while
            // being read is skipped.
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++) {
                Assembly a = all[i];
                if (a == null) continue;
                try {
                    string loc = a.Location;
                    if (string.IsNullOrEmpty(loc)) continue;
                    if (!loc.StartsWith(gameDir, StringComparison.OrdinalIgnoreCase)) continue;
                    s_vanillaAssemblies.Add(a.GetName().Name);
                } catch {
                }
            }
        }
    }
}
