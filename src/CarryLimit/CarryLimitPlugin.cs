/*
 * Limits item pickup and chest transfers to what the local player can still carry, leaving the
 * rest as a smaller stack. Active combines the config, the module state and the activation mode: a
 * held key, a key toggled while the inventory is open, or always on. The pickup prefix and the
 * auto-pickup postfix use Affordable for the carryable count and TakePartial to add a clone of
 * that size, then shrink or destroy the world drop. The chest Ctrl-click prefix applies the same
 * count to the open container. TakePartial and the chest prefix also cap each partial take at
 * Room.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using System;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Client.CarryLimit
{
    /// <summary>
    /// Begrenzt Aufheben und Kistenübertragung aufs tragbare Gewicht.
    /// Standard: Hold, Umschalt. Dann wird nur das aufgehoben, was du noch
    /// tragen kannst; der Rest bleibt als Teilstapel liegen.
    /// </summary>
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_carrylimit";
        public const string ModName = "GC_CarryLimit";
        public const string Version = "1.0.0";

        private const string Section = "4 - CarryLimit";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Activation> Mode;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<bool> AutoPickupPartial;
        internal static ConfigEntry<bool> ChestCtrlClick;

        /// <summary>
        /// True when the chainloader has a plugin loaded under this feature's own Guid; through On,
        /// that turns the limit off.
        /// </summary>
        internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        internal static bool On => Enabled.Value && !Blocked && CarryLimitState.Allowed;

        /// <summary>
        /// Toggle-mode state; starts off and flips only in Update.
        /// </summary>
        private static bool toggledOn;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = CarryLimitState.Log;

            Enabled = Gc.Bind(Config, Section, "Enabled", true,
                "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            Mode = Gc.Bind(Config, Section, "Activation", Activation.Hold,
                "Hold = nur solange die Taste gehalten wird, Toggle = Taste schaltet an/aus, Always = immer aktiv.");
            Key = Gc.Bind(Config, Section, "Key", new KeyboardShortcut(KeyCode.LeftShift),
                "Taste für Hold bzw. Toggle (Standard Umschalt: Umschalt+E hebt nur den tragbaren Teil auf). " +
                "Toggle schaltet nur bei offenem Inventar um.");
            AutoPickupPartial = Gc.Bind(Config, Section, "AutoPickupPartial", true,
                "In den Modi Toggle und Always: auch das automatische Aufheben nimmt Teilstapel, statt zu schwere Stapel liegen zu lassen.");
            ChestCtrlClick = Gc.Bind(Config, Section, "ChestCtrlClick", true,
                "Strg+Linksklick in einer Kiste nimmt nur so viel vom Stapel, wie du tragen kannst.");
        }

        internal static void Update()
        {
            // Only Toggle mode reads the key here; Hold mode reads it live in Active.
            if (Mode.Value != Activation.Toggle || !On)
                return;
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
                return;
            if (!Gc.Down(Key))
                return;
            toggledOn = !toggledOn;
            Gc.Center(GcLoc.Get(toggledOn ? "gccl_on" : "gccl_off"));
        }

        /// <summary>
        /// Whether the limit applies right now: Toggle returns the flipped state, Always returns
        /// true, and any other mode is handled as Hold.
        /// </summary>
        internal static bool Active
        {
            get
            {
                if (!On)
                    return false;
                switch (Mode.Value)
                {
                    case Activation.Toggle: return toggledOn;
                    case Activation.Always: return true;
                    default:
                        // Hold mode: ignored while text input is active and when no main key is
                        // bound, so an unbound key never counts as held. The shortcut's keys count
                        // as held whatever else is held, E to pick up included.
                        return !Gc.TextInputActive() && Key.Value.MainKey != KeyCode.None
                            && Input.GetKey(Key.Value.MainKey) && Key.Value.Modifiers.All(Input.GetKey);
                }
            }
        }

        /// <summary>Wie viele Stück dieses Stapels der Spieler noch tragen kann.</summary>
        internal static int Affordable(Player player, ItemDrop.ItemData item)
        {
            float weight = item.m_shared.m_weight;
            // Items of at most 0.0001 weight are always affordable in full.
            if (weight <= 0.0001f)
                return item.m_stack;
            // Negative when the player is already overloaded; the clamp then gives 0.
            float free = player.GetMaxCarryWeight() - player.GetInventory().GetTotalWeight();
            // Example: max 300, carried 290, weight 4 gives free 10, and 10/4 = 2.5 floors to 2.
            // The added 0.0001 keeps an exact fit such as 12/4 from flooring to one less through
            // float error.
            return Mathf.Clamp(Mathf.FloorToInt(free / weight + 0.0001f), 0, item.m_stack);
        }

        /// <summary>Wie viele Stück in das Inventar passen.</summary>
        internal static int Room(Inventory inventory, ItemDrop.ItemData item)
        {
            // Space left on matching partial stacks plus full stacks in empty slots. Example: 30
            // left on partial stacks plus 2 empty slots at max stack 50 gives 130; a max stack
            // below 1 counts as 1.
            return inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                 + inventory.GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        }

        /// <summary>Hebt nur einen Teil des Stapels auf; der Rest bleibt liegen.</summary>
        internal static bool TakePartial(Player player, ItemDrop drop, int amount)
        {
            // Only the owner of the drop's ZDO changes it; anyone else gets false with nothing
            // changed.
            if (drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner())
                return false;

            Inventory inventory = player.GetInventory();
            // Capped by free room and by the stack size, so a larger request never takes more than
            // exists or fits.
            amount = Mathf.Min(Mathf.Min(amount, Room(inventory, drop.m_itemData)), drop.m_itemData.m_stack);
            if (amount <= 0)
            {
                Gc.Center("$msg_noroom");
                return false;
            }

            // A clone is added, so the drop keeps its own item data for the remainder.
            ItemDrop.ItemData copy = drop.m_itemData.Clone();
            copy.m_stack = amount;

            // The taken count comes from the inventory's item count, so the drop loses only what
            // actually arrived.
            int before = inventory.NrOfItemsIncludingStacks();
            inventory.AddItem(copy);
            int taken = inventory.NrOfItemsIncludingStacks() - before;
            if (taken <= 0)
                return false;

            int left = drop.m_itemData.m_stack - taken;
            // Everything taken destroys the networked drop; otherwise the smaller stack is written
            // back through Save.
            if (left <= 0)
                ZNetScene.instance.Destroy(drop.gameObject);
            else
            {
                drop.m_itemData.m_stack = left;
                drop.Save();
            }

            player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            player.ShowPickupMessage(copy, taken);

            if (left > 0)
                Gc.TopLeft(GcLoc.Get("gccl_partial", left, Localization.instance.Localize(drop.m_itemData.m_shared.m_name)));
            return true;
        }
    }

    /// <summary>Beim Aufheben nur so viel vom Stapel nehmen, wie der Spieler tragen kann.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class PickupPatch
    {
        /// <summary>
        /// False __runOriginal means an earlier prefix already skipped the original, and this one
        /// keeps it skipped.
        /// </summary>
        private static bool Prefix(Humanoid __instance, GameObject go, bool autoPickupDelay, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (__instance != Player.m_localPlayer || !Plugin.Active || go == null)
                return true;

            Player player = (Player)__instance;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null || !drop.CanPickup(autoPickupDelay) || player.IsTeleporting())
                return true;

            // Refreshes the item data from the ZDO before any counting.
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            // Quest items, and single items that still fit, go to the original pickup.
            if (item.m_shared.m_questItem || (item.m_stack <= 1 && Plugin.Affordable(player, item) >= 1))
                return true;

            int can = Plugin.Affordable(player, item);
            if (can >= item.m_stack)
                return true;

            // Nothing fits: a message is shown, the result is false and the original is skipped,
            // so the item stays on the ground.
            if (can <= 0)
            {
                Gc.Center(GcLoc.Get("gccl_too_heavy"));
                __result = false;
                return false;
            }

            __result = Plugin.TakePartial(player, drop, can);
            return false;
        }
    }

    /// <summary>Auto-Aufheben nimmt Teilstapel, wenn aktiv. Vanilla läuft weiter.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    internal static class AutoPickupPatch
    {
        /// <summary>
        /// Reused hit buffer; colliders beyond its 64 slots are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Shared throttle, one scan every 0.25 s.
        /// </summary>
        private static float nextCheck;

        private static void Postfix(Player __instance)
        {
            // Hold mode is left out; auto pickup only goes partial in Toggle or Always.
            if (__instance != Player.m_localPlayer || !Plugin.AutoPickupPartial.Value
                || Plugin.Mode.Value == Activation.Hold || !Plugin.Active
                || !Player.m_enableAutoPickup || __instance.IsTeleporting())
                return;
            if (Time.time < nextCheck)
                return;
            nextCheck = Time.time + 0.25f;

            // Sphere centred 1 m above the player, using the player's auto-pickup range and mask.
            int found = Physics.OverlapSphereNonAlloc(
                __instance.transform.position + Vector3.up, __instance.m_autoPickupRange, Hits, __instance.m_autoPickupMask);
            for (int i = 0; i < found; i++)
            {
                Rigidbody body = Hits[i].attachedRigidbody;
                ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : null;
                if (drop == null || !drop.m_autoPickup || drop.IsPiece() || !drop.CanPickup(true) || drop.InTar())
                    continue;

                drop.Load();
                ItemDrop.ItemData item = drop.m_itemData;
                if (item.m_shared.m_questItem)
                    continue;
                // Passt die ganze Ladung, bleibt sie Vanilla überlassen.
                if (item.GetWeight() + __instance.GetInventory().GetTotalWeight() <= __instance.GetMaxCarryWeight())
                    continue;

                // Runs only for stacks too heavy as a whole, so a result of 0 means nothing fits
                // and the drop is skipped.
                int can = Plugin.Affordable(__instance, item);
                if (can > 0 && __instance.GetInventory().CanAddItem(item, can))
                {
                    Plugin.TakePartial(__instance, drop, can);
                    return; // einen pro Prüfung
                }
            }
        }
    }

    /// <summary>
    /// Strg+Linksklick in einer Kiste nimmt nur den tragbaren Teil.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class ChestCtrlClickPatch
    {
        /// <summary>
        /// Runs before prefixes of normal priority on the same method.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
            InventoryGrid.Modifier mod, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            // Move is the Ctrl-click modifier; clicks during a drag are left alone.
            if (!Plugin.On || !Plugin.ChestCtrlClick.Value || mod != InventoryGrid.Modifier.Move || item == null
                || grid == null || __instance.m_dragGo != null)
                return true;

            Player player = Player.m_localPlayer;
            Container container = __instance.m_currentContainer;
            // Only clicks in the grid that shows the open container's inventory, meaning items
            // taken out of the chest.
            if (player == null || container == null || grid.GetInventory() != container.GetInventory() || item.m_shared.m_questItem)
                return true;

            int can = Plugin.Affordable(player, item);
            // Example: carryable 7 and room 5 give 5; a stack of 5 or fewer then moves as usual.
            int take = Mathf.Min(can, Plugin.Room(player.GetInventory(), item));
            if (take >= item.m_stack)
                return true;

            if (take <= 0)
            {
                // Blames weight when nothing is carryable, otherwise missing room; returning false
                // swallows the click.
                Gc.Center(can <= 0 ? GcLoc.Get("gccl_too_heavy") : "$msg_noroom");
                return false;
            }

            Inventory from = grid.GetInventory();
            Inventory to = player.GetInventory();
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = take;

            int before = to.NrOfItemsIncludingStacks();
            to.AddItem(copy);
            int taken = to.NrOfItemsIncludingStacks() - before;
            if (taken <= 0)
                return false;

            // Removes from the chest exactly the amount that arrived in the player's inventory.
            from.RemoveItem(item, taken);
            __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
            Gc.TopLeft(GcLoc.Get("gccl_chest_partial", taken, Localization.instance.Localize(item.m_shared.m_name)));
            return false;
        }
    }
}
