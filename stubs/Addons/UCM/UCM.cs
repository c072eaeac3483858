// Stand-in for the UCM add-on: its plug-in patches the game's database load with
// Maps.SetupResources.LoadDatabase, whose Prefix builds UCM's content and whose Postfix registers
// it in the database and flags UCM's editor-only item as shown in the unit editor.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;

namespace UCU
{
    [BepInPlugin("org.bepinex.plugins.UCM", "UCM", "1.0.0")]
    public class UCMPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("org.bepinex.plugins.UCM").Patch(AccessTools.Method(typeof(DM.ContentDatabase), "LoadDatabase"),
                prefix: new HarmonyMethod(typeof(Maps.SetupResources.LoadDatabase), "Prefix"),
                postfix: new HarmonyMethod(typeof(Maps.SetupResources.LoadDatabase), "Postfix"));
        }
    }

    public class Maps
    {
        public class SetupResources
        {
            public class LoadDatabase
            {
                private static CharacterItem[] s_content;

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Prefix()
                {
                    s_content = new[]
                    {
                        CharacterItem.Create("UCM Cape", CharacterItem.ItemType.Prop),
                        CharacterItem.Create("UCM Editor Banner", CharacterItem.ItemType.Prop, false),
                    };
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void Postfix()
                {
                    LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
                    foreach (CharacterItem item in s_content) db.AddItem(item.gameObject);
                    AccessTools.Field(typeof(CharacterItem), "m_showInEditor").SetValue(s_content[1], true);
                }
            }
        }
    }
}
