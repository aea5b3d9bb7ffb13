/*
 * This class shares the log and the registered module with the dungeon map code. When no module is
 * registered yet, Allowed defaults to true and OnServer defaults to false.
 */
using BepInEx;
using BepInEx.Logging;
using GC.Shared;

namespace GC.Client
{
    internal static class ModContext
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        internal static bool Allowed
        {
            get
            {
                return Module == null || Module.Allowed;
            }
        }
        internal static bool OnServer
        {
            get
            {
                return Module != null && Module.OnServer;
            }
        }
    }
}
