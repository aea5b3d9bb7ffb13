/*
 * Adds inventory sorting to the client. Init binds the sort mode, hotbar, stacking, hotkey and
 * button-offset settings. Update runs each frame: it hides the buttons while the feature is off,
 * otherwise clones the game's take-all button into a sort button for the player inventory and one
 * for the container panel, and reacts to the hotkeys only while the inventory window is visible.
 * Both sort paths clear the dragged item and hand the inventory to Sorter.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GC.Shared;

namespace GC.Client.Sort
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_sort";
        public const string ModName = "GC_Sort";
        public const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<SortMode> Mode;
        internal static ConfigEntry<bool> SkipHotbar;
        internal static ConfigEntry<bool> MergeStacks;
        internal static ConfigEntry<KeyboardShortcut> SortPlayerKey;
        internal static ConfigEntry<KeyboardShortcut> SortContainerKey;
        internal static ConfigEntry<Vector2> PlayerButtonOffset;
        internal static ConfigEntry<Vector2> ContainerButtonOffset;

        /// <summary>
        /// Created once and reused; turning the feature off only deactivates them.
        /// </summary>
        private static Button playerButton;
        private static Button containerButton;

        internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>
        /// Permission comes from ClientModState, which stays allowed while no module is registered
        /// there.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && ClientModState.Allowed;

        /// <summary>Binds the module's settings.</summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientModState.Log;
            Enabled = Gc.Bind(Config, "2 - Sort", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            Mode = Gc.Bind(Config, "2 - Sort", "SortMode", SortMode.Type,
                "Sortierung: Type (Kategorie), Name, Weight (schwerste zuerst), Value (wertvollste zuerst).");
            SkipHotbar = Gc.Bind(Config, "2 - Sort", "SkipHotbar", true,
                "Oberste Reihe des Spielerinventars (Schnellleiste 1-8) nicht sortieren.");
            MergeStacks = Gc.Bind(Config, "2 - Sort", "MergeStacks", true,
                "Angebrochene Stapel gleicher Items zusammenführen.");
            SortPlayerKey = Gc.Bind(Config, "2 - Sort - Interface", "SortInventoryKey", new KeyboardShortcut(KeyCode.None),
                "Taste zum Sortieren des Spielerinventars (bei offenem Inventar). Leer = nur Button.");
            SortContainerKey = Gc.Bind(Config, "2 - Sort - Interface", "SortContainerKey", new KeyboardShortcut(KeyCode.None),
                "Taste zum Sortieren der offenen Kiste. Leer = nur Button.");
            PlayerButtonOffset = Gc.Bind(Config, "2 - Sort - Interface", "InventoryButtonOffset", new Vector2(-126f, 6f),
                "Position des Inventar-Buttons relativ zur oberen rechten Ecke des Spielerinventars.");
            ContainerButtonOffset = Gc.Bind(Config, "2 - Sort - Interface", "ContainerButtonOffset", new Vector2(0f, 6f),
                "Position des Kisten-Buttons relativ zur oberen rechten Ecke des Kistenfensters.");
        }

        internal static void Update()
        {
            // Nothing to do until the inventory GUI and the local player exist.
            if (Gc.IsHeadless || InventoryGui.instance == null || Player.m_localPlayer == null) return;
            if (!On)
            {
                // Buttons are hidden, not destroyed, so re-enabling shows the same objects.
                if (playerButton != null) playerButton.gameObject.SetActive(false);
                if (containerButton != null) containerButton.gameObject.SetActive(false);
                return;
            }
            // Runs even while the inventory is closed, so the buttons are ready when it opens.
            EnsureButtons();
            // Hotkeys act only with the inventory window open.
            if (!InventoryGui.IsVisible()) return;
            if (Gc.Down(SortPlayerKey)) SortPlayer();
            if (Gc.Down(SortContainerKey)) SortContainer();
        }

        private static void EnsureButtons()
        {
            InventoryGui gui = InventoryGui.instance;
            // The take-all button is the template for both clones; without it no button is made.
            if (gui.m_takeAllButton == null) return;
            // Reactivates buttons that were hidden while the feature was off.
            if (playerButton != null) playerButton.gameObject.SetActive(true);
            if (containerButton != null) containerButton.gameObject.SetActive(true);
            // The offset is read only at creation, so later changes to the setting do not move an
            // existing button.
            if (playerButton == null && gui.m_player != null)
                playerButton = GcUi.CloneButton(gui.m_takeAllButton, gui.m_player, "GC_SortInventory",
                    GcLoc.Get("gcs_button"), new Vector2(1f, 1f), new Vector2(1f, 0f),
                    PlayerButtonOffset.Value, new Vector2(120f, 32f), SortPlayer);
            if (containerButton == null && gui.m_container != null)
                containerButton = GcUi.CloneButton(gui.m_takeAllButton, gui.m_container, "GC_SortContainer",
                    GcLoc.Get("gcs_button"), new Vector2(1f, 1f), new Vector2(1f, 0f),
                    ContainerButtonOffset.Value, new Vector2(120f, 32f), SortContainer);
        }

        private static void SortPlayer()
        {
            Player player = Player.m_localPlayer;
            // Clears the item held for dragging before slots are rearranged.
            InventoryGui.instance.SetupDragItem(null, null, 1);
            // Passes 1 when SkipHotbar is set and 0 otherwise; the setting describes this as
            // leaving the top row unsorted.
            Sorter.Sort(player.GetInventory(), SkipHotbar.Value ? 1 : 0);
        }

        private static void SortContainer()
        {
            Container container = InventoryGui.instance.m_currentContainer;
            // Sorting is skipped unless this client owns the container and the linked view check
            // passes.
            if (container == null || !container.IsOwner() || !Gc.LinkedViewHealthy()) return;
            InventoryGui.instance.SetupDragItem(null, null, 1);
            // Containers have no hotbar, so no rows are skipped.
            Sorter.Sort(container.GetInventory(), 0);
        }
    }
}
