/*
 * Drives the inventory jobs end to end through simulated frames and UI calls. The static Bag
 * helper builds items, chests and drops and feeds key presses into EngineLoop frames; each test in
 * InventoryJobs then checks the inventory, popups and HUD messages that result. Every test opens a
 * fresh game session in its constructor, and Dispose restores the sort mode that one test changes.
 * Order matters in most tests: the inventory is opened with Tab before its buttons and grids are
 * used, and a confirmation popup is answered with Yes before the destroyed item is checked.
 */
using System;
using GC.Client.Sort;
using GC.Shared;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace GC.Client.Tests
{
    // The world the inventory tests set up, and what the user does in it.
    internal static class Bag
    {
        internal static Player Me => Player.m_localPlayer;
        internal static InventoryGui Gui => InventoryGui.instance;

        /// <summary>
        /// Builds a loose item with its own shared data instead of taking it from a prefab. Unless
        /// given, it stacks to 50, weighs 1 per unit and is worth 1; the carry-limit comments count
        /// a stack's weight as its count times this weight, so 29 iron at 10 make 290.
        /// </summary>
        internal static ItemDrop.ItemData Item(string name, int stack, int max = 50, float weight = 1f, ItemType type = ItemType.Material, int value = 1) =>
            new ItemDrop.ItemData
            {
                m_stack = stack,
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = max, m_weight = weight, m_itemType = type, m_value = value },
            };

        // The item lies on slot (x, y), as a saved inventory puts it there.
        internal static ItemDrop.ItemData Put(Inventory inventory, ItemDrop.ItemData item, int x, int y)
        {
            // Writes the slot directly and adds the item to the raw list, skipping the placement
            // AddItem would choose. Changed() follows the raw edit so the inventory updates itself
            // as it would after a normal change.
            item.m_gridPos = new Vector2i(x, y);
            inventory.m_inventory.Add(item);
            inventory.Changed();
            return item;
        }

        // A drop of the scene's item prefab lying at the position.
        internal static ItemDrop Drop(string prefab, int stack, Vector3 position)
        {
            ItemDrop drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<ItemDrop>();
            drop.transform.position = position;
            drop.m_itemData.m_stack = stack;
            // Save stores the changed stack on the drop, so a later Load, as in the carry-limit
            // test, reads back whatever amount is stored after a partial pickup.
            drop.Save();
            return drop;
        }

        internal static Container Chest(params ItemDrop.ItemData[] items)
        {
            // The chest is a bare object with a network view and a container, placed 2 units along
            // x. Items go in through AddItem in the order given.
            var go = new GameObject("piece_chest", typeof(ZNetView), typeof(Container));
            go.transform.position = new Vector3(2f, 0f, 0f);
            Container chest = go.GetComponent<Container>();
            foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        internal static void Frames(int count, params KeyCode[] held)
        {
            // Each frame advances with a step of 0.02 and keeps the given keys held throughout.
            for (int i = 0; i < count; i++) EngineLoop.Frame(0.02f, held);
        }

        // The keys go down together in one frame and are let go in the next.
        internal static void Press(params KeyCode[] keys)
        {
            EngineLoop.Frame(0.02f, keys);
            EngineLoop.Frame();
        }

        // The user looks at the object and presses E (with the keys given held), then lets go.
        internal static void Use(Component target, params KeyCode[] held)
        {
            Me.m_hovering = target.gameObject;
            // E is appended after the held keys in a new array, so Use(chest, LeftShift) holds
            // Shift and E together in one frame.
            var keys = new KeyCode[held.Length + 1];
            held.CopyTo(keys, 0);
            keys[held.Length] = KeyCode.E;
            Press(keys);
        }

        internal static void Click(InventoryGrid grid, int x, int y, params KeyCode[] held)
        {
            // The held keys go down in a frame first, so OnLeftClick, which is called outside a
            // frame, reads modifiers such as Shift or Control as held.
            EngineLoop.Frame(0.02f, held);
            grid.OnLeftClick(grid.GetElement(x, y));
        }

        internal static void Hover(InventoryGrid grid, int x, int y) => grid.m_hoveredElement = grid.GetElement(x, y);

        internal static Button Button(Transform panel, string name) => panel.Find(name).GetComponent<Button>();

        /// <summary>
        /// Fails the test unless the topmost popup is a yes/no question, then answers it as if Yes
        /// were clicked.
        /// </summary>
        internal static void Yes() => Assert.IsType<YesNoPopup>(UnifiedPopup.Peek()).yesCallback();

        /// <summary>
        /// True when any message in the HUD's shown list has exactly this text.
        /// </summary>
        internal static bool Shown(string text) => MessageHud.instance.m_shown.Exists(m => m.text == text);

        /// <summary>
        /// Returns the first item with this shared name, or null when none matches.
        /// </summary>
        internal static ItemDrop.ItemData Find(Inventory inventory, string name) => inventory.m_inventory.Find(i => i.m_shared.m_name == name);
    }

    // Issue 4: each inventory job once, from its start, as the user does it.
    [Collection("Game")]
    public class InventoryJobs : IDisposable
    {
        /// <summary>
        /// Holds the sort mode that was in effect before the test, so Dispose can put it back after
        /// a test sets it.
        /// </summary>
        readonly SortMode sortMode = Sort.Plugin.Mode.Value;

        /// <summary>
        /// Each test starts from a freshly opened game session.
        /// </summary>
        public InventoryJobs(Plugins plugins) => GameSession.Open();

        public void Dispose() => Sort.Plugin.Mode.Value = sortMode;

        [Fact]
        public void VernichtenAsksThenDestroysTheHoveredItemAndTheButtonTheDraggedAmount()
        {
            Inventory inventory = Bag.Me.GetInventory();
            ItemDrop.ItemData wood = Bag.Put(inventory, Bag.Item("$item_wood", 20), 2, 1);
            ItemDrop.ItemData stone = Bag.Put(inventory, Bag.Item("$item_stone", 10), 3, 1);
            // Tab opens the inventory, which the trash button and the grid hover below need.
            Bag.Press(KeyCode.Tab);
            Button button = Bag.Button(Bag.Gui.m_player, "GC_TrashButton");
            Assert.True(InventoryGui.IsVisible() && button.gameObject.activeInHierarchy);

            // Delete acts on the hovered slot (2,1), so the whole stack of 20 wood is named in the
            // question and removed only once Yes is answered.
            Bag.Hover(Bag.Gui.m_playerGrid, 2, 1);
            Bag.Press(KeyCode.Delete);
            var ask = Assert.IsType<YesNoPopup>(UnifiedPopup.Peek());
            Assert.Equal(GcLoc.Get("gct_confirm_text", 20, "$item_wood"), ask.text);
            Assert.True(inventory.ContainsItem(wood));
            Bag.Yes();
            Assert.False(inventory.ContainsItem(wood));
            Assert.True(Bag.Shown(GcLoc.Get("gct_done", 20, "$item_wood")));

            // Shift+click takes half of the stone up; the button destroys what is held.
            Bag.Click(Bag.Gui.m_playerGrid, 3, 1, KeyCode.LeftShift);
            // Half of the 10 stone is 5, which becomes the drag amount.
            Assert.Equal(5, Bag.Gui.m_dragAmount);
            button.onClick.Invoke();
            Bag.Yes();
            // Only the dragged 5 are destroyed and the 5 left in the slot stay; afterwards both
            // the drag and the popup are cleared.
            Assert.Equal(5, stone.m_stack);
            Assert.Null(Bag.Gui.m_dragItem);
            Assert.Null(UnifiedPopup.Peek());
        }

        [Fact]
        public void TraglimitWithShiftPicksUpOnlyWhatCanBeCarried()
        {
            Inventory inventory = Bag.Me.GetInventory();
            Bag.Put(inventory, Bag.Item("$item_iron", 29, 30, 10f), 0, 1);   // 290 of 300
            ItemDrop drop = Bag.Drop("Wood", 10, new Vector3(5f, 0f, 0f));
            Bag.Frames(30);

            // With Shift held the carry limit applies. At 290 of 300 there are 10 units of
            // capacity free, and the test expects 5 wood to be taken and 5 to stay on the ground.
            Bag.Use(drop, KeyCode.LeftShift);
            Assert.Equal(5, Bag.Find(inventory, "$item_wood").m_stack);
            // Unity's overloaded comparison treats a destroyed object as null, so this checks that
            // the drop still exists; Load then reads its stored stack.
            Assert.True(drop != null);
            drop.Load();
            Assert.Equal(5, drop.m_itemData.m_stack);
            Assert.True(Bag.Shown(GcLoc.Get("gccl_partial", 5, "$item_wood")));
        }

        [Fact]
        public void SortierenButtonsSortInventoryAndChest()
        {
            // Type mode is set so that the expected slots below follow item type.
            Sort.Plugin.Mode.Value = SortMode.Type;
            Inventory inventory = Bag.Me.GetInventory();
            ItemDrop.ItemData torch = Bag.Put(inventory, Bag.Item("$item_torch", 1, 1, type: ItemType.Torch), 0, 0);
            Bag.Put(inventory, Bag.Item("$item_wood", 10), 5, 2);
            ItemDrop.ItemData sword = Bag.Put(inventory, Bag.Item("$item_sword", 1, 1, type: ItemType.OneHandedWeapon), 1, 3);
            Bag.Put(inventory, Bag.Item("$item_wood", 30), 7, 1);
            ItemDrop.ItemData helmet = Bag.Put(inventory, Bag.Item("$item_helmet", 1, 1, type: ItemType.Helmet), 2, 2);
            Bag.Press(KeyCode.Tab);

            // The test expects the torch to stay at (0,0) and the rest to be packed from row 1 as
            // sword, helmet, then one wood stack of 40 merged from 10 and 30. That leaves 4 items
            // where there were 5.
            Bag.Button(Bag.Gui.m_player, "GC_SortInventory").onClick.Invoke();
            Assert.Equal(new Vector2i(0, 0), torch.m_gridPos);
            Assert.Equal(new Vector2i(0, 1), sword.m_gridPos);
            Assert.Equal(new Vector2i(1, 1), helmet.m_gridPos);
            ItemDrop.ItemData wood = Bag.Find(inventory, "$item_wood");
            Assert.Equal((40, new Vector2i(2, 1)), (wood.m_stack, wood.m_gridPos));
            Assert.Equal(4, inventory.NrOfItems());

            Container chest = Bag.Chest(Bag.Item("$item_stone", 5), Bag.Item("$item_axe", 1, 1, type: ItemType.Tool));
            // Using the chest opens it next to the inventory, so its sort button is found under
            // the container panel.
            Bag.Use(chest);
            Bag.Button(Bag.Gui.m_container, "GC_SortContainer").onClick.Invoke();
            // After a Type sort, the axe comes before the stone.
            Assert.Equal("$item_axe", chest.GetInventory().GetItemAt(0, 0).m_shared.m_name);
            Assert.Equal("$item_stone", chest.GetInventory().GetItemAt(1, 0).m_shared.m_name);
        }

        [Fact]
        public void KisteLeerenShiftEEmptiesTheChestWithoutOpeningIt()
        {
            // The chest belongs to another player until using it hands it over.
            Container chest = Bag.Chest(Bag.Item("$item_wood", 20), Bag.Item("$item_stone", 5));
            chest.m_nview.GetZDO().SetOwner(77);
            // Shift+E empties the chest: its 20 wood and 5 stone make the 25 counted below and
            // named in the message.
            Bag.Use(chest, KeyCode.LeftShift);

            // The inventory stays closed because the chest is emptied without being opened.
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            Assert.Equal(25, Bag.Me.GetInventory().NrOfItemsIncludingStacks());
            Assert.True(Bag.Shown(GcLoc.Get("gcq_taken", "$piece_chest", 25)));
        }
    }
}
