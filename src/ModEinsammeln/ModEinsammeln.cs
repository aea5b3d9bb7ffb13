/*
 * Registers the collect module as a plugin and wires it up. Awake registers with GcKern, passes
 * the logger and module to CartCollectState, initialises CartCollect.Plugin with the config and a
 * Harmony instance, calls TakeOverOldSettings, applies the patch types and then builds the
 * settings menu from CartCollect.Plugin's entries. Update forwards each frame to
 * CartCollect.Plugin.Update through Module.Guard, except on a headless instance.
 */
using BepInEx;
using GC.Client.CartCollect;
using GC.Shared;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GC.Client.ModEinsammeln
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [BepInDependency("sollavex.guilds_vehicle", BepInDependency.DependencyFlags.SoftDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.NotEnforced, Jotunn.Utils.VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            CartCollectState.Log      = Logger;
            CartCollectState.Module   = Module;

            var harmony = new Harmony(GcMod.Guid);
            CartCollect.Plugin.Init(Config, harmony);

            Module.TakeOverOldSettings();
            GcMod.PatchAll(harmony);

            // The label function prefixes each key with gccm_ before looking it up through GcLoc.
            Module.MenuGroup(k => GcLoc.Get("gccm_" + k), null)
                .Main("cartcollect", CartCollect.Plugin.Enabled, () => CartCollect.Plugin.Blocked, CartCollect.Plugin.ModName,
                    null, 0)
                    .Sub("cartcollect_range",    CartCollect.Plugin.Range,         1, " m", null)
                    .Sub("cartcollect_matching", CartCollect.Plugin.OnlyMatching,  0, "", null)
                    .Sub("cartcollect_ships",    CartCollect.Plugin.IncludeShips,  0, "", null)
                    .Sub("cartcollect_pulling",  CartCollect.Plugin.OnlyWhilePulling, 0, "", null)
                    .Sub("cartcollect_key",      CartCollect.Plugin.ToggleKey,     0, "", null);
        }

        void Update()
        {
            // Nothing runs per frame on a headless instance.
            if (Gc.IsHeadless) return;
            Module.Guard("Einsammeln", CartCollect.Plugin.Update);
        }
    }

    internal static class GcMod
    {
        public const string Id   = "einsammeln";
        public const string Guid = "sollavex.gc.einsammeln";
        public const string Name = "GC_Einsammeln";
        public const string Version = "1.8.0";
        public const int    Stufe   = 3;

        /// <summary>
        /// Built anew on every access from the constants above.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite      = GcSeite.Content,
            Braucht    = new string[0],
            Partner    = new string[0],
            Fremd      = new[] { "sollavex.guilds_vehicle" },
            AlteConfig = "sollavex.gc_client.cfg",
            Ausgleich  = 0f
        };

        /// <summary>
        /// Patched one type at a time by PatchAll, so one failure does not stop the rest.
        /// </summary>
        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(PickupPatch),
        };

        /// <summary>
        /// Names of patch types that threw during PatchAll.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // A failing type is recorded and logged with its exception; the loop continues
                    // with the remaining types.
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }
    }
}
