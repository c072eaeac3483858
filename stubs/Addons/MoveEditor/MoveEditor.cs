// Stand-in for the MoveEditor add-on: reads moves into the game's content database and copies them.
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Move_Editor
{
    public class MoveEditor
    {
        /// <summary>Files the named move in the database as an ability.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReadMove(string name)
        {
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddItem(CharacterItem.Create(name, CharacterItem.ItemType.Ability).gameObject);
        }

        /// <summary>A new object copying the move, with the same database entity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject ReadMoveCanlog(CharacterItem move)
        {
            CharacterItem copy = CharacterItem.Create(move.name, CharacterItem.ItemType.Ability);
            copy.DisplayName = move.DisplayName;
            copy.Entity = move.Entity;
            return copy.gameObject;
        }
    }
}
