/*
 * Registers the doors module with the shared core, binds AutoDoor's config, applies its patches,
 * builds its menu entries and runs its update on each non-headless frame. Patches are applied one
 * type at a time, so a type whose patching throws is logged and added to FailedPatches while the
 * remaining types are still applied.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GC.Client.ModTueren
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

            // Set before AutoDoor.Plugin.Init, which reads ModStateBridge.Log.
            ModStateBridge.Log = Logger;
            ModStateBridge.Module = Module;

            Harmony harmony = new Harmony(GcMod.Guid);

            // Zuerst die Optionen einlesen, damit der Altbestand danach
            // gezählt und übernommen werden kann.
            AutoDoor.Plugin.Init(Config, harmony);

            Module.TakeOverOldSettings();
            // Applies only the types in PatchTypes.
            GcMod.PatchAll(harmony);

            // Numeric entries get a step size (0.5 m or 5 m) and a unit suffix; the main entry
            // also gets the Blocked check and the feature's name.
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key), null)
                .Main("autodoor", AutoDoor.Plugin.Enabled, () => AutoDoor.Plugin.Blocked, AutoDoor.Plugin.ModName)
                .Sub("autodoor_open", AutoDoor.Plugin.OpenDistance, 0.5, " m")
                .Sub("autodoor_close", AutoDoor.Plugin.CloseDistance, 0.5, " m")
                .Sub("autodoor_enemy", AutoDoor.Plugin.EnemyRange, 5, " m")
                .Sub("autodoor_raid", AutoDoor.Plugin.BlockDuringRaid)
                .Sub("autodoor_danger", AutoDoor.Plugin.CloseWhenDanger)
                .Sub("autodoor_key", AutoDoor.Plugin.ToggleKey);
        }

        private void Update()
        {
            // Nothing runs on a headless instance; AutoDoor's Update also checks this.
            if (Gc.IsHeadless)
                return;
            // AutoDoor's update runs through the module's Guard, labelled with the feature name.
            Module.Guard("Türen", AutoDoor.Plugin.Update);
        }
    }

    internal static class GcMod
    {
        public const string Id = "tueren";
        public const string Guid = "sollavex.gc.tueren";
        public const string Name = "GC_Tueren";
        public const string Version = "1.8.0";
        public const int Stufe = 3;

        /// <summary>
        /// A new info object is built on each read.
        /// </summary>
        public static GcModInfo Info
        {
            get
            {
                return new GcModInfo
                {
                    Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
                    Seite = GcSeite.Client,
                    Braucht = Array.Empty<string>(),
                    Partner = Array.Empty<string>(),
                    Fremd = Array.Empty<string>(),
                    AlteConfig = "sollavex.gc_client.cfg",
                    Ausgleich = 0f
                };
            }
        }

        /// <summary>
        /// Only these four patch classes are applied; a patch class not listed here is never
        /// applied.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            typeof(AutoDoor.DeathPatch),
            typeof(AutoDoor.DoorAwakePatch),
            typeof(AutoDoor.ShutdownPatch),
            typeof(AutoDoor.TeleportPatch),
        };
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type type in PatchTypes)
            {
                // Applies one annotated patch class; a throw skips only that type.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception exc)
                {
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError(
                        "Patch " + type.FullName + " nicht eingespielt, diese Funktion fehlt: " + exc);
                }
            }
        }

        /// <summary>
        /// Names of the patch types whose patching threw.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();
    }
}
