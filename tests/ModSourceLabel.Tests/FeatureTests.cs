// One short test per feature, through the plug-in as the loader starts it and the game calls it.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FhpSLib.BundleModCore;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using TGCore;
using TMPro;
using UFoxLib;
using UFoxLib.SecretManagement;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ModSourceLabel.Tests
{
    /// <summary>
    /// Each fact drives the plug-in through objects built by GameHost; xUnit makes a new instance
    /// per fact, so GameHost.Start runs before every one of them.
    /// </summary>
    public class FeatureTests
    {
        /// <summary>
        /// The source the plug-in is expected to report for anything this test assembly hands over
        /// or carries components of; with the default LabelFormat {0} it is also the label text
        /// verbatim.
        /// </summary>
        private const string Me = GameHost.TestAssembly;

        public FeatureTests() { GameHost.Start(); }

        [Fact]
        public void Start_BindsTheSettingsInstallsEveryHookAndAttachesTheDetailsButton()
        {
            string log = GameHost.Log;
            Assert.Contains("[Info   :WhatsMod] [ModLabel] loaded v1.7.1 (equipped page + save screen patches)", log);
            // Counts lines, not matches, so eleven separate hook lines are required; the next
            // assert also rules out any hook reported as absent.
            Assert.Equal(11, log.Split('\n').Count(l => l.Contains("[ModLabel] hooked ")));
            Assert.DoesNotContain("not present", log);
            // BepInEx keeps the bound settings in config/<plug-in GUID>.cfg under the root.
            string config = File.ReadAllText(Path.Combine(GameHost.Root, "config", Plugin.PluginGuid + ".cfg"));
            // Each default is checked in the written form of key, spaced equals sign and value.
            foreach (string line in new[] { "Enabled = True", "LabelFormat = {0}", "FontScale = 0.62", "OffsetY = 6", "VerboseLogging = True" })
                Assert.Contains(line, config);
            // The details button behaviour sits on the loader's manager object, so it is there
            // before any editor screen opens.
            Assert.NotNull(Chainloader.ManagerObject.GetComponent<DescButtonBehaviour>());
        }

        [Fact]
        public void EquippedPage_ShowsTheSourceModUnderTheItemName()
        {
            // The ModPart component from this assembly is what the resolver credits, as the log
            // line checked below shows.
            CharacterItem item = GameHost.Item("Mod Helmet", typeof(ModPart));
            UnitEditorGameMode editor = GameHost.Editor();
            // Setting the page up for the freshly equipped wrapper is what adds or refreshes the
            // ModSourceLabel child.
            editor.EquippedPage.Setup(editor.Manager.Equip(item, null));

            TextMeshProUGUI label = GameHost.Text(editor.EquippedPage, "ModSourceLabel");
            Assert.True(label.gameObject.activeInHierarchy);
            Assert.Equal(Me, label.text);
            // The item name text is sized 30, so FontScale 0.62 gives 18.6; three decimals absorb
            // float rounding.
            Assert.Equal(30f * 0.62f, label.fontSize, 3);
            // OffsetY 6 moves the label down, which is a negative anchored y.
            Assert.Equal(-6f, label.rectTransform.anchoredPosition.y);
            // With VerboseLogging on, the log names the rule that decided: one component from this
            // assembly.
            Assert.Contains("[ModLabel] Mod Helmet -> " + Me + " (components:" + Me + " x1)", GameHost.Log);
        }

        [Fact]
        public void SaveScreen_ListsTheModsBehindTheUnitWithTheirPrerequisites()
        {
            // Registers this assembly as a mod named Cool Units with a hard dependency on
            // teamgrad.core, for the length of the using block.
            using (GameHost.Mod("test.coolunits", Me, "{\"name\": \"Cool Units\"}", null, new BepInDependency("teamgrad.core")))
            {
                UnitEditorGameMode editor = GameHost.Editor(GameHost.Item("Cool Hat", typeof(ModPart)));
                editor.SaveScreen.Open();
                // One mod is no more than six, so the list starts expanded, shown by the down
                // arrow.
                Assert.Equal("Equipped Mods (1) ▼", GameHost.Text(editor.SaveScreen, "HeaderLabel").text);

                // A modded weapon equipped later brings its projectile's mod along.
                CharacterItem weapon = CharacterItem.Create("Cool Bow", CharacterItem.ItemType.Weapon);
                ProjectileEntity arrow = ProjectileEntity.Create("Cool Arrow");
                weapon.gameObject.AddComponent<ModPart>();
                weapon.gameObject.AddComponent<RangeWeapon>().ObjectToSpawn = arrow.gameObject;
                // The arrow is registered through PropEditor, so it counts for PropEditor while
                // the bow's ModPart counts for Cool Units.
                PropEditor.物品添加类.游戏内容工具.注册投射物(arrow);
                editor.Manager.Equip(weapon, null);
                // Entering the save screen again rebuilds the summary so it includes the bow
                // equipped after it opened.
                editor.SaveScreen.OnEnterSaveScreen();
                Assert.Equal("Equipped Mods (2) ▼", GameHost.Text(editor.SaveScreen, "HeaderLabel").text);
                // Mod names are joined by a middle dot in sorted order, and the hard dependency
                // teamgrad.core appears as TGCore on a second line.
                Assert.Equal("Cool Units · PropEditor\nRequires: TGCore", GameHost.Text(editor.SaveScreen, "BodyLabel").text);
            }
        }

        [Fact]
        public void TgCore_AddItemsRecordsTheCallingMod()
        {
            CharacterItem item = GameHost.Item("TG Sword");
            ProjectileEntity arrow = ProjectileEntity.Create("TG Arrow");
            // The call comes straight from this test method, so the caller lookup credits this
            // assembly for both the item and the projectile.
            TGAddons.AddItems(new[] { item }, new[] { arrow });
            Assert.Equal(Me, GameHost.Source(item));
            Assert.Equal(Me, ModSourceResolver.ResolveProjectileSource(arrow, out _));
        }

        [Fact]
        public void UFoxLib_UnitCreatorPassRecordsTheCallingMod()
        {
            var pack = new UnitCreatorPack();
            CharacterItem item = GameHost.Item("Fox Spear");
            ProjectileEntity orb = ProjectileEntity.Create("Fox Orb");
            pack.m_weapons.Add(item.gameObject);
            pack.m_projectiles.Add(orb.gameObject);
            // The pack's weapon and projectile lists are what get credited; the null first
            // argument does not stop that.
            TerrenModUtilities.AddUnitCreatorPass(null, pack);
            Assert.Equal(Me, GameHost.Source(item));
            Assert.Equal(Me, ModSourceResolver.ResolveProjectileSource(orb, out _));
        }

        [Fact]
        public void UFoxLib_TeamColoursAreListedUnderTheModThatAddedThem()
        {
            var colors = new[] { Color.white, Color.black };
            TerrenModUtilities.AddTeamColorPalette(UnitEditorColorPalette.Create("Mod Team Colors", colors));
            // The database palette keeps its team colours in a private field, read here by
            // reflection; the last index is the second colour just added by this assembly.
            int last = ((Color[])typeof(UnitEditorColorPalette).GetField("m_teamColors", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(GameHost.Database.GetUnitEditorColorPalette())).Length - 1;

            UnitEditorGameMode editor = GameHost.Editor();
            // Slot 0 uses an ordinary colour and slot 1 the team colour at that last index, so
            // only the palette's mod is named, the shirt itself being vanilla.
            editor.Manager.Equip(GameHost.Item("Plain Shirt"), new PropItemData { m_colors = new[] { 0, last }, m_isTeamColor = new[] { false, true } });
            editor.SaveScreen.Open();
            Assert.Equal(Me, GameHost.Text(editor.SaveScreen, "BodyLabel").text);
        }

        [Fact]
        public void Slma_LoadAssetBundleRecordsTheCallingMod()
        {
            var root = new GameObject("Slma Prefab");
            CharacterItem item = GameHost.Item("Slma Cloak");
            // The cloak sits inactive under the bundle's root object, so crediting it means
            // looking through the root's children, inactive ones included.
            item.transform.SetParent(root.transform);
            item.gameObject.SetActive(false);
            var mod = new SLMABundleMod();
            // The bundle's only asset is the root; LoadAssetBundle is called from this method,
            // whose assembly is the one credited.
            mod.AddAssetBundle("cloaks", new AssetBundle(root));
            mod.LoadAssetBundle("cloaks");
            Assert.Equal(Me, GameHost.Source(item));
        }

        [Fact]
        public void AssetBundle_LoadAllAssetsRecordsTheCallingMod()
        {
            CharacterItem item = GameHost.Item("Bundled Boots");
            ProjectileEntity rock = ProjectileEntity.Create("Bundled Rock");
            // The no-argument overload forwards to LoadAllAssets(Type) with Object, so every asset
            // comes back, the Material included; the test checks only the item and the projectile.
            new AssetBundle(item.gameObject, rock.gameObject, new Material()).LoadAllAssets();
            Assert.Equal(Me, GameHost.Source(item));
            Assert.Equal(Me, ModSourceResolver.ResolveProjectileSource(rock, out _));
        }

        [Fact]
        public void Ucm_DatabaseContentAndEditorOnlyItemsAreUcms()
        {
            foreach (string name in new[] { "UCM Cape", "UCM Editor Banner" })
            {
                // Single throws unless exactly one editor prop has the name, so both items must be
                // in the database.
                CharacterItem item = GameHost.Database.GetEditorItems(CharacterItem.ItemType.Prop).Single(i => i.name == name);
                ModSourceResolver.Resolve(item, out string source, out string detail);
                Assert.Equal("UCM", source);
                // Both kinds of item are credited through a registration, not through a component
                // or name rule.
                Assert.Equal("registration:UCM", detail);
            }
        }

        [Fact]
        public void UFoxLib_UnitBasesRecordTheCallingModAndOtherListsStillFill()
        {
            UnitBlueprint unitBase = UnitBlueprint.Create("Fox Base");
            // Unit bases passed to this loader are credited to the calling method's assembly.
            ModSceneLoadManagerGlobal.LoadUnitBases(new System.Collections.Generic.List<UnitBlueprint> { unitBase });
            Assert.Equal(Me, ModSourceResolver.ResolveBlueprintSource(unitBase, out _));

            // An ordinary string list must still fill as before: a plus b gives a,b, and adding
            // the list to itself doubles it to a,b,a,b.
            var names = new System.Collections.Generic.List<string> { "a" };
            names.AddRange(new System.Collections.Generic.List<string> { "b" });
            names.AddRange(names);
            Assert.Equal(new[] { "a", "b", "a", "b" }, names);
        }

        [Fact]
        public void PropEditor_RegistrationsArePropEditors()
        {
            CharacterItem item = GameHost.Item("PE Axe");
            ProjectileEntity bolt = ProjectileEntity.Create("PE Bolt");
            // Registering through PropEditor's own helpers credits PropEditor, not this calling
            // assembly.
            PropEditor.物品添加类.游戏内容工具.注册武器(item);
            PropEditor.物品添加类.游戏内容工具.注册投射物(bolt);
            Assert.Equal("PropEditor", GameHost.Source(item));
            Assert.Equal("PropEditor", ModSourceResolver.ResolveProjectileSource(bolt, out _));
        }

        [Fact]
        public void HeMo_ItemRegistrationsAreHeMosButProjectilesAreNot()
        {
            CharacterItem item = GameHost.Item("HeMo Fan");
            ProjectileEntity dart = ProjectileEntity.Create("HeMo Dart");
            HeMoDingDingMod.游戏内容工具.注册道具(item);
            // Only the item registration is credited for this mod; a projectile registered the
            // same way stays without a source.
            HeMoDingDingMod.游戏内容工具.注册投射物(dart);
            Assert.Equal("HeMoDingDingMod", GameHost.Source(item));
            Assert.Null(ModSourceResolver.ResolveProjectileSource(dart, out _));
        }

        [Fact]
        public void AbilityCreator_AddedAndCreatedAbilitiesAreAbilityCreators()
        {
            CharacterItem added = GameHost.Item("Leap");
            // Both an added ability and one built by CreateAbility count for AbilityCreator.
            IDK.Main.AddAbility(added);
            CharacterItem created = IDK.Main.CreateAbility("Fireball").GetComponent<CharacterItem>();
            Assert.Equal("AbilityCreator", GameHost.Source(added));
            Assert.Equal("AbilityCreator", GameHost.Source(created));
        }

        [Fact]
        public void MoveEditor_ReadAndCopiedMovesAreMoveEditors()
        {
            // ReadMove puts a Roundhouse ability into the editor items, found below by name;
            // ReadMoveCanlog returns an object holding a CharacterItem made from an existing item.
            Move_Editor.MoveEditor.ReadMove("Roundhouse");
            CharacterItem read = GameHost.Database.GetEditorItems(CharacterItem.ItemType.Ability).Single(i => i.name == "Roundhouse");
            CharacterItem copy = Move_Editor.MoveEditor.ReadMoveCanlog(GameHost.Item("Punch")).GetComponent<CharacterItem>();
            Assert.Equal("MoveEditor", GameHost.Source(read));
            Assert.Equal("MoveEditor", GameHost.Source(copy));
        }

        [Fact]
        public void Diagnostics_DumpMarkedItemsFortyFiveSecondsAfterStart()
        {
            // The dump is expected to list this item by its name, display and entity names,
            // showing <vanilla> for its missing source.
            GameHost.Item("VAMPIRE Fangs");
            // A single frame at 45 seconds is enough to trigger the dump and its closing line.
            FrameLoop.RunFrame(45f);
            string log = GameHost.Log;
            Assert.Contains("[ModLabel] DIAG name='VAMPIRE Fangs' display='VAMPIRE Fangs' entity='VAMPIRE Fangs' src='<vanilla>'", log);
            Assert.Contains("[ModLabel] DIAG finished", log);
        }

        [Fact]
        public void DetailsButton_AppendsTheSummaryToTheDescriptionOnce()
        {
            // Two frames run after opening so the details button is in place before it is looked
            // up.
            UnitEditorGameMode editor = GameHost.Editor(GameHost.Item("Detail Hat", typeof(ModPart)));
            editor.SaveScreen.SetDescription("My unit");
            editor.SaveScreen.Open();
            FrameLoop.RunFrame(0f);
            FrameLoop.RunFrame(0f);

            Button details = editor.SaveScreen.GetComponentsInChildren<Button>().Single(b => b.name == "ModSummaryDetailsButton");
            Assert.Equal("Details", details.GetComponentInChildren<TextMeshProUGUI>().text);
            // Clicking twice appends the summary once: the description gains a newline and this
            // assembly's name, the only mod equipped.
            details.onClick.Invoke();
            details.onClick.Invoke();
            Assert.Equal("My unit\n" + Me, editor.SaveScreen.GetUnitDescrption());
        }
    }
}
