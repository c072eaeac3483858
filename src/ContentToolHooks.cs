/*
 * Attributes content created by other content tools to those tools, so that it is not labelled as
 * coming from the base game. Each hook class looks up its target type by name when it is installed
 * and, if the type is found, patches it with Harmony. GameObjects made by a tool are searched for
 * a CharacterItem, or for a ProjectileEntity where that case is handled, and passed to
 * ModSourceResolver. Two of the hooks wrap a loading method: a prefix snapshots the content
 * database keys, and a postfix records each entry added in between through DbDiffUtility. Two
 * save-screen patches add a SaveScreenModSummary component and refresh it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace ModSourceLabel
{
    // = 'what mod is this' for PropEditor/HeMoDingDingMod content =====================
    // We hook THEIR content-registration methods and read CharacterItem once right
    // after each one returned.
    internal static class PropEditorRegistrationHook
    {
        /// <summary>
        /// Set only when at least one method was patched, so a later Install after a success
        /// returns at once, while a call that patched nothing tries again.
        /// </summary>
        private static bool s_installed;
        /// <summary>
        /// Counts postfix runs only so that the first capture is logged once.
        /// </summary>
        private static int s_captured;

        internal static void Install()
        {
            if (s_installed) return;
            // Looked up by name at runtime, so there is no compile-time reference to the tool;
            // null means its assembly is not loaded, and the hook stays off.
            Type t = AccessTools.TypeByName("PropEditor.物品添加类.游戏内容工具");
            if (t == null)
            {
                Plugin.LogInfo("[ModLabel] PropEditor not present; PropEditor capture disabled");
                return;
            }
            // Found by reflection, so the postfix must stay a non-public static method named
            // Postfix.
            MethodInfo post = typeof(PropEditorRegistrationHook).GetMethod("Postfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            // A name the type does not declare gives a null method and is skipped, so ok counts
            // only the methods actually patched.
            string[] names = { "注册武器", "注册道具", "注册能力", "注册单位Base", "注册投射物" };
            int ok = 0;
            try
            {
                // Each hook uses its own Harmony ID, so its patches sit under a separate owner
                // from the plugin's main patches.
                Harmony h = new Harmony("obvotor.uniteditor.modlabel.propeditor");
                for (int i = 0; i < names.Length; i++)
                {
                    MethodInfo m = AccessTools.Method(t, names[i]);
                    if (m == null) continue;
                    // Every listed method gets the same postfix, which reads that call's returned
                    // GameObject through __result.
                    h.Patch(m, postfix: new HarmonyMethod(post));
                    ok++;
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] PropEditor hook failed: " + e.Message);
                return;
            }
            // If no method was patched, the hook stays uninstalled and writes no success line.
            if (ok > 0)
            {
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked PropEditor content registration (" + ok + " methods)");
            }
        }

        /// <summary>
        /// Runs after each patched registration returns; exceptions are caught and logged here so
        /// they do not reach the tool's own caller.
        /// </summary>
        private static void Postfix(GameObject __result)
        {
            try
            {
                if (__result == null) return;
                CharacterItem ci = __result.GetComponent<CharacterItem>();
                // The root is checked first, then the children, including inactive ones, because a
                // prefab may hold the item lower in its hierarchy.
                if (ci == null) ci = __result.GetComponentInChildren<CharacterItem>(true);
                if (ci != null)
                {
                    // The same string is passed as both the assembly name and the display name.
                    ModSourceResolver.RecordExplicitSource(ci, "PropEditor", "PropEditor");
                }
                else
                {
                    // weapons/ammo are projectile prefabs - register those separately so
                    // bullets/ammunition do not show up as "from the vanilla game"
                    ProjectileEntity pe = __result.GetComponent<ProjectileEntity>();
                    if (pe == null) pe = __result.GetComponentInChildren<ProjectileEntity>(true);
                    if (pe != null)
                        ModSourceResolver.RecordExplicitProjectileSource(pe, "PropEditor", "PropEditor");
                }
                // Also reached when neither component is found; the count only gates the one-time
                // log line.
                s_captured++;
                if (s_captured == 1) Plugin.LogInfo("[ModLabel] PropEditor content captured");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] PropEditor capture failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Same install scheme as the hook above, but with a different type name and Harmony ID; its
    /// postfix records only CharacterItems and passes a null display name.
    /// </summary>
    internal static class HeMoRegistrationHook
    {
        private static bool s_installed;
        private static int s_captured;

        internal static void Install()
        {
            if (s_installed) return;
            Type t = AccessTools.TypeByName("HeMoDingDingMod.游戏内容工具");
            if (t == null)
            {
                Plugin.LogInfo("[ModLabel] HeMoDingDingMod not present; HeMo capture disabled");
                return;
            }
            MethodInfo post = typeof(HeMoRegistrationHook).GetMethod("Postfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            string[] names = { "注册武器", "注册道具", "注册能力", "注册单位Base", "注册投射物" };
            int ok = 0;
            try
            {
                // A separate owner ID keeps these patches apart from the other hooks' patches.
                Harmony h = new Harmony("obvotor.uniteditor.modlabel.hemo");
                for (int i = 0; i < names.Length; i++)
                {
                    MethodInfo m = AccessTools.Method(t, names[i]);
                    if (m == null) continue;
                    h.Patch(m, postfix: new HarmonyMethod(post));
                    ok++;
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] HeMo hook failed: " + e.Message);
                return;
            }
            if (ok > 0)
            {
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked HeMoDingDingMod content registration (" + ok + " methods)");
            }
        }

        private static void Postfix(GameObject __result)
        {
            try
            {
                if (__result == null) return;
                CharacterItem ci = __result.GetComponent<CharacterItem>();
                if (ci == null) ci = __result.GetComponentInChildren<CharacterItem>(true);
                // Results without a CharacterItem, such as projectile prefabs, are neither
                // recorded nor counted here.
                if (ci == null) return;
                // Unlike the other hooks, the display name is null; how that is shown is decided
                // inside ModSourceResolver.
                ModSourceResolver.RecordExplicitSource(ci, "HeMoDingDingMod", null);
                s_captured++;
                if (s_captured == 1) Plugin.LogInfo("[ModLabel] HeMoDingDingMod content captured");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] HeMo capture failed: " + e.Message);
            }
        }
    }

    // = AbilityCreator =================================================
    internal static class AbilityCreatorHook
    {
        /// <summary>
        /// Set only after every patch call in the try succeeded.
        /// </summary>
        private static bool s_installed;
        /// <summary>
        /// Database keys taken by Before and used by After for the same AddAbility call; null
        /// between calls and when no database exists.
        /// </summary>
        private static Dictionary<string, HashSet<object>> s_snapshot;

        internal static void Install()
        {
            if (s_installed) return;
            Type t = AccessTools.TypeByName("IDK.Main");
            if (t == null)
            {
                Plugin.LogInfo("[ModLabel] AbilityCreator not present; AbilityCreator capture disabled");
                return;
            }
            // If AddAbility is missing, nothing is patched, not even CreateAbility.
            MethodInfo m = AccessTools.Method(t, "AddAbility");
            if (m == null)
            {
                Plugin.LogWarn("[ModLabel] AbilityCreator.AddAbility not found; capture disabled");
                return;
            }
            try
            {
                Harmony h = new Harmony("obvotor.uniteditor.modlabel.abilitycreator");
                // The prefix and postfix wrap AddAbility so that database entries it adds can be
                // found by diffing.
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(AbilityCreatorHook).GetMethod("Before",
                        BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(AbilityCreatorHook).GetMethod("After",
                        BindingFlags.NonPublic | BindingFlags.Static)));
                // CreateAbility is optional; its returned GameObject is recorded directly instead
                // of through a database diff.
                MethodInfo cr = AccessTools.Method(t, "CreateAbility");
                if (cr != null)
                    h.Patch(cr, postfix: new HarmonyMethod(typeof(AbilityCreatorHook).GetMethod(
                        "CreatePostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked AbilityCreator.AddAbility/CreateAbility");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] AbilityCreator hook failed: " + e.Message);
            }
        }

        private static void CreatePostfix(GameObject __result)
        {
            try
            {
                if (__result == null) return;
                CharacterItem ci = __result.GetComponent<CharacterItem>();
                if (ci == null) ci = __result.GetComponentInChildren<CharacterItem>(true);
                if (ci == null) return;
                ModSourceResolver.RecordExplicitSource(ci, "AbilityCreator", "AbilityCreator");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] AbilityCreator create capture failed: " + e.Message);
            }
        }

        private static void Before()
        {
            // A failed snapshot becomes null, which makes Capture return 0 rather than treat every
            // existing entry as new.
            try { s_snapshot = DbDiffUtility.Snapshot(); }
            catch { s_snapshot = null; }
        }

        private static void After()
        {
            try
            {
                // Example: snapshot keys {a, b} and database keys {a, b, c} after the call; only c
                // is examined, and n is 1 if c holds a CharacterItem or ProjectileEntity.
                int n = DbDiffUtility.Capture(s_snapshot, "AbilityCreator", "AbilityCreator");
                if (n > 0)
                    Plugin.LogInfo("[ModLabel] AbilityCreator content captured: " + n + " items (" + ModSourceResolver.ExplicitSourceCount + " total)");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] AbilityCreator capture failed: " + e.Message);
            }
            finally
            {
                // Cleared even after a failure, so a stale snapshot is never compared against a
                // later call.
                s_snapshot = null;
            }
        }
    }

    /// <summary>
    /// The database part of UcmLucmHook's Before/After scheme, for hooks that diff the content
    /// database around a call: Snapshot before it, Capture after it.
    /// </summary>
    internal static class DbDiffUtility
    {
        /// <summary>
        /// Keys of each database field that can be read; null when there is no database.
        /// </summary>
        internal static Dictionary<string, HashSet<object>> Snapshot()
        {
            // Reads the same database instance that Capture reads; the field list and the
            // dictionary lookup come from UcmLucmHook.
            object db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            if (db == null) return null;
            var snap = new Dictionary<string, HashSet<object>>(StringComparer.Ordinal);
            foreach (string field in UcmLucmHook.kDatabaseFields)
            {
                var dict = UcmLucmHook.GetDictionary(db, field);
                // Fields that cannot be read are left out of the snapshot, so Capture never
                // examines them either.
                if (dict == null) continue;
                var keys = new HashSet<object>();
                // The keys are copied into a new set so the snapshot does not change when the
                // database gains entries later.
                foreach (object key in dict.Keys) keys.Add(key);
                snap[field] = keys;
            }
            return snap;
        }

        /// <summary>
        /// Records each entry added since the snapshot, in the fields the snapshot holds: its
        /// CharacterItem, else its projectile. Returns how many were recorded; a null snapshot
        /// gives 0.
        /// </summary>
        internal static int Capture(Dictionary<string, HashSet<object>> snapshot, string assemblyName, string displayName)
        {
            if (snapshot == null) return 0;
            object db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            if (db == null) return 0;
            int captured = 0;
            // Only fields present at snapshot time are diffed; a field that becomes readable
            // afterwards is ignored.
            foreach (KeyValuePair<string, HashSet<object>> field in snapshot)
            {
                var dict = UcmLucmHook.GetDictionary(db, field.Key);
                if (dict == null) continue;
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    GameObject asset = entry.Value as GameObject;
                    // Skips values that are not GameObjects and keys present before the call; keys
                    // are compared with the HashSet's default equality.
                    if (asset == null || field.Value.Contains(entry.Key)) continue;
                    // Inactive children are searched too, since prefab roots may hold the
                    // component lower down. A projectile is looked for only when the asset has no
                    // CharacterItem anywhere in it.
                    CharacterItem ci = asset.GetComponentInChildren<CharacterItem>(true);
                    ProjectileEntity pe = ci == null ? asset.GetComponentInChildren<ProjectileEntity>(true) : null;
                    if (ci != null) ModSourceResolver.RecordExplicitSource(ci, assemblyName, displayName);
                    else if (pe != null) ModSourceResolver.RecordExplicitProjectileSource(pe, assemblyName, displayName);
                    else continue;
                    // Only entries that were actually recorded are counted, so entries with
                    // neither component leave the result unchanged.
                    captured++;
                }
            }
            return captured;
        }
    }

    // = MoveEditor ===============================================
    internal static class MoveEditorHook
    {
        /// <summary>
        /// Set only after every patch call in the try succeeded.
        /// </summary>
        private static bool s_installed;
        /// <summary>
        /// Keys taken by Before and used by After around one ReadMove call; null otherwise.
        /// </summary>
        private static Dictionary<string, HashSet<object>> s_snapshot;

        internal static void Install()
        {
            if (s_installed) return;
            Type t = AccessTools.TypeByName("Move_Editor.MoveEditor");
            if (t == null)
            {
                Plugin.LogInfo("[ModLabel] MoveEditor not present; MoveEditor capture disabled");
                return;
            }
            // ReadMove is required and is diffed around; ReadMoveCanlog is optional and has its
            // returned GameObject recorded directly.
            MethodInfo m = AccessTools.Method(t, "ReadMove");
            if (m == null)
            {
                Plugin.LogWarn("[ModLabel] MoveEditor.ReadMove not found; capture disabled");
                return;
            }
            try
            {
                Harmony h = new Harmony("obvotor.uniteditor.modlabel.moveeditor");
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(MoveEditorHook).GetMethod("Before",
                        BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(MoveEditorHook).GetMethod("After",
                        BindingFlags.NonPublic | BindingFlags.Static)));
                MethodInfo ca = AccessTools.Method(t, "ReadMoveCanlog");
                if (ca != null)
                    h.Patch(ca, postfix: new HarmonyMethod(typeof(MoveEditorHook).GetMethod(
                        "CanlogPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked MoveEditor.ReadMove/ReadMoveCanlog");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] MoveEditor hook failed: " + e.Message);
            }
        }

        private static void CanlogPostfix(GameObject __result)
        {
            try
            {
                if (__result == null) return;
                CharacterItem ci = __result.GetComponent<CharacterItem>();
                if (ci == null) ci = __result.GetComponentInChildren<CharacterItem>(true);
                // A result without a CharacterItem is ignored, and projectiles are not checked
                // here.
                if (ci == null) return;
                ModSourceResolver.RecordExplicitSource(ci, "MoveEditor", "MoveEditor");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] MoveEditor clone capture failed: " + e.Message);
            }
        }

        private static void Before()
        {
            // A failed snapshot becomes null, so the matching After records nothing.
            try { s_snapshot = DbDiffUtility.Snapshot(); }
            catch { s_snapshot = null; }
        }

        private static void After()
        {
            try
            {
                // Only entries added during this ReadMove call are recorded, each credited to the
                // move tool's name.
                int n = DbDiffUtility.Capture(s_snapshot, "MoveEditor", "MoveEditor");
                if (n > 0)
                    Plugin.LogInfo("[ModLabel] MoveEditor content captured: " + n + " items (" + ModSourceResolver.ExplicitSourceCount + " total)");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[ModLabel] MoveEditor capture failed: " + e.Message);
            }
            finally
            {
                // Cleared after each call so the next call starts from its own snapshot.
                s_snapshot = null;
            }
        }
    }

    // = source attribution on the Unit Editor save/preview screen ===============================
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "Open")]
    internal static class SaveScreenOpenPatch
    {
        /// <summary>
        /// Adds the summary component on the first Open and reuses it afterwards, so each save
        /// screen has one, then refreshes it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(UnitEditorSaveScreen __instance)
        {
            try
            {
                if (__instance == null) return;
                SaveScreenModSummary comp = __instance.GetComponent<SaveScreenModSummary>();
                if (comp == null)
                    comp = __instance.gameObject.AddComponent<SaveScreenModSummary>();
                comp.Refresh();
            }
            catch (Exception e)
            {
                // Logs the full exception text, stack included, rather than only its message.
                Plugin.LogError("[ModLabel] save screen open summary failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorSaveScreen), "OnEnterSaveScreen")]
    internal static class SaveScreenEnterPatch
    {
        /// <summary>
        /// Only refreshes: if Open has not yet added the component, this does nothing.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(UnitEditorSaveScreen __instance)
        {
            try
            {
                if (__instance == null) return;
                SaveScreenModSummary comp = __instance.GetComponent<SaveScreenModSummary>();
                if (comp != null)
                    comp.Refresh();
            }
            catch (Exception e)
            {
                Plugin.LogError("[ModLabel] save screen refresh failed: " + e);
            }
        }
    }
}
