/*
 * This file holds the dungeon map's settings and decides each frame whether the map view exists
 * and is drawn. Init binds the config entries. The host plugin must call it before Update, because
 * On reads Enabled. Update is the per-frame driver. It creates the shared View on demand, hides it
 * when the feature is off, and discards it when no player or GUI root is present. The large-map
 * and Escape patches read that same View.
 */
using System;
using BepInEx;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Client.DungeonMap
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_dungeonmap";
        public const string ModName = "GC_DungeonMap";
        public const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<float> SmallSize;
        internal static BepInEx.Configuration.ConfigEntry<float> SmallZoom;
        internal static BepInEx.Configuration.ConfigEntry<UnityEngine.Vector2> SmallOffset;
        internal static BepInEx.Configuration.ConfigEntry<bool> HideVanillaMinimap;
        internal static MapView View;

        /// <summary>
        /// This is true whenever a loaded plugin is registered under Guid. That Guid differs from
        /// the host mod's own GUID, so the host never triggers it, and a true value makes On false.
        /// </summary>
        internal static bool Blocked
        {
            get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        internal static bool On
        {
            // All three conditions must hold: the config toggle, no plugin under Guid, and the
            // module's permission.
            get { return Enabled.Value && !Blocked && ModContext.Allowed; }
        }

        internal static void Init(BepInEx.Configuration.ConfigFile Config, HarmonyLib.Harmony harmony)
        {
            Log = ModContext.Log;
            Enabled = Gc.Bind(Config, "9 - DungeonMap", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            // The range keeps the size between 120 and 500 px, and the zoom below between 1 and 10
            // px per meter.
            SmallSize = Gc.Bind(Config, "9 - DungeonMap - Interface", "SmallMapSize", 240f, "Größe der kleinen Dungeon-Karte in Pixeln.", new BepInEx.Configuration.AcceptableValueRange<float>(120f, 500f));
            SmallZoom = Gc.Bind(Config, "9 - DungeonMap - Interface", "SmallMapPixelsPerMeter", 3f, "Maßstab der kleinen Karte (Pixel pro Meter).", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f));
            SmallOffset = Gc.Bind(Config, "9 - DungeonMap - Interface", "SmallMapOffset", new Vector2(-24f, -24f), "Abstand der kleinen Karte von der oberen rechten Bildschirmecke.");
            HideVanillaMinimap = Gc.Bind(Config, "9 - DungeonMap - Interface", "HideVanillaMinimapInDungeon", true, "Im Dungeon die normale Minimap ausblenden.");
        }

        internal static void Update()
        {
            Player localPlayer = Player.m_localPlayer;
            // With no player or no GUI root, the view is hidden and also dropped. The next valid
            // frame then builds a fresh one.
            if (localPlayer == null || GUIManager.CustomGUIBack == null)
            {
                if (View != null) View.Hide();
                View = null;
                return;
            }
            // When the feature is off, the game is headless, or the world has no map, the view is
            // only hidden. The instance is kept and reused once conditions allow it again.
            if (!On || Gc.IsHeadless || Game.m_noMap)
            {
                if (View != null) View.Hide();
                return;
            }
            if (View == null) View = new MapView();
            View.Tick(localPlayer);
        }
    }
}
