/*
 * Adds a Details button to active unit-editor save screens that show a mod summary, and makes a
 * click copy that summary into the unit's description. Install attaches DescButtonBehaviour to the
 * owner's GameObject; only the first call with a non-null owner does so. From then on Update scans
 * every frame for save screens that are active and have summary text. It finds the screen's
 * non-public description field by reflection and puts one button in that field's parent. The
 * button's object name marks it, so later frames see it and add no second one. A click reads the
 * description through the screen's own getter and writes the result back with its setter.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSourceLabel
{
    /// <summary>
    /// Small helper used by Plugin to install the Details-button behaviour once.
    /// </summary>
    internal static class DescButtonInstaller
    {
        /// <summary>
        /// Set before AddComponent runs, so a failed attach is logged once and never tried again.
        /// </summary>
        private static bool s_installed;

        internal static void Install(MonoBehaviour owner)
        {
            if (s_installed) return;
            // A null owner returns before the flag is set, so a later call with a real owner can
            // still install.
            if (owner == null) return;
            s_installed = true;

            try
            {
                // The behaviour sits on the owner's object, so Unity calls its Update only while
                // that object is active and the component is enabled.
                owner.gameObject.AddComponent(typeof(DescButtonBehaviour));
                Log("installer attached");
            }
            catch (Exception ex)
            {
                Log("install failed: " + ex);
            }
        }

        internal static void Log(string message)
        {
            // Any exception from logging is swallowed, so Log is safe to call inside the catch
            // blocks of this file.
            try { UnityEngine.Debug.Log("[DescBtn] " + message); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The Details button: each frame, an open save screen that shows a mod summary gets one
    /// button beside its unit description field. A click appends the summary to the description.
    /// </summary>
    internal sealed class DescButtonBehaviour : MonoBehaviour
    {
        /// <summary>
        /// HasButton looks for this exact name, so it is the only marker of an existing button.
        /// </summary>
        private const string ButtonObjectName = "ModSummaryDetailsButton";
        /// <summary>
        /// The cache is static and shared by all instances. If the lookup finds nothing, it stays
        /// null and the lookup runs again on the next frame.
        /// </summary>
        private static FieldInfo s_descriptionField;
        private bool m_loggedFailure;

        private void Update()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, which is
                // why screens that are not active in the hierarchy are skipped.
                foreach (UnitEditorSaveScreen screen in Resources.FindObjectsOfTypeAll<UnitEditorSaveScreen>())
                {
                    if (screen == null || !screen.gameObject.activeInHierarchy) continue;
                    SaveScreenModSummary summary = screen.GetComponent<SaveScreenModSummary>();
                    // A screen gets a button only while its summary has text. AppendSummary checks
                    // the text again when the button is clicked.
                    if (summary == null || string.IsNullOrEmpty(summary.ShownText)) continue;
                    // UnitDescriptionField is not public, so it is read as the summary reads it.
                    if (s_descriptionField == null) s_descriptionField = AccessTools.Field(typeof(UnitEditorSaveScreen), "UnitDescriptionField");
                    Component field = s_descriptionField != null ? s_descriptionField.GetValue(screen) as Component : null;
                    RectTransform fieldRect = field != null ? field.transform as RectTransform : null;
                    // The check is on the field's parent, where AddButton places the button, so
                    // each parent gets one button no matter how many frames pass.
                    if (fieldRect == null || fieldRect.parent == null || HasButton(fieldRect.parent)) continue;
                    AddButton(screen, summary, fieldRect);
                }
            }
            catch (Exception ex)
            {
                // Logged once, so a failure every frame does not flood the log.
                if (m_loggedFailure) return;
                m_loggedFailure = true;
                DescButtonInstaller.Log("update failed: " + ex);
            }
        }

        /// <summary>
        /// Only direct children are searched, and the name must match exactly.
        /// </summary>
        private static bool HasButton(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                if (parent.GetChild(i).name == ButtonObjectName) return true;
            }
            return false;
        }

        /// <summary>
        /// The button sits right of the field, level with its top edge, in the field's parent.
        /// </summary>
        private static void AddButton(UnitEditorSaveScreen screen, SaveScreenModSummary summary, RectTransform fieldRect)
        {
            GameObject go = new GameObject(ButtonObjectName, typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = (RectTransform)go.transform;
            // Passing false keeps the local layout values instead of preserving the world
            // position.
            rect.SetParent(fieldRect.parent, false);
            // The button copies the field's anchors, so both anchoredPositions are measured from
            // the same reference point.
            rect.anchorMin = fieldRect.anchorMin;
            rect.anchorMax = fieldRect.anchorMax;
            // With a top-left pivot, the position computed below is the button's top-left corner.
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(90f, 30f);
            Rect field = fieldRect.rect;
            // The field's right edge plus an 8-unit gap. For example, anchoredPosition (100, -50)
            // and rect x -150, width 300, y -20, height 40 give x = 100 - 150 + 300 + 8 = 258 and
            // y = -50 - 20 + 40 = -30, which is the field's top edge.
            rect.anchoredPosition = new Vector2(fieldRect.anchoredPosition.x + field.x + field.width + 8f,
                fieldRect.anchoredPosition.y + field.y + field.height);

            Image image = go.GetComponent<Image>();
            image.color = new Color(0.13f, 0.13f, 0.17f, 0.98f);
            Button button = go.GetComponent<Button>();
            // Without a target graphic the Button has nothing to tint on hover or press.
            button.targetGraphic = image;
            // The listener keeps this screen and summary, so a click always acts on the screen the
            // button was made for.
            button.onClick.AddListener(() => AppendSummary(screen, summary));

            GameObject textObject = new GameObject("Text", typeof(RectTransform));
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rect, false);
            // Anchoring at zero and one with a zero sizeDelta stretches the text over the whole
            // button.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.sizeDelta = Vector2.zero;
            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            // A new TextMeshProUGUI has no font, so the default font asset from the TextMeshPro
            // settings is used.
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = 14f;
            text.alignment = TextAlignmentOptions.Center;
            // Turned off so the click lands on the button's Image and not on the text.
            text.raycastTarget = false;
            text.text = SaveScreenModSummary.IsChineseLanguage() ? "详情" : "Details";
            DescButtonInstaller.Log("Details button added");
        }

        /// <summary>
        /// Appends the summary on a new line, unless the description already holds it.
        /// </summary>
        private static void AppendSummary(UnitEditorSaveScreen screen, SaveScreenModSummary summary)
        {
            try
            {
                string text = summary.ShownText;
                if (string.IsNullOrEmpty(text)) return;
                // A null description is treated as empty.
                string description = screen.GetUnitDescrption() ?? string.Empty;
                // string.Contains compares ordinally, so only an exact, case-sensitive copy of the
                // summary counts as already present. Repeated clicks add the summary only once.
                if (description.Contains(text))
                {
                    DescButtonInstaller.Log("description already lists the mods");
                    return;
                }
                // For example, "My unit" with summary "Mods: A" becomes "My unit\nMods: A". An
                // empty description becomes just "Mods: A".
                screen.SetDescription(description.Length == 0 ? text : description + "\n" + text);
                DescButtonInstaller.Log("mods appended to the unit description");
            }
            catch (Exception ex)
            {
                DescButtonInstaller.Log("append failed: " + ex);
            }
        }
    }
}
