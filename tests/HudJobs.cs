using System;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace GC.Client.Tests
{
    // Issue 6: DungeonKarte, Kompass and Vergleich in the game session, read back from the screen.
    [Collection("Game")]
    public class HudJobs : IDisposable
    {
        internal static readonly Color Current = new Color(1f, .85f, .45f, 1f);
        internal static readonly Color Explored = new Color(0.82f, 0.72f, 0.52f, .95f);
        internal static readonly Color Gold = new Color(1f, 0.80f, 0.20f, 1f);

        public HudJobs(Plugins plugins) => Fresh();

        public void Dispose() => Fresh();

        // A fresh world whose character has no saved data yet; one frame lets the modules see it.
        internal static void Fresh()
        {
            Player.s_profileData.Clear();
            GameSession.Open();
            Frames(1);
            Me.m_customData.Clear();
        }

        internal static Player Me => Player.m_localPlayer;
        internal static Minimap Map => Minimap.instance;

        internal static void Frames(int n, params KeyCode[] held)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame(0.02f, held);
        }

        // One press: held for a frame, released in the next.
        internal static void Press(params KeyCode[] keys)
        {
            Frames(1, keys);
            Frames(1);
        }

        internal static string Said => MessageHud.instance.m_shown.LastOrDefault().text;

        // --- dungeon ---
        internal static DungeonGenerator Dungeon(Vector3 at)
        {
            var go = new GameObject("DG", typeof(DungeonGenerator));
            go.transform.position = at;
            return go.GetComponent<DungeonGenerator>();
        }

        internal static Room AddRoom(DungeonGenerator dungeon, Vector3 offset, Vector3 size, params Vector3[] doors)
        {
            var go = new GameObject("Room", typeof(Room));
            go.transform.SetParent(dungeon.transform, false);
            go.transform.localPosition = offset;
            Room room = go.GetComponent<Room>();
            room.m_size = size;
            foreach (Vector3 door in doors)
            {
                var d = new GameObject("Door", typeof(RoomConnection));
                d.transform.SetParent(go.transform, false);
                d.transform.localPosition = door;
            }
            return room;
        }

        internal static Transform SmallMap => Hud.instance.m_rootObject.transform.Find("GC_DungeonMap_Small");
        internal static Transform LargeMap => GUIManager.CustomGUIFront.transform.Find("GC_DungeonMap_Large");
        internal static Image[] RoomsOn(Transform map) =>
            map.Find("Content").Cast<Transform>().Select(t => t.GetComponent<Image>()).ToArray();

        // --- compass ---
        internal static Transform Bar => Hud.instance.m_rootObject.transform.Find("GC_Compass");
        internal static Text Letter(string text) => Bar.Cast<Transform>().Select(t => t.GetComponent<Text>()).First(t => t != null && t.text == text);
        internal static Image[] Icons(string layer) =>
            Bar.Find(layer).Cast<Transform>().Where(t => t.name == "Icon" && t.gameObject.activeSelf).Select(t => t.GetComponent<Image>()).ToArray();
        internal static Text[] Labels(string layer) =>
            Bar.Find(layer).GetComponentsInChildren<Text>().ToArray();

        // Holding the modifier (or not), a click on the pin of the open large map.
        internal static void ClickPin(Minimap.PinData pin, params KeyCode[] held)
        {
            Frames(16); // not a double click
            Input.mousePosition = pin.m_uiElement.position;
            Press(held.Append(KeyCode.Mouse0).ToArray());
        }

        // --- items ---
        internal static ItemDrop.ItemData Item(string name, Type type, float weight = 1f, float armor = 0f, float blunt = 0f, float slash = 0f)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_weight = weight;
            item.m_shared.m_armor = armor;
            item.m_shared.m_damages.m_blunt = blunt;
            item.m_shared.m_damages.m_slash = slash;
            return item;
        }

        internal static ItemDrop.ItemData Carry(ItemDrop.ItemData item, bool wear = false)
        {
            Me.GetInventory().AddItem(item);
            if (wear) Me.EquipItem(item);
            return item;
        }

        // Points at the item's slot in the open inventory; the tooltip shows in the next frames.
        internal static void Hover(ItemDrop.ItemData item) =>
            PointAt(InventoryGui.instance.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y).gameObject);

        internal static void PointAt(GameObject element)
        {
            var c = new Vector3[4];
            ((RectTransform)element.transform).GetWorldCorners(c);
            Input.mousePosition = (c[0] + c[2]) * 0.5f;
            Frames(2);
        }

        internal static GameObject Panel => UITooltip.m_tooltip == null ? null
            : UITooltip.m_tooltip.transform.parent.Find("GC_CompareTooltip")?.gameObject;
        internal static bool PanelShown => Panel != null && Panel.activeSelf;
        internal static string PanelText(string part) => Panel.GetComponentsInChildren<TMP_Text>().First(t => t.name == part).text;

        internal static Rect Box(GameObject tooltip)
        {
            var c = new Vector3[4];
            ((RectTransform)tooltip.transform.GetChild(0)).GetWorldCorners(c);
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }

        [Fact]
        public void DungeonKarteDrawsExploredRoomsOpensOnTheMapKeyAndKeepsThemForTheNextVisit()
        {
            DungeonGenerator dungeon = Dungeon(new Vector3(500f, 5000f, 500f));
            AddRoom(dungeon, Vector3.zero, new Vector3(10f, 6f, 10f), new Vector3(5f, 0f, 0f));
            AddRoom(dungeon, new Vector3(10f, 0f, 0f), new Vector3(10f, 6f, 14f));
            AddRoom(dungeon, new Vector3(0f, 0f, 12f), new Vector3(8f, 6f, 14f));

            // In the first room: the small map shows it highlighted, with its doorway; the game's minimap hides.
            Me.transform.position = new Vector3(500f, 5000f, 500f);
            Frames(2);
            Assert.True(SmallMap.gameObject.activeSelf);
            Assert.False(Map.m_smallRoot.activeSelf);
            Image first = Assert.Single(RoomsOn(SmallMap));
            Assert.Equal(Current, first.color);
            Assert.Equal(new Vector2(30f, 30f), first.rectTransform.sizeDelta); // 10 m at 3 px per metre
            Assert.Single(first.transform.Cast<Transform>());

            // Into the second room: both drawn, the new one highlighted; the third is still unknown.
            Me.transform.position = new Vector3(510f, 5000f, 500f);
            Frames(15);
            Image[] rooms = RoomsOn(SmallMap);
            Assert.Equal(2, rooms.Length);
            Assert.Equal(new[] { Explored, Current }, rooms.Select(r => r.color));
            Assert.Equal(new Vector2(30f, 0f), rooms[1].rectTransform.anchoredPosition);

            // The map key opens the large dungeon map, not the game's; Escape closes it and no pause menu opens.
            Press(KeyCode.M);
            Assert.True(LargeMap.gameObject.activeSelf);
            Assert.False(Map.m_largeRoot.activeSelf);
            Assert.Equal(Minimap.MapMode.Small, Map.m_mode);
            Assert.Equal(2, RoomsOn(LargeMap).Length);
            Press(KeyCode.Escape);
            Assert.False(LargeMap.gameObject.activeSelf);
            Assert.False(Menu.IsVisible());

            // Outside: all hides, the minimap is back, and the explored rooms are in the character's data.
            Me.transform.position = new Vector3(500f, 30f, 500f);
            Frames(1);
            Assert.False(SmallMap.gameObject.activeSelf);
            Assert.True(Map.m_smallRoot.activeSelf);
            Assert.Equal(new[] { "0:0:0", "10:0:0" }, Me.m_customData["gc_dmap_Testwelt_500_500"].Split(',').OrderBy(k => k));

            // Next visit, into the third room: the two known rooms come back with it.
            Me.transform.position = new Vector3(500f, 5000f, 512f);
            Frames(15);
            Assert.Equal(3, RoomsOn(SmallMap).Length);
            Assert.Equal(1, RoomsOn(SmallMap).Count(r => r.color == Current));
        }

        [Fact]
        public void KompassShowsDirectionsAndPinsAndAClickedPinBecomesTheGoldenTarget()
        {
            Minimap.PinData camp = Map.AddPin(new Vector3(100f, 0f, 100f), Minimap.PinType.Icon0, "Lager", true, false);
            Map.AddPin(new Vector3(-400f, 0f, 0f), Minimap.PinType.Icon1, "Mine", true, false);
            Map.AddPin(new Vector3(0f, 0f, -60f), Minimap.PinType.Icon2, "Hinten", true, false);

            // Facing north on a 960 px bar over 180°: N in the middle, NO at +240, S out of view.
            Frames(2);
            Assert.True(Bar.gameObject.activeSelf);
            Assert.Equal(0f, Letter("N").rectTransform.anchoredPosition.x, 2);
            Assert.Equal(240f, Letter("NO").rectTransform.anchoredPosition.x, 2);
            Assert.False(Letter("S").gameObject.activeSelf);
            // The camp (NE, 141 m) and the mine (W, 400 m) show; only the near camp with its name.
            Image[] icons = Icons("Markers");
            Assert.Equal(2, icons.Length);
            Assert.Contains(icons, i => Mathf.Abs(i.rectTransform.anchoredPosition.x - 240f) < 0.01f);
            Assert.Equal(new[] { "Lager" }, Labels("Markers").Select(t => t.text));

            // Turned east: the bar turns with the camera.
            Me.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Frames(1);
            Assert.Equal(0f, Letter("O").rectTransform.anchoredPosition.x, 2);

            // Modifier + click on the camp on the large map: the golden target, saved for this world.
            Press(KeyCode.M);
            Assert.False(Bar.gameObject.activeSelf);
            ClickPin(camp, KeyCode.LeftAlt);
            Assert.Equal("Kompass-Ziel: Lager", Said);
            Assert.Equal(Gold, camp.m_iconElement.color);
            Assert.False(camp.m_checked);
            Assert.Equal("0;100;100;Lager", Me.m_customData["gc_compass_focus_4711"]);
            Press(KeyCode.M);
            Image target = Assert.Single(Icons("Highlights"));
            Assert.Equal(Gold, target.color);
            Assert.Equal("Lager  <color=#E6E6E6>141 m</color>", Assert.Single(Labels("Highlights")).text);

            // Turned south the target lies off to the left: at the bar's end, pointed at.
            Me.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Frames(1);
            Assert.Equal(-480f, Assert.Single(Icons("Highlights")).rectTransform.anchoredPosition.x, 2);
            Assert.StartsWith("« Lager", Assert.Single(Labels("Highlights")).text);

            // A ping shows in blue with its name; the target stays.
            Me.transform.rotation = Quaternion.identity;
            Chat.instance.OnPing("Anna", new Vector3(0f, 0f, 30f));
            Frames(1);
            Assert.Contains(Labels("Highlights"), t => t.text == "Anna  <color=#E6E6E6>30 m</color>");

            // A second click clears the target.
            Press(KeyCode.M);
            ClickPin(camp, KeyCode.LeftAlt);
            Assert.Equal("Kompass-Ziel aufgehoben", Said);
            Assert.False(Me.m_customData.ContainsKey("gc_compass_focus_4711"));
            Press(KeyCode.M);

            // Hiding the HUD hides the bar.
            Press(KeyCode.LeftControl, KeyCode.F3);
            Assert.False(Bar.gameObject.activeInHierarchy);
        }

        [Fact]
        public void VergleichShowsWhatChangesBesideTheTooltipInTheInventoryAndTheShop()
        {
            ItemDrop.ItemData worn = Carry(Item("$item_helmet_leather", Type.Helmet, 1f, armor: 2f), wear: true);
            worn.m_shared.m_useDurability = true;
            ItemDrop.ItemData bronze = Carry(Item("$item_helmet_bronze", Type.Helmet, 2f, armor: 4f));
            bronze.m_shared.m_useDurability = true;
            bronze.m_shared.m_maxDurability = 200f;

            // Hovering the bronze helmet in the open inventory: the panel beside the tooltip names the worn one.
            Press(KeyCode.Tab);
            Hover(bronze);
            Assert.True(PanelShown);
            Assert.Equal("<color=#A8A8A8><i>Angelegt:</i></color> $item_helmet_leather", PanelText("Topic"));
            string body = PanelText("Text");
            Assert.Contains("$item_armor: <color=#8CE68C>+2</color>", body);
            Assert.Contains("$item_weight: <color=#F27C7C>+1</color>", body);
            Assert.Contains("$item_durability: <color=#8CE68C>+100</color>", body);
            Assert.Equal(Box(UITooltip.m_tooltip).xMax + 6f, Box(Panel).xMin, 2);
            Assert.Equal(Box(UITooltip.m_tooltip).yMax, Box(Panel).yMax, 2);

            // The pointer leaves: the tooltip hides and the panel with it.
            GameObject panel = Panel;
            Input.mousePosition = new Vector3(5f, 1075f, 0f);
            Frames(1);
            Assert.Null(UITooltip.m_tooltip);
            Assert.False(panel.activeSelf);
            Press(KeyCode.Tab);

            // At a trader: the offered sword compared with the worn axe.
            Carry(Item("$item_axe_stone", Type.OneHandedWeapon, 2f, slash: 10f), wear: true);
            var sword = new GameObject("SwordBronze");
            sword.SetActive(false);
            ItemDrop prefab = sword.AddComponent<ItemDrop>();
            prefab.m_itemData = Item("$item_sword_bronze", Type.OneHandedWeapon, 1f, slash: 35f);
            Trader trader = new GameObject("Haendler").AddComponent<Trader>();
            trader.m_items.Add(new Trader.TradeItem { m_prefab = prefab, m_price = 120 });
            Me.m_hovering = trader.gameObject;
            Press(KeyCode.E);
            Assert.True(StoreGui.IsVisible());
            PointAt(StoreGui.instance.m_itemList[0]);
            Assert.True(PanelShown);
            Assert.EndsWith("$item_axe_stone", PanelText("Topic"));
            Assert.Contains("$inventory_slash: <color=#8CE68C>+25</color>", PanelText("Text"));
        }
    }
}
