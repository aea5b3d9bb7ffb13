/*
 * Holds the German texts of all modules in one dictionary and hands them out by key through Get,
 * which fills numbered placeholders from the arguments. Keys are grouped by a module prefix, and
 * the texts of menu entries carry the gccm_ prefix. Nothing here changes the table after it is
 * initialised, so every caller sees the same texts. Get never fails on a missing key; it returns
 * the key itself, which makes a missing text visible on screen instead of raising an error.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GC.Shared
{
    /// <summary>Die deutschen Texte der Module; ein unbekannter Schlüssel kommt unverändert zurück.</summary>
    public static class GcLoc
    {
        /// <summary>
        /// Placeholders are indexed and may appear in any order. gcq_taken puts {1} before {0}, so
        /// Get("gcq_taken", "Kiste", 12) gives "12 Gegenstände aus Kiste genommen". The gcc_ prefix
        /// is shared by the collecting texts and the compass texts, so a new key for either must
        /// not reuse a name from the other. Because the initializer uses indexer syntax, a
        /// duplicate key does not throw; the later value silently overwrites the earlier one.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            // Menü GC Option
            ["gcm_title"] = "GC Option",
            ["gcm_on"] = "an",
            ["gcm_off"] = "aus",
            ["gcm_blocked"] = "übernommen von {0}",
            ["gcm_press_key"] = "Taste drücken …",

            // Vernichten
            ["gct_button"] = "Vernichten",
            ["gct_confirm_title"] = "Vernichten",
            ["gct_confirm_text"] = "{0}× {1} endgültig vernichten?",
            ["gct_done"] = "{0}× {1} vernichtet",
            ["gct_equipped"] = "Angelegte Gegenstände werden nicht vernichtet",
            ["gct_hint"] = "Erst einen Gegenstand aufnehmen, dann auf „Vernichten“ klicken",
            ["gct_locked"] = "Gesperrte Gegenstände werden nicht vernichtet",

            // Traglimit
            ["gccl_on"] = "Traglimit an",
            ["gccl_off"] = "Traglimit aus",
            ["gccl_partial"] = "{0}× {1} liegen gelassen: mehr kannst du nicht tragen",
            ["gccl_chest_partial"] = "Nur {0}× {1} genommen: mehr kannst du nicht tragen",
            ["gccl_too_heavy"] = "Zu schwer: davon kannst du nichts mehr tragen",

            // Sortieren, Kiste leeren
            ["gcs_button"] = "Sortieren",
            ["gcq_taken"] = "{1} Gegenstände aus {0} genommen",
            ["gcq_nothing"] = "Nichts genommen: kein Platz im Inventar",
            ["gcq_timeout"] = "Die Kiste antwortet nicht",

            // Einsammeln (gcc_) und Kompass (gcc_)
            ["gcc_paused"] = "Einsammeln pausiert",
            ["gcc_resumed"] = "Einsammeln wieder an",
            ["gcc_stored"] = "{0}× {1} in {2} gelegt",
            ["gcc_bed"] = "Bett",
            ["gcc_loc"] = "Ort",
            ["gcc_loc_start"] = "Startplatz",
            ["gcc_marker"] = "Markierung",
            ["gcc_no_pin"] = "Hier ist keine Markierung",
            ["gcc_focus_set"] = "Kompass-Ziel: {0}",
            ["gcc_focus_clear"] = "Kompass-Ziel aufgehoben",
            ["gcc_dir_n"] = "N",
            ["gcc_dir_ne"] = "NO",
            ["gcc_dir_e"] = "O",
            ["gcc_dir_se"] = "SO",
            ["gcc_dir_s"] = "S",
            ["gcc_dir_sw"] = "SW",
            ["gcc_dir_w"] = "W",
            ["gcc_dir_nw"] = "NW",

            // Türen
            ["gcad_paused"] = "Automatische Türen pausiert",
            ["gcad_resumed"] = "Automatische Türen wieder an",

            // Portalschutz
            ["gcpg_confirm_title"] = "Portal umbenennen",
            ["gcpg_confirm_text"] = "Portal „{0}“ in „{1}“ umbenennen?",
            ["gcpg_restore_title"] = "Alten Namen zurückholen",
            ["gcpg_restore_text"] = "Portal „{0}“ wieder „{1}“ nennen?",
            ["gcpg_hover_previous"] = "Vorheriger Name: {0} ({1}: zurückholen)",
            ["gcpg_hover_previous_list"] = "Vorheriger Name: {0}",
            ["gcpg_no_previous"] = "Dieses Portal hat keinen vorherigen Namen",

            // Dungeon-Karte
            ["gcdm_title"] = "Dungeon-Karte",

            // Vergleich
            ["gccmp_on"] = "Vergleich an",
            ["gccmp_off"] = "Vergleich aus",
            ["gccmp_changes"] = "Beim Anlegen ändert sich:",
            ["gccmp_none"] = "Keine Änderung",
            ["gccmp_equipped"] = "Angelegt",
            ["gccmp_equipped_hidden"] = "Angelegt (versteckt)",
            ["gccmp_resist"] = "Widerstand {0}",
            ["gccmp_res_normal"] = "Normal",
            ["gccmp_total"] = "Gesamt",
            ["gccmp_set_gained"] = "Set-Bonus gewonnen: {0}",
            ["gccmp_set_lost"] = "Set-Bonus verloren: {0}",
            ["gccmp_set_parts"] = "Set {0}: {1} » {2} von {3} Teilen",
            ["gccmp_effect_gained"] = "Neuer Effekt: {0}",
            ["gccmp_effect_lost"] = "Effekt weg: {0}",

            // Menü-Einträge der Module (gccm_<id>)
            ["gccm_trash"] = "Vernichten",
            ["gccm_trash_confirm"] = "Nachfragen",
            ["gccm_trash_button"] = "Knopf am Inventar",
            ["gccm_trash_key"] = "Taste",
            ["gccm_carrylimit"] = "Traglimit",
            ["gccm_carrylimit_mode"] = "Auslösung",
            ["gccm_carrylimit_key"] = "Taste",
            ["gccm_carrylimit_auto"] = "Automatisch aufheben: nur Tragbares",
            ["gccm_carrylimit_chest"] = "Strg+Klick in Kisten",
            ["gccm_sort"] = "Sortieren",
            ["gccm_sort_mode"] = "Sortieren nach",
            ["gccm_sort_hotbar"] = "Schnellleiste auslassen",
            ["gccm_sort_merge"] = "Stapel zusammenlegen",
            ["gccm_sort_key_player"] = "Taste Inventar",
            ["gccm_sort_key_container"] = "Taste Kiste",
            ["gccm_quicktake"] = "Kiste leeren",
            ["gccm_quicktake_key"] = "Taste zum Leeren",
            ["gccm_cartcollect"] = "Einsammeln",
            ["gccm_cartcollect_range"] = "Reichweite",
            ["gccm_cartcollect_matching"] = "Nur Passendes",
            ["gccm_cartcollect_ships"] = "Auch Schiffe",
            ["gccm_cartcollect_pulling"] = "Nur beim Ziehen",
            ["gccm_cartcollect_key"] = "Pausetaste",
            ["gccm_massharvest"] = "Umkreis-Ernte",
            ["gccm_massharvest_radius"] = "Radius",
            ["gccm_massharvest_max"] = "Höchstens je Schritt",
            ["gccm_massharvest_all"] = "Alles Aufsammelbare",
            ["gccm_massharvest_hold"] = "Nur beim Halten",
            ["gccm_autodoor"] = "Türen",
            ["gccm_autodoor_open"] = "Öffnen ab",
            ["gccm_autodoor_close"] = "Schließen ab",
            ["gccm_autodoor_enemy"] = "Feinde im Umkreis",
            ["gccm_autodoor_raid"] = "Nicht bei Überfällen",
            ["gccm_autodoor_danger"] = "Bei Gefahr schließen",
            ["gccm_autodoor_key"] = "Pausetaste",
            ["gccm_portalguard"] = "Portalschutz",
            ["gccm_portalguard_confirm"] = "Umbenennen bestätigen",
            ["gccm_portalguard_key"] = "Taste für alten Namen",
            ["gccm_dungeonmap"] = "Dungeon-Karte",
            ["gccm_dungeonmap_size"] = "Größe",
            ["gccm_dungeonmap_zoom"] = "Maßstab (Pixel je Meter)",
            ["gccm_dungeonmap_minimap"] = "Minimap im Dungeon ausblenden",
            ["gccm_compass"] = "Kompass",
            ["gccm_compass_focus_key"] = "Taste für Ziel",
            ["gccm_compass_width"] = "Breite",
            ["gccm_compass_fov"] = "Sichtfeld",
            ["gccm_compass_offset"] = "Abstand oben",
            ["gccm_compass_scale"] = "Größe",
            ["gccm_compass_range"] = "Reichweite",
            ["gccm_compass_names"] = "Namen",
            ["gccm_compass_name_range"] = "Namen bis",
            ["gccm_compass_distance"] = "Entfernung zeigen",
            ["gccm_compass_checked"] = "Abgehakte zeigen",
            ["gccm_compass_players"] = "Mitspieler zeigen",
            ["gccm_compass_icons"] = "Symbole",
            ["gccm_compare"] = "Vergleich",
            ["gccm_compare_mode"] = "Auslösung",
            ["gccm_compare_key"] = "Taste",
            ["gccm_compare_details"] = "Einzelheiten",
        };

        /// <summary>
        /// Formats only when arguments are passed, so plain texts and templates are fetched through
        /// the same call.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // A null key returns null and an unknown key comes back exactly as written, so a
            // missing text shows its key instead of throwing.
            if (key == null || !Texts.TryGetValue(key, out string text)) return key;
            // Without arguments the text comes back raw, braces included, so Get("gct_done") gives
            // "{0}× {1} vernichtet". With arguments, string.Format fills the placeholders under
            // the invariant culture, so 1.5 becomes "1.5" with a dot, unlike the comma GcMenu
            // uses. Surplus arguments are ignored, and a placeholder index beyond the arguments
            // throws FormatException. A null BlockerName passed for gcm_blocked becomes an empty
            // string.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
