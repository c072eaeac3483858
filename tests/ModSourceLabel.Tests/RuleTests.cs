// The rules the features rest on: resolution order, display names, the label format, prerequisites,
// the caller lookup, the save screen summary and the equipped page label.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using TGCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Category = UnitEditorColorPalette.ColorPaletteCatagory;

namespace ModSourceLabel.Tests
{
    /// <summary>
    /// Each fact checks one rule of the plug-in; GameHost.Start runs before every fact because
    /// xUnit builds a new instance each time.
    /// </summary>
    public class RuleTests
    {
        public RuleTests() { GameHost.Start(); }

        /// <summary>
        /// Returns source and detail as one tuple so a single assert checks both.
        /// </summary>
        private static (string, string) Resolve(CharacterItem item)
        {
            ModSourceResolver.Resolve(item, out string source, out string detail);
            return (source, detail);
        }

        [Fact]
        public void Resolve_InstanceRegistrationBeatsGuidRegistrationBeatsTheCache()
        {
            CharacterItem item = GameHost.Item("Order Shield");
            CharacterItem copy = GameHost.Item("Order Shield Copy");
            // The copy shares the item's entity, yet starts with no source of its own.
            copy.Entity = item.Entity;
            Assert.Null(GameHost.Source(copy));

            ModSourceResolver.RecordExplicitSource(item, "ModA", "Mod A");
            // A record on the item reaches the copy through the shared entity and is tagged
            // registration-guid with the given GUID.
            Assert.Equal(("Mod A", "registration-guid:ModA"), Resolve(copy));
            ModSourceResolver.RecordExplicitSource(copy, "ModB", "Mod B");
            // A record on the copy itself then wins over the shared one and is tagged
            // registration.
            Assert.Equal(("Mod B", "registration:ModB"), Resolve(copy));
        }

        [Fact]
        public void Resolve_NamePrefixOnAnAncestorBeatsComponents()
        {
            // The part of an ancestor's name before the colon becomes the source, and the detail
            // keeps the full ancestor name.
            var armory = new GameObject("KnightWorks:Armory");
            CharacterItem item = GameHost.Item("Gauntlet", typeof(ModPart));
            item.transform.SetParent(armory.transform);
            // The ModPart component would otherwise credit this assembly, so the name prefix wins
            // over components.
            Assert.Equal(("KnightWorks", "name-prefix:KnightWorks:Armory"), Resolve(item));
        }

        [Fact]
        public void Resolve_AbilityCreatorComponentAndExampleMarker_TheMarkerOnlyWithIdkLoaded()
        {
            // The IDK.CustomAbility component credits IDK even beside a ModPart.
            Assert.Equal(("IDK", "tool-component:IDK"), Resolve(GameHost.Item("Tool Made", typeof(ModPart), typeof(IDK.CustomAbility))));
            // A name carrying the <size=8>Example marker credits IDK without any component.
            Assert.Equal(("IDK", "abilitycreator-example"), Resolve(GameHost.Item("Fireball<size=8>Example")));

            PluginInfo idk = Chainloader.PluginInfos["IDK.AbilityCreator"];
            // With the AbilityCreator plug-in unregistered the same marker is ignored; finally
            // puts the plug-in back for the other facts.
            Chainloader.PluginInfos.Remove("IDK.AbilityCreator");
            try { Assert.Null(GameHost.Source(GameHost.Item("Iceball<size=8>Example"))); }
            finally { Chainloader.PluginInfos["IDK.AbilityCreator"] = idk; }
        }

        [Fact]
        public void Resolve_PluginComponentsOutvoteMoreComponentsOfAnUnmappedAssembly()
        {
            // Two ModPart components against one PropEditorPlugin: PropEditor wins because its
            // assembly belongs to a loaded plug-in, and only its own count of one is reported.
            CharacterItem item = GameHost.Item("Mixed Armor", typeof(ModPart), typeof(ModPart), typeof(PropEditor.PropEditorPlugin));
            Assert.Equal(("PropEditor", "components:PropEditor x1"), Resolve(item));
        }

        [Fact]
        public void Resolve_TheLongestPluginAssemblyNameInsideTheItemNamesWins()
        {
            using (GameHost.Mod("test.knight", "Knight"))
            using (GameHost.Mod("test.knightpack", "KnightPack"))
            {
                CharacterItem item = GameHost.Item("Sword");
                // The display name contains both Knight and KnightPack; the longer match is
                // chosen, so a short assembly name cannot claim the items of a longer one.
                item.DisplayName = "KnightPack_Sword";
                Assert.Equal(("KnightPack", "object-name:KnightPack"), Resolve(item));
            }
        }

        [Fact]
        public void DisplayNames_ComeFromTheManifestTheCleanedDllNameAndAliases_FrameworkPluginsLeftOut()
        {
            using (GameHost.Mod("test.manifest", "ManifestMod", "{\"version\": \"1\", \"name\": \"Cool \\\"Units\\\"\"}"))
            using (GameHost.Mod("test.renameme", "RenameMod", "{\"name\": \"Rename Me\"}"))
            using (GameHost.Mod("test.stem", "CoolUnits v1.2.3 (2)"))
            using (GameHost.Mod("test.alias", "AliasMod", "{\"name\": \"ChouChou's Units\"}"))
            using (GameHost.Mod("com.ti.tooltip", "TipMod", "{\"name\": \"Fancy Tips\"}"))
            {
                string renameFolder = Path.GetDirectoryName(Chainloader.PluginInfos["test.renameme"].Location);
                // A manifest is written one folder above the plug-in's own folder; the assertions
                // expect it to win over the name Rename Me given at registration.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(renameFolder), "manifest.json"), "{\"name\": \"Parent Pack\"}");
                // JSON escapes in the manifest name are undone, leaving plain quotes.
                Assert.Equal("Cool \"Units\"", ModSourceResolver.DisplayNameForAssembly("ManifestMod"));
                Assert.Equal("Parent Pack", ModSourceResolver.DisplayNameForAssembly("RenameMod"));
                // With no manifest the dll name is cleaned: the version and the bracketed counter
                // are dropped.
                Assert.Equal("CoolUnits", ModSourceResolver.DisplayNameForAssembly("CoolUnits v1.2.3 (2)"));
                // This manifest name maps to a shorter alias instead of being used as written.
                Assert.Equal("ChouChou", ModSourceResolver.DisplayNameForAssembly("AliasMod"));
                // The com.ti.tooltip plug-in is left out, so its manifest name is ignored and the
                // assembly name stays.
                Assert.Equal("TipMod", ModSourceResolver.DisplayNameForAssembly("TipMod"));
            }
        }

        [Fact]
        public void FormatLabel_IsEmptyForVanillaAndFallsBackOnAMalformedFormat()
        {
            // A null source means vanilla and gives an empty label.
            Assert.Equal(string.Empty, Plugin.FormatLabel(null));
            string format = Plugin.CfgFormat.Value;
            // {1} refers to an argument string.Format is not given, so formatting fails and the
            // fallback text is expected instead of an exception; finally restores the format.
            Plugin.CfgFormat.Value = "{1}";
            try { Assert.Equal("模组：Mod", Plugin.FormatLabel("Mod")); }
            finally { Plugin.CfgFormat.Value = format; }
        }

        [Fact]
        public void Prerequisites_FollowHardDependenciesToTheirDepthManifestsAndReferencedPlugins()
        {
            // The instance ties Mod A to this test assembly, whose references supply the plug-ins
            // at the end of the expected list.
            TestModPlugin instance = new GameObject("Mod A").AddComponent<TestModPlugin>();
            // The hard chain from test.b is followed four levels, so ChainB to ChainE appear but
            // ChainF does not; the soft test.g adds nothing, Author-Cool_Units-1.0.2 matches the
            // manifest name Cool Units, and the result is sorted without Mod A itself.
            using (GameHost.Mod("test.a", "ModA", "{\"name\": \"Mod A\", \"dependencies\": [\"Author-Cool_Units-1.0.2\"]}", instance,
                new BepInDependency("test.b"), new BepInDependency("test.g", BepInDependency.DependencyFlags.SoftDependency)))
            using (GameHost.Mod("test.b", "ChainB", null, null, new BepInDependency("test.c")))
            using (GameHost.Mod("test.c", "ChainC", null, null, new BepInDependency("test.d")))
            using (GameHost.Mod("test.d", "ChainD", null, null, new BepInDependency("test.e")))
            using (GameHost.Mod("test.e", "ChainE", null, null, new BepInDependency("test.f")))
            using (GameHost.Mod("test.f", "ChainF"))
            using (GameHost.Mod("test.g", "SoftG"))
            using (GameHost.Mod("test.cool", "CoolMod", "{\"name\": \"Cool Units\"}"))
            {
                // This assembly references the ModSourceLabel, PropEditor, SLMACore, TGCore and UFoxLib plug-ins.
                Assert.Equal(new[] { "ChainB", "ChainC", "ChainD", "ChainE", "Cool Units", "ModSourceLabel", "PropEditor", "SLMACore", "TGCore", "UFoxLib" },
                    ModSourceResolver.GetPrerequisites(new[] { "Mod A" }));
            }
        }

        [Fact]
        public void CallerLookup_StopsAtGameCode()
        {
            // A method of the game's firstpass assembly that hands items to TGCore itself.
            AssemblyBuilder game = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Assembly-CSharp-firstpass"), AssemblyBuilderAccess.Run);
            TypeBuilder type = game.DefineDynamicModule("Assembly-CSharp-firstpass").DefineType("GameLoader", TypeAttributes.Public);
            MethodBuilder load = type.DefineMethod("Load", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(CharacterItem[]) });
            // The emitted body pushes the items argument and a null projectile list, calls
            // TGAddons.AddItems and returns.
            ILGenerator il = load.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Call, typeof(TGAddons).GetMethod("AddItems"));
            il.Emit(OpCodes.Ret);

            CharacterItem item = GameHost.Item("Firstpass Helm");
            // Invoking it puts the game assembly's frame directly above TGAddons; the lookup stops
            // there rather than walking on to this test method, so the helm stays without a
            // source.
            type.CreateType().GetMethod("Load").Invoke(null, new object[] { new[] { item } });
            Assert.Null(GameHost.Source(item));
        }

        [Fact]
        public void Summary_IsSortedAndDistinct_CollapsedPastSix_AndTheHeaderToggles()
        {
            // Eight names, but Alpha and ALPHA differ only in case and count once, so seven are
            // listed; sorting ignores case and the first spelling is kept.
            string[] mods = { "golf", "Alpha", "echo", "Delta", "charlie", "Bravo", "foxtrot", "ALPHA" };
            UnitEditorGameMode editor = GameHost.Editor(mods.Select(mod =>
            {
                CharacterItem item = GameHost.Item(mod + " Hat");
                // The GUID and the display name are the same here, so the body shows these names
                // as written.
                ModSourceResolver.RecordExplicitSource(item, mod, mod);
                return item;
            }).ToArray());
            editor.SaveScreen.Open();

            TextMeshProUGUI header = GameHost.Text(editor.SaveScreen, "HeaderLabel");
            TextMeshProUGUI body = GameHost.Text(editor.SaveScreen, "BodyLabel");
            // Seven is past six, so the list starts collapsed with a right arrow and a hidden
            // body, though the body text is already set.
            Assert.Equal("Equipped Mods (7) ▶", header.text);
            Assert.False(body.gameObject.activeInHierarchy);
            Assert.Equal("Alpha · Bravo · charlie · Delta · echo · foxtrot · golf", body.text);
            // Clicking the header button expands the list and shows the body.
            editor.SaveScreen.GetComponentsInChildren<Button>().Single(b => b.name == "Header").onClick.Invoke();
            Assert.Equal("Equipped Mods (7) ▼", header.text);
            Assert.True(body.gameObject.activeInHierarchy);
        }

        [Fact]
        public void Summary_AndDetailsButton_FollowTheChineseLocale()
        {
            // Switches the plug-in texts to the LANG_CH set; finally switches back so later facts
            // see English.
            Localizer.SetLanguage(Localizer.Language.LANG_CH);
            try
            {
                // The test assembly is registered as CN Pack with the teamgrad.core dependency, as
                // in the English save screen fact.
                using (GameHost.Mod("test.cn", GameHost.TestAssembly, "{\"name\": \"CN Pack\"}", null, new BepInDependency("teamgrad.core")))
                {
                    UnitEditorGameMode editor = GameHost.Editor(GameHost.Item("CN Hat", typeof(ModPart)));
                    editor.SaveScreen.Open();
                    // One frame lets the details button appear before it is looked up.
                    FrameLoop.RunFrame(0f);
                    // The header, the prerequisite prefix and the button caption all come from the
                    // LANG_CH set.
                    Assert.Equal("已装备模组 (1) ▼", GameHost.Text(editor.SaveScreen, "HeaderLabel").text);
                    Assert.Equal("CN Pack\n前置：TGCore", GameHost.Text(editor.SaveScreen, "BodyLabel").text);
                    Button details = editor.SaveScreen.GetComponentsInChildren<Button>().Single(b => b.name == "ModSummaryDetailsButton");
                    Assert.Equal("详情", details.GetComponentInChildren<TextMeshProUGUI>().text);
                }
            }
            finally { Localizer.SetLanguage(Localizer.Language.LANG_EN); }
        }

        [Fact]
        public void Summary_NamesThePaletteModsOfTheItemsColours()
        {
            Color[] two = { Color.white, Color.black };
            // A palette with no team colours, one MorePallete category and two Basic ones, one of
            // them of the Materials type.
            UnitEditorColorPalette palette = UnitEditorColorPalette.Create("Modded", new Color[0],
                new UnitEditorColorPalette.ParentCatagories { name = "MorePallete", colorPaletteCatagories = new[] { new Category { name = "Reds", Colors = two } } },
                new UnitEditorColorPalette.ParentCatagories
                {
                    name = "Basic",
                    colorPaletteCatagories = new[]
                    {
                        new Category { name = "Metals", Cataogry = Category.CatagoryType.Materials, Colors = two },
                        new Category { name = "SpecialColors", Colors = two },
                    },
                });
            UnitEditorGameMode editor = GameHost.Editor();
            editor.Manager.UnitEditorColorPalette = palette;
            // Colours 1 and 2 are expected to be credited to two different palette mods; the
            // parent MorePallete shows as MorePalette and the names are sorted.
            editor.Manager.Equip(GameHost.Item("Dyed Shirt"), new PropItemData { m_colors = new[] { 1, 2 }, m_isTeamColor = new[] { false, false } });
            editor.SaveScreen.Open();
            Assert.Equal("ColorFulUC · MorePalette", GameHost.Text(editor.SaveScreen, "BodyLabel").text);
        }

        [Fact]
        public void Label_ClampsSizeAndOffset_HiddenWhenDisabledOrVanilla()
        {
            UnitEditorGameMode editor = GameHost.Editor();
            // The same modded wrapper is set up again after each settings change.
            UnitEditorManager.EquipedWrapper modded = editor.Manager.Equip(GameHost.Item("Clamp Hat", typeof(ModPart)), null);
            float scale = Plugin.CfgFontScale.Value;
            float offset = Plugin.CfgOffsetY.Value;
            try
            {
                // Scale 5 is held to 1.5, giving 45 from the name's size 30, and offset 100 is
                // held to 40, giving y -40.
                Plugin.CfgFontScale.Value = 5f;
                Plugin.CfgOffsetY.Value = 100f;
                editor.EquippedPage.Setup(modded);
                // Fetched once: the later asserts show Setup reuses this label object rather than
                // adding another.
                TextMeshProUGUI label = GameHost.Text(editor.EquippedPage, "ModSourceLabel");
                Assert.Equal((30f * 1.5f, -40f), (label.fontSize, label.rectTransform.anchoredPosition.y));
                // Scale 0 is raised to 0.3, giving 9, and offset -5 is raised to 0.
                Plugin.CfgFontScale.Value = 0f;
                Plugin.CfgOffsetY.Value = -5f;
                editor.EquippedPage.Setup(modded);
                Assert.Equal((30f * 0.3f, 0f), (label.fontSize, label.rectTransform.anchoredPosition.y));
                // When disabled, the label is kept but deactivated.
                Plugin.CfgEnabled.Value = false;
                editor.EquippedPage.Setup(modded);
                Assert.False(label.gameObject.activeSelf);
                Plugin.CfgEnabled.Value = true;
                // A vanilla item hides the label even with the plug-in enabled.
                editor.EquippedPage.Setup(editor.Manager.Equip(GameHost.Item("Vanilla Hat"), null));
                Assert.False(GameHost.Text(editor.EquippedPage, "ModSourceLabel").gameObject.activeSelf);
            }
            finally
            {
                // The settings are static and shared by every fact, so they are put back whatever
                // the outcome.
                Plugin.CfgFontScale.Value = scale;
                Plugin.CfgOffsetY.Value = offset;
                Plugin.CfgEnabled.Value = true;
            }
        }
    }
}
