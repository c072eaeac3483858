/*
 * Adds a collapsible "Equipped Mods" panel to the unit editor save screen that lists which mods
 * supplied the unit being saved. Refresh is the entry point: it builds the UI once through
 * EnsureBuilt, then CollectEquippedMods reads the editor manager's private equipment fields by
 * reflection. Each clothing item, ability, weapon, projectile, palette colour and the current unit
 * base is resolved to a mod label through ModSourceResolver and TeamColorPaletteHook. The labels
 * are de-duplicated case-insensitively, sorted, and written into the body text. Clicking the
 * header flips m_open and calls Refresh again, which resizes the panel to fit the text.
 */
using System;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS.GameMode;
using Landfall.TABS;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace ModSourceLabel {
    internal sealed class SaveScreenModSummary : MonoBehaviour {
        /// <summary>
        /// Height of the clickable header row; the collapsed panel is exactly this tall, and the
        /// body is laid out below it.
        /// </summary>
        private const float HeaderHeight = 30f;
        /// <summary>
        /// Vertical space left between the bottom of the save button and the top of the panel.
        /// </summary>
        private const float Gap = 8f;

        private UnitEditorSaveScreen m_page;
        private RectTransform m_root;
        private RectTransform m_bodyRect;
        private TextMeshProUGUI m_headerLabel;
        private TextMeshProUGUI m_bodyLabel;
        private GameObject m_body;
        private Button m_headerButton;
        private TMP_FontAsset m_font;
        /// <summary>
        /// Whether the body is expanded; it is set once on the first non-empty refresh and
        /// afterwards changed only by Toggle.
        /// </summary>
        private bool m_open;
        /// <summary>
        /// Makes the automatic open-or-collapsed choice happen only once, so a later refresh never
        /// undoes a header click.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// The body text that was last written to the label; the label is reassigned only when the
        /// new text differs.
        /// </summary>
        private string m_lastBody;
        /// <summary>
        /// These two flags limit the "nothing equipped" and "panel shown" log lines to one of each
        /// for this component.
        /// </summary>
        private bool m_loggedEmpty;
        private bool m_loggedShown;

        /// <summary>
        /// Maps a flat palette colour index to the mod that added it; CollectEquippedMods rebuilds
        /// it on every pass, before any wrapper is resolved.
        /// </summary>
        private Dictionary<int, string> m_paletteSources = new Dictionary<int, string>();

        /// <summary>
        /// Appearance copied from an existing screen Image so the panel matches it; a default
        /// instance has Valid false, which makes ApplyBackground use fixed dark colours.
        /// </summary>
        private struct BackgroundSkin {
            internal bool Valid;
            internal Sprite Sprite;
            internal Image.Type Type;
            internal Material Material;
            internal Color Color;
            internal float PixelsPerUnitMultiplier;
        }

        /// <summary>
        /// Rebuilds the panel's contents from the current equipment; any exception is logged and
        /// leaves the panel as it was.
        /// </summary>
        internal void Refresh() {
            try {
                if (m_page == null) m_page = GetComponent<UnitEditorSaveScreen>();
                // Building happens before the empty check, so the panel exists even when it is
                // hidden for having no mods.
                EnsureBuilt();

                List<string> names = CollectEquippedMods();
                if (names.Count == 0) {
                    if (m_root != null) m_root.gameObject.SetActive(false);
                    if (!m_loggedEmpty) {
                        m_loggedEmpty = true;
                        Plugin.LogInfo("[ModLabel] save summary: no modded equipped items");
                    }
                    return;
                }
                // Reached only when labels exist but the panel could not be built; in that case
                // nothing can be shown.
                if (m_root == null) return;

                m_root.gameObject.SetActive(true);
                if (!m_loggedShown) {
                    m_loggedShown = true;
                    Plugin.LogInfo("[ModLabel] save summary shown: " + names.Count + " mods");
                }
                if (!m_initialized) {
                    m_initialized = true;
                    // Lists of up to six mods start expanded; for example, seven labels start with
                    // the panel collapsed.
                    m_open = names.Count <= 6;
                }

                List<string> prereqs = ModSourceResolver.GetPrerequisites(names);
                string body = string.Join(" · ", names.ToArray());
                // Prerequisites go on a second line, and its prefix follows the game language; for
                // example, names [A, B] with prereq [C] in English give "A · B\nRequires: C".
                if (prereqs.Count > 0) body += "\n" + (IsChineseLanguage() ? "前置：" : "Requires: ") + string.Join(" · ", prereqs.ToArray());
                if (body != m_lastBody) {
                    m_lastBody = body;
                    if (m_bodyLabel != null) m_bodyLabel.text = body;
                }
                if (m_headerLabel != null) {
                    string title = IsChineseLanguage() ? "已装备模组" : "Equipped Mods";
                    // The header is rewritten on every pass so the count, language and arrow stay
                    // current; three labels with the panel open give "Equipped Mods (3) ▼".
                    m_headerLabel.text = title + " (" + names.Count + ") " + (m_open ? "▼" : "▶");
                }
                // This must run after the body text is assigned, because it measures that text to
                // size the panel.
                UpdateExpandedState();
            } catch (Exception e) {
                Plugin.LogError("[ModLabel] save screen summary refresh failed: " + e);
            }
        }

        /// <summary>
        /// The body text as the last refresh built it, while the panel is shown; null otherwise.
        /// </summary>
        internal string ShownText {
            get { return m_root != null && m_root.gameObject.activeSelf ? m_lastBody : null; }
        }

        /// <summary>
        /// Reads the localizer's private static m_locale by reflection and treats only "LANG_CH" as
        /// Chinese; a missing field, a null value or any exception means English.
        /// </summary>
        internal static bool IsChineseLanguage() {
            try {
                FieldInfo fi = AccessTools.Field(typeof(Localizer), "m_locale");
                object v = fi != null ? fi.GetValue(null) : null;
                return v != null && v.ToString() == "LANG_CH";
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the sorted, case-insensitively unique mod labels for everything equipped; it
        /// returns an empty list when the manager can't be reached.
        /// </summary>
        private List<string> CollectEquippedMods() {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            UnitEditorManager manager = GetManager();
            if (manager == null) return result;

            // The palette map must exist before the wrappers are processed, because AddWrapper's
            // palette lookups read it.
            m_paletteSources = BuildPaletteSourceMap(manager.UnitEditorColorPalette);
            AddWrapperList(manager, "equipedClothes", result, seen);
            AddWrapperList(manager, "equipedAbilities", result, seen);
            AddWrapper(manager.RightHandedWeapon, result, seen);
            AddWrapper(manager.LeftHandedWeapon, result, seen);
            AddCurrentBase(manager, result, seen);
            // Sorting ignores case; when two labels differ only in case, the spelling added first
            // is the one kept.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// The save screen keeps its editor manager in the private UCManager field; it is read
        /// afresh on each call and is null when the field or page is missing.
        /// </summary>
        private UnitEditorManager GetManager() {
            if (m_page == null) return null;
            try {
                FieldInfo fi = AccessTools.Field(typeof(UnitEditorSaveScreen), "UCManager");
                return fi != null ? fi.GetValue(m_page) as UnitEditorManager : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Adds the mod behind the selected unit base; the index comes from the private
        /// currentUnitBase field, or 0 if that field is absent.
        /// </summary>
        private void AddCurrentBase(UnitEditorManager manager, List<string> result, HashSet<string> seen) {
            try {
                if (manager.UnitBases == null || manager.UnitBases.Length == 0) return;
                FieldInfo indexField = AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase");
                int index = indexField != null ? (int)indexField.GetValue(manager) : 0;
                // An out-of-range index adds nothing instead of failing.
                if (index < 0 || index >= manager.UnitBases.Length) return;
                UnitEditorManager.UnitBaseWrapper wrapper = manager.UnitBases[index];
                if (wrapper == null || wrapper.UnitBaseBlueprint == null) return;

                string ignored;
                string label = ModSourceResolver.ResolveBlueprintSource(wrapper.UnitBaseBlueprint, out ignored);
                if (!string.IsNullOrEmpty(label) && seen.Add(label)) result.Add(label);
            } catch {
            }
        }

        /// <summary>
        /// Reads a private list field by name and passes each element to AddWrapper; elements that
        /// are not EquipedWrapper become null and are skipped there.
        /// </summary>
        private void AddWrapperList(UnitEditorManager manager, string fieldName, List<string> result, HashSet<string> seen) {
            try {
                FieldInfo fi = AccessTools.Field(typeof(UnitEditorManager), fieldName);
                IEnumerable enumerable = fi != null ? fi.GetValue(manager) as IEnumerable : null;
                if (enumerable == null) return;
                foreach (object o in enumerable) {
                    AddWrapper(o as UnitEditorManager.EquipedWrapper, result, seen);
                }
            } catch {
            }
        }

        /// <summary>
        /// Adds the labels for one equipped prop, then its projectile if it is a weapon, then its
        /// palette colours; an exception stops the rest, but labels already added stay.
        /// </summary>
        private void AddWrapper(UnitEditorManager.EquipedWrapper wrapper, List<string> result, HashSet<string> seen) {
            if (wrapper == null) return;
            try {
                CharacterItem prop = wrapper.prop;
                if (prop == null) return;
                string label;
                string ignored;
                ModSourceResolver.Resolve(prop, out label, out ignored);
                if (!string.IsNullOrEmpty(label) && seen.Add(label)) result.Add(label);

                UnitEditorManager.EquipedWeaponWrapper weaponWrapper = wrapper as UnitEditorManager.EquipedWeaponWrapper;
                // The projectile is looked up only for weapons whose own label resolved, so a
                // projectile's mod is never listed for an unlabelled weapon.
                if (weaponWrapper != null && !string.IsNullOrEmpty(label)) {
                    ProjectileEntity projectile = null;
                    UnitEditorManager manager = GetManager();
                    if (manager != null) {
                        try { projectile = manager.GetProjectile(weaponWrapper); } catch { }
                    }
                    // The manager's GetProjectile result is preferred; the wrapper's own
                    // projectile field is used when that call fails or returns null.
                    if (projectile == null) projectile = weaponWrapper.projectile;
                    string projectileLabel = ModSourceResolver.ResolveProjectileSource(projectile, out ignored);
                    if (!string.IsNullOrEmpty(projectileLabel) && seen.Add(projectileLabel)) result.Add(projectileLabel);
                }
                AddPaletteSources(wrapper.propData, result, seen);
            } catch {
            }
        }

        /// <summary>
        /// Each colour slot holds a palette index. Team-colour slots are resolved only through
        /// TeamColorPaletteHook and never fall back to the palette map; other slots look their
        /// index up in m_paletteSources.
        /// </summary>
        private void AddPaletteSources(PropItemData propData, List<string> result, HashSet<string> seen) {
            if (propData == null || propData.m_colors == null || m_paletteSources == null) return;
            for (int i = 0; i < propData.m_colors.Length; i++) {
                string label;
                if (propData.m_isTeamColor != null && i < propData.m_isTeamColor.Length && propData.m_isTeamColor[i]) {
                    string teamLabel;
                    if (TeamColorPaletteHook.TryGetSource(propData.m_colors[i], out teamLabel) && !string.IsNullOrEmpty(teamLabel) && seen.Add(teamLabel)) result.Add(teamLabel);
                    continue;
                }
                if (!m_paletteSources.TryGetValue(propData.m_colors[i], out label)) continue;
                if (!string.IsNullOrEmpty(label) && seen.Add(label)) result.Add(label);
            }
        }

        /// <summary>
        /// Gives every colour in a Colors-type category one flat index, in parent, category and
        /// colour order, whether or not it has a source. This keeps the numbering aligned with the
        /// props' stored indices. For example, a first parent with 4 plain colours takes indices
        /// 0–3 with no entries, and a following "MorePalette" category of 2 colours maps 4 and 5.
        /// </summary>
        private static Dictionary<int, string> BuildPaletteSourceMap(UnitEditorColorPalette palette) {
            Dictionary<int, string> map = new Dictionary<int, string>();
            if (palette == null) return map;
            try {
                UnitEditorColorPalette.ParentCatagories[] parents = palette.ColorPaletteParentCatagories;
                if (parents == null) return map;
                int index = 0;
                for (int p = 0; p < parents.Length; p++) {
                    UnitEditorColorPalette.ParentCatagories parent = parents[p];
                    if (parent.colorPaletteCatagories == null) continue;
                    for (int c = 0; c < parent.colorPaletteCatagories.Length; c++) {
                        UnitEditorColorPalette.ColorPaletteCatagory category = parent.colorPaletteCatagories[c];
                        // Categories that are not colour lists are skipped without moving the
                        // index forward.
                        if (category.Cataogry != UnitEditorColorPalette.ColorPaletteCatagory.CatagoryType.Colors) continue;
                        int count = category.Colors != null ? category.Colors.Length : 0;
                        for (int j = 0; j < count; j++) {
                            string source = PaletteSourceFor(parent.name, category.name);
                            if (!string.IsNullOrEmpty(source)) map[index] = source;
                            index++;
                        }
                    }
                }
            } catch {
            }
            return map;
        }

        /// <summary>
        /// Matches case-insensitive substrings of "parent|category". The MorePalette spellings are
        /// checked first, so a name that matches both groups is labelled MorePalette; a name that
        /// matches neither gives null.
        /// </summary>
        private static string PaletteSourceFor(string parentName, string categoryName) {
            string combined = (parentName ?? string.Empty) + "|" + (categoryName ?? string.Empty);
            if (combined.IndexOf("MorePallete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("MorePalette", StringComparison.OrdinalIgnoreCase) >= 0) return "MorePalette";
            if (combined.IndexOf("BasicColor-more", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("SpecialColors", StringComparison.OrdinalIgnoreCase) >= 0) return "ColorFulUC";
            return null;
        }

        /// <summary>
        /// Creates the panel only once, with m_root acting as the guard. It is placed as a sibling
        /// of the save button so it shares that button's coordinate space.
        /// </summary>
        private void EnsureBuilt() {
            if (m_root != null) return;

            Button saveButton = null;
            try {
                FieldInfo fi = AccessTools.Field(typeof(UnitEditorSaveScreen), "saveButton");
                saveButton = fi != null ? fi.GetValue(m_page) as Button : null;
            } catch {
            }

            RectTransform saveRect = saveButton != null ? saveButton.transform as RectTransform : null;
            // When the save button is unavailable, the panel is parented to this component's own
            // transform.
            Transform parent = saveRect != null && saveRect.parent != null ? saveRect.parent : transform;

            GameObject rootObject = new GameObject("EquippedModSummary", typeof(RectTransform));
            m_root = (RectTransform)rootObject.transform;
            m_root.SetParent(parent, false);
            m_root.SetAsLastSibling();
            m_root.localScale = Vector3.one;
            m_root.localRotation = Quaternion.identity;

            if (saveRect != null) {
                m_root.anchorMin = saveRect.anchorMin;
                m_root.anchorMax = saveRect.anchorMax;
                // A top pivot makes the panel grow downward from below the button as the body
                // expands. For example, a button at y −100 and 40 tall puts the panel top at −148.
                m_root.pivot = new Vector2(0.5f, 1f);
                // A width of 20 or less is treated as not yet laid out, and 420 is used instead.
                float width = saveRect.rect.width > 20f ? saveRect.rect.width : 420f;
                m_root.sizeDelta = new Vector2(width, HeaderHeight);
                m_root.anchoredPosition = new Vector2(saveRect.anchoredPosition.x,
                    saveRect.anchoredPosition.y - saveRect.rect.height - Gap);
            } else {
                m_root.anchorMin = new Vector2(0.5f, 0f);
                m_root.anchorMax = new Vector2(0.5f, 0f);
                // Without a save button, the panel is pinned 60 units above the bottom centre and
                // grows upward from there.
                m_root.pivot = new Vector2(0.5f, 0f);
                m_root.sizeDelta = new Vector2(420f, HeaderHeight);
                m_root.anchoredPosition = new Vector2(0f, 60f);
            }
            
            LayoutElement pin = rootObject.AddComponent<LayoutElement>();
            // This keeps any layout group on the parent from moving or resizing the panel.
            pin.ignoreLayout = true;

            m_font = FindFont(saveButton);
            BackgroundSkin skin = CaptureBackgroundSkin(saveButton);

            GameObject headerObject = new GameObject("Header", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform headerRect = (RectTransform)headerObject.transform;
            headerRect.SetParent(m_root, false);
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, HeaderHeight);
            headerRect.anchoredPosition = Vector2.zero;

            Image headerImage = headerObject.GetComponent<Image>();
            ApplyBackground(headerImage, skin, true);

            m_headerButton = headerObject.GetComponent<Button>();
            m_headerButton.targetGraphic = headerImage;
            m_headerButton.onClick.AddListener(Toggle);
            // The save button's colour block is copied so other settings, such as fade duration,
            // carry over, and then the tints are replaced. A white normal colour leaves the header
            // image's own colour unchanged.
            ColorBlock colors = saveButton != null ? saveButton.colors : ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.92f);
            colors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.selectedColor = Color.white;
            m_headerButton.colors = colors;
            m_headerButton.transition = Selectable.Transition.ColorTint;

            m_headerLabel = CreateText(headerObject.transform, "HeaderLabel", TextAlignmentOptions.Center, 16f);
            m_headerLabel.color = new Color(0.94f, 0.95f, 0.98f, 1f);
            // Clicks pass through the label to the header image, which is the button's target
            // graphic.
            m_headerLabel.raycastTarget = false;

            GameObject bodyObject = new GameObject("Body", typeof(RectTransform), typeof(Image));
            m_bodyRect = (RectTransform)bodyObject.transform;
            m_bodyRect.SetParent(m_root, false);
            m_bodyRect.anchorMin = new Vector2(0f, 0f);
            m_bodyRect.anchorMax = new Vector2(1f, 1f);
            m_bodyRect.pivot = new Vector2(0.5f, 1f);
            m_bodyRect.offsetMin = new Vector2(0f, 0f);
            // The body fills the space below the header; UpdateExpandedState later widens this gap
            // to HeaderHeight + 3.
            m_bodyRect.offsetMax = new Vector2(0f, -HeaderHeight);
            ApplyBackground(bodyObject.GetComponent<Image>(), skin, false);

            m_bodyLabel = CreateText(bodyObject.transform, "BodyLabel", TextAlignmentOptions.TopLeft, 13f);
            m_bodyLabel.color = new Color(0.80f, 0.84f, 0.92f, 1f);
            m_bodyLabel.enableWordWrapping = true;
            // These settings replace CreateText's defaults: the body text may overflow its rect
            // and has wider padding.
            m_bodyLabel.overflowMode = TextOverflowModes.Overflow;
            m_bodyLabel.raycastTarget = false;
            RectTransform textRect = m_bodyLabel.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10f, 6f);
            textRect.offsetMax = new Vector2(-10f, -4f);
            m_body = bodyObject;
        }

        /// <summary>
        /// Shows or hides the body and resizes the root to match. The body is forced to refresh its
        /// mesh first, so preferredHeight reflects text that was just assigned.
        /// </summary>
        private void UpdateExpandedState() {
            if (m_body == null || m_bodyLabel == null || m_bodyRect == null) return;
            m_body.SetActive(m_open);
            if (!m_open) {
                if (m_root != null) m_root.sizeDelta = new Vector2(m_root.sizeDelta.x, HeaderHeight);
                return;
            }
            m_bodyLabel.ForceMeshUpdate(false, false);
            // The body height is clamped between 30 and 150. Preferred heights of 40 and 10 give
            // 54 and 30, so the root becomes 87 or 63 tall.
            float textHeight = Mathf.Clamp(m_bodyLabel.preferredHeight + 14f, HeaderHeight, 150f);
            if (m_root != null) m_root.sizeDelta = new Vector2(m_root.sizeDelta.x, HeaderHeight + textHeight + 3f);
            m_bodyRect.offsetMax = new Vector2(0f, -(HeaderHeight + 3f));
        }

        /// <summary>
        /// Header click handler; Refresh re-collects the mods and applies the new open state.
        /// </summary>
        private void Toggle() {
            m_open = !m_open;
            Refresh();
        }

        /// <summary>
        /// Creates a text child stretched over its parent with 8/2 insets. It uses the captured
        /// font and that font's material so it renders like the save button's text.
        /// </summary>
        private TextMeshProUGUI CreateText(Transform parent, string name, TextAlignmentOptions alignment, float size) {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = new Vector2(8f, 2f);
            rect.offsetMax = new Vector2(-8f, -2f);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.font = m_font;
            if (m_font != null) text.fontSharedMaterial = m_font.material;
            text.fontSize = size;
            text.alignment = alignment;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Truncate;
            return text;
        }

        /// <summary>
        /// Chooses the source of the panel's appearance in this order: the description field's
        /// largest sprite image, then the save button's target graphic, then its own Image, then
        /// any child Image, including inactive ones.
        /// </summary>
        private BackgroundSkin CaptureBackgroundSkin(Button saveButton) {
            BackgroundSkin result = new BackgroundSkin();
            Image source = FindDescriptionBackground();
            if (source == null && saveButton != null) {
                source = saveButton.targetGraphic as Image;
                if (source == null) source = saveButton.GetComponent<Image>();
                if (source == null) source = saveButton.GetComponentInChildren<Image>(true);
            }
            if (source == null) return result;
            result.Valid = true;
            result.Sprite = source.sprite;
            result.Type = source.type;
            result.Material = source.material;
            result.Color = source.color;
            result.PixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            return result;
        }

        /// <summary>
        /// Returns the largest-area Image with a sprite under UnitDescriptionField. Images with
        /// zero area are never chosen, because the starting best area is 0.
        /// </summary>
        private Image FindDescriptionBackground() {
            try {
                FieldInfo fi = AccessTools.Field(typeof(UnitEditorSaveScreen), "UnitDescriptionField");
                Component field = fi != null ? fi.GetValue(m_page) as Component : null;
                if (field == null) return null;
                Image best = null;
                float bestArea = 0f;
                Image[] images = field.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++) {
                    Image candidate = images[i];
                    if (candidate == null || candidate.sprite == null) continue;
                    RectTransform rect = candidate.rectTransform;
                    float area = rect.rect.width * rect.rect.height;
                    if (area > bestArea) {
                        bestArea = area;
                        best = candidate;
                    }
                }
                return best;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Applies a captured skin at 0.98 alpha, lightened 6% toward white for the header or
        /// darkened 16% toward black for the body. For example, a grey of 0.5 becomes 0.53 for the
        /// header and 0.42 for the body.
        /// </summary>
        private static void ApplyBackground(Image target, BackgroundSkin skin, bool header) {
            if (target == null) return;
            if (skin.Valid) {
                target.sprite = skin.Sprite;
                target.type = skin.Type;
                target.material = skin.Material;
                target.pixelsPerUnitMultiplier = skin.PixelsPerUnitMultiplier;
                Color color = skin.Color;
                color.a = 0.98f;
                if (header) color = Color.Lerp(color, Color.white, 0.06f);
                else color = Color.Lerp(color, Color.black, 0.16f);
                target.color = color;
                return;
            }

            target.color = header
                ? new Color(0.13f, 0.13f, 0.17f, 0.98f)
                : new Color(0.07f, 0.07f, 0.09f, 0.98f);
        }

        /// <summary>
        /// Uses the save button's TextMeshPro font when one is found, otherwise TextMeshPro's
        /// default font asset.
        /// </summary>
        private static TMP_FontAsset FindFont(Button saveButton) {
            if (saveButton != null) {
                TextMeshProUGUI saveText = saveButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (saveText != null && saveText.font != null) return saveText.font;
            }
            return TMP_Settings.defaultFontAsset;
        }
    }
}
