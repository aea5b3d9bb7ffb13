/*
 * This is the BepInEx entry point. It registers the module with the core, wires up the dungeon
 * map, and drives it every frame. Awake runs the steps in a fixed order: register, publish the
 * context, bind the settings, take over old settings, set the hook, apply the patches, then build
 * the menu. Update forwards to the dungeon map's update, wrapped by the module's Guard.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using GC.Client.DungeonMap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Client.ModDungeonKarte
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            // ModContext has to be filled before Init, because Init reads ModContext.Log.
            ModContext.Log = Logger;
            ModContext.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);
            // The settings are bound before TakeOverOldSettings runs, so the config entries
            // already exist when old values are carried over.
            GC.Client.DungeonMap.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();
            // Outside code can ask through this hook whether the large dungeon map is open. The
            // answer is false while no view exists.
            GcHooks.DungeonMapLargeOpen = delegate
            {
                return GC.Client.DungeonMap.Plugin.View != null && GC.Client.DungeonMap.Plugin.View.LargeOpen;
            };
            GcMod.PatchAll(harmony);
            Module.MenuGroup(delegate(string key)
            {
                return GcLoc.Get("gccm_" + key);
            }, null).Main("dungeonmap", GC.Client.DungeonMap.Plugin.Enabled, () => GC.Client.DungeonMap.Plugin.Blocked, GC.Client.DungeonMap.Plugin.ModName
            ).Sub("dungeonmap_size", GC.Client.DungeonMap.Plugin.SmallSize, 20.0, " px"
            ).Sub("dungeonmap_zoom", GC.Client.DungeonMap.Plugin.SmallZoom, 0.5
            ).Sub("dungeonmap_minimap", GC.Client.DungeonMap.Plugin.HideVanillaMinimap);
        }

        private void Update()
        {
            if (Gc.IsHeadless) return;
            // The per-frame update runs through Module.Guard under the label "Dungeon-Karte".
            Module.Guard("Dungeon-Karte", GC.Client.DungeonMap.Plugin.Update);
        }
    }
}
