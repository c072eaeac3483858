// Stand-in for the AbilityCreator add-on (assembly IDK): its plug-in class Main, which files
// abilities in the game's content database and creates new ones carrying its own component.
using System.Runtime.CompilerServices;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace IDK
{
    [BepInPlugin("IDK.AbilityCreator", "AbilityCreator", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddAbility(CharacterItem ability)
        {
            ability.itemType = CharacterItem.ItemType.Ability;
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddItem(ability.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CreateAbility(string name)
        {
            CharacterItem ability = CharacterItem.Create(name, CharacterItem.ItemType.Ability);
            ability.gameObject.AddComponent<CustomAbility>().abilityName = name;
            return ability.gameObject;
        }
    }

    /// <summary>The ability creator's own part of every ability it creates.</summary>
    public class CustomAbility : MonoBehaviour
    {
        public string abilityName;
    }
}
