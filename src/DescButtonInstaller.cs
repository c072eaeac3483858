using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModSourceLabel
{
    /// <summary>
    /// Small helper used by Plugin to install the Details-button behaviour once.
    /// </summary>
    internal static class DescButtonInstaller
    {
        /// <summary>
        /// Set before the attach attempt, so a failed AddComponent is not retried.
        /// </summary>
        private static bool s_installed;

        internal static void Install(MonoBehaviour owner)
        {
            if (s_installed) return;
            // A null owner returns without marking the installer as done, so a later call with an
            // owner can still install.
            if (owner == null) return;
            s_installed = true;

            try
            {
                owner.gameObject.AddComponent(typeof(DescButtonBehaviour));
                Log("installer attached");
            }
            catch (Exception ex)
            {
                Log("install failed: " + ex);
            }
        }

        /// <summary>
        /// Any exception thrown while logging is swallowed so it cannot break the caller.
        /// </summary>
        internal static void Log(string message)
        {
            try { UnityEngine.Debug.Log("[DescBtn] " + message); }
            catch (Exception) { }
        }
    }
}
