// Stand-in for the UFoxLib add-on (Terren-UFoxLib): its plug-in, the unit creator pass and team
// colour registration, and the list of unit bases its load path gives the unit editor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace UFoxLib
{
    [BepInPlugin("terren.ufoxlib", "UFoxLib", "1.0.0")]
    public class UFoxLibPlugin : BaseUnityPlugin { }

    /// <summary>The content a mod hands to AddUnitCreatorPass.</summary>
    public class UnitCreatorPack
    {
        public List<GameObject> m_props = new List<GameObject>();
        public List<GameObject> m_combatMoves = new List<GameObject>();
        public List<GameObject> m_weapons = new List<GameObject>();
        public List<GameObject> m_projectiles = new List<GameObject>();
    }

    public static class TerrenModUtilities
    {
        /// <summary>Files the pack's content in the database, then runs the mod's pass over the pack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddUnitCreatorPass(Action<UnitCreatorPack> pass, UnitCreatorPack pack)
        {
            LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            foreach (List<GameObject> list in new[] { pack.m_props, pack.m_combatMoves, pack.m_weapons, pack.m_projectiles })
            {
                foreach (GameObject go in list) db.AddItem(go);
            }
            if (pass != null) pass(pack);
        }

        /// <summary>Appends newdata's team colours to those of the game's default palette.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddTeamColorPalette(UnitEditorColorPalette newdata)
        {
            FieldInfo teamColors = typeof(UnitEditorColorPalette).GetField("m_teamColors", BindingFlags.Instance | BindingFlags.NonPublic);
            UnitEditorColorPalette palette = DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitEditorColorPalette();
            teamColors.SetValue(palette, ((Color[])teamColors.GetValue(palette)).Concat((Color[])teamColors.GetValue(newdata)).ToArray());
        }
    }
}

namespace UFoxLib.SecretManagement
{
    public static class ModSceneLoadManagerGlobal
    {
        public static List<UnitBlueprint> editorUnitBases = new List<UnitBlueprint>();

        /// <summary>UFoxLib's load path for a mod's unit bases, which the unit editor then offers.</summary>
        public static void LoadUnitBases(List<UnitBlueprint> unitBases)
        {
            editorUnitBases.AddRange(unitBases);
            DM.ContentDatabase.Instance().LandfallContentDatabase.UnitBases.AddRange(unitBases);
        }
    }
}
