/*
 * Pins down the rules behind each world job. Every test starts with the game's auto pickup
 * switched off, so stacks reach the player only through PickUp. PickUp drops a stack beside the
 * player, lets time pass and then calls the game's own Pickup, and the cart module takes its share
 * during that call. The tests change module settings freely and rely on WorldTest.Dispose to set
 * them back. The door tests read the door state from the ZDO, and the portal test uses the ZDO's
 * DataRevision to show that nothing was written.
 */
using System.Linq;
using BepInEx.Configuration;
using GC.Shared;
using UnityEngine;
using Xunit;
using Cart = GC.Client.CartCollect.Plugin;
using Doors = GC.Client.AutoDoor.Plugin;
using Guard = GC.Client.PortalGuard.Plugin;
using Harvest = GC.Client.MassHarvest.Plugin;

namespace GC.Client.Tests
{
    // Issue 5: the rules the world jobs rest on.
    [Collection("Game")]
    public class WorldJobsRules : WorldTest
    {
        /// <summary>
        /// With auto pickup off, stacks stay on the ground until PickUp or a direct Pickup call
        /// takes them; this runs after WorldTest has opened the session.
        /// </summary>
        public WorldJobsRules(Plugins plugins) => Player.m_enableAutoPickup = false;

        // The user picks a stack up by hand (the game's pickup), a second after it fell.
        static ItemDrop PickUp(string prefab, int stack)
        {
            ItemDrop drop = Drop(prefab, stack, 1f);
            // Lets 0.6 seconds of frames pass before the pickup, so the drop is not a fresh one,
            // then requires the game to accept the pickup.
            Frames(0.6f);
            Assert.True(Me.Pickup(drop.gameObject));
            return drop;
        }

        [Fact]
        public void Einsammeln_NearestOwnedCartTakesWhatFitsTheRestStays()
        {
            Container far = Vehicle("Cart", 6f, Item("Wood", 1));
            // The near cart holds 17 stone stacks beside the 45 wood, so it can take only 5 more
            // wood, as the asserted 50 shows; the far cart has room but lies farther away.
            Container near = Vehicle("Cart", -3f, new[] { Item("Wood", 45) }.Concat(Enumerable.Range(0, 17).Select(_ => Item("Stone", 50))).ToArray());

            ItemDrop drop = PickUp("Wood", 20);
            Assert.Equal(50, Count(near, "$item_wood"));
            Assert.Equal(1, Count(far, "$item_wood"));
            // Load reads the drop's stored data again, which shows 20 minus 5 = 15 still on the
            // ground.
            drop.Load();
            Assert.Equal(15, drop.m_itemData.m_stack);
            Assert.Contains(GcLoc.Get("gcc_stored", 5, "$item_wood", "$tool_cart"), Shown);

            // The near cart is full: the rest goes into the far one.
            Assert.True(Me.Pickup(drop.gameObject));
            Assert.True(drop == null);
            Assert.Equal(16, Count(far, "$item_wood"));

            // A cart another player owns is left alone.
            far.m_nview.GetZDO().SetOwner(ZNet.GetUID() + 1);
            PickUp("Wood", 4);
            Assert.Equal(4, Mine("$item_wood"));
            Assert.Equal(16, Count(far, "$item_wood"));
        }

        [Fact]
        public void Einsammeln_OnlyMatchingShipsAndPullingAsSet()
        {
            Container cart = Vehicle("Cart", 3f, Item("Wood", 1));
            // The cart holds only wood, so while OnlyMatching is on, the stone goes to the player.
            PickUp("Stone", 4);
            Assert.Equal(4, Mine("$item_stone"));
            Cart.OnlyMatching.Value = false;
            PickUp("Stone", 4);
            Assert.Equal(4, Count(cart, "$item_stone"));

            // With OnlyWhilePulling set, the cart takes nothing until the player is attached to
            // it; after that, the 2 wood join the 1 inside to make 3.
            Cart.OnlyWhilePulling.Value = true;
            PickUp("Wood", 2);
            Assert.Equal(2, Mine("$item_wood"));
            Use(cart.gameObject);   // takes the cart's handle
            Assert.True(cart.GetComponent<Vagon>().IsAttached(Me));
            PickUp("Wood", 2);
            Assert.Equal(3, Count(cart, "$item_wood"));

            ZNetScene.instance.Destroy(cart.gameObject);
            // The boat already holds stone, so it matches: with IncludeShips off, 3 stone go to
            // the player (4 + 3 = 7); with it on, the next 3 join the boat's 1 to make 4.
            Container ship = Vehicle("Boat", 3f, Item("Stone", 1));
            Cart.IncludeShips.Value = false;
            PickUp("Stone", 3);
            Assert.Equal(7, Mine("$item_stone"));
            Cart.IncludeShips.Value = true;
            PickUp("Stone", 3);
            Assert.Equal(4, Count(ship, "$item_stone"));
        }

        [Fact]
        public void PauseKeys_SwitchEinsammelnAndTuerenOffAndOn()
        {
            Cart.ToggleKey.Value = new KeyboardShortcut(KeyCode.F7);
            Doors.ToggleKey.Value = new KeyboardShortcut(KeyCode.F6);
            Container cart = Vehicle("Cart", -3f, Item("Wood", 1));
            GameObject door = Place("wood_door", 0f, 10f);

            // One frame per key; each press toggles its module's pause and shows the matching
            // message.
            EngineLoop.Frame(0.05f, KeyCode.F7);
            EngineLoop.Frame(0.05f, KeyCode.F6);
            Assert.Contains(GcLoc.Get("gcc_paused"), Shown);
            Assert.Contains(GcLoc.Get("gcad_paused"), Shown);
            PickUp("Wood", 2);
            Assert.Equal(2, Mine("$item_wood"));
            // While the doors are paused, standing 2 units from the door leaves it shut.
            WalkTo(0f, 8f);
            Assert.Equal(0, State(door));

            EngineLoop.Frame(0.05f, KeyCode.F7);
            EngineLoop.Frame(0.05f, KeyCode.F6);
            Assert.Contains(GcLoc.Get("gcc_resumed"), Shown);
            Assert.Contains(GcLoc.Get("gcad_resumed"), Shown);
            // After resuming, the door opens with the player still standing close; no new walk is
            // needed.
            Frames(0.4f);
            Assert.NotEqual(0, State(door));
            WalkTo(0f, 0f);
            PickUp("Wood", 2);
            // The cart module is active again, so the 2 wood join the cart's 1 to make 3.
            Assert.Equal(3, Count(cart, "$item_wood"));
        }

        [Fact]
        public void UmkreisErnte_AtMostMaxPerTickPerStep()
        {
            // With MaxPerTick at 2, one step takes the hovered crop plus at most two more, so 0.3
            // seconds of held E clears three of the five; hovering a remaining carrot for another
            // 0.3 seconds takes the last two.
            Harvest.MaxPerTick.Value = 2;
            GameObject first = Place("Pickable_Carrot", 5f);
            GameObject[] field = { Place("Pickable_Carrot", 5.5f), Place("Pickable_Carrot", 6f, 1f), Place("Pickable_Carrot", 6f, -1f),
                Place("Pickable_Carrot", 6.5f), Place("Pickable_Carrot", 7f, 0.5f) };
            Me.m_hovering = first;
            EngineLoop.Frame(0.05f, KeyCode.E);
            Me.m_hovering = field[0];
            Frames(0.3f, KeyCode.E);   // one step: the crop looked at and two more
            Assert.Equal(3, field.Count(c => c == null));
            Me.m_hovering = field.First(c => c != null);
            Frames(0.3f, KeyCode.E);
            Assert.Equal(5, field.Count(c => c == null));
        }

        [Fact]
        public void UmkreisErnte_EverythingTakesOtherPickablesAndGroundItemsOfTheKind()
        {
            // With Everything off, raspberry bushes are not among Crops, so holding E picks only
            // the hovered bush.
            Harvest.Everything.Value = false;
            Pickable[] bushes = { Place("RaspberryBush", 5f).GetComponent<Pickable>(), Place("RaspberryBush", 5.5f).GetComponent<Pickable>(),
                Place("RaspberryBush", 6f).GetComponent<Pickable>() };
            Me.m_hovering = bushes[0].gameObject;
            Frames(0.5f, KeyCode.E);
            Assert.Equal(new[] { true, false, false }, bushes.Select(b => b.GetPicked()));

            // Once Everything is on, holding E on the second bush also picks the third.
            Harvest.Everything.Value = true;
            Me.m_hovering = bushes[1].gameObject;
            Frames(0.3f, KeyCode.E);
            Assert.All(bushes, b => Assert.True(b.GetPicked()));

            // Stones on the ground and loose flint: the press takes the one looked at, holding on the
            // next one takes those beside it.
            ItemDrop[] stones = { Drop("Stone", 3, 5f, 5f), Drop("Stone", 4, 5.5f, 5f), Drop("Stone", 5, 6f, 5f) };
            GameObject[] flint = { Place("Pickable_Flint", 5f, -5f), Place("Pickable_Flint", 5.5f, -5f), Place("Pickable_Flint", 6f, -5f) };
            foreach (GameObject[] kind in new[] { stones.Select(s => s.gameObject).ToArray(), flint })
            {
                // One 0.6-second frame before each kind, the same wait PickUp uses before a ground
                // item is taken.
                EngineLoop.Frame(0.6f);
                Me.m_hovering = kind[0];
                EngineLoop.Frame(0.05f, KeyCode.E);
                Me.m_hovering = kind[1];
                Frames(0.3f, KeyCode.E);
                // kind[0] goes with the press, and kind[2] goes with the held step while kind[1]
                // is hovered.
                Assert.True(kind[0] == null && kind[2] == null);
            }
            // The three flint pickables end up as three flint in the player's inventory.
            Assert.Equal(3, Mine("$item_flint"));
        }

        [Fact]
        public void Tueren_LeavesDoorsOpenedByHandKeyedFixedAndExcluded()
        {
            // Entries are trimmed and empty ones are skipped, which is why wood_gate still counts
            // as excluded below.
            Doors.ExcludedPrefabs.Value = " wood_gate ,, Tor";   // with a harmless slip
            GameObject byHand = Place("wood_door", 0f, 3f);
            GameObject keyed = Place("locked_door", 2f, 0f);
            GameObject gate = Place("wood_gate", -2f, 0f);
            GameObject stuck = Place("wood_door", 0f, -2f);
            // Set on this instance only, so this one door counts as one that cannot be closed.
            stuck.GetComponent<Door>().m_canNotBeClosed = true;

            // A door opened by hand is not taken over by the module: its state stays the same
            // after the player walks 20 units away.
            Use(byHand);
            int opened = State(byHand);
            Assert.NotEqual(0, opened);
            Frames(0.4f);
            Assert.Equal(0, State(keyed) + State(gate) + State(stuck));
            WalkTo(0f, -20f);
            Assert.Equal(opened, State(byHand));
        }

        [Fact]
        public void Tueren_DangerStopsOpeningAndClosesTheModulesDoors()
        {
            GameObject door = Place("wood_door", 0f, 10f);
            // A raider 5 units beyond the door that is not yet alerted does not stop the door from
            // opening.
            BaseAI raider = Place("Raider", 15f, 10f).GetComponent<BaseAI>();
            WalkTo(0f, 8f);
            Assert.NotEqual(0, State(door));

            // Alerting the raider counts as danger: the open door is closed, and walking closer
            // does not open it again.
            raider.SetAlerted(true);
            Frames(0.4f);
            Assert.Equal(0, State(door));
            WalkTo(0f, 9.5f);
            Assert.Equal(0, State(door));

            // Once the raider is no longer alerted, the door opens after 0.4 seconds with the
            // player still 0.5 from it.
            raider.SetAlerted(false);
            Frames(0.4f);
            Assert.NotEqual(0, State(door));

            // A raid around the player: the door stays open while the player stands in it.
            RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "raid" }, Me.transform.position);
            Frames(0.4f);
            Assert.NotEqual(0, State(door));
            // During the raid, moving to 2 units from the door closes it, although that distance
            // opens it when there is no danger.
            WalkTo(0f, 8f);
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void Tueren_TeleportDeathAndLogoutCloseTheModulesDoors()
        {
            GameObject door = Place("wood_door", 0f, 10f);
            WalkTo(0f, 8f);
            // The teleport closes the module's door at once, with no frames run in between.
            Assert.True(Me.TeleportTo(new Vector3(200f, 0f, 200f), Quaternion.identity, true));
            Assert.Equal(0, State(door));

            WalkTo(0f, 8f);
            Assert.NotEqual(0, State(door));
            // Death closes the door straight away as well; the walk before it makes sure the door
            // was open first.
            Me.OnDeath();
            Assert.Equal(0, State(door));

            WalkTo(0f, 8.5f);
            Assert.NotEqual(0, State(door));
            // Shutdown closes it just the same, after the walk to 8.5 has opened it.
            Game.instance.Shutdown();
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void Portalschutz_SameNameNoAndNoPreviousName()
        {
            TeleportWorld portal = Portal(3f, "Heim");
            ZDO zdo = portal.m_nview.GetZDO();
            // DataRevision goes up with each write to the ZDO's data, so an unchanged value shows
            // that the same name wrote nothing.
            uint revision = zdo.DataRevision;

            // The same name: nothing asked, nothing written.
            Use(portal.gameObject);
            TextInput.instance.OnEnter("Heim");
            Assert.Null(Asked);
            Assert.Equal(revision, zdo.DataRevision);

            // No keeps the name.
            Use(portal.gameObject);
            TextInput.instance.OnEnter("Weg");
            // No discards the entered name, and no further popup follows.
            Asked.noCallback();
            Assert.Null(Asked);
            Assert.Equal("Heim", portal.GetText());

            // No previous name: Shift + use says so; the hover text has nothing to add.
            Use(portal.gameObject, KeyCode.LeftShift);
            Assert.Contains(GcLoc.Get("gcpg_no_previous"), Shown);
            Assert.False(TextInput.IsVisible());
            Assert.Null(Asked);
            // While no previous name is stored, the hover text gains no previous-name line.
            Assert.DoesNotContain("\n" + GcLoc.Get("gcpg_hover_previous_list", ""), portal.GetHoverText());

            // Without ConfirmRename the new name goes through at once and the old one is kept.
            Guard.Confirm.Value = false;
            Use(portal.gameObject);
            TextInput.instance.OnEnter("Weg");
            Assert.Null(Asked);
            Assert.Equal("Weg", portal.GetText());
            // PrevKey still holds Heim, just as on the confirmed path.
            Assert.Equal("Heim", zdo.GetString(Guard.PrevKey, ""));
        }
    }
}
