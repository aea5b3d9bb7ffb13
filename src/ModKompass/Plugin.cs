/*
 * Loads the compass as its own plugin on top of Jotunn and the core, with an optional dependency
 * on the dungeon map. Awake registers with the core, hands the logger and module to ClientLink,
 * binds the compass config through Compass.Plugin.Init and applies the compass patches one by one.
 * It then builds a menu with one main switch and a sub-entry per compass setting. Unlike the chest
 * plugin it defines no Update, so it adds no per-frame work.
 */
using BepInEx;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GC.Client.ModKompass
{
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [BepInDependency("sollavex.gc.dungeonkarte", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            ClientLink.Log = Logger;
            ClientLink.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);
            GC.Client.Compass.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();
            GcMod.PatchAll(harmony);
            // Init has to come before this call, since every entry passed here is a config entry
            // it binds. Each sub-entry also gets a number and a unit text such as " %", "°", " px"
            // or " m".
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key), null)
                .Main("compass", GC.Client.Compass.Plugin.Enabled, null, "", null, 0d, "", null, null, null)
                .Sub("compass_focus_key", GC.Client.Compass.Plugin.FocusModifier, 0d, "", null, "", null, null, null)
                .Sub("compass_width", GC.Client.Compass.Plugin.WidthPercent, 5d, " %", null, "", null, null, null)
                .Sub("compass_fov", GC.Client.Compass.Plugin.FieldOfView, 15d, "°", null, "", null, null, null)
                .Sub("compass_offset", GC.Client.Compass.Plugin.OffsetY, 10d, " px", null, "", null, null, null)
                .Sub("compass_scale", GC.Client.Compass.Plugin.Scale, 0.1, " ×", null, "", null, null, null)
                .Sub("compass_range", GC.Client.Compass.Plugin.MaxDistance, 250d, " m", null, "", null, null, null)
                .Sub("compass_names", GC.Client.Compass.Plugin.OtherNames, 0d, "", null, "", null, null, null)
                .Sub("compass_name_range", GC.Client.Compass.Plugin.NameDistance, 25d, " m", null, "", null, null, null)
                .Sub("compass_distance", GC.Client.Compass.Plugin.ShowDistance, 0d, "", null, "", null, null, null)
                .Sub("compass_checked", GC.Client.Compass.Plugin.ShowChecked, 0d, "", null, "", null, null, null)
                .Sub("compass_players", GC.Client.Compass.Plugin.ShowPlayers, 0d, "", null, "", null, null, null)
                .Sub("compass_icons", GC.Client.Compass.Plugin.Icons, 0d, "", null, "", null, null, null);
        }
    }

    internal static class GcMod
    {
        public const string Id = "kompass", Guid = "sollavex.gc.kompass", Name = "GC_Kompass", Version = "1.8.0";
        public const int Stufe = 1;
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Beide, Braucht = new string[0], Partner = new string[] { "dungeonkarte" }, Fremd = new string[0],
            AlteConfig = "sollavex.gc_client.cfg", Ausgleich = 0f,
        };

        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(GC.Client.Compass.CameraPatch),
            typeof(GC.Client.Compass.FocusClickPatch),
            typeof(GC.Client.Compass.FocusDoubleClickPatch),
            typeof(GC.Client.Compass.MapColorPatch),
        };
        public static readonly List<string> FailedPatches = new List<string>();
        /// <summary>
        /// Each patch class is applied separately; a failing one is logged, added to FailedPatches,
        /// and the rest still load.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type patch in PatchTypes)
            {
                try { harmony.CreateClassProcessor(patch).Patch(); }
                catch (Exception ex)
                {
                    FailedPatches.Add(patch.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError(string.Format("Patch {0} nicht eingespielt, diese Funktion fehlt: {1}", patch.FullName, ex));
                }
            }
        }
    }
}

namespace GC.Client
{
    internal static class ClientLink
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static GcModule Module;
        /// <summary>
        /// With no module registered, the compass counts as allowed and as not being on a server.
        /// </summary>
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
