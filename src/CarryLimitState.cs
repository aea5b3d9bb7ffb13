using BepInEx.Configuration;
using BepInEx.Logging;
using GcModule = GC.Shared.GcModule;

namespace GC.Client
{
    /// <summary>
    /// Log und Modul des Traglimits, für den Zugriff aus den übrigen Teilen.
    /// </summary>
    internal static class CarryLimitState
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;

        /// <summary>
        /// Ob hier etwas angefasst werden darf. Fehlt das Modul noch, ist es erlaubt.
        /// </summary>
        internal static bool Allowed => Module == null || Module.Allowed;

        /// <summary>
        /// Ob das hiesige Modul auf dem Server sitzt.
        /// </summary>
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
