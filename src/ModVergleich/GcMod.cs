/*
 * Describes the comparison module for the shared core and applies its five Harmony patches. Info
 * returns a fresh GcModInfo from the constants on every read, marked for the client side with
 * empty dependency lists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Client.ModVergleich
{
    // Was diese Erweiterung ausmacht
    internal static class GcMod
    {
        public const string Id = "vergleich";
        public const string Guid = "sollavex.gc.vergleich";
        public const string Name = "GC_Vergleich";
        public const string Version = "1.8.0";

        public const int Stufe = 1;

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
            typeof(Compare.GridTooltipPatch),
            typeof(Compare.ShopItemsPatch),
            typeof(Compare.ShopListPatch),
            typeof(Compare.TooltipHidePatch),
            typeof(Compare.TooltipLatePatch),
        };
        /// <summary>
        /// Names of the patch classes that threw while patching; nothing here removes entries.
        /// </summary>
        public static readonly List<string> FailedPatches = new List<string>();

        /// <summary>
        /// ShopItemsPatch only records into ShopListPatch.Listed while FillList runs, so the trader
        /// mapping needs both of these patches in place.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                // Patching per class means that if, for example, the grid tooltip patch fails, the
                // trader and hide patches still apply. Each failure gets its own log source named
                // after the module.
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
