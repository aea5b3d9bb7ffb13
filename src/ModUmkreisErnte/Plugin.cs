/*
 * Entry point of the area-harvest module. Awake registers it with the core, hands the returned
 * module and the logger to ModStateMirror, binds the settings, carries over old ones, patches,
 * then builds the menu.
 */
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Client.ModUmkreisErnte
{
    // Massenernte: Gedrückthalten der Ernte-Taste sammelt alles Aufsammelbare im Umkreis zugleich.
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Registration comes first because the returned module is what ModStateMirror and the
            // menu use.
            Module = GcKern.Register(this, Logger, GcMod.Info);

            ModStateMirror.Log = Logger;
            ModStateMirror.Module = Module;
            var harmony = new Harmony(GcMod.Guid);

            // Must follow the ModStateMirror assignments, since Init reads its Log.
            MassHarvest.Plugin.Init(Config, harmony);

            Module.TakeOverOldSettings();
            // Patching comes after the config is bound because the postfixes read these entries.
            GcMod.PatchAll(harmony);

            // Menu keys are prefixed with gccm_ for GcLoc. The main switch also gets the Blocked
            // check and the standalone plugin's name.
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
                .Main("massharvest", MassHarvest.Plugin.Enabled, () => MassHarvest.Plugin.Blocked, MassHarvest.Plugin.ModName)
                .Sub("massharvest_radius", MassHarvest.Plugin.Radius, 0.5, " m")
                .Sub("massharvest_max", MassHarvest.Plugin.MaxPerTick)
                .Sub("massharvest_all", MassHarvest.Plugin.Everything)
                .Sub("massharvest_hold", MassHarvest.Plugin.RequireHold);
        }
    }
}
