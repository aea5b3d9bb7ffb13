/*
 * Holds a log source and the registered module for shared code; with no module set, Allowed is
 * true and OnServer false, and both classes expose the same members.
 */
using BepInEx.Logging;
using GC.Shared;


namespace GC.Client
{
    internal static class ModStateBridge
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }

    internal static class ModStateMirror
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
