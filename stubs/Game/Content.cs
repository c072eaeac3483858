// Stand-in for the game's content: items, projectiles, unit bases, the colour palette, the
// locale and the content database, built in code with a few vanilla entries.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    public class DatabaseEntity
    {
        public string Name;
        public Guid GUID = Guid.NewGuid();
    }

    public class CharacterItem : MonoBehaviour
    {
        public enum ItemType { Prop, Weapon, Ability }

        public string DisplayName;
        public DatabaseEntity Entity;
        public ItemType itemType;
        private bool m_showInEditor = true;

        public bool ShowInEditor { get { return m_showInEditor; } }

        /// <summary>A new object named name carrying an item of the given type.</summary>
        public static CharacterItem Create(string name, ItemType type, bool showInEditor = true)
        {
            CharacterItem item = new GameObject(name).AddComponent<CharacterItem>();
            item.DisplayName = name;
            item.Entity = new DatabaseEntity { Name = name };
            item.itemType = type;
            item.m_showInEditor = showInEditor;
            return item;
        }
    }

    public class ProjectileEntity : MonoBehaviour
    {
        public string DisplayName;
        public DatabaseEntity Entity;

        public static ProjectileEntity Create(string name)
        {
            ProjectileEntity projectile = new GameObject(name).AddComponent<ProjectileEntity>();
            projectile.DisplayName = name;
            projectile.Entity = new DatabaseEntity { Name = name };
            return projectile;
        }
    }

    /// <summary>The weapon part that fires a projectile.</summary>
    public class RangeWeapon : MonoBehaviour
    {
        public GameObject ObjectToSpawn;
    }

    public class UnitBlueprint : ScriptableObject
    {
        public GameObject UnitBase;
        public DatabaseEntity Entity;

        public static UnitBlueprint Create(string name)
        {
            return new UnitBlueprint { name = name, UnitBase = new GameObject(name), Entity = new DatabaseEntity { Name = name } };
        }
    }

    public static class Localizer
    {
        public enum Language { LANG_EN, LANG_CH }

        private static Language m_locale;

        public static void SetLanguage(Language language) { m_locale = language; }
    }

    public class LocalizeText : MonoBehaviour
    {
        public string locaID;
    }

    /// <summary>Every item, weapon, ability and projectile by entity GUID, plus unit bases and the palette.</summary>
    public class LandfallContentDatabase
    {
        private readonly Dictionary<Guid, GameObject> m_weapons = new Dictionary<Guid, GameObject>();
        private readonly Dictionary<Guid, GameObject> m_characterProps = new Dictionary<Guid, GameObject>();
        private readonly Dictionary<Guid, GameObject> m_combatMoves = new Dictionary<Guid, GameObject>();
        private readonly Dictionary<Guid, GameObject> m_projectiles = new Dictionary<Guid, GameObject>();
        private readonly UnitEditorColorPalette m_palette = UnitEditorColorPalette.Create("Default", new[] { new Color(0.8f, 0.1f, 0.1f), new Color(0.1f, 0.2f, 0.8f) },
            new UnitEditorColorPalette.ParentCatagories { name = "Basic", colorPaletteCatagories = new[] { new UnitEditorColorPalette.ColorPaletteCatagory { name = "Colors", Colors = new[] { Color.white, Color.black, new Color(0.5f, 0.3f, 0.1f) } } } });

        public readonly List<UnitBlueprint> UnitBases = new List<UnitBlueprint>();

        public UnitEditorColorPalette GetUnitEditorColorPalette() { return m_palette; }

        /// <summary>Files a projectile or an item under its kind, keyed by its entity GUID.</summary>
        public GameObject AddItem(GameObject go)
        {
            CharacterItem item = go.GetComponent<CharacterItem>();
            if (item == null)
            {
                m_projectiles[go.GetComponent<ProjectileEntity>().Entity.GUID] = go;
                return go;
            }
            Dictionary<Guid, GameObject> dict = item.itemType == CharacterItem.ItemType.Weapon ? m_weapons
                : item.itemType == CharacterItem.ItemType.Ability ? m_combatMoves : m_characterProps;
            dict[item.Entity.GUID] = go;
            return go;
        }

        /// <summary>The items of a kind that the unit editor lists.</summary>
        public List<CharacterItem> GetEditorItems(CharacterItem.ItemType type)
        {
            var result = new List<CharacterItem>();
            foreach (GameObject go in (type == CharacterItem.ItemType.Weapon ? m_weapons : type == CharacterItem.ItemType.Ability ? m_combatMoves : m_characterProps).Values)
            {
                CharacterItem item = go.GetComponent<CharacterItem>();
                if (item.ShowInEditor) result.Add(item);
            }
            return result;
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase s_instance;

        public static ContentDatabase Instance() { return s_instance ?? (s_instance = new ContentDatabase()); }

        /// <summary>Null until LoadDatabase has run.</summary>
        public LandfallContentDatabase LandfallContentDatabase { get; private set; }

        /// <summary>Loads the vanilla content: a helmet, a bow with its arrow, a sword, an ability and a unit base.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadDatabase()
        {
            var db = new LandfallContentDatabase();
            db.AddItem(CharacterItem.Create("Viking Helmet", CharacterItem.ItemType.Prop).gameObject);
            ProjectileEntity arrow = ProjectileEntity.Create("Arrow");
            db.AddItem(arrow.gameObject);
            CharacterItem bow = CharacterItem.Create("Bow", CharacterItem.ItemType.Weapon);
            bow.gameObject.AddComponent<RangeWeapon>().ObjectToSpawn = arrow.gameObject;
            db.AddItem(bow.gameObject);
            db.AddItem(CharacterItem.Create("Sword", CharacterItem.ItemType.Weapon).gameObject);
            db.AddItem(CharacterItem.Create("Dodge", CharacterItem.ItemType.Ability).gameObject);
            db.UnitBases.Add(UnitBlueprint.Create("Humanoid"));
            LandfallContentDatabase = db;
        }
    }
}

public class UnitEditorColorPalette : ScriptableObject
{
    public class ParentCatagories
    {
        public string name;
        public ColorPaletteCatagory[] colorPaletteCatagories;
    }

    public class ColorPaletteCatagory
    {
        public enum CatagoryType { Colors, Materials }

        public string name;
        public CatagoryType Cataogry;
        public Color[] Colors;
    }

    public ParentCatagories[] ColorPaletteParentCatagories;
#pragma warning disable CS0414 // read and appended to by add-ons through reflection
    private Color[] m_teamColors;
#pragma warning restore CS0414

    public static UnitEditorColorPalette Create(string name, Color[] teamColors, params ParentCatagories[] parents)
    {
        return new UnitEditorColorPalette { name = name, m_teamColors = teamColors, ColorPaletteParentCatagories = parents };
    }
}
