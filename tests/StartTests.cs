/*
 * Checks, after the shared fixture has started the plugins, that the kernel plugin and each listed
 * module came up. The kernel must have a live instance and a config file. The modules whose GUID
 * starts with sollavex.gc. must match ModuleGuids exactly. Each of them must be bound to its
 * loaded plugin, be allowed, have written an Enabled entry, have a menu group with sub-entries and
 * have logged its registration line. It then finds every type named GcMod in the GcKern assembly
 * by reflection and requires each one's static FailedPatches list to be empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GC.Shared;
using Xunit;

namespace GC.Client.Tests
{
    // Issue 2, the start: GC_Kern and the eleven modules load, register, write their files,
    // apply their patches and fill their menu groups.
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>
        /// Both sides are sorted before they are compared, so the order here does not matter, but a
        /// missing or extra GUID fails the test.
        /// </summary>
        static readonly string[] ModuleGuids =
        {
            "sollavex.gc.vernichten", "sollavex.gc.traglimit", "sollavex.gc.sortieren", "sollavex.gc.kisteleeren",
            "sollavex.gc.einsammeln", "sollavex.gc.umkreisernte", "sollavex.gc.tueren", "sollavex.gc.portalschutz",
            "sollavex.gc.dungeonkarte", "sollavex.gc.kompass", "sollavex.gc.vergleich",
        };

        /// <summary>
        /// The fixture parameter makes xUnit build Plugins first, so the loader has already run;
        /// the body only opens a fresh session.
        /// </summary>
        public StartTests(Plugins plugins) => GameSession.Open();

        [Fact]
        public void KernAndElevenModulesStart()
        {
            Assert.NotNull(Chainloader.PluginInfos[GcKern.Guid].Instance);
            Assert.True(File.Exists(Path.Combine(Plugins.ConfigDir, GcKern.Guid + ".cfg")));

            // Filtering on the prefix means only modules whose GUID carries it take part in the
            // comparison.
            List<GcModule> modules = GcKern.Modules.Where(m => m.Info.Guid.StartsWith("sollavex.gc.")).ToList();
            Assert.Equal(ModuleGuids.OrderBy(g => g), modules.Select(m => m.Info.Guid).OrderBy(g => g));
            foreach (GcModule module in modules)
            {
                Assert.Same(Chainloader.PluginInfos[module.Info.Guid].Instance, module.Plugin);
                Assert.True(module.Allowed, module.Info.Name);
                string file = Path.Combine(Plugins.ConfigDir, module.Info.Guid + ".cfg");
                Assert.Contains("Enabled = ", File.ReadAllText(file));
                Assert.NotNull(module.Group?.MainEntry);
                Assert.NotEmpty(module.Group.Subs);
                // The expected line contains a fixed version and the module's Stufe, so changing
                // either one breaks this match.
                Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains($"Modul angemeldet: {module.Info.Name} 1.8.0 (Stufe {module.Info.Stufe})"));
            }

            // Each module's GcMod collects the patches that failed to go in.
            Type[] gcMods = typeof(GcKern).Assembly.GetTypes().Where(t => t.Name == "GcMod").ToArray();
            // Exactly eleven types named GcMod are expected in that assembly; one more or one
            // fewer fails here.
            Assert.Equal(11, gcMods.Length);
            foreach (Type gcMod in gcMods)
                Assert.Empty((List<string>)gcMod.GetField("FailedPatches").GetValue(null));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("nicht eingespielt"));
        }
    }
}
