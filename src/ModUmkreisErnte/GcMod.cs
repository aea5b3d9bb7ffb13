/*
 * Describes the area-harvest module for the shared core and applies its Harmony patches. Info
 * builds a new GcModInfo from the constants on each read, marked for the client side with empty
 * dependency lists, and PatchAll patches each listed class on its own.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Client.ModUmkreisErnte
{
    // Was diese Erweiterung ausmacht
    internal static class GcMod
    {
        public const string Id = "umkreisernte";
        public const string Guid = "sollavex.gc.umkreisernte";
        public const string Name = "GC_UmkreisErnte";
        public const string Version = "1.8.0";

        public const int Stufe = 3;

        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version,
            Stufe = Stufe, Seite = GcSeite.Client,
            Braucht = Array.Empty<string>(),
            Partner = Array.Empty<string>(),
            Fremd = Array.Empty<string>(),
            AlteConfig = "sollavex.gc_client.cfg",
            Ausgleich = 0
        };

        // Die Patch-Klassen; scheitert einer, lebt der Rest weiter und sein Name landet in FailedPatches
        public static readonly Type[] PatchTypes =
        {
            typeof(MassHarvest.InteractPatch),
            typeof(MassHarvest.ZNetSceneAwakePatch),
        };
        /// <summary>
        /// Filled only by PatchAll, with one entry for each class whose patching threw.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                // Each class is patched separately through CreateClassProcessor, so an exception
                // in one class does not stop the classes after it. A fresh log source under the
                // module name is created for each failure.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }
    }
}
