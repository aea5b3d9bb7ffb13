/*
 * Empties a container into the player's inventory without opening it when the modifier key is held
 * during Interact. The Interact prefix records the container and time, and the open-response
 * prefix matches a response within three seconds. When access is granted, it stops the menu from
 * opening and hands the container to Update through Waiting. Update waits up to three seconds for
 * this client to own the container, then runs InventoryGui's take-all against it and reports how
 * many items moved.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Client.QuickTake
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_quicktake", ModName = "GC_QuickTake", Version = "1.1.0";
        internal static BepInEx.Logging.ManualLogSource Log = null;
        internal static ConfigEntry<bool> Enabled = null;
        internal static ConfigEntry<KeyCode> Modifier = null;

        internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);
        internal static bool On => Enabled.Value && !Blocked && QuickTakeState.Allowed;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = QuickTakeState.Log;
            Enabled = Gc.Bind(Config, "3 - QuickTake", "Enabled", true, "Kiste mit Umschalt+E leeren, ohne sie zu öffnen (auch im Menü GC Option).");
            Modifier = Gc.Bind(Config, "3 - QuickTake", "TakeAllModifier", KeyCode.LeftShift, "Diese Taste halten und eine Kiste benutzen (E): alles nehmen statt öffnen.");
        }

        /// <summary>
        /// A pending request; it is cleared on every local interaction and once a response has been
        /// handled.
        /// </summary>
        internal static Container RequestedFor = null;
        internal static float RequestedAt = -100f;

        internal static Container Waiting = null;
        internal static float WaitingSince = 0f;

        internal static void Update()
        {
            if (Waiting == null) return;
            Container container = Waiting;
            Player player = Player.m_localPlayer;
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || player == null)
            {
                Waiting = null;
                return;
            }
            // The take-all waits until this client owns the container's network object.
            if (!container.m_nview.IsOwner())
            {
                // Ownership did not arrive within three seconds, so the request is dropped with a
                // message.
                if (Time.time - WaitingSince > 3f)
                {
                    Waiting = null;
                    Gc.Center(GcLoc.Get("gcq_timeout"));
                }
                return;
            }
            Waiting = null;
            if (container.IsInUse()) return;
            container.Load();
            Inventory inventory = container.GetInventory();
            int before = inventory.NrOfItemsIncludingStacks();
            InventoryGui inventoryGui = InventoryGui.instance;
            // OnTakeAll works on the GUI's current container, so the target is swapped in and the
            // previous one restored in finally, even if OnTakeAll throws.
            Container previous = inventoryGui.m_currentContainer;
            inventoryGui.m_currentContainer = container;
            try { inventoryGui.OnTakeAll(); }
            finally { inventoryGui.m_currentContainer = previous; }
            // Counted across stacks, e.g. 40 items before and 12 left gives 28 taken; 0 shows the
            // nothing-taken message.
            int taken = before - inventory.NrOfItemsIncludingStacks();
            Gc.TopLeft(taken > 0 ? GcLoc.Get("gcq_taken", Localization.instance.Localize(container.m_name), taken) : GcLoc.Get("gcq_nothing"));
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class ContainerInteractPatch
    {
        /// <summary>
        /// Last priority lets __runOriginal show whether an earlier prefix already cancelled the
        /// interaction.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal)
        {
            if (character != Player.m_localPlayer | hold) return;
            Plugin.RequestedFor = null;
            // Holding the hold input, typing, running, a cancelled interact, a disabled feature or
            // an unset key all lead to a normal open.
            if (!__runOriginal || !Plugin.On || Plugin.Modifier.Value == KeyCode.None ||
                !Input.GetKey(Plugin.Modifier.Value) || Gc.TextInputActive() || character.IsRunning()) return;
            // An empty container opens as usual instead of being marked for take-all.
            if (__instance.GetInventory() != null && __instance.GetInventory().NrOfItems() > 0)
            {
                Plugin.RequestedFor = __instance;
                Plugin.RequestedAt = Time.time;
            }
        }
    }

    // Freigabe übernehmen, ohne das Behältermenü zu öffnen oder take_inventory zu senden: nach der Berechtigung leert
    // OnTakeAll an allen Zeitpunkten und trennt den Container wieder ab.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
    internal static class OpenResponsePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Container __instance, bool granted, bool __runOriginal)
        {
            // Responses for other containers, or more than three seconds after the request, go to
            // the game unchanged.
            if (!Plugin.On || Plugin.RequestedFor != __instance ||
                Time.time - Plugin.RequestedAt > 3f || Player.m_localPlayer == null) return true;
            Plugin.RequestedFor = null;
            // If another prefix already cancelled the original, the request is consumed without
            // doing anything.
            if (!__runOriginal) return false;
            // A refusal goes to the game's own handling.
            if (!granted) return true;
            // Skipping the original stops the container menu from opening; Update does the
            // emptying.
            Plugin.Waiting = __instance;
            Plugin.WaitingSince = Time.time;
            return false;
        }
    }
}
