/*
 * Tests the shared kern that modules register with: taking over settings from an old combined
 * config file only on a first start, keeping modules off above the allowed level, and guarding
 * module updates. Probe is a module of the tests' own: Awake registers it with an old file name,
 * binds one entry and then takes over old settings, and Update runs the static Step through the
 * kern's Guard. Dispose clears Step, puts the maximum level back to 3 and removes the probe's
 * registration so that later tests start without it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using UnityEngine;
using Xunit;
using Log = BepInEx.Logging.Logger;

namespace GC.Client.Tests
{
    // A module of the tests' own, started and stopped like a plugin the loader would start.
    [BepInPlugin("test.gc.probe", "GC_Probe", "1.0.0")]
    public class Probe : BaseUnityPlugin
    {
        internal static Action Step;
        internal GcModule Module;
        internal ConfigEntry<string> Mode;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, new GcModInfo
            {
                Id = "probe", Guid = "test.gc.probe", Name = "GC_Probe", Version = "1.0.0", Stufe = 1,
                AlteConfig = "sollavex.gc_client.cfg",
            });
            // The entry is bound before TakeOverOldSettings runs; its default is Type, yet the
            // first start below expects the old file's Name.
            Mode = Gc.Bind(Config, "2 - Sort", "SortMode", "Type", "Probe");
            Module.TakeOverOldSettings();
        }

        private void Update()
        {
            // Step runs inside Guard, which the guard test expects to catch the exception, log it
            // once and run Step again in the next frame.
            if (Step != null) Module.Guard("Probe", Step);
        }

        internal static Probe Start() => new GameObject("Probe").AddComponent<Probe>();
    }

    // Issue 2, the kern's rules.
    [Collection("Game")]
    public class KernTests : IDisposable
    {
        public KernTests(Plugins plugins) => GameSession.Open();

        public void Dispose()
        {
            Probe.Step = null;
            GcKern.MaxStufe.Value = 3;
            GcKern.Modules.RemoveAll(m => m.Info.Guid == "test.gc.probe");
        }

        [Fact]
        public void OldSettingsAreTakenOverOnFirstStartOnly()
        {
            // The modules started with the old file in the folder and took over what it held for them.
            Assert.Contains(Log.Lines, l => l.Contains("GC_Sortieren] Alte Einstellungen aus sollavex.gc_client.cfg übernommen: 1"));
            Assert.Contains(Log.Lines, l => l.Contains("GC_Vernichten] Alte Einstellungen aus sollavex.gc_client.cfg übernommen: 1"));
            Assert.Contains(Log.Lines, l => l.Contains("GC_Kompass] Alte Einstellungen aus sollavex.gc_client.cfg übernommen: 0"));
            Assert.Contains("SortMode = Name", File.ReadAllText(Path.Combine(Plugins.ConfigDir, "sollavex.gc.sortieren.cfg")));

            // The probe's own file is deleted so that this start counts as a first one and reads
            // Name from the old file.
            File.Delete(Path.Combine(Plugins.ConfigDir, "test.gc.probe.cfg"));
            Probe first = Probe.Start();
            Assert.Equal("Name", first.Mode.Value);
            Assert.Contains(Log.Lines, l => l.Contains("GC_Probe") && l.Contains("übernommen: 1"));
            first.Mode.Value = "Weight";
            UnityEngine.Object.Destroy(first.gameObject);

            // A later start reads its own file; the old file changes nothing any more.
            int lines = Log.Lines.Count;
            // The second start finds its own file holding Weight and logs no take-over line.
            Probe later = Probe.Start();
            Assert.Equal("Weight", later.Mode.Value);
            Assert.DoesNotContain(Log.Lines.Skip(lines), l => l.Contains("übernommen"));
        }

        [Fact]
        public void ModuleAboveAllowedStufeStaysOff()
        {
            GcKern.MaxStufe.Value = 2;
            Assert.Contains("MaxStufe = 2", File.ReadAllText(Path.Combine(Plugins.ConfigDir, GcKern.Guid + ".cfg")));
            Assert.False(MassHarvest.Plugin.On);   // Stufe 3
            Assert.True(Sort.Plugin.On);           // Stufe 2
            GcKern.MaxStufe.Value = 9;             // kept inside 1..3
            Assert.Equal(3, GcKern.MaxStufe.Value);
            Assert.True(MassHarvest.Plugin.On);
        }

        [Fact]
        public void GuardLogsAFailingUpdateOnceAndGoesOn()
        {
            int runs = 0;
            // Step throws on every frame; the test expects it to run all 5 times while the message
            // appears in only one new log line.
            Probe.Step = () => { runs++; throw new InvalidOperationException("Probe kaputt"); };
            Probe.Start();
            int lines = Log.Lines.Count;
            for (int i = 0; i < 5; i++) EngineLoop.Frame();
            Assert.Equal(5, runs);
            Assert.Single(Log.Lines.Skip(lines), l => l.Contains("Probe kaputt"));
        }
    }
}
