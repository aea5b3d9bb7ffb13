/*
 * When the local player is inside an interior, this code swaps the game's large map and the Escape
 * key over to the dungeon map view. Both Harmony prefixes return false to skip the game's method
 * and true to let it run. DungeonData holds one dungeon's rooms with their string keys and the set
 * of explored keys.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.DungeonMap
{
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    internal static class MapModePatch
    {
        private static bool Prefix(Minimap.MapMode mode)
        {
            // The dungeon view toggles only when all of these hold: the feature is on, the world
            // has a map, Large mode is requested, a local player stands in an interior and a view
            // exists. In any other case the vanilla mode switch runs.
            if (!Plugin.On || Game.m_noMap || mode != Minimap.MapMode.Large || Player.m_localPlayer == null || !Player.m_localPlayer.InInterior() || Plugin.View == null) return true;
            Plugin.View.ToggleLarge();
            return false;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuEscPatch
    {
        private static bool Prefix(Menu __instance)
        {
            MapView view = Plugin.View;
            // The code steps in only while the menu root is hidden and Escape went down this
            // frame.
            if (view == null || __instance.m_root == null || __instance.m_root.gameObject.activeSelf || !ZInput.GetKeyDown(KeyCode.Escape))
            {
                return true;
            }
            if (view.LargeOpen) view.CloseLarge();
            // Menu.Update is skipped only when the view's EscFrame equals the current frame.
            // Otherwise the menu processes the same Escape press as usual.
            return view.EscFrame != Time.frameCount;
        }
    }

    internal sealed class DungeonData
    {
        public string Key = "";
        public Vector3 Origin;
        public List<Room> Rooms = new List<Room>();
        public Dictionary<Room, string> RoomKeys = new Dictionary<Room, string>();
        public HashSet<string> Explored = new HashSet<string>();
    }
}
