// Stand-in for the TGCore add-on: its plug-in and TGAddons.AddItems, which files a mod's items and
// projectiles in the game's content database.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Landfall.TABS;

namespace TGCore
{
    [BepInPlugin("teamgrad.core", "TGCore", "1.0.0")]
    public class TGCorePlugin : BaseUnityPlugin { }

    public static class TGAddons
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddItems(IEnumerable<CharacterItem> items, IEnumerable<ProjectileEntity> projectiles)
        {
            LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            foreach (CharacterItem item in items ?? new CharacterItem[0]) db.AddItem(item.gameObject);
            foreach (ProjectileEntity projectile in projectiles ?? new ProjectileEntity[0]) db.AddItem(projectile.gameObject);
        }
    }
}
