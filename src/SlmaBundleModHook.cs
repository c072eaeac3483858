/*
 * Records which mod supplied the prefabs loaded through an optional bundle loader, so those items
 * and projectiles can later be labelled with that mod. Install looks up the loader type by name
 * and attaches a Harmony prefix to its LoadAssetBundle method. Each time the method is called, the
 * prefix fetches the bundle by its first argument and tags every CharacterItem and
 * ProjectileEntity found inside it with the calling assembly.
 */
using System;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;
using Landfall.TABS;
using HarmonyLib;

namespace ModSourceLabel {
    internal static class SlmaBundleModHook {
        private static bool s_installed;
        private static bool s_logged;

        /// <summary>
        /// Patches at most once. s_installed is set only after a successful patch, so a failed
        /// attempt can be retried by calling this again.
        /// </summary>
        internal static void Install() {
            if (s_installed) return;
            Type t = AccessTools.TypeByName("FhpSLib.BundleModCore.SLMABundleMod");
            if (t == null) {
                // When the loader type is missing, that fact is logged only on the first call.
                if (!s_logged) { s_logged = true; Plugin.LogInfo("[ModLabel] SLMABundleMod not present; bundle capture disabled"); }
                return;
            }
            MethodInfo target = AccessTools.Method(t, "LoadAssetBundle");
            if (target == null) { Plugin.LogWarn("[ModLabel] SLMABundleMod.LoadAssetBundle not found; bundle capture disabled"); return; }
            try {
                new Harmony("obvotor.uniteditor.modlabel.slmabundle").Patch(target,
                    prefix: new HarmonyMethod(typeof(SlmaBundleModHook).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                s_installed = true;
                Plugin.LogInfo("[ModLabel] hooked SLMABundleMod.LoadAssetBundle");
            } catch (Exception e) { Plugin.LogWarn("[ModLabel] SLMABundleMod hook failed: " + e.Message); }
        }

        /// <summary>
        /// Runs before the original load. It reads the first argument as the bundle GUID and
        /// fetches the bundle through the instance's GetAssetBundle method. Any failure is logged
        /// as a warning and the original method still runs.
        /// </summary>
        private static void Prefix(object __instance, object[] __args) {
            try {
                if (__instance == null || __args == null || __args.Length == 0) return;
                string guid = __args[0] as string;
                if (string.IsNullOrEmpty(guid)) return;
                string caller = ModSourceResolver.FindCallerAssembly("SLMACore");
                // Content is tagged only when a calling assembly can be identified.
                if (string.IsNullOrEmpty(caller)) return;

                MethodInfo get = AccessTools.Method(__instance.GetType(), "GetAssetBundle");
                if (get == null) return;
                AssetBundle bundle = get.Invoke(__instance, new object[] { guid }) as AssetBundle;
                if (bundle == null) return;

                GameObject[] prefabs;
                try { prefabs = bundle.LoadAllAssets<GameObject>(); }
                catch { return; }

                int items = 0;
                for (int i = 0; i < prefabs.Length; i++) {
                    GameObject go = prefabs[i];
                    if (go == null) continue;
                    CharacterItem ci = go.GetComponent<CharacterItem>();
                    // A CharacterItem on the prefab root is preferred; otherwise the first one
                    // found among its children, inactive ones included, is used.
                    if (ci == null) ci = go.GetComponentInChildren<CharacterItem>(true);
                    if (ci != null) {
                        ModSourceResolver.RecordExplicitSource(ci, caller, null);
                        items++;
                    }
                    ProjectileEntity pe = go.GetComponent<ProjectileEntity>();
                    if (pe == null) pe = go.GetComponentInChildren<ProjectileEntity>(true);
                    if (pe != null) {
                        ModSourceResolver.RecordExplicitProjectileSource(pe, caller, null);
                        // The count covers both item and projectile records, so a single prefab
                        // can add 2.
                        items++;
                    }
                }

                // The summary line is logged once per caller, compared case-insensitively; the
                // verbose line below is logged on every call that tagged something.
                if (items > 0 && s_loggedCallers.Add(caller))
                    Plugin.LogInfo("[ModLabel] SLMABundleMod content source captured: " + caller + " -> " +
                        ModSourceResolver.DisplayNameForAssembly(caller) + " (" + items + " items this call, " +
                        ModSourceResolver.ExplicitSourceCount + " total)");
                if (Plugin.CfgVerbose != null && Plugin.CfgVerbose.Value && items > 0)
                    Plugin.LogInfo("[ModLabel] SLMABundleMod.LoadAssetBundle(" + guid + ") from " + caller + ": " + items + " CharacterItems");
            } catch (Exception e) { Plugin.LogWarn("[ModLabel] SLMABundleMod capture failed: " + e.Message); }
        }

        private static readonly HashSet<string> s_loggedCallers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
