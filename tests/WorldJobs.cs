/*
 * Provides the helpers that the world-job tests share, then runs the normal path of each job.
 * WorldTest opens a fresh session in its constructor and places objects from ZNetScene prefabs at
 * height 0. It drives the engine in 0.05-second frames with chosen keys held, and reads results
 * from inventories, the door state in each ZDO, the message HUD and the popup stack. The module
 * settings are static config entries that outlive a test, so Dispose writes every setting the
 * tests change back to the value the tests assume. WorldJobs then covers cart pickup, held-key
 * harvesting, automatic doors and the portal rename question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GC.Shared;
using UnityEngine;
using Xunit;
using Cart = GC.Client.CartCollect.Plugin;
using Doors = GC.Client.AutoDoor.Plugin;
using Guard = GC.Client.PortalGuard.Plugin;
using Harvest = GC.Client.MassHarvest.Plugin;
using Log = BepInEx.Logging.Logger;

namespace GC.Client.Tests
{
    /// <summary>A fresh world per test, the world's objects placed from the scene's prefabs, frames with keys held.</summary>
    public abstract class WorldTest : IDisposable
    {
        /// <summary>
        /// This runs before the derived constructor, so every test starts in a new world; the
        /// fixture has already loaded the plugins.
        /// </summary>
        protected WorldTest() => GameSession.Open();

        /// <summary>
        /// xUnit calls Dispose after each test; without these resets, a setting changed in one
        /// test, such as MaxPerTick = 2, would carry over into the next test.
        /// </summary>
        public void Dispose()
        {
            Cart.OnlyMatching.Value = Cart.IncludeShips.Value = true;
            Cart.OnlyWhilePulling.Value = false;
            Cart.ToggleKey.Value = Doors.ToggleKey.Value = new KeyboardShortcut(KeyCode.None);
            Harvest.MaxPerTick.Value = 12;
            Harvest.RequireHold.Value = Harvest.Everything.Value = true;
            Doors.ExcludedPrefabs.Value = "";
            Doors.CloseWhenDanger.Value = true;
            Guard.Confirm.Value = true;
        }

        protected static Player Me => Player.m_localPlayer;

        protected static GameObject Place(string prefab, float x, float z = 0f)
        {
            // Instantiates the prefab registered in the scene and puts it at height 0, with z
            // defaulting to 0.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
            go.transform.position = new Vector3(x, 0f, z);
            return go;
        }

        protected static ItemDrop.ItemData Item(string prefab, int stack)
        {
            // The stack is set on the item returned by Clone, not on the prefab's own m_itemData.
            ItemDrop.ItemData item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        // An item lying on the ground, as dropped a second ago.
        protected static ItemDrop Drop(string prefab, int stack, float x, float z = 0f)
        {
            ItemDrop drop = Place(prefab, x, z).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = stack;
            // Save stores the changed stack with the drop, so that a later Load or pickup sees
            // this stack rather than the prefab's.
            drop.Save();
            return drop;
        }

        protected static Container Vehicle(string prefab, float x, params ItemDrop.ItemData[] cargo)
        {
            Container c = Place(prefab, x).GetComponent<Container>();
            // Cargo goes in through AddItem, so equal items may merge into one stack; Count sums
            // the stacks by name either way.
            foreach (ItemDrop.ItemData item in cargo) c.GetInventory().AddItem(item);
            return c;
        }

        protected static void Frames(float seconds, params KeyCode[] held)
        {
            // Runs fixed 0.05-second frames until the time is used up: 1 second gives about 20
            // frames, and the float sum can land just under the limit and add one more.
            for (float t = 0f; t < seconds; t += 0.05f) EngineLoop.Frame(0.05f, held);
        }

        protected static void WalkTo(float x, float z)
        {
            // Moves the player at once, with no walking, then lets 0.4 seconds of frames run so
            // that modules checking distance each frame can react.
            Me.transform.position = new Vector3(x, 0f, z);
            Frames(0.4f);
        }

        /// <summary>
        /// Matches on the shared name token such as $item_wood and adds every stack with it, so 45
        /// and 5 in two slots count as 50.
        /// </summary>
        protected static int Count(Container c, string name) =>
            c.GetInventory().m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        protected static int Mine(string name) =>
            Me.GetInventory().m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        /// <summary>
        /// The texts the message HUD currently holds; the tests search them with Contains.
        /// </summary>
        protected static List<string> Shown => MessageHud.instance.m_shown.Select(m => m.text).ToList();

        /// <summary>
        /// The top popup if it is a yes/no question, otherwise null; the tests read null as
        /// "nothing was asked".
        /// </summary>
        protected static YesNoPopup Asked => UnifiedPopup.Peek() as YesNoPopup;

        /// <summary>
        /// The door state stored in its ZDO: 0 is closed, and the tests treat any other value as
        /// open, with -1 for one of the two opening directions.
        /// </summary>
        protected static int State(GameObject door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0);

        // The use key pressed on what the player looks at, then let go.
        protected static void Use(GameObject target, params KeyCode[] also)
        {
            // The hover target is set directly, then one frame holds E plus any extra keys and one
            // frame holds nothing, so the module sees both the press and the release.
            Me.m_hovering = target;
            EngineLoop.Frame(0.05f, also.Append(KeyCode.E).ToArray());
            EngineLoop.Frame(0.05f);
        }

        protected static TeleportWorld Portal(float x, string name)
        {
            TeleportWorld portal = Place("portal_wood", x).GetComponent<TeleportWorld>();
            // A null name leaves the portal unnamed; otherwise using the portal opens the text
            // input, and OnEnter submits the name as a user would.
            if (name != null)
            {
                Use(portal.gameObject);
                TextInput.instance.OnEnter(name);
            }
            return portal;
        }
    }

    // Issue 5: each world job from its start, as the user does it.
    [Collection("Game")]
    public class WorldJobs : WorldTest
    {
        /// <summary>
        /// Takes the fixture only so that xUnit starts Plugins first; the WorldTest constructor
        /// opens the session.
        /// </summary>
        public WorldJobs(Plugins plugins) { }

        [Fact]
        public void Einsammeln_PickedUpStackGoesIntoTheCartNearby()
        {
            // The cart already holds wood, so it counts as matching; the 10 already inside plus
            // the 30 picked up make 40.
            Container cart = Vehicle("Cart", 4f, Item("Wood", 10));
            ItemDrop drop = Drop("Wood", 30, 0.6f);
            Frames(1f);   // the player's auto pickup pulls it in, the last step no further than the player, and takes it
            // Unity's overloaded == reports a destroyed object as null, so this shows the drop was
            // taken.
            Assert.True(drop == null);
            Assert.Equal(40, Count(cart, "$item_wood"));
            Assert.Equal(0, Mine("$item_wood"));
            Assert.Contains(GcLoc.Get("gcc_stored", 30, "$item_wood", "$tool_cart"), Shown);
        }

        [Fact]
        public void UmkreisErnte_HoldingUseHarvestsTheRipeCropsOfThatKindAround()
        {
            // The module logged how many crop kinds it found, and Crops holds exactly these two
            // prefab names.
            Assert.Contains(Log.Lines, l => l.Contains("2 Feldfrucht-Arten für die Massenernte erkannt."));
            Assert.Equal(new[] { "Pickable_Carrot", "Pickable_Turnip" }, Harvest.Crops.OrderBy(c => c));

            GameObject first = Place("Pickable_Carrot", 5f);
            GameObject next = Place("Pickable_Carrot", 5.5f);
            GameObject[] around = { Place("Pickable_Carrot", 6f, 1f), Place("Pickable_Carrot", 4.5f, -1.5f), Place("Pickable_Carrot", 7.5f) };
            GameObject turnip = Place("Pickable_Turnip", 6f, -1f);
            GameObject far = Place("Pickable_Carrot", 12f);

            // The press picks the crop looked at, and no more.
            Me.m_hovering = first;
            // A single frame with E: the first press harvests the hovered carrot only.
            EngineLoop.Frame(0.05f, KeyCode.E);
            Assert.True(first == null);
            Assert.All(around, c => Assert.False(c == null));

            // Still held, on the next crop: that one and the carrots within the radius.
            Me.m_hovering = next;
            // Ten frames with E held on a second carrot; the turnip is a different kind, and the
            // carrot at x 12 lies beyond the radius.
            Frames(0.5f, KeyCode.E);
            Assert.True(next == null);
            Assert.All(around, c => Assert.True(c == null));
            Assert.False(turnip == null);
            Assert.False(far == null);
            // Five carrots were harvested (first, next and the three around), and five Carrot
            // drops now lie in the world.
            Assert.Equal(5, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name == "Carrot(Clone)"));
        }

        [Fact]
        public void Tueren_DoorOpensWhenWalkingUpAndClosesWhenWalkingAway()
        {
            // With the door at z 10 and the player at the origin: at distance 10 it stays shut, at
            // 2 it opens, and back at 7 it closes, so the module's range lies between 2 and 7.
            GameObject door = Place("wood_door", 0f, 10f);
            Frames(0.4f);
            Assert.Equal(0, State(door));
            WalkTo(0f, 8f);
            Assert.Equal(-1, State(door));   // open towards the player, who comes from behind it
            WalkTo(0f, 3f);
            Assert.Equal(0, State(door));
        }

        [Fact]
        public void Portalschutz_RenameAsksAndKeepsTheOldNameToRestore()
        {
            TeleportWorld portal = Portal(3f, "Heim");
            Assert.Equal("Heim", portal.GetText());
            Assert.Null(Asked);   // a first name needs no question

            Use(portal.gameObject);
            Assert.True(TextInput.IsVisible());
            // The new name is held back until the question is answered, so the portal still shows
            // Heim.
            TextInput.instance.OnEnter("Mine");
            Assert.Equal("Heim", portal.GetText());
            Assert.Equal(GcLoc.Get("gcpg_confirm_text", "Heim", "Mine"), Asked.text);
            // Invokes the Yes callback as the button would; after that no popup remains and the
            // new name is written.
            Asked.yesCallback();
            Assert.Null(Asked);
            Assert.Equal("Mine", portal.GetText());
            ZDO zdo = portal.m_nview.GetZDO();
            // The old name and the time of the change go into the portal's ZDO under the module's
            // keys; the time is stored as DateTime ticks and must fall within the last minute.
            Assert.Equal("Heim", zdo.GetString(Guard.PrevKey, ""));
            Assert.InRange(new DateTime(zdo.GetLong(Guard.PrevTimeKey, 0L)), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // The hover text ends with one extra line naming the old name and the restore
            // shortcut.
            Assert.EndsWith("\n" + GcLoc.Get("gcpg_hover_previous", "Heim", "LeftShift + $KEY_Use"), portal.GetHoverText());

            // Shift + use asks to bring the old name back; Yes does.
            Use(portal.gameObject, KeyCode.LeftShift);
            // With Shift held, using the portal does not open the rename input; it asks to restore
            // instead.
            Assert.False(TextInput.IsVisible());
            Assert.Equal(GcLoc.Get("gcpg_restore_text", "Mine", "Heim"), Asked.text);
            Asked.yesCallback();
            Assert.Equal("Heim", portal.GetText());
            // Restoring swaps the two names, so the replaced name becomes the stored previous
            // name.
            Assert.Equal("Mine", zdo.GetString(Guard.PrevKey, ""));
        }
    }
}
