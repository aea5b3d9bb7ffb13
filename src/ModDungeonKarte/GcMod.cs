/*
 * This class describes the module and applies its Harmony patches. Info builds the registration
 * record that the core uses. PatchAll applies each patch class on its own, so one that fails to
 * load disables only its own function. Failed classes are listed by type name in FailedPatches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GC.Shared;
using HarmonyLib;

namespace GC.Client.ModDungeonKarte
{
    internal static class GcMod
    {
        public const string Id = "dungeonkarte";
        public const string Guid = "sollavex.gc.dungeonkarte";
        public const string Name = "GC_DungeonKarte";
        public const string Version = "1.8.0";
        public const int Stufe = 3;

        public static GcModInfo Info
        {
            get
            {
                // Each read of Info builds a new GcModInfo with empty dependency, partner and
                // foreign lists.
                return new GcModInfo { Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe, Seite = GcSeite.Beide, Braucht = new string[0], Partner = new string[0], Fremd = new string[0], AlteConfig = "sollavex.gc_client.cfg", Ausgleich = 0f };
            }
        }

        public static readonly System.Type[] PatchTypes = new System.Type[]
        {
            typeof(GC.Client.DungeonMap.MapModePatch),
            typeof(GC.Client.DungeonMap.MenuEscPatch),
            typeof(GC.Client.DungeonMap.PlayerSavePatch)
        };

        public static readonly List<string> FailedPatches = new List<string>();

        public static void PatchAll(Harmony harmony)
        {
            foreach (System.Type type in PatchTypes)
            {
                // Every type gets its own try/catch, so an exception from one patch class does not
                // stop the classes after it. For example, if the first class throws, its name is
                // recorded and the other two are still patched.
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError("Patch " + type.FullName + " nicht eingespielt, diese Funktion fehlt: " + ex);
                }
            }
        }
    }
}
