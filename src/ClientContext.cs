using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;

namespace GC.Client
{
    // Gemeinsame Ablage des Client-Mod-Plugins: Log und Zeiger auf den Modul-Schalter (GC.Shared.GcModule).
    internal static class ClientContext
    {
        internal static ManualLogSource Log = null;
        internal static GcModule Module = null;

        // Ohne Modul gilt alles als erlaubt, sonst entscheidet das Modul
        internal static bool Allowed => Module == null || Module.Allowed;

        // Nur mit Modul und wenn dieses auf dem Server läuft
        internal static bool OnServer => Module != null && Module.OnServer;

    }
}
