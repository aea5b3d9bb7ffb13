/*
 * Sends the local player's stackable ground pickups into a nearby cart or, if enabled, a ship
 * instead of the player's inventory. The Humanoid.Pickup prefix filters the item and its drop,
 * asks FindTarget for the closest fitting container, adds a clone there, and then destroys the
 * drop or shrinks its stack by what fit. FindTarget searches a sphere of the configured radius and
 * keeps only free containers under a cart or ship that this client owns, consulting the optional
 * Guilds_Vehicle cargo check by reflection. Init must run first, because every config entry starts
 * as null.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Client.CartCollect
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_cartcollect", ModName = "GC_CartCollect", Version = "1.0.0";
        internal static BepInEx.Logging.ManualLogSource Log = null;
        internal static ConfigEntry<bool> Enabled = null, OnlyMatching = null, IncludeShips = null, OnlyWhilePulling = null;
        internal static ConfigEntry<float> Range = null;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey = null;
        /// <summary>
        /// Shared overlap buffer: OverlapSphereNonAlloc fills at most 64 colliders, so in a crowded
        /// area any further hits are not considered.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Flipped by the pause key and checked by the pickup prefix next to On; it is not written
        /// to the config.
        /// </summary>
        internal static bool paused = false;

        /// <summary>
        /// True when a separate plugin with this feature's own Guid is loaded, which turns this
        /// copy off.
        /// </summary>
        internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);
        internal static bool On => Enabled.Value && !Blocked && CartCollectState.Allowed;

        internal static MethodInfo canUseCargo = null;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = CartCollectState.Log;
            Enabled = Gc.Bind(Config, "5 - CartCollect", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            Range = Gc.Bind(Config, "5 - CartCollect", "Range", 10f, "Suchradius in Metern um den Spieler.", new AcceptableValueRange<float>(2f, 30f));
            OnlyMatching = Gc.Bind(Config, "5 - CartCollect", "OnlyMatchingItems", true, "Nur Items, die im Fahrzeug schon liegen (Holz zu Holz, Stein zu Stein). " +
                                                                                           "Aus = alles, was Platz hat.");
            IncludeShips = Gc.Bind(Config, "5 - CartCollect", "IncludeShips", true, "Auch Schiffe mit Laderaum befüllen.");
            OnlyWhilePulling = Gc.Bind(Config, "5 - CartCollect", "OnlyWhilePulling", false, "Karren nur befüllen, während du ihn ziehst.");
            ToggleKey = Gc.Bind(Config, "5 - CartCollect", "PauseKey", new KeyboardShortcut(KeyCode.None), "Optionale Taste, um die Funktion kurz an- und auszuschalten.");

            // The cargo check is looked up only when Guilds_Vehicle is loaded; if the type or the
            // method with exactly this (ZNetView, Player) signature is missing, canUseCargo stays
            // null and CargoAllowed allows everything.
            if (Chainloader.PluginInfos.ContainsKey("sollavex.guilds_vehicle"))
            {
                Type api = AccessTools.TypeByName("GuildVehicle.VehicleAPI");
                canUseCargo = api == null ? null
                    : AccessTools.Method(api, "CanUseCargo", new Type[] { typeof(ZNetView), typeof(Player) });
            }
        }

        internal static void Update()
        {
            // The key only toggles while the feature is on and a local player exists.
            if (On && Player.m_localPlayer != null && Gc.Down(ToggleKey))
            {
                paused = !paused;
                Gc.Center(GcLoc.Get(paused ? "gcc_paused" : "gcc_resumed"));
            }
        }

        // Erlaubt, was Guilds_Vehicle per CanUseCargo freigibt;
        // ohne Guilds_Vehicle im Modset nur die harten Blocker.
        private static bool cargoCheckFailed = false;
        private static bool CargoAllowed(ZNetView vehicle, Player player)
        {
            if (canUseCargo == null || vehicle == null) return true;
            try
            {
                object res = canUseCargo.Invoke(null, new object[] { vehicle, player });
                // Only a boolean true allows; any other return value counts as a refusal.
                return res is bool allow && allow;
            }
            catch (Exception ex)
            {
                // After one failure the reference is dropped and the flag makes FindTarget return
                // null, so items go through the normal pickup until restart.
                canUseCargo = null;
                cargoCheckFailed = true;
                Log.LogWarning("Einsammeln: Die Prüfung von Guilds_Vehicle (VehicleAPI.CanUseCargo) schlug fehl, Einsammeln ins Fahrzeug bleibt bis zum Neustart aus (" +
                               ex.GetBaseException().Message + ").");
                return false;
            }
        }

        // Nächstes Fahrzeug in Reichweite: eigene Instanz, nicht in Benutzung, genug Laderaum frei.
        internal static Container FindTarget(Player player, ItemDrop.ItemData item)
        {
            if (cargoCheckFailed) return null;
            // Hits on the item and piece layers count too; GetComponentInParent climbs from
            // whatever collider was hit up to its container.
            int mask = LayerMask.GetMask("vehicle", "piece", "item");
            int count = Physics.OverlapSphereNonAlloc(player.transform.position, Range.Value, Hits, mask);
            Container best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Container c = Hits[i].GetComponentInParent<Container>();
                // A vehicle has several colliders, and skipping the current best avoids running
                // its checks and the reflection call again.
                if (c == null || c == best) continue;
                Vagon vagon = c.GetComponentInParent<Vagon>();
                Ship ship = c.GetComponentInParent<Ship>();
                if (vagon == null && (ship == null || !IncludeShips.Value)) continue;
                // OnlyWhilePulling only filters carts, which then count only while attached to
                // this player; ships ignore it.
                if (vagon != null && OnlyWhilePulling.Value && !vagon.IsAttached(player)) continue;
                ZNetView nview = c.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || c.IsInUse() || Gc.IsAutoLocked(c)) continue;
                // The cargo check receives the network view of the cart or ship itself, not of the
                // container. The vehicle check above guarantees that one of the two exists.
                if (!CargoAllowed(vagon != null ? vagon.GetComponent<ZNetView>() : ship.GetComponent<ZNetView>(), player)) continue;
                c.Load();
                Inventory inv = c.GetInventory();
                // CanAddItem with 1 only asks whether at least one unit fits; the prefix moves
                // what fits and leaves the rest on the ground.
                if (inv == null || !inv.CanAddItem(item, 1)) continue;
                // Matching goes by shared item name, so with this option on an empty vehicle is
                // never chosen.
                if (OnlyMatching.Value && !inv.ContainsItemByName(item.m_shared.m_name)) continue;
                float distance = Vector3.Distance(player.transform.position, c.transform.position);
                // The strict comparison keeps the earlier hit when two containers are equally far
                // away.
                if (distance < bestDistance)
                {
                    best = c;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class PickupPatch
    {
        /// <summary>
        /// Returning true hands the pickup to the game unchanged; returning false skips it and
        /// reports success through __result.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Humanoid __instance, GameObject go, bool autoPickupDelay, ref bool __result)
        {
            if (!Plugin.On || Plugin.paused) return true;
            if (__instance != Player.m_localPlayer || go == null) return true;
            Player player = (Player)__instance;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null || player.IsTeleporting() || !drop.CanPickup(autoPickupDelay)) return true;
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            // Quest items, non-stackable items and items with custom data always use the normal
            // pickup.
            if (item.m_shared.m_questItem || item.m_shared.m_maxStackSize <= 1 || item.m_customData.Count > 0) return true;
            if (drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()) return true;
            Container target = Plugin.FindTarget(player, item);
            if (target == null) return true;

            int before = item.m_stack;
            string itemName = item.m_shared.m_name;
            Inventory targetInventory = target.GetInventory();
            int countBefore = targetInventory.NrOfItemsIncludingStacks();
            // The clone goes into the vehicle while the drop keeps its own ItemData; the moved
            // amount is the change in total stack count, e.g. stack 50 with room for 30 gives
            // moved 30.
            targetInventory.AddItem(item.Clone());
            int moved = targetInventory.NrOfItemsIncludingStacks() - countBefore;
            if (moved <= 0) return true;
            // If all of it fit, the drop is removed; otherwise the example leaves 50 - 30 = 20 on
            // the drop, which is saved back.
            if (moved >= before)
            {
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                item.m_stack = before - moved;
                drop.Save();
            }
            player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            Gc.TopLeft(GcLoc.Get("gcc_stored", moved, Localization.instance.Localize(itemName), Localization.instance.Localize(target.m_name)));
            __result = true;
            return false;
        }
    }
}
