/*
 * Holds the logger and module that the plugin sets at startup; with no module set, Allowed is true
 * and OnServer is false.
 */
using BepInEx.Logging;
using GC.Shared;

namespace GC.Client
{
    internal static class CartCollectState
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;

        internal static bool Allowed
        {
            get { return Module == null || Module.Allowed; }
        }

        internal static bool OnServer
        {
            get { return Module != null && Module.OnServer; }
        }
    }
}
