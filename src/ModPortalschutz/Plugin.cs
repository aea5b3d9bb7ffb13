/*
 * Entry point of the portal-protection module. Awake registers with the shared core, publishes the
 * logger and module handle, binds the PortalGuard settings, installs hook delegates for other
 * modules, applies the patches and builds the menu entries, in that order. Update forwards each
 * frame to PortalGuard through the module's guard, except on headless instances.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using GC.Shared;

namespace GC.Client.ModPortalschutz
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.guilds_vehicle", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Must come first: every later step uses Module.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            // Set before Init, which copies ClientState.Log into the PortalGuard logger.
            ClientState.Log = Logger; ClientState.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);
            // Creates the config entries that the following takeover call and the menu group refer
            // to.
            PortalGuard.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();
            // Passed as delegates so each call reads the current setting rather than a value
            // captured now.
            GcHooks.PortalGuardActive = () => PortalGuard.Plugin.On;
            GcHooks.PortalRename = PortalGuard.Plugin.Rename;
            // Patching runs after the settings exist, because the patches read them.
            GcMod.PatchAll(harmony);
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
                .Main("portalguard", PortalGuard.Plugin.Enabled, () => PortalGuard.Plugin.Blocked, PortalGuard.Plugin.ModName)
                .Sub("portalguard_confirm", PortalGuard.Plugin.Confirm)
                .Sub("portalguard_key", PortalGuard.Plugin.RestoreModifier);
        }

        private void Update() { if (Gc.IsHeadless) return; Module.Guard("Portalschutz", PortalGuard.Plugin.Update); }
    }

    /// <summary>Module registry entry for GC_Portalschutz.</summary>
    internal static class GcMod
    {
        public const string Id = "portalschutz";
        public const string Guid = "sollavex.gc.portalschutz";
        public const string Name = "GC_Portalschutz";
        public const string Version = "1.8.0";
        public const int Stufe = 1;
        /// <summary>
        /// A new info object is built on every read.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version,
            Stufe = Stufe, Seite = GcSeite.Client,
            Braucht = Array.Empty<string>(),
            Partner = Array.Empty<string>(),
            Fremd = new[] { "sollavex.guilds_vehicle" },
            AlteConfig = "sollavex.gc_client.cfg",
            Ausgleich = 0f,
        };
        // Alle Harmony-Patches dieses Moduls.
        public static readonly System.Type[] PatchTypes = new[] {
            typeof(PortalGuard.HoverPatch), typeof(PortalGuard.RestoreInteractPatch), typeof(PortalGuard.SetTagPatch), typeof(PortalGuard.SetTextPatch),
        };
        /// <summary>
        /// Names of patch classes whose patching threw; these features are absent for the session.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> FailedPatches =
            new System.Collections.Generic.List<string>();
        public static void PatchAll(Harmony harmony)
        {
            foreach (System.Type t in PatchTypes)
            {
                // Each class is patched separately, so one failure is logged and the rest still
                // apply.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (System.Exception e)
                {
                    FailedPatches.Add(t.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name)
                        .LogError("Patch " + t.FullName + " nicht eingespielt, diese Funktion fehlt: " + e);
                }
            }
        }
    }
}
