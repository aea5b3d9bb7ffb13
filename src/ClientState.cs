/*
 * Two static holders share the logger and the registered module handle with the rest of the
 * client. While no module is set, Allowed reports true and OnServer reports false, so features run
 * locally before registration.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using GC.Shared;

namespace GC.Client
{
    internal static class ClientState
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>The handle of this module.</summary>
        internal static GcModule Module;
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }

    /// <summary>
    /// Same shape as ClientState but filled separately: the sort code reads its log and permission
    /// from here, so setting ClientState alone leaves these null.
    /// </summary>
    internal static class ClientModState
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>The handle of this module.</summary>
        internal static GcModule Module;
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
