using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

[assembly: InternalsVisibleTo("GC.Client.Tests")]

namespace GC.Shared
{
    /// <summary>Wo ein Modul läuft.</summary>
    public enum GcSeite { Client, Beide, AllesClient, Content }

    /// <summary>Die Kennung eines Moduls, wie es sie bei GC_Kern anmeldet.</summary>
    public class GcModInfo
    {
        public string Id, Guid, Name, Version;
        public int Stufe;
        public GcSeite Seite;
        public string[] Braucht, Partner, Fremd;
        public string AlteConfig;
        public float Ausgleich;
    }

    /// <summary>GC_Kern: meldet die Module an, hält die erlaubte Stufe und das Menü GC Option.</summary>
    [BepInPlugin(Guid, "GC_Kern", "1.8.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class GcKern : BaseUnityPlugin
    {
        public const string Guid = "sollavex.gc.kern";

        internal static readonly List<GcModule> Modules = new List<GcModule>();
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<int> MaxStufe;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            MenuKey = Config.Bind("1 - Kern", "MenuKey", new KeyboardShortcut(KeyCode.F8),
                "Taste, die das Menü GC Option öffnet und schließt.");
            MaxStufe = Config.Bind("1 - Kern", "MaxStufe", 3, new ConfigDescription(
                "Höchste erlaubte Stufe: Module mit höherer Stufe bleiben aus (1 bis 3).", new AcceptableValueRange<int>(1, 3)));
            Log.LogInfo($"GC_Kern 1.8.0 bereit: Menütaste {MenuKey.Value}, höchste Stufe {MaxStufe.Value}");
        }

        // Nach den Updates der Module: eine eben gesetzte Taste zählt erst ab dem nächsten Druck.
        private void LateUpdate() => GcMenu.Tick();

        /// <summary>
        /// Meldet ein Modul an. Meldet sich dasselbe Plugin erneut an, ersetzt das neue Modul das
        /// alte an seinem Platz.
        /// </summary>
        public static GcModule Register(BaseUnityPlugin plugin, ManualLogSource logger, GcModInfo info)
        {
            var module = new GcModule(plugin, logger, info, !File.Exists(plugin.Config.ConfigFilePath));
            int at = Modules.FindIndex(m => m.Info.Guid == info.Guid);
            if (at >= 0) Modules[at] = module; else Modules.Add(module);
            Log?.LogInfo($"Modul angemeldet: {info.Name} {info.Version} (Stufe {info.Stufe}"
                + (module.Allowed ? ")" : $", über der erlaubten Stufe {MaxStufe.Value}: bleibt aus)"));
            return module;
        }
    }

    /// <summary>Das Stück von GC_Kern, das ein Modul in der Hand hält.</summary>
    public class GcModule
    {
        internal readonly BaseUnityPlugin Plugin;
        internal readonly ManualLogSource Log;
        internal readonly GcModInfo Info;
        internal GcMenuGroup Group;
        bool firstStart;
        readonly HashSet<string> reported = new HashSet<string>();

        internal GcModule(BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info, bool firstStart)
        {
            Plugin = plugin;
            Log = log;
            Info = info;
            this.firstStart = firstStart;
        }

        /// <summary>Die Stufe des Moduls liegt nicht über der erlaubten Stufe des Kerns.</summary>
        public bool Allowed => GcKern.MaxStufe == null || Info.Stufe <= GcKern.MaxStufe.Value;

        /// <summary>Dieser Prozess ist der Server.</summary>
        public bool OnServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Führt den Schritt aus; ein Fehler wird je Art einmal gemeldet, das Modul läuft weiter.</summary>
        public void Guard(string label, Action update)
        {
            try { update(); }
            catch (Exception e)
            {
                if (reported.Add(e.GetType().FullName + "|" + e.Message + "|" + e.TargetSite))
                    Log.LogError($"{label}: Fehler, das Modul läuft weiter: {e}");
            }
        }

        /// <summary>
        /// Beim ersten Start (die eigene Datei fehlte) übernimmt jeder über Gc.Bind gebundene Eintrag
        /// den Wert, den die alte gemeinsame Datei unter Abschnitt und Schlüssel hat.
        /// </summary>
        public void TakeOverOldSettings()
        {
            if (!firstStart) return;
            firstStart = false;
            if (string.IsNullOrEmpty(Info.AlteConfig)) return;
            string path = Path.Combine(Paths.ConfigPath, Info.AlteConfig);
            if (!File.Exists(path)) return;
            var old = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) old[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            int count = 0;
            foreach (ConfigEntryBase entry in Gc.BoundIn(Plugin.Config))
            {
                if (!old.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text)) continue;
                entry.SetSerializedValue(text);
                count++;
            }
            Plugin.Config.Save();
            Log.LogInfo($"Alte Einstellungen aus {Info.AlteConfig} übernommen: {count}");
        }

        /// <summary>Die Gruppe des Moduls im Menü GC Option; label macht aus einer Kennung den Text.</summary>
        public GcMenuGroup MenuGroup(Func<string, string> label, object unused = null)
        {
            Group = new GcMenuGroup(label);
            return Group;
        }
    }

    /// <summary>Ein Eintrag im Menü: der Hauptschalter oder ein Untereintrag.</summary>
    internal class GcMenuEntry
    {
        internal string Id, Label;
        internal ConfigEntryBase Entry;
        internal double Step;
        internal string Unit;
        internal Func<bool> Blocked;
        internal string BlockerName;
    }

    /// <summary>Die Einträge eines Moduls im Menü GC Option, in der Reihenfolge der Aufrufe.</summary>
    public class GcMenuGroup
    {
        internal readonly Func<string, string> Label;
        internal GcMenuEntry MainEntry;
        internal readonly List<GcMenuEntry> Subs = new List<GcMenuEntry>();

        internal GcMenuGroup(Func<string, string> label)
        {
            Label = label ?? (id => id);
        }

        /// <summary>Der Hauptschalter; ist blocked() wahr, hat blockerName das Modul übernommen.</summary>
        public GcMenuGroup Main(string id, ConfigEntry<bool> enabled, Func<bool> blocked = null, string blockerName = null,
            object unused1 = null, double unused2 = 0, string unused3 = "", object unused4 = null, object unused5 = null, object unused6 = null)
        {
            MainEntry = new GcMenuEntry { Id = id, Label = Label(id), Entry = enabled, Blocked = blocked, BlockerName = blockerName };
            return this;
        }

        /// <summary>Ein Untereintrag; Zahlen ändern sich um step, unit steht hinter dem Wert.</summary>
        public GcMenuGroup Sub(string id, ConfigEntryBase entry, double step = 0, string unit = "",
            object unused1 = null, string unused2 = "", object unused3 = null, object unused4 = null, object unused5 = null)
        {
            Subs.Add(new GcMenuEntry { Id = id, Label = Label(id), Entry = entry, Step = step, Unit = unit ?? "" });
            return this;
        }
    }
}
