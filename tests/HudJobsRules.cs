/*
 * Checks the edge rules of the dungeon map, compass and item comparison by driving a live game
 * session frame by frame with the helpers imported from HudJobs: Fresh, Frames, Press, Dungeon,
 * AddRoom, ClickPin, Hover and the readers of the screen. Each test starts in a fresh world opened
 * by the constructor and changes the modules' static config entries as it goes. Dispose writes
 * those entries back to fixed values before opening the next world. Saved progress lives in
 * Player.s_profileData, which GameSession.Open keeps but Fresh clears, so tests that log in again
 * call Open directly. The shared Game collection keeps these tests from running in parallel with
 * HudJobs, which uses the same session and static state.
 */
using System;
using System.Linq;
using GC.Client.Compass;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static GC.Client.Tests.HudJobs;
using Compare = GC.Client.Compare;
using DMap = GC.Client.DungeonMap.Plugin;
using Kompass = GC.Client.Compass.Plugin;
using Type = ItemDrop.ItemData.ItemType;

namespace GC.Client.Tests
{
    // Issue 6: the rules the HUD jobs rest on.
    [Collection("Game")]
    public class HudJobsRules : IDisposable
    {
        /// <summary>
        /// xUnit builds the class anew for each test and passes the shared Plugins fixture; Fresh
        /// gives every test a new world with no saved character data.
        /// </summary>
        public HudJobsRules(Plugins plugins) => Fresh();

        /// <summary>
        /// The config entries are static and outlive the session, so a test that changes them would
        /// leak its settings into the next one; they are set back first, and only then is a fresh
        /// world opened under those values.
        /// </summary>
        public void Dispose()
        {
            DMap.Enabled.Value = true;
            DMap.HideVanillaMinimap.Value = true;
            Kompass.OtherNames.Value = NameMode.Near;
            Kompass.MaxDistance.Value = 2000;
            Kompass.ShowChecked.Value = false;
            Compare.Plugin.Mode.Value = Compare.Activation.Always;
            Fresh();
        }

        /// <summary>
        /// 15 frames of 0.02 s are 0.3 s of game time, the same wait HudJobs uses after moving
        /// between rooms, so the map has picked up the new room before the test reads it.
        /// </summary>
        static void Enter(Vector3 at)
        {
            Me.transform.position = at;
            Frames(15);
        }

        [Fact]
        public void DungeonMapLeavesTheGamesMapAloneWhereItHasNoDungeon()
        {
            // Outside, the map key opens the game's large map.
            Press(KeyCode.M);
            // With no dungeon around, the key must reach the game's own minimap, which switches to
            // its large mode.
            Assert.Equal(Minimap.MapMode.Large, Map.m_mode);
            Assert.True(Map.m_largeRoot.activeSelf);
            Press(KeyCode.M);

            // Inside, but the generator is more than 400 m away: the frame shows, no rooms.
            DungeonGenerator far = Dungeon(new Vector3(2000f, 5000f, 0f));
            // One 10 m room, 2000 m from the player along x.
            AddRoom(far, Vector3.zero, new Vector3(10f, 6f, 10f));
            // The player is at height 5000 like the dungeons in HudJobs (height 30 counted as
            // outside there), so the frame shows, but the generator is out of reach and no room is
            // drawn.
            Enter(new Vector3(0f, 5000f, 0f));
            Assert.True(SmallMap.gameObject.activeSelf);
            Assert.Empty(RoomsOn(SmallMap));

            // Switched off: hidden, the game's minimap and large map work as usual.
            DMap.Enabled.Value = false;
            // One frame is enough for a changed setting to be picked up.
            Frames(1);
            Assert.False(SmallMap.gameObject.activeSelf);
            Assert.True(Map.m_smallRoot.activeSelf);
            // Switched off, the map key is the game's again and opens its large map.
            Press(KeyCode.M);
            Assert.Equal(Minimap.MapMode.Large, Map.m_mode);
            Press(KeyCode.M);

            // On, keeping the game's minimap: both show.
            DMap.Enabled.Value = true;
            DMap.HideVanillaMinimap.Value = false;
            Frames(1);
            Assert.True(SmallMap.gameObject.activeSelf);
            Assert.True(Map.m_smallRoot.activeSelf);

            // The large dungeon map hides the compass; Escape with it closed opens the pause menu.
            Press(KeyCode.M);
            Assert.True(LargeMap.gameObject.activeSelf);
            Assert.False(Bar.gameObject.activeSelf);
            // Only the large dungeon map closes; the same Escape must not also open the pause
            // menu.
            Press(KeyCode.Escape);
            Assert.False(Menu.IsVisible());
            Frames(1);
            // The compass comes back one frame after the large dungeon map closed.
            Assert.True(Bar.gameObject.activeSelf);
            // With no large map open, Escape reaches the game and the pause menu opens.
            Press(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
        }

        [Fact]
        public void DungeonProgressIsSavedWithTheCharacterAndFloorsAreTold()
        {
            Vector3 origin = new Vector3(-300f, 5000f, 800f);
            DungeonGenerator dungeon = Dungeon(origin);
            AddRoom(dungeon, Vector3.zero, new Vector3(10f, 6f, 10f));
            // A second room 10 m straight above the first, so it counts as another floor.
            AddRoom(dungeon, new Vector3(0f, 10f, 0f), new Vector3(10f, 6f, 10f));
            // A third room 20 m north, not entered before the save, so it must not be in the saved
            // list.
            AddRoom(dungeon, new Vector3(0f, 0f, 20f), new Vector3(10f, 6f, 10f));

            // Upper floor, then back down: the room above is drawn faint.
            Enter(origin + new Vector3(0f, 10f, 0f));
            Enter(origin);
            Image[] rooms = RoomsOn(SmallMap);
            Assert.Equal(2, rooms.Length);
            // rooms[0] is the upper room, entered first; seen from the floor below it is drawn at
            // alpha 0.25, while the room the player stands in keeps the full Current colour.
            Assert.Equal(0.25f, rooms[0].color.a, 3);
            Assert.Equal(Current, rooms[1].color);

            // The game saves the character inside the dungeon; after logging in again the rooms come back.
            Me.Save();
            // Save copies the custom data into the profile; the key holds the world name and the
            // generator's x and z (-300, 800), the entries the visited rooms' offsets as x:y:z, so
            // only the two entered rooms are listed.
            Assert.Equal(new[] { "0:0:0", "0:10:0" }, Player.s_profileData["gc_dmap_Testwelt_-300_800"].Split(',').OrderBy(k => k));
            // Open is called without Fresh, so s_profileData keeps the saved rooms; the same
            // layout is built again at the same origin so its key matches the saved one.
            GameSession.Open();
            Frames(1);
            dungeon = Dungeon(origin);
            AddRoom(dungeon, Vector3.zero, new Vector3(10f, 6f, 10f));
            AddRoom(dungeon, new Vector3(0f, 10f, 0f), new Vector3(10f, 6f, 10f));
            AddRoom(dungeon, new Vector3(0f, 0f, 20f), new Vector3(10f, 6f, 10f));
            Enter(origin + new Vector3(0f, 0f, 20f));
            // Two rooms from the save plus the third one just entered.
            Assert.Equal(3, RoomsOn(SmallMap).Length);
        }

        [Fact]
        public void CompassShowsOnlyWantedPinsAndNamesByTheSetting()
        {
            // The player stands at the origin, so this pin is 100 m away; the one below is at
            // about 566 m (400 m on x and z).
            Map.AddPin(new Vector3(0f, 0f, 100f), Minimap.PinType.Icon0, "Nah", true, false);
            Map.AddPin(new Vector3(400f, 0f, 400f), Minimap.PinType.Icon1, "Fern", true, false);
            // The last argument marks this pin as checked; it lies about 71 m away.
            Map.AddPin(new Vector3(-50f, 0f, 50f), Minimap.PinType.Icon2, "Erledigt", true, true);
            Map.AddPin(new Vector3(20f, 0f, 60f), Minimap.PinType.Icon3, "Versteckt", true, false);
            // A shout pin, not saved, about 50 m away.
            Map.AddPin(new Vector3(30f, 0f, 40f), Minimap.PinType.Shout, "Ruf", false, false);
            // Icon3 pins are switched off on the map, so the compass must leave them out too.
            Map.m_visibleIconTypes[(int)Minimap.PinType.Icon3] = false;

            // Near names only; checked, hidden-type and shout pins stay off.
            Frames(2);
            // Only Nah and Fern pass; Fern, at 566 m, is too far for its name to show under the
            // Near setting.
            Assert.Equal(2, Icons("Markers").Length);
            Assert.Equal(new[] { "Nah" }, Labels("Markers").Select(t => t.text));

            Kompass.OtherNames.Value = NameMode.Always;
            Kompass.ShowChecked.Value = true;
            Frames(1);
            // With checked pins allowed, Erledigt joins; Always names all three.
            Assert.Equal(3, Icons("Markers").Length);
            Assert.Equal(new[] { "Erledigt", "Fern", "Nah" }, Labels("Markers").Select(t => t.text).OrderBy(t => t));

            Kompass.OtherNames.Value = NameMode.Never;
            Kompass.MaxDistance.Value = 250;
            Frames(1);
            // Fern (566 m) is now beyond 250 m and drops, Nah (100 m) and Erledigt (71 m) stay;
            // Never shows no name at all.
            Assert.Equal(2, Icons("Markers").Length);
            Assert.Empty(Labels("Markers"));
        }

        [Fact]
        public void CompassMovesBelowTheRaidBarWhileARaidRuns()
        {
            Frames(1);
            // The bar sits 10 px below the top edge while no event runs.
            Assert.Equal(-10f, ((RectTransform)Bar).anchoredPosition.y, 2);
            // A running random event counts as a raid; two frames let the bar move below the raid
            // bar.
            RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "raid" }, Vector3.zero);
            Frames(2);
            Assert.Equal(-66f, ((RectTransform)Bar).anchoredPosition.y, 2); // 60 px bar + 6 px gap
            // A null event ends the raid and the bar goes back up.
            RandEventSystem.instance.SetRandomEvent(null, Vector3.zero);
            Frames(2);
            Assert.Equal(-10f, ((RectTransform)Bar).anchoredPosition.y, 2);
        }

        [Fact]
        public void MapClicksSetAndClearTheTargetOnlyWithTheModifierAndTheTargetIsKeptPerWorld()
        {
            Minimap.PinData mine = Map.AddPin(new Vector3(-200f, 0f, 0f), Minimap.PinType.Icon1, "Mine", true, false);
            // Opens the large map, where pins can be clicked.
            Press(KeyCode.M);

            // Without the modifier the click is the game's: the pin is crossed out.
            ClickPin(mine);
            // The game's plain click toggles the pin's checked mark, and no target is set.
            Assert.True(mine.m_checked);
            Assert.Null(Focus.Pin);

            // With it, on empty map and no target: told so; a double click there places no pin.
            Frames(16);
            Input.mousePosition = new Vector3(100f, 100f, 0f);
            Press(KeyCode.LeftAlt, KeyCode.Mouse0);
            // An Alt click on empty map with no target set only tells the player so.
            Assert.Equal("Hier ist keine Markierung", Said);
            // This click follows the last one within two frames, a double click, which must place
            // no pin, so only the mine pin stays.
            Press(KeyCode.LeftAlt, KeyCode.Mouse0);
            Assert.Single(Map.m_pins);

            // Set, then cleared by a click on empty map.
            ClickPin(mine, KeyCode.LeftAlt);
            // The clicked pin object itself becomes the target.
            Assert.Same(mine, Focus.Pin);
            Frames(16);
            Input.mousePosition = new Vector3(100f, 100f, 0f);
            Press(KeyCode.LeftAlt, KeyCode.Mouse0);
            Assert.Equal("Kompass-Ziel aufgehoben", Said);

            // Set again and saved with the character; a removed pin drops the target.
            ClickPin(mine, KeyCode.LeftAlt);
            // The target is saved into the profile while it is still set.
            Me.Save();
            Frames(16);
            Input.mousePosition = mine.m_uiElement.position;
            // A right click on the pin removes it from the map; the 30 frames give the compass
            // time to notice the target is gone.
            Press(KeyCode.Mouse1);
            Frames(30);
            Assert.Null(Focus.Pin);
            // The live custom data loses the target, but the copy saved above in the profile still
            // holds it.
            Assert.False(Me.m_customData.ContainsKey("gc_compass_focus_4711"));

            // Logged in again to another world: no target there; to this world: the target is back.
            GameSession.Open();
            // Giving this session another world UID makes it a different world, so the target
            // saved for the first world must not show here.
            ZNet.instance.m_worldUID = 99;
            // The new session has no pins; an identical one at the same place with the same name
            // is added, as the saved value holds the pin's position and name.
            Map.AddPin(new Vector3(-200f, 0f, 0f), Minimap.PinType.Icon1, "Mine", true, false);
            Frames(2);
            Assert.Empty(Icons("Highlights"));
            // Opened again with the world's own UID, the saved target finds the re-added pin and
            // shows in gold.
            GameSession.Open();
            Map.AddPin(new Vector3(-200f, 0f, 0f), Minimap.PinType.Icon1, "Mine", true, false);
            Frames(2);
            Assert.Equal(Gold, Assert.Single(Icons("Highlights")).color);
        }

        [Fact]
        public void NoComparisonForToolsWornOrUnequipableItems()
        {
            // The axe worn in the right hand is the item whose own tooltip is checked as worn
            // below.
            Carry(Item("$item_axe_stone", Type.OneHandedWeapon, slash: 10f), wear: true);
            ItemDrop.ItemData hammer = Carry(Item("$item_hammer", Type.Tool));
            ItemDrop.ItemData worn = Me.m_rightItem;
            ItemDrop.ItemData wood = Carry(Item("$item_wood", Type.Material));
            Press(KeyCode.Tab);
            // Each of the three shows its normal tooltip: a tool, an item already worn and a
            // material never get the comparison panel.
            foreach (ItemDrop.ItemData item in new[] { hammer, worn, wood })
            {
                Hover(item);
                Assert.NotNull(UITooltip.m_tooltip);
                Assert.False(PanelShown);
            }
        }

        [Fact]
        public void ComparisonListsResistancesSetsEffectsAndEverythingLaidDown()
        {
            var set = new StatusEffect { name = "SetLeather", m_name = "$se_leather" };
            ItemDrop.ItemData Piece(string name, Type type)
            {
                // Each leather piece gives 2 armour, and two pieces of the leather set complete
                // it.
                ItemDrop.ItemData piece = Item(name, type, armor: 2f);
                piece.m_shared.m_setName = "leather";
                piece.m_shared.m_setSize = 2;
                piece.m_shared.m_setStatusEffect = set;
                return piece;
            }
            Carry(Piece("$item_helmet_leather", Type.Helmet), wear: true);
            // Rags with 1 armour sit in the chest slot, so the leather chest gains +1 armour and,
            // with the leather helmet, completes the set.
            Carry(Item("$item_chest_rags", Type.Chest, armor: 1f), wear: true);
            ItemDrop.ItemData chest = Carry(Piece("$item_chest_leather", Type.Chest));
            chest.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant });
            chest.m_shared.m_equipStatusEffect = new StatusEffect { name = "Warm", m_name = "$se_warm" };
            // -0.05 is shown as -5%.
            chest.m_shared.m_movementModifier = -0.05f;
            Carry(Item("$item_sword", Type.OneHandedWeapon, slash: 20f), wear: true);
            // Default weight 1 and block power 10; the sword, also of weight 1, is the right-hand
            // weapon the two-handed axe will replace.
            Carry(Item("$item_shield", Type.Shield), wear: true).m_shared.m_blockPower = 10f;
            // 30 slash and 10 blunt make 40 total, 20 more than the sword's 20 slash; its weight
            // of 1 against 2 for sword and shield gives -1.
            ItemDrop.ItemData axe = Carry(Item("$item_battleaxe", Type.TwoHandedWeapon, 1f, slash: 30f, blunt: 10f));

            Press(KeyCode.Tab);
            Hover(chest);
            string body = PanelText("Text");
            Assert.Contains("$item_armor: <color=#8CE68C>+1</color>", body);
            Assert.Contains("Widerstand $inventory_fire: <color=#8CE68C>Normal » $inventory_resistant</color>", body);
            Assert.Contains("<color=#8CE68C>Set-Bonus gewonnen: $se_leather</color>", body);
            Assert.Contains("<color=#8CE68C>Neuer Effekt: $se_warm</color>", body);
            Assert.Contains("$item_movement_modifier: <color=#F27C7C>-5%</color>", body);

            // A two-handed axe lays down sword and shield: both named, block lost, total damage up.
            Hover(axe);
            Assert.EndsWith("$item_shield + $item_sword", PanelText("Topic"));
            body = PanelText("Text");
            Assert.Contains("Gesamt: <color=#8CE68C>+20</color>", body);
            Assert.Contains("$item_blockarmor: <color=#F27C7C>-10</color>", body);
            Assert.Contains("$item_weight: <color=#8CE68C>-1</color>", body);
        }

        [Fact]
        public void HoldShowsOnlyWhileTheKeyIsHeldAndToggleSwitchesInTheOpenInventory()
        {
            Carry(Item("$item_helmet_leather", Type.Helmet, armor: 2f), wear: true);
            ItemDrop.ItemData bronze = Carry(Item("$item_helmet_bronze", Type.Helmet, armor: 4f));
            Press(KeyCode.Tab);

            // In Hold mode the panel shows only in frames where the key is held.
            Compare.Plugin.Mode.Value = Compare.Activation.Hold;
            Hover(bronze);
            Assert.False(PanelShown);
            // One frame with Left Shift down shows the panel; four frames after its release it is
            // hidden again.
            Frames(1, KeyCode.LeftShift);
            Assert.True(PanelShown);
            Frames(4);
            Assert.False(PanelShown);

            Compare.Plugin.Mode.Value = Compare.Activation.Toggle;
            // Toggle mode starts switched on, so the panel shows without a key press.
            Frames(1);
            Assert.True(PanelShown);
            // Each press of Left Shift flips the state and tells the player; the panel follows at
            // once.
            Press(KeyCode.LeftShift);
            Assert.Equal("Vergleich aus", Said);
            Assert.False(PanelShown);
            Press(KeyCode.LeftShift);
            Assert.Equal("Vergleich an", Said);
            Assert.True(PanelShown);
        }
    }
}
