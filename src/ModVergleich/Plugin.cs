/*
 * Entry point of the comparison module. Awake registers it with the core, fills ClientContext,
 * binds and migrates the settings, patches, and builds the menu; Update then drives the per-frame
 * comparison logic.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Client.ModVergleich
{
    // 13 - Compare: Ausrüstungs-Vergleich unter dem Tooltip im Inventar und im Laden.
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Registration comes first because ClientContext and the menu use the returned module.
            Module = GcKern.Register(this, Logger, GcMod.Info);

            ClientContext.Log = Logger;
            ClientContext.Module = Module;
            var harmony = new Harmony(GcMod.Guid);

            // ClientContext.Log has to be set before this, since Init copies it into
            // Compare.Plugin.Log.
            Compare.Plugin.Init(Config, harmony);

            Module.TakeOverOldSettings();
            // Comes after Init, because the patches read the bound entries.
            GcMod.PatchAll(harmony);

            Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
                .Main("compare", Compare.Plugin.Enabled)
                .Sub("compare_mode", Compare.Plugin.Mode)
                .Sub("compare_key", Compare.Plugin.Key)
                .Sub("compare_details", Compare.Plugin.Details);
        }

        /// <summary>
        /// Unity calls this every frame. It relies on Awake having bound the entries that
        /// Compare.Plugin.Update reads.
        /// </summary>
        private void Update()
        {
            // Ohne Grafik gibt es nichts anzuzeigen
            if (Gc.IsHeadless) return;
            // Fehler-Guard: der Vergleich läuft je Frame unter dem Schutz des Moduls
            Module.Guard("Vergleich", Compare.Plugin.Update);
        }
    }
}
