// Stand-in for the content registration of the PropEditor and HeMoDingDingMod add-ons (built into
// each, in its own namespace): each method files a weapon, prop, ability, unit base or projectile
// in the game's content database and returns its object.
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

#if HEMO
namespace HeMoDingDingMod
#else
namespace PropEditor.物品添加类
#endif
{
    public static class 游戏内容工具
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject 注册武器(CharacterItem weapon) { return Add(weapon, CharacterItem.ItemType.Weapon); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject 注册道具(CharacterItem prop) { return Add(prop, CharacterItem.ItemType.Prop); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject 注册能力(CharacterItem ability) { return Add(ability, CharacterItem.ItemType.Ability); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject 注册单位Base(UnitBlueprint unitBase)
        {
            DM.ContentDatabase.Instance().LandfallContentDatabase.UnitBases.Add(unitBase);
            return unitBase.UnitBase;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject 注册投射物(ProjectileEntity projectile)
        {
            return DM.ContentDatabase.Instance().LandfallContentDatabase.AddItem(projectile.gameObject);
        }

        private static GameObject Add(CharacterItem item, CharacterItem.ItemType type)
        {
            item.itemType = type;
            return DM.ContentDatabase.Instance().LandfallContentDatabase.AddItem(item.gameObject);
        }
    }
}
