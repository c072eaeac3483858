// Stand-in for the game's unit editor: the manager of the unit being built, the equipped-item
// page and the save screen, with their UI built in code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class PropItemData
    {
        public int[] m_colors;
        public bool[] m_isTeamColor;
    }

    public class UnitEditorManager : MonoBehaviour
    {
        public class EquipedWrapper
        {
            public CharacterItem prop;
            public PropItemData propData;
        }

        public class EquipedWeaponWrapper : EquipedWrapper
        {
            public ProjectileEntity projectile;
        }

        public class UnitBaseWrapper
        {
            public UnitBlueprint UnitBaseBlueprint;
        }

        public List<EquipedWrapper> equipedClothes = new List<EquipedWrapper>();
        public List<EquipedWrapper> equipedAbilities = new List<EquipedWrapper>();
        public EquipedWeaponWrapper RightHandedWeapon;
        public EquipedWeaponWrapper LeftHandedWeapon;
        public UnitBaseWrapper[] UnitBases;
        public UnitEditorColorPalette UnitEditorColorPalette;
        private int currentUnitBase;

        /// <summary>Offers the database's unit bases, starting with the given one, and its palette.</summary>
        public void Open(int unitBase)
        {
            LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            UnitBases = db.UnitBases.ConvertAll(b => new UnitBaseWrapper { UnitBaseBlueprint = b }).ToArray();
            UnitEditorColorPalette = db.GetUnitEditorColorPalette();
            currentUnitBase = unitBase;
        }

        /// <summary>Puts the item on the unit: a weapon in the free hand, right first.</summary>
        public EquipedWrapper Equip(CharacterItem item, PropItemData propData)
        {
            if (item.itemType != CharacterItem.ItemType.Weapon)
            {
                var wrapper = new EquipedWrapper { prop = item, propData = propData };
                (item.itemType == CharacterItem.ItemType.Ability ? equipedAbilities : equipedClothes).Add(wrapper);
                return wrapper;
            }
            var weapon = new EquipedWeaponWrapper { prop = item, propData = propData };
            weapon.projectile = GetProjectile(weapon);
            if (RightHandedWeapon == null) RightHandedWeapon = weapon;
            else LeftHandedWeapon = weapon;
            return weapon;
        }

        public ProjectileEntity GetProjectile(EquipedWeaponWrapper weapon)
        {
            RangeWeapon range = weapon.prop.GetComponent<RangeWeapon>();
            return range != null && range.ObjectToSpawn != null ? range.ObjectToSpawn.GetComponent<ProjectileEntity>() : null;
        }
    }

    /// <summary>The page showing one equipped item.</summary>
    public class UnitEditorEquipedClothing : MonoBehaviour
    {
        private LocalizeText ItemName;

        private void Awake()
        {
            var nameObject = new GameObject("ItemName", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizeText));
            var rect = (RectTransform)nameObject.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, 40f);
            rect.anchoredPosition = new Vector2(0f, -20f);
            TextMeshProUGUI text = nameObject.GetComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = 30f;
            text.alignment = TextAlignmentOptions.Center;
            ItemName = nameObject.GetComponent<LocalizeText>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(UnitEditorManager.EquipedWrapper equiped)
        {
            gameObject.SetActive(true);
            ItemName.locaID = equiped.prop.Entity.Name;
            ItemName.GetComponent<TextMeshProUGUI>().text = equiped.prop.DisplayName;
        }
    }

    /// <summary>The screen where the unit is named, described and saved.</summary>
    public class UnitEditorSaveScreen : MonoBehaviour
    {
        private UnitEditorManager UCManager;
        private Button saveButton;
        private TMP_InputField UnitDescriptionField;

        private void Awake()
        {
            var save = new GameObject("SaveButton", typeof(RectTransform), typeof(Image), typeof(Button));
            var saveRect = (RectTransform)save.transform;
            saveRect.SetParent(transform, false);
            saveRect.sizeDelta = new Vector2(300f, 50f);
            saveRect.anchoredPosition = new Vector2(0f, -200f);
            saveButton = save.GetComponent<Button>();
            saveButton.targetGraphic = save.GetComponent<Image>();
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(save.transform, false);
            label.GetComponent<TextMeshProUGUI>().text = "Save";
            label.GetComponent<TextMeshProUGUI>().font = TMP_Settings.defaultFontAsset;

            var field = new GameObject("UnitDescription", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            var fieldRect = (RectTransform)field.transform;
            fieldRect.SetParent(transform, false);
            fieldRect.sizeDelta = new Vector2(500f, 160f);
            fieldRect.anchoredPosition = new Vector2(0f, 0f);
            field.GetComponent<Image>().sprite = new Sprite { name = "InputFieldBackground" };
            UnitDescriptionField = field.GetComponent<TMP_InputField>();
            gameObject.SetActive(false);
        }

        public void SetManager(UnitEditorManager manager) { UCManager = manager; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            gameObject.SetActive(true);
            OnEnterSaveScreen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterSaveScreen()
        {
            saveButton.gameObject.SetActive(UCManager != null);
        }

        public string GetUnitDescrption() { return UnitDescriptionField.text; }

        public void SetDescription(string description) { UnitDescriptionField.text = description; }
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>Builds the unit editor scene in code: manager, equipped page and save screen.</summary>
    public class UnitEditorGameMode
    {
        public UnitEditorManager Manager;
        public UnitEditorEquipedClothing EquippedPage;
        public UnitEditorSaveScreen SaveScreen;

        public static UnitEditorGameMode Open()
        {
            var canvas = new GameObject("UnitEditorCanvas", typeof(RectTransform));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var mode = new UnitEditorGameMode { Manager = new GameObject("UnitEditorManager").AddComponent<UnitEditorManager>() };
            mode.Manager.Open(0);
            mode.EquippedPage = AddPage<UnitEditorEquipedClothing>(canvas, "EquipedClothingPage");
            mode.SaveScreen = AddPage<UnitEditorSaveScreen>(canvas, "SaveScreen");
            mode.SaveScreen.SetManager(mode.Manager);
            return mode;
        }

        private static T AddPage<T>(GameObject canvas, string name) where T : Component
        {
            var page = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)page.transform;
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return page.AddComponent<T>();
        }
    }
}
