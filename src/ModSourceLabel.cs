/*
 * Records which mod supplied team colours, items, projectiles and unit blueprints, by patching
 * registration methods with Harmony at runtime. It also shows that source as a label under the
 * item name on the unit editor's equipped-item page. Each of the five Install methods looks up its
 * target and returns without patching when that target is missing. Each sets its own s_installed
 * flag only after patching succeeds, so a failed install can run again. The capture hooks identify
 * the caller with ModSourceResolver.FindCallerAssembly and store results through
 * ModSourceResolver, or in a local index map for team colours. EquippedPagePatch reads sources
 * back through ModSourceResolver.Resolve and Plugin.FormatLabel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ModSourceLabel
{
    /// <summary>
    /// Hooks UFoxLib's team-colour registration so mod team colours can be attributed under Team Colors.
    /// </summary>
    internal static class TeamColorPaletteHook
    {
        /// <summary>
        /// Keys are indices into the default palette's m_teamColors array. A later registration
        /// that covers the same index overwrites the earlier source.
        /// </summary>
        private static readonly Dictionary<int, string> s_sources = new Dictionary<int, string>();
        private static bool s_installed;
        /// <summary>
        /// Cached after the first successful lookup. While it is null, every count tries the lookup
        /// again.
        /// </summary>
        private static FieldInfo s_teamColorsField;

        internal static void Install()
        {
            if (s_installed) return;
            // TypeByName gives null when no loaded assembly defines the type, which is the "not
            // present" case logged below.
            var tmu = AccessTools.TypeByName("UFoxLib.TerrenModUtilities");
            if (tmu == null)
            {
                Plugin.LogInfo("[ModLabel] UFoxLib not present; team colour capture disabled");
                return;
            }

            var method = AccessTools.Method(tmu, "AddTeamColorPalette");
            // Returns without a log entry and leaves the flag unset.
            if (method == null) return;

            try
            {
                // Each hook in this file uses its own Harmony id.
                var harmony = new Harmony("obvotor.uniteditor.modlabel.teamcolors");
                // The string must match the private static Postfix below, since GetMethod looks it
                // up by name.
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(TeamColorPaletteHook).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked UFoxLib.AddTeamColorPalette");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UFoxLib team colour hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after AddTeamColorPalette has finished, so the new colours are expected to be the
        /// last "added" entries of the default palette.
        /// </summary>
        private static void Postfix(UnitEditorColorPalette newdata)
        {
            try
            {
                if (newdata == null) return;
                string asm = ModSourceResolver.FindCallerAssembly("Terren-UFoxLib");
                int added = CountTeamColors(newdata);
                var db = DM.ContentDatabase.Instance().LandfallContentDatabase;
                var defaultPalette = db.GetUnitEditorColorPalette();
                int total = CountTeamColors(defaultPalette);
                // Logged before the null check on defaultPalette; CountTeamColors returns 0 for a
                // null palette, so total is 0 here in that case.
                Plugin.LogInfo("[ModLabel] AddTeamColorPalette: asset='" + newdata.name + "' caller='" + (asm ?? "null") + "' added=" + added + " total=" + total);

                if (defaultPalette == null) return;
                string source;
                // A known caller is turned into a display name. Without a caller, only an asset
                // whose name contains the fixed substring below gets a source. Anything else
                // records nothing.
                if (!string.IsNullOrEmpty(asm))
                    source = ModSourceResolver.DisplayNameForAssembly(asm);
                else
                {
                    if (!string.IsNullOrEmpty(newdata.name) &&
                        newdata.name.IndexOf("Spookified", StringComparison.OrdinalIgnoreCase) >= 0)
                        source = "SpookifiedMod";
                    else
                        return;
                }
                if (added <= 0) return;
                // For example, total 12 and added 4 give start 8, so indices 8 to 11 are
                // attributed. If added is larger than total, start clamps to 0.
                int start = Math.Max(0, total - added);
                for (int i = start; i < total; i++)
                    s_sources[i] = source;
                Plugin.LogInfo("[ModLabel] team colour source captured: " + asm + " -> " + source + " (indices " + start + "-" + (total - 1) + ")");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] team colour capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 for a null palette, a missing field, a value that is not an array, or any
        /// exception.
        /// </summary>
        private static int CountTeamColors(UnitEditorColorPalette palette)
        {
            if (palette == null) return 0;
            try
            {
                if (s_teamColorsField == null)
                    s_teamColorsField = AccessTools.Field(typeof(UnitEditorColorPalette), "m_teamColors");
                var value = s_teamColorsField != null ? s_teamColorsField.GetValue(palette) as Array : null;
                return value != null ? value.Length : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The lookup side of s_sources. It returns false for indices that no capture has covered.
        /// </summary>
        internal static bool TryGetSource(int index, out string source)
        {
            return s_sources.TryGetValue(index, out source);
        }
    }

    /// <summary>
    /// Attributes TGCore CharacterItems and projectiles to the mod whose code called TGAddons.AddItems
    /// by recording an explicit item -> assembly mapping.
    /// </summary>
    internal static class TgCoreAddItemsHook
    {
        /// <summary>
        /// Case-insensitive, so each assembly's first capture is logged once no matter how its name
        /// is cased.
        /// </summary>
        private static readonly HashSet<string> s_loggedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_installed;

        internal static void Install()
        {
            if (s_installed) return;
            var type = FindType("TGCore.TGAddons");
            if (type == null)
            {
                Plugin.LogInfo("[ModLabel] TGCore not present; TGCore capture disabled");
                return;
            }

            var method = AccessTools.Method(type, "AddItems");
            if (method == null)
            {
                Plugin.LogWarn("[ModLabel] TGCore.TGAddons.AddItems not found; TGCore capture disabled");
                return;
            }

            try
            {
                var harmony = new Harmony("obvotor.uniteditor.modlabel.tgcore");
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(TgCoreAddItemsHook).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked TGCore.TGAddons.AddItems");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] TGCore.AddItems hook failed: " + ex.Message);
            }
        }

        private static Type FindType(string fullName)
        {
            try { return AccessTools.TypeByName(fullName); }
            catch { return null; }
        }

        /// <summary>
        /// __args is Harmony's array of all arguments, so this prefix reads AddItems' arguments
        /// without matching its exact signature.
        /// </summary>
        private static void Prefix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0) return;
                string asm = ModSourceResolver.FindCallerAssembly("TGCore");
                // Without an identified caller nothing is recorded, because there is no source to
                // attach.
                if (string.IsNullOrEmpty(asm)) return;

                int captured = 0;
                for (int i = 0; i < __args.Length; ++i)
                {
                    object arg = __args[i];
                    // A string is an IEnumerable of chars, so it is excluded before the enumerable
                    // check.
                    if (arg == null || arg is string) continue;
                    var items = arg as System.Collections.IEnumerable;
                    if (items == null) continue;

                    foreach (object item in items)
                    {
                        // The item is checked as a CharacterItem first and only then as a
                        // ProjectileEntity, so each item is recorded and counted at most once.
                        var character = item as Landfall.TABS.CharacterItem;
                        if (character != null)
                        {
                            ModSourceResolver.RecordExplicitSource(character, asm, null);
                            captured++;
                            continue;
                        }

                        var projectile = item as Landfall.TABS.ProjectileEntity;
                        if (projectile != null)
                        {
                            ModSourceResolver.RecordExplicitProjectileSource(projectile, asm, null);
                            captured++;
                        }
                    }
                }

                // HashSet.Add returns false after the first time, so the summary line appears once
                // per caller. The verbose line below appears on every call.
                if (captured > 0 && s_loggedCallers.Add(asm))
                    Plugin.LogInfo("[ModLabel] TGCore content source captured: " + asm +
                                   " (" + captured + " items this call, " +
                                   ModSourceResolver.ExplicitSourceCount + " total)");

                if (Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value && captured > 0)
                    Plugin.LogInfo("[ModLabel] TGCore.AddItems from " + asm + ": " + captured + " CharacterItems");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] TGCore capture failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Attributes UCM CharacterItems and projectiles to UCM itself by comparing the content
    /// database and the editor-visible items before and after UCM's LUCM registration runs.
    /// </summary>
    internal static class UcmLucmHook
    {
        private static bool s_installed;
        /// <summary>
        /// Taken in Before, compared and then cleared in After. It is null when no snapshot exists.
        /// </summary>
        private static Dictionary<string, HashSet<object>> s_before;
        /// <summary>
        /// Instance IDs of CharacterItems that were shown in the editor before registration.
        /// </summary>
        private static HashSet<int> s_visibleBefore;
        private static FieldInfo s_showInEditorField;

        internal static void Install()
        {
            if (s_installed) return;

            var maps = AccessTools.TypeByName("UCU.Maps");
            if (maps == null)
            {
                Plugin.LogInfo("[ModLabel] UCM not present; LUCM capture disabled");
                return;
            }

            // The targets are the nested types Maps.SetupResources and
            // SetupResources.LoadDatabase. These are looked up with both public and non-public
            // binding.
            var setupResources = maps.GetNestedType("SetupResources", BindingFlags.Public | BindingFlags.NonPublic);
            var loadDatabase = setupResources != null ? setupResources.GetNestedType("LoadDatabase", BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (loadDatabase == null)
            {
                Plugin.LogWarn("[ModLabel] UCM LUCM type not found; LUCM capture disabled");
                return;
            }

            var beforeMethod = typeof(UcmLucmHook).GetMethod("Before", BindingFlags.Static | BindingFlags.NonPublic);
            var afterMethod = typeof(UcmLucmHook).GetMethod("After", BindingFlags.Static | BindingFlags.NonPublic);
            int patched = 0;
            try
            {
                var harmony = new Harmony("obvotor.uniteditor.modlabel.ucm");
                // Both the outer type and the nested type are searched, and patched adds up the
                // methods found in both.
                patched += PatchContainer(harmony, setupResources, beforeMethod, afterMethod);
                patched += PatchContainer(harmony, loadDatabase, beforeMethod, afterMethod);
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UCM LUCM hook failed: " + ex.Message);
                return;
            }

            // The flag is set only when at least one method was patched.
            if (patched == 0)
            {
                Plugin.LogWarn("[ModLabel] UCM LUCM methods not found; LUCM capture disabled");
                return;
            }
            s_installed = true;
            Plugin.LogInfo("[ModLabel] hooked UCM LUCM content registration (" + patched + " methods)");
        }

        private static int PatchContainer(Harmony harmony, Type container, MethodInfo before, MethodInfo after)
        {
            if (container == null) return 0;
            int patched = 0;
            // These are the target type's own method names. Each one found is wrapped with Before
            // as a prefix and After as a postfix, so each After is compared against the snapshot
            // from its own Before.
            string[] methodNames = new string[] { "Prefix", "Postfix" };
            foreach (string methodName in methodNames)
            {
                var method = AccessTools.Method(container, methodName);
                if (method == null) continue;
                harmony.Patch(method, prefix: new HarmonyMethod(before), postfix: new HarmonyMethod(after));
                patched++;
            }
            return patched;
        }

        private static void Before()
        {
            // Cleared first, so a failed or skipped snapshot leaves After with no baseline rather
            // than a stale one from an earlier run.
            s_before = null;
            s_visibleBefore = null;
            try
            {
                object db = DM.ContentDatabase.Instance().LandfallContentDatabase;
                if (db == null) return;

                s_visibleBefore = new HashSet<int>();
                // Extra in-memory CharacterItems can appear in Unit Editor group lists without
                // ever entering ContentDatabase. Preserve the vanilla "already visible" item
                // set so those external runtime instances are still attributed to UCM.
                foreach (var item in Resources.FindObjectsOfTypeAll<Landfall.TABS.CharacterItem>())
                {
                    if (item != null && IsShownInEditor(item))
                        s_visibleBefore.Add(item.GetInstanceID());
                }

                // Taken after the visible-item set, from the same database state.
                s_before = DbDiffUtility.Snapshot();
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UCM snapshot failed: " + ex.Message);
            }
        }

        private static void After()
        {
            try
            {
                object db = DM.ContentDatabase.Instance().LandfallContentDatabase;
                if (db == null) return;
                // Fields that were unreadable at snapshot time are skipped, because without a
                // baseline every entry would look new; a null snapshot records nothing.
                int captured = DbDiffUtility.Capture(s_before, "UCM", "UCM");

                // This is null when Before failed or found no database, and then the
                // editor-visible scan is skipped.
                if (s_visibleBefore != null)
                {
                    foreach (var item in Resources.FindObjectsOfTypeAll<Landfall.TABS.CharacterItem>())
                    {
                        // An item counts as new if it is shown in the editor now but its ID was
                        // not in the earlier set. An item whose flag changed to shown during
                        // registration also counts.
                        if (item == null || !IsShownInEditor(item) || s_visibleBefore.Contains(item.GetInstanceID()))
                            continue;
                        ModSourceResolver.RecordExplicitSource(item, "UCM", "UCM");
                        captured++;
                    }
                }

                if (captured > 0)
                    Plugin.LogInfo("[ModLabel] UCM LUCM content captured: " + captured + " items (" + ModSourceResolver.ExplicitSourceCount + " total)");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UCM LUCM capture failed: " + ex.Message);
            }
            finally { s_before = null; s_visibleBefore = null; }
        }

        private static bool IsShownInEditor(Landfall.TABS.CharacterItem item)
        {
            try
            {
                if (s_showInEditorField == null)
                    s_showInEditorField = AccessTools.Field(typeof(Landfall.TABS.CharacterItem), "m_showInEditor");
                // The value is unboxed to bool. A missing field, or a value that is not a bool,
                // gives false.
                return s_showInEditorField != null && (bool)s_showInEditorField.GetValue(item);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the named instance field as a non-generic IDictionary. It returns null when the
        /// field is missing, the value is not a dictionary, or the read throws; a null database
        /// also ends up here as null.
        /// </summary>
        internal static System.Collections.IDictionary GetDictionary(object database, string fieldName)
        {
            try
            {
                var field = AccessTools.Field(database.GetType(), fieldName);
                return field != null ? field.GetValue(database) as System.Collections.IDictionary : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Names of dictionary fields on the content database that GetDictionary can read.
        /// </summary>
        internal static readonly string[] kDatabaseFields = new string[]
        {
            "m_weapons", "m_characterProps", "m_combatMoves", "m_projectiles",
        };
    }

    /// <summary>
    /// Attributes assets added through UFoxLib's AddUnitCreatorPass(func, args[]) to the calling mod.
    /// </summary>
    internal static class UFoxLibAddUnitCreatorPassHook
    {
        /// <summary>
        /// Only public instance fields on the pack whose names match these exactly and
        /// case-sensitively are scanned.
        /// </summary>
        private static readonly string[] kItemListFields = new string[]
        {
            "m_props",
            "m_combatMoves",
            "m_weapons",
            "m_projectiles",
        };
        private static readonly HashSet<string> s_loggedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_installed;

        internal static void Install()
        {
            if (s_installed) return;
            var type = AccessTools.TypeByName("UFoxLib.TerrenModUtilities");
            if (type == null)
            {
                Plugin.LogInfo("[ModLabel] UFoxLib not present; UFoxLib capture disabled");
                return;
            }
            var method = AccessTools.Method(type, "AddUnitCreatorPass");
            if (method == null)
            {
                Plugin.LogWarn("[ModLabel] UFoxLib.TerrenModUtilities.AddUnitCreatorPass not found; capture disabled");
                return;
            }
            try
            {
                var harmony = new Harmony("obvotor.uniteditor.modlabel.ufoxlib");
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(UFoxLibAddUnitCreatorPassHook).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked UFoxLib.TerrenModUtilities.AddUnitCreatorPass");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UFoxLib.AddUnitCreatorPass hook failed: " + ex.Message);
            }
        }

        private static void Prefix(object[] __args)
        {
            try
            {
                // The pack is the second argument. A call with fewer than two arguments is
                // ignored.
                if (__args == null || __args.Length < 2) return;
                var pack = __args[1];
                if (pack == null) return;
                string asm = ModSourceResolver.FindCallerAssembly("Terren-UFoxLib");
                if (string.IsNullOrEmpty(asm)) return;

                int captured = 0;
                // Only public instance fields are listed, so non-public fields or properties with
                // these names are not read.
                foreach (var field in pack.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!IsItemListField(field.Name)) continue;
                    object value;
                    // A field that throws when read is skipped, and the rest are still scanned.
                    try { value = field.GetValue(pack); }
                    catch { continue; }
                    var items = value as System.Collections.IEnumerable;
                    if (items == null) continue;
                    foreach (object item in items)
                    {
                        var character = item as Landfall.TABS.CharacterItem;
                        // List entries may be components or GameObjects. A GameObject is resolved
                        // through GetComponent, and is null when it has no such component.
                        if (character == null)
                        {
                            var gameObject = item as GameObject;
                            if (gameObject != null) character = gameObject.GetComponent<Landfall.TABS.CharacterItem>();
                        }
                        if (character != null)
                        {
                            ModSourceResolver.RecordExplicitSource(character, asm, null);
                            captured++;
                            continue;
                        }

                        // Reached only when no CharacterItem was found, so an object carrying both
                        // components is recorded as a character.
                        var projectile = item as Landfall.TABS.ProjectileEntity;
                        if (projectile == null)
                        {
                            var gameObject = item as GameObject;
                            if (gameObject != null) projectile = gameObject.GetComponent<Landfall.TABS.ProjectileEntity>();
                        }
                        if (projectile != null)
                        {
                            ModSourceResolver.RecordExplicitProjectileSource(projectile, asm, null);
                            captured++;
                        }
                    }
                }

                if (captured > 0 && s_loggedCallers.Add(asm))
                    Plugin.LogInfo("[ModLabel] UFoxLib content source captured: " + asm +
                                   " -> " + ModSourceResolver.DisplayNameForAssembly(asm) +
                                   " (" + captured + " items this call, " +
                                   ModSourceResolver.ExplicitSourceCount + " total)");

                if (Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value && captured > 0)
                    Plugin.LogInfo("[ModLabel] UFoxLib.AddUnitCreatorPass from " + asm + ": " + captured + " CharacterItems");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] UFoxLib capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// An ordinal linear match against kItemListFields.
        /// </summary>
        private static bool IsItemListField(string name)
        {
            for (int i = 0; i < kItemListFields.Length; ++i)
            {
                if (string.Equals(kItemListFields[i], name, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Captures unit identities at the loaded blueprint registration point.
    /// </summary>
    internal static class UnitBaseRegistrationHook
    {
        private static readonly HashSet<string> s_loggedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_installed;
        private static FieldInfo s_editorBasesField;
        /// <summary>
        /// Set on the first lookup, so a missing manager type or field is looked up only once and
        /// every later call returns false.
        /// </summary>
        private static bool s_editorBasesLookupTried;

        internal static void Install()
        {
            if (s_installed) return;

            // The load path passes resolved blueprints to one editor-owned list:
            // ModSceneLoadManagerGlobal.editorUnitBases.AddRange(list). Hooking AddRange globally
            // is too broad, so IsEditorUnitBaseList() resolves the static list by
            // reflection and Postfix records only when this exact list instance mutates.
            var method = AccessTools.Method(typeof(List<Landfall.TABS.UnitBlueprint>), "AddRange");
            if (method == null) return;

            try
            {
                var harmony = new Harmony("obvotor.uniteditor.modlabel.unitbase");
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(UnitBaseRegistrationHook).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(UnitBaseRegistrationHook).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked List<UnitBlueprint>.AddRange");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] unit base hook failed: " + ex.Message);
            }
        }

        private static bool IsEditorUnitBaseList(object instance)
        {
            if (instance == null) return false;
            try
            {
                if (s_editorBasesField == null)
                {
                    if (s_editorBasesLookupTried) return false;
                    s_editorBasesLookupTried = true;
                    var managerType = AccessTools.TypeByName("UFoxLib.SecretManagement.ModSceneLoadManagerGlobal");
                    if (managerType == null) return false;
                    s_editorBasesField = AccessTools.Field(managerType, "editorUnitBases");
                }
                // The static field is read on every call, so the check follows the list even if
                // the field is reassigned.
                object global = s_editorBasesField != null ? s_editorBasesField.GetValue(null) : null;
                // Only reference identity counts, so any other List of UnitBlueprint is ignored.
                return global != null && object.ReferenceEquals(instance, global);
            }
            catch { return false; }
        }

        /// <summary>
        /// Where the runtime shares one compiled AddRange between all lists of reference types,
        /// the patched copy is compiled for UnitBlueprint and fails on any other element type. Other
        /// lists are therefore filled here through the non-generic IList, and the copy is skipped.
        /// </summary>
        private static bool Prefix(object __instance, object collection)
        {
            // A real List of UnitBlueprint runs the original AddRange unchanged.
            if (__instance is List<Landfall.TABS.UnitBlueprint>) return true;
            var list = __instance as System.Collections.IList;
            var items = collection as System.Collections.IEnumerable;
            // Arguments that are not a list and an enumerable are passed to the original method.
            if (list == null || items == null) return true;
            // Copied first, so a list added to itself is not changed while it is enumerated.
            var copy = new System.Collections.ArrayList();
            foreach (object item in items) copy.Add(item);
            foreach (object item in copy) list.Add(item);
            // Returning false tells Harmony to skip the original AddRange, since the items were
            // already added above.
            return false;
        }

        /// <summary>
        /// The patch can also run for AddRange on lists of other reference types, because that code
        /// is shared, so __instance and the argument are typed object and the identity check comes
        /// first; an object[] __args would be written back with a cast that breaks the other lists.
        /// As a postfix, this runs after the items are already in the list.
        /// </summary>
        private static void Postfix(object __instance, object collection)
        {
            try
            {
                if (!IsEditorUnitBaseList(__instance)) return;
                var incoming = collection as System.Collections.IEnumerable;
                if (incoming == null) return;

                // Called with null, unlike the other hooks in this file.
                string asm = ModSourceResolver.FindCallerAssembly(null);
                if (string.IsNullOrEmpty(asm)) return;
                int captured = 0;
                // Every UnitBlueprint in the incoming collection is recorded, and other entries
                // are ignored.
                foreach (object item in incoming)
                {
                    var blueprint = item as Landfall.TABS.UnitBlueprint;
                    if (blueprint == null) continue;
                    ModSourceResolver.RecordBlueprintSource(blueprint, asm);
                    captured++;
                }
                if (captured > 0 && s_loggedCallers.Add(asm))
                    Plugin.LogInfo("[ModLabel] unit base source captured: " + asm +
                                   " -> " + ModSourceResolver.DisplayNameForAssembly(asm) +
                                   " (" + captured + " blueprints)");
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("[ModLabel] unit base capture failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Shows the source mod under the item name on the equipped clothing / weapon / ability page.
    /// The label is a child of the name text, made on first use and reused after.
    /// </summary>
    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorEquipedClothing), "Setup")]
    internal static class EquippedPagePatch
    {
        /// <summary>
        /// GetOrCreateLabel looks for this name among the name text's children.
        /// </summary>
        private const string LabelObjectName = "ModSourceLabel";

        [HarmonyPostfix]
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorEquipedClothing __instance, Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWrapper equiped)
        {
            try
            {
                if (__instance == null || equiped == null) return;
                // ItemName is not public, so it is read by reflection, as the save screen summary
                // reads its fields. The name text sits on the same object.
                FieldInfo fi = AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorEquipedClothing), "ItemName");
                Component itemName = fi != null ? fi.GetValue(__instance) as Component : null;
                TextMeshProUGUI nameText = itemName != null ? itemName.GetComponent<TextMeshProUGUI>() : null;
                if (nameText == null) return;

                string source;
                string detail;
                // Resolve fills source and detail. A null source is logged as vanilla.
                ModSourceResolver.Resolve(equiped.prop, out source, out detail);
                if (Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value)
                    Plugin.LogInfo("[ModLabel] " + (equiped.prop != null ? equiped.prop.DisplayName : "<null>") + " -> " + (source ?? "<vanilla>") + " (" + detail + ")");

                TextMeshProUGUI label = GetOrCreateLabel(nameText);
                string text = Plugin.FormatLabel(source);
                // A vanilla item gives an empty text, which hides the label like the setting does.
                bool show = Plugin.CfgEnabled.Value && !string.IsNullOrEmpty(text);
                // The label is deactivated before returning, so a reused label disappears when the
                // page switches to an item without a source.
                label.gameObject.SetActive(show);
                if (!show) return;

                // The style is copied on every Setup because the label is reused and the name
                // text's style may change.
                label.font = nameText.font;
                label.fontSharedMaterial = nameText.fontSharedMaterial;
                label.alignment = nameText.alignment;
                label.color = nameText.color;
                // The scale is clamped to 0.3 to 1.5. For example, a name size of 24 with a
                // setting of 2.0 gives 24 × 1.5 = 36.
                label.fontSize = nameText.fontSize * Mathf.Clamp(Plugin.CfgFontScale.Value, 0.3f, 1.5f);
                label.text = text;
                // Anchored to the bottom edge of the name with a top pivot, so the offset is the gap
                // between the bottom of the name and the top of the label.
                RectTransform rect = label.rectTransform;
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(0.5f, 1f);
                // The height is set after the text, so preferredHeight fits it. A zero width with
                // stretched anchors gives the label the name's width.
                rect.sizeDelta = new Vector2(0f, label.preferredHeight);
                // The offset is clamped to 0 to 40. For example, a setting of 6 moves the label's
                // top 6 units below the name, and 100 becomes 40.
                rect.anchoredPosition = new Vector2(0f, -Mathf.Clamp(Plugin.CfgOffsetY.Value, 0f, 40f));
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so a label failure does not break the page.
                Plugin.LogError("[ModLabel] equipped page label failed: " + e);
            }
        }

        /// <summary>
        /// Returns the first direct child with the label name, or creates a new one under the name
        /// text.
        /// </summary>
        private static TextMeshProUGUI GetOrCreateLabel(TextMeshProUGUI nameText)
        {
            Transform parent = nameText.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == LabelObjectName) return child.GetComponent<TextMeshProUGUI>();
            }
            GameObject go = new GameObject(LabelObjectName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            // No wrapping and overflow mode Overflow keep a long source on one line instead of
            // cutting it off.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            // Not a raycast target, so clicks still reach the page below.
            label.raycastTarget = false;
            return label;
        }
    }
}
