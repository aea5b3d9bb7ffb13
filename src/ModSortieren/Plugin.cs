/*
 * Registers the sorting module with GC_Kern, sets up its settings and puts its switches into the
 * GC menu. Awake runs in a fixed order: register, share the module and log through ClientModState,
 * call Sort.Plugin.Init, take over the old settings file, apply patches, then build the menu group
 * from the Sort.Plugin settings. On each frame, Update hands Sort.Plugin.Update to the module's
 * Guard, except on a headless instance. GcMod holds the module's identity and the patch loop; here
 * the patch list is empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Gc = GC.Shared.Gc;
using GcKern = GC.Shared.GcKern;
using GcLoc = GC.Shared.GcLoc;
using GcModInfo = GC.Shared.GcModInfo;
using GcModule = GC.Shared.GcModule;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Client.ModSortieren
{
    /// <summary>
    /// Sortieren für das eigene Inventar und für Truhen.
    ///
    /// Die Taste, das Schalten und das Menü sind in GC_Kern. Die alte Einstellungsdatei wird beim ersten Start übernommen.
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
            // The returned module is stored in ClientModState before Init and PatchAll run, so it
            // is set by the time they execute.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            ClientModState.Log = Logger;
            ClientModState.Module = Module;

            Harmony harmony = new Harmony(GcMod.Guid);

            Sort.Plugin.Init(Config, harmony);
            // Runs after Init has received Config; the old file named by Info.AlteConfig is taken
            // over only at this point.
            Module.TakeOverOldSettings();   // alte CFG
            // PatchTypes is empty, so the loop applies nothing and FailedPatches stays empty.
            GcMod.PatchAll(harmony);

            /* Einstellungen, HOTKEYS */
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key))
                .Main("sort",                Sort.Plugin.Enabled, () => Sort.Plugin.Blocked, Sort.Plugin.ModName)
                .Sub("sort_mode",            Sort.Plugin.Mode)
                .Sub("sort_hotbar",          Sort.Plugin.SkipHotbar)
                .Sub("sort_merge",           Sort.Plugin.MergeStacks)
                .Sub("sort_key_player",      Sort.Plugin.SortPlayerKey)
                .Sub("sort_key_container",   Sort.Plugin.SortContainerKey);
        }

        private void Update()
        {
            // When Gc.IsHeadless is true, Sort.Plugin.Update is never called.
            if (Gc.IsHeadless) return;

            Module.Guard("Sortieren", Sort.Plugin.Update);
        }
    }

    /// <summary>
    /// Die Kennung des Moduls und das Einspielen der Patches.
    /// Schlägt ein Patch fehl, wird das protokolliert; der Start klappt trotzdem.
    /// </summary>
    internal static class GcMod
    {
        public const string Id      = "sortieren";
        public const string Guid    = "sollavex.gc.sortieren";
        public const string Name    = "GC_Sortieren";
        public const string Version = "1.8.0";

        public const int Stufe = 2;

        /// <summary>
        /// Each read builds a new GcModInfo: both sides, no required, partner or foreign modules,
        /// and an Ausgleich of zero.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id         = Id,
            Guid       = Guid,
            Name       = Name,
            Version    = Version,
            Stufe      = Stufe,
            Seite      = GC.Shared.GcSeite.Beide,
            Braucht    = Array.Empty<string>(),
            Partner    = Array.Empty<string>(),
            Fremd      = Array.Empty<string>(),
            AlteConfig = "sollavex.gc_client.cfg",
            Ausgleich  = 0f,
       };

       /// <summary>
       /// Keine Patches nötig.
       /// </summary>
       public static readonly Type[] PatchTypes = Array.Empty<Type>();

       /// <summary>
       /// Holds the short names of patch types whose patching threw, in the order they failed.
       /// </summary>
       public static readonly List<string> FailedPatches = new List<string>();

       public static void PatchAll(Harmony harmony)
        {
            foreach (Type type in PatchTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // The failure is recorded and logged, and the loop goes on with the next type,
                    // so Awake still finishes.
                    FailedPatches.Add(type.Name);
                    Logger.CreateLogSource(Name).LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }
    }
}
