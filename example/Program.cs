// The start: a stand-in for the game and its player. It starts the loader on ./BepInEx (or the
// folder given), loads the content database, opens the unit editor with everything the database
// offers equipped, opens each equipped page and the save screen, prints what they show, clicks the
// save screen's buttons and runs the game for 46 more seconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        Chainloader.Start(Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx"));
        DM.ContentDatabase.Instance().LoadDatabase();
        FrameLoop.RunFrame(1f);

        UnitEditorGameMode editor = UnitEditorGameMode.Open();
        LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
        var equipped = new List<UnitEditorManager.EquipedWrapper>();
        IEnumerable<CharacterItem> items = db.GetEditorItems(CharacterItem.ItemType.Prop)
            .Concat(db.GetEditorItems(CharacterItem.ItemType.Ability))
            .Concat(db.GetEditorItems(CharacterItem.ItemType.Weapon).Take(2));
        foreach (CharacterItem item in items)
            equipped.Add(editor.Manager.Equip(item, new PropItemData { m_colors = new[] { 0 }, m_isTeamColor = new[] { false } }));
        FrameLoop.RunFrame(1f);

        foreach (UnitEditorManager.EquipedWrapper wrapper in equipped)
        {
            editor.EquippedPage.Setup(wrapper);
            List<string> texts = ActiveTexts(editor.EquippedPage.gameObject);
            Console.WriteLine("Equipped page: " + texts[0] + " | " + (texts.Count > 1 ? string.Join(" | ", texts.Skip(1)) : "-"));
        }

        editor.SaveScreen.Open();
        FrameLoop.RunFrame(1f);
        Console.WriteLine("Save screen: " + string.Join(" | ", ActiveTexts(editor.SaveScreen.gameObject)));
        foreach (Button button in editor.SaveScreen.GetComponentsInChildren<Button>())
        {
            if (button.name == "SaveButton") continue;
            Console.WriteLine("Click: " + button.name);
            button.onClick.Invoke();
        }
        FrameLoop.RunFrame(1f);
        Console.WriteLine("Save screen: " + string.Join(" | ", ActiveTexts(editor.SaveScreen.gameObject)));
        Console.WriteLine("Unit description: " + editor.SaveScreen.GetUnitDescrption());

        for (int second = 0; second < 46; second++) FrameLoop.RunFrame(1f);
        return 0;
    }

    private static List<string> ActiveTexts(GameObject page)
    {
        return page.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
    }
}
