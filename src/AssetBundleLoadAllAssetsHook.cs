/*
 * Records which mod brought in each item and projectile prefab loaded from an asset bundle, by
 * hooking Unity's bundle loading with Harmony. Install puts a postfix on
 * AssetBundle.LoadAllAssets(Type). From then on, each such call ends in Postfix, which asks
 * ModSourceResolver for the calling mod's assembly and records the returned GameObjects'
 * CharacterItem and ProjectileEntity components under it. Loads made before Install succeeds are
 * never seen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using HarmonyLib;

namespace ModSourceLabel {
    /// <summary>
    /// Patches AssetBundle.LoadAllAssets(Type), which the other LoadAllAssets overloads call, to
    /// record every CharacterItem and ProjectileEntity a mod loads from its bundles against that
    /// mod. Install does nothing after a successful patch.
    /// </summary>
    internal static class AssetBundleLoadAllAssetsHook {
        private static bool s_installed;
        /// <summary>
        /// Assemblies that have already had their one-time summary line; case is ignored, so names
        /// differing only in case share one entry.
        /// </summary>
        private static readonly HashSet<string> s_loggedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Install() {
            if (s_installed) return;
            try {
                // The parameter list selects the single-Type overload, and the postfix is looked
                // up by the name "Postfix" as a static non-public method, so renaming it breaks
                // the lookup.
                MethodInfo target = AccessTools.Method(typeof(AssetBundle), "LoadAllAssets", new[] { typeof(Type) });
                new Harmony("obvotor.uniteditor.modlabel.assetbundle").Patch(target,
                    postfix: new HarmonyMethod(typeof(AssetBundleLoadAllAssetsHook).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                // Set only after Patch returns, so a failed attempt is logged below and a later
                // Install call tries again.
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked AssetBundle.LoadAllAssets");
            } catch (Exception e) { Plugin.LogWarn("[ModLabel] AssetBundle.LoadAllAssets hook failed: " + e.Message); }
        }

        /// <summary>
        /// Runs after the assets are loaded. Loads from game code, or with no mod on the stack,
        /// record nothing.
        /// </summary>
        private static void Postfix(UnityEngine.Object[] __result) {
            // Every failure is caught and logged as a warning, so an exception here never reaches
            // the code that called LoadAllAssets.
            try {
                if (__result == null || __result.Length == 0) return;
                string caller = ModSourceResolver.FindCallerAssembly(null);
                if (string.IsNullOrEmpty(caller)) return;

                int items = 0;
                int projectiles = 0;
                for (int i = 0; i < __result.Length; i++) {
                    // Assets that are not GameObjects, such as textures, give null from the cast
                    // and are skipped, as are destroyed objects under Unity's null check.
                    GameObject go = __result[i] as GameObject;
                    if (go == null) continue;
                    // The components may sit on any child, inactive ones included.
                    CharacterItem ci = go.GetComponentInChildren<CharacterItem>(true);
                    // Only the first match in each hierarchy is taken, so a prefab holding two
                    // items records and counts one.
                    if (ci != null) {
                        ModSourceResolver.RecordExplicitSource(ci, caller, null);
                        items++;
                    }
                    ProjectileEntity pe = go.GetComponentInChildren<ProjectileEntity>(true);
                    if (pe != null) {
                        ModSourceResolver.RecordExplicitProjectileSource(pe, caller, null);
                        projectiles++;
                    }
                }
                // A load with no item or projectile, such as a bundle of only textures, logs
                // nothing.
                if (items + projectiles == 0) return;

                // Add is true only the first time a caller is seen, so a first call returning one
                // item prefab and one projectile prefab logs "1 items, 1 projectiles" once per
                // caller.
                if (s_loggedCallers.Add(caller))
                    Plugin.LogInfo("[ModLabel] AssetBundle content source captured: " + caller + " -> " +
                        ModSourceResolver.DisplayNameForAssembly(caller) + " (" + items + " items, " + projectiles +
                        " projectiles this call, " + ModSourceResolver.ExplicitSourceCount + " total)");
                // A null CfgVerbose counts as off; when verbose is on, each capturing call is
                // logged, including the first.
                if (Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value)
                    Plugin.LogInfo("[ModLabel] AssetBundle.LoadAllAssets from " + caller + ": " + items + " items, " + projectiles + " projectiles");
            } catch (Exception e) { Plugin.LogWarn("[ModLabel] AssetBundle capture failed: " + e.Message); }
        }
    }
}
