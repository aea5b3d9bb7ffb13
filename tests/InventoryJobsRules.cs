/*
 * Checks the edge rules behind the inventory jobs. These cover what the trash key refuses, when
 * the carry limit blocks, splits or stays out of a pickup, how the sort key orders items around
 * locked ones, and what happens with chests that another peer owns. Everything runs through Bag
 * helpers and frames, so each popup or HUD message is checked right after the press that causes
 * it. Dispose puts back the sort mode, the sort key and the carry-limit activation, which these
 * tests change.
 */
using System;
using System.Linq;
using GC.Client.CarryLimit;
using GC.Client.Sort;
using GC.Shared;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace GC.Client.Tests
{
    // Issue 4: the rules the inventory jobs rest on.
    [Collection("Game")]
    public class InventoryJobsRules : IDisposable
    {
        /// <summary>
        /// Peer id set as owner to make a chest belong to another client.
        /// </summary>
        const long OtherPeer = 77;
        readonly SortMode sortMode = Sort.Plugin.Mode.Value;

        public InventoryJobsRules(Plugins plugins) => GameSession.Open();

        public void Dispose()
        {
            Sort.Plugin.Mode.Value = sortMode;
            Sort.Plugin.SortPlayerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
            CarryLimit.Plugin.Mode.Value = Activation.Hold;
        }

        [Fact]
        public void VernichtenTakesChestItemsOfAnOwnedChestAndRefusesLockedEquippedAndForeign()
        {
            Inventory inventory = Bag.Me.GetInventory();
            ItemDrop.ItemData locked = Bag.Put(inventory, Bag.Item("$item_coins", 10), 0, 1);
            // Setting the lock key in the item's custom data marks the item as locked for the
            // jobs.
            locked.m_customData[Gc.LockKey] = "1";
            ItemDrop.ItemData sword = Bag.Put(inventory, Bag.Item("$item_sword", 1, 1, type: ItemType.OneHandedWeapon), 1, 1);
            Bag.Me.EquipItem(sword);
            Container chest = Bag.Chest(Bag.Item("$item_wood", 20), Bag.Item("$item_stone", 5));
            Bag.Use(chest);
            InventoryGrid grid = Bag.Gui.m_playerGrid;

            // A locked or an equipped item is refused with its own message and no question, so
            // both items are still there afterwards.
            Bag.Hover(grid, 0, 1);
            Bag.Press(KeyCode.Delete);
            Assert.True(Bag.Shown(GcLoc.Get("gct_locked")));
            Bag.Hover(grid, 1, 1);
            Bag.Press(KeyCode.Delete);
            Assert.True(Bag.Shown(GcLoc.Get("gct_equipped")));
            Assert.Null(UnifiedPopup.Peek());
            Assert.Equal(2, inventory.NrOfItems());

            // The player grid's hover is cleared first, so Delete targets the container grid's
            // slot (0,0), which holds the wood.
            grid.m_hoveredElement = null;
            Bag.Hover(Bag.Gui.m_containerGrid, 0, 0);
            Bag.Press(KeyCode.Delete);
            // This client owns the chest, so its wood is destroyed once Yes is answered.
            Bag.Yes();
            Assert.Null(Bag.Find(chest.GetInventory(), "$item_wood"));

            // Another player has taken the chest over: its items are left alone, without a question.
            chest.m_nview.GetZDO().SetOwner(OtherPeer);
            Bag.Hover(Bag.Gui.m_containerGrid, 1, 0);
            Bag.Press(KeyCode.Delete);
            Assert.Null(UnifiedPopup.Peek());
            Assert.NotNull(Bag.Find(chest.GetInventory(), "$item_stone"));
        }

        [Fact]
        public void TraglimitRefusesWhatIsTooHeavyAndLeavesStacksThatFitToTheGame()
        {
            Inventory inventory = Bag.Me.GetInventory();
            ItemDrop.ItemData iron = Bag.Put(inventory, Bag.Item("$item_iron", 30, 30, 10f), 0, 1);   // 300 of 300
            ItemDrop drop = Bag.Drop("Wood", 10, new Vector3(5f, 0f, 0f));
            Bag.Frames(30);

            // At 300 of 300 nothing more fits, so the pickup is refused with a message and the
            // drop keeps all 10.
            Bag.Use(drop, KeyCode.LeftShift);
            Assert.True(Bag.Shown(GcLoc.Get("gccl_too_heavy")));
            Assert.Null(Bag.Find(inventory, "$item_wood"));
            Assert.Equal(10, drop.m_itemData.m_stack);

            // Once the iron is gone the whole stack fits. The pickup is then left to the game,
            // which takes all 10 and destroys the drop.
            inventory.RemoveItem(iron);
            Bag.Use(drop, KeyCode.LeftShift);
            Assert.Equal(10, Bag.Find(inventory, "$item_wood").m_stack);
            Assert.True(drop == null);
        }

        [Fact]
        public void TraglimitToggleSwitchesInTheOpenInventoryAndAutoPickupTakesAPartialStack()
        {
            // In toggle mode, a Shift press while the inventory is open switches the limit on or
            // off; Tab opens and closes the inventory around each press.
            CarryLimit.Plugin.Mode.Value = Activation.Toggle;
            Inventory inventory = Bag.Me.GetInventory();
            Bag.Put(inventory, Bag.Item("$item_iron", 29, 30, 10f), 0, 1);   // 290 of 300
            Bag.Press(KeyCode.Tab);
            Bag.Press(KeyCode.LeftShift);
            Assert.True(Bag.Shown(GcLoc.Get("gccl_on")));
            Bag.Press(KeyCode.Tab);

            // The drop lies just above the player so that automatic pickup reaches it within the
            // 40 frames. With the limit on, only 5 of the 10 are taken.
            ItemDrop drop = Bag.Drop("Wood", 10, Bag.Me.transform.position + Vector3.up);
            Bag.Frames(40);
            Assert.Equal(5, Bag.Find(inventory, "$item_wood").m_stack);
            Assert.Equal(5, drop.m_itemData.m_stack);

            Bag.Press(KeyCode.Tab);
            Bag.Press(KeyCode.LeftShift);
            Assert.True(Bag.Shown(GcLoc.Get("gccl_off")));
            Assert.False(CarryLimit.Plugin.Active);
        }

        [Fact]
        public void TraglimitCtrlClickInAChestMovesOnlyTheCarryablePart()
        {
            Inventory inventory = Bag.Me.GetInventory();
            Bag.Put(inventory, Bag.Item("$item_iron", 25, 30, 10f), 0, 1);   // 250 of 300
            Container chest = Bag.Chest(Bag.Item("$item_copper", 10, weight: 10f));
            Bag.Use(chest);

            // Ctrl+click moves the stack across. At 250 of 300, 50 units are free, and 5 copper at
            // 10 each weigh 50, so 5 move and 5 stay in the chest.
            Bag.Click(Bag.Gui.m_containerGrid, 0, 0, KeyCode.LeftControl);
            Assert.Equal(5, Bag.Find(inventory, "$item_copper").m_stack);
            Assert.Equal(5, Bag.Find(chest.GetInventory(), "$item_copper").m_stack);
            Assert.True(Bag.Shown(GcLoc.Get("gccl_chest_partial", 5, "$item_copper")));
        }

        [Theory]
        [InlineData(SortMode.Name, "$item_a,$item_b,$item_c")]
        [InlineData(SortMode.Weight, "$item_b,$item_c,$item_a")]
        [InlineData(SortMode.Value, "$item_c,$item_a,$item_b")]
        public void SortierenKeySortsByTheChosenOrderAndLeavesLockedItems(SortMode mode, string expected)
        {
            // Each case sorts the three items in row 1 behind the locked item at (0,1), which must
            // not move. Weight and Value order by stack totals from highest down: Weight gives b
            // 9, c 6, a 5, and Value gives c 20, a 15, b 1.
            Sort.Plugin.Mode.Value = mode;
            // F6 is bound as the sort key here and unbound again in Dispose.
            Sort.Plugin.SortPlayerKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F6);
            Inventory inventory = Bag.Me.GetInventory();
            Bag.Put(inventory, Bag.Item("$item_c", 2, weight: 3f, value: 10), 4, 1);    // weight 6, value 20
            Bag.Put(inventory, Bag.Item("$item_a", 5, weight: 1f, value: 3), 6, 2);     // weight 5, value 15
            Bag.Put(inventory, Bag.Item("$item_b", 1, weight: 9f, value: 1), 3, 3);     // weight 9, value 1
            ItemDrop.ItemData locked = Bag.Put(inventory, Bag.Item("$item_z", 1), 0, 1);
            locked.m_customData[Gc.LockKey] = "1";
            Bag.Press(KeyCode.Tab);

            Bag.Press(KeyCode.F6);
            Assert.Equal(new Vector2i(0, 1), locked.m_gridPos);
            // Reads the names in slots 1 to 3 of row 1, just after the locked item.
            string order = string.Join(",", new[] { 1, 2, 3 }.Select(x => inventory.GetItemAt(x, 1).m_shared.m_name));
            Assert.Equal(expected, order);
        }

        [Fact]
        public void SortierenLeavesAChestThisClientDoesNotOwn()
        {
            Sort.Plugin.Mode.Value = SortMode.Name;
            Container chest = Bag.Chest(Bag.Item("$item_b", 1), Bag.Item("$item_a", 1));
            Bag.Use(chest);
            // Ownership passes to the other peer after the chest is opened, so the sort button
            // acts on a chest this client no longer owns and the order b, a stays.
            chest.m_nview.GetZDO().SetOwner(OtherPeer);

            Bag.Button(Bag.Gui.m_container, "GC_SortContainer").onClick.Invoke();
            Assert.Equal("$item_b", chest.GetInventory().GetItemAt(0, 0).m_shared.m_name);
        }

        [Fact]
        public void KisteLeerenOpensAnEmptyChestAndGivesUpWithoutOwnership()
        {
            // Shift+E on an empty chest falls back to opening it, as plain E would.
            Container empty = Bag.Chest();
            Bag.Use(empty, KeyCode.LeftShift);
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(empty, Bag.Gui.m_currentContainer);
            Bag.Press(KeyCode.Tab);

            // The chest belongs to another player, who takes it back before the hand-over reaches us.
            Container chest = Bag.Chest(Bag.Item("$item_wood", 20));
            chest.m_nview.GetZDO().SetOwner(OtherPeer);
            // Hovering is set by hand and Shift+E is held for a single frame; the owner is then
            // set to the other peer again before later frames run.
            Bag.Me.m_hovering = chest.gameObject;
            Bag.Frames(1, KeyCode.LeftShift, KeyCode.E);
            chest.m_nview.GetZDO().SetOwner(OtherPeer);
            // At a step of 0.02, the timeout message is expected after 140 frames and by 160. The
            // 20 wood stay in the chest and the inventory never opens.
            Bag.Frames(140);
            Assert.False(Bag.Shown(GcLoc.Get("gcq_timeout")));
            Bag.Frames(20);
            Assert.True(Bag.Shown(GcLoc.Get("gcq_timeout")));
            Assert.Equal(20, chest.GetInventory().NrOfItemsIncludingStacks());
            Assert.False(InventoryGui.IsVisible());
        }
    }
}
