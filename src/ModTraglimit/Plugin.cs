using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Gc = GC.Shared.Gc;
using GcKern = GC.Shared.GcKern;
using GcLoc = GC.Shared.GcLoc;
using GcModInfo = GC.Shared.GcModInfo;
using GcModule = GC.Shared.GcModule;

namespace GC.Client.ModTraglimit
{
    /// <summary>
    /// Bremst das Aufheben, sobald die angesetzte Last erreicht wäre.
    ///
    /// Die Taste, das Schalten und das Menü sind in GC_Kern.
    /// Die alte Einstellungsdatei wird beim ersten Start übernommen.
    /// </summary>
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ServerMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Das hiesige Stück von GC_Kern. Die Umschalter liegen im GC-Menü.
        /// </summary>
        internal static GcModule Module;

        private void Awake()
        {
            // Module, Log and CarryLimitState have to be set before CarryLimit.Init and the patches
            // can use them.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            CarryLimitState.Log = Logger;
            CarryLimitState.Module = Module;

            Harmony harmony = new Harmony(GcMod.Guid);

            // Init comes before the old settings are taken over, so the entries they fill already
            // exist.
            CarryLimit.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();   // alte CFG
            // Patches go in last, after config and settings are ready.
            GcMod.PatchAll(harmony);

            /* Einstellungen, HOTKEYS */
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
                .Main("carrylimit",          CarryLimit.Plugin.Enabled, () => CarryLimit.Plugin.Blocked, CarryLimit.Plugin.ModName)
                .Sub("carrylimit_mode",      CarryLimit.Plugin.Mode)
                .Sub("carrylimit_key",       CarryLimit.Plugin.Key)
                .Sub("carrylimit_auto",      CarryLimit.Plugin.AutoPickupPartial)
                .Sub("carrylimit_chest",     CarryLimit.Plugin.ChestCtrlClick);
        }

        private void Update()
        {
            // A headless instance has no input to handle, so Update skips all work there.
            if (Gc.IsHeadless) return;

            // Guard runs the per-frame update under the label "Traglimit".
            Module.Guard("Traglimit", CarryLimit.Plugin.Update);
        }
    }

    /// <summary>
    /// Die Kennung des Moduls und das Einspielen der Patches.
    /// Schlägt ein Patch fehl, wird das protokolliert; der Start klappt trotzdem.
    /// </summary>
    internal static class GcMod
    {
        public const string Id      = "traglimit";
        public const string Guid    = "sollavex.gc.traglimit";
        public const string Name    = "GC_Traglimit";
        public const string Version = "1.8.0";

        public const int Stufe = 2;

        public static GcModInfo Info => new GcModInfo
        {
            Id         = Id,
            Guid       = Guid,
            Name       = Name,
            Version    = Version,
            Stufe      = Stufe,
            Seite      = GC.Shared.GcSeite.Beide,
            Braucht       = Array.Empty<string>(),
            Partner       = Array.Empty<string>(),
            Fremd         = Array.Empty<string>(),
            AlteConfig    = "sollavex.gc_client.cfg",
            Ausgleich     = 0f,
        };

        /// <summary>
        /// Die drei Stellen, an denen das Aufheben gebremst wird.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            typeof(CarryLimit.AutoPickupPatch), typeof(CarryLimit.ChestCtrlClickPatch), typeof(CarryLimit.PickupPatch)
        };

        /// <summary>
        /// Collects the names of patch classes that failed, one entry for each failure.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type type in PatchTypes)
            {
                try
                {
                    // Each patch class is applied separately; if one throws, the other pickup
                    // paths still get limited.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    FailedPatches.Add(type.Name);
                    Logger.CreateLogSource(Name).LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }

            }

        }

    }
}
