/*
 * Loads the chest-emptying feature as its own plugin on top of Jotunn and the core. Awake
 * registers with the core and hands the logger and module to QuickTakeState, which the feature
 * reads for its permission. It then binds the feature's config entries, applies its Harmony
 * patches and builds its options menu. Update forwards each frame to the feature's Update, except
 * on a headless instance.
 */
using BepInEx;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GC.Client.ModKisteLeeren
{
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Order matters: the module and logger must be set before Init copies the logger, and
            // Init must bind Enabled and Modifier before the menu below is built from them.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            QuickTakeState.Log = Logger;
            QuickTakeState.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);
            GC.Client.QuickTake.Plugin.Init(Config, harmony);
            Module.TakeOverOldSettings();
            GcMod.PatchAll(harmony);
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key), null)
                .Main("quicktake", GC.Client.QuickTake.Plugin.Enabled, () => GC.Client.QuickTake.Plugin.Blocked, GC.Client.QuickTake.Plugin.ModName, null, 0d, "", null, null, null)
                .Sub("quicktake_key", GC.Client.QuickTake.Plugin.Modifier, 0d, "", null, "", null, null, null);
        }

        private void Update() { if (!Gc.IsHeadless) Module.Guard("Kiste leeren", GC.Client.QuickTake.Plugin.Update); }
    }

    internal static class GcMod
    {
        public const string Id = "kisteleeren", Guid = "sollavex.gc.kisteleeren", Name = "GC_KisteLeeren", Version = "1.8.0";
        public const int Stufe = 2;
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Beide, Braucht = new string[0], Partner = new string[0], Fremd = new string[0],
            AlteConfig = "sollavex.gc_client.cfg", Ausgleich = 0f,
        };

        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(GC.Client.QuickTake.ContainerInteractPatch),
            typeof(GC.Client.QuickTake.OpenResponsePatch),
        };
        public static readonly List<string> FailedPatches = new List<string>();
        /// <summary>
        /// Each patch class is applied on its own, so one failing patch is logged and its class
        /// name kept in FailedPatches while the other patches still load.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (Type patch in PatchTypes)
            {
                try { harmony.CreateClassProcessor(patch).Patch(); }
                catch (Exception ex)
                {
                    FailedPatches.Add(patch.Name);
                    BepInEx.Logging.Logger.CreateLogSource(Name).LogError(string.Format("Patch {0} nicht eingespielt, diese Funktion fehlt: {1}", patch.FullName, ex));
                }
            }
        }
    }
}

namespace GC.Client
{
    internal static class QuickTakeState
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static GcModule Module;
        /// <summary>
        /// Without a registered module the feature counts as allowed and not on a server.
        /// </summary>
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
