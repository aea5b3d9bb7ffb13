using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

// The plugins and their Harmony patches are process-wide: one start, no parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GC.Client.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Plugins> { }

    /// <summary>
    /// Starts the plugins once per test process, as the host does: a fresh config folder holding an
    /// old combined settings file, the loader, then a game session. Tests in [Collection("Game")]
    /// call GameSession.Open() for a fresh world each.
    /// </summary>
    public class Plugins
    {
        /// <summary>The config folder the plugins write to.</summary>
        public static string ConfigDir { get; private set; }

        /// <summary>The old combined file the modules take their first settings from.</summary>
        public const string OldConfig =
            "[2 - Sort]\nSortMode = Name\n\n[1 - Trash - Interface]\nButtonOffset = {\"x\":10.0,\"y\":6.0}\n";

        static readonly object Gate = new object();

        public Plugins()
        {
            lock (Gate)
            {
                if (ConfigDir != null) return;
                ConfigDir = Path.Combine(Path.GetTempPath(), "gc_tests_" + Path.GetRandomFileName());
                Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(Path.Combine(ConfigDir, "sollavex.gc_client.cfg"), OldConfig);
                Paths.ConfigPath = ConfigDir;
                Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(GC.Shared.GcKern).Assembly);
                GameSession.Open();
            }
        }
    }
}
