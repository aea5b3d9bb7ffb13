/*
 * Draws a compass bar on the HUD and keeps a focus marker that is chosen on the large map and
 * saved per world. Init binds the settings. A postfix on GameCamera.LateUpdate calls Plugin.Tick
 * every frame; Tick first advances the Focus state, then either hides the CompassView or creates
 * it and draws it. Holding the focus key while left-clicking the large map takes over that click
 * and toggles the nearest selectable pin as the focus. Focus stores the pin's type, name and XZ
 * position in the local player's m_customData and uses them to find the pin again, and
 * MapColorPatch recolors the focused pin after each pin update.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using GC.Client;
using static GC.Client.ClientLink;
using static GC.Shared.Gc;

namespace GC.Client.Compass
{
    internal static class Plugin
    {
        /// <summary>
        /// All entries are bound under this section name, so renaming it leaves values already
        /// saved under the old section unused.
        /// </summary>
        private const string Section = "11 - Compass";

        /// <summary>
        /// Created lazily by Tick on the first frame the compass may draw, then kept and only
        /// hidden afterwards.
        /// </summary>
        internal static CompassView View;
        /// <summary>
        /// Both the Enabled setting and Allowed must hold; Tick, the focus click and the map
        /// coloring all check this.
        /// </summary>
        internal static bool On => Enabled.Value && Allowed;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyCode> FocusModifier;
        internal static ConfigEntry<int> WidthPercent;
        internal static ConfigEntry<int> FieldOfView;
        internal static ConfigEntry<int> OffsetY;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<int> MaxDistance;
        internal static ConfigEntry<NameMode> OtherNames;
        internal static ConfigEntry<int> NameDistance;
        internal static ConfigEntry<bool> ShowDistance;
        internal static ConfigEntry<bool> ShowChecked;
        internal static ConfigEntry<bool> ShowPlayers;
        internal static ConfigEntry<IconStyle> Icons;

        /// <summary>
        /// Must run before the patches fire, because Tick, FocusKeyHeld and MapColorPatch read
        /// these entries and Log.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientLink.Log;
            Enabled = Bind(Config, Section, "Enabled", true,
                "Kompass oben am Bildschirm (auch im Menü GC Option).");
            FocusModifier = Bind(Config, Section, "FocusModifier", KeyCode.LeftAlt,
                "Diese Taste halten und auf der großen Karte eine Markierung anklicken: wird zum Ziel (golden). " +
                "Nochmal klicken oder auf eine leere Stelle klicken hebt das Ziel auf.");
            WidthPercent = Bind(Config, Section, "WidthPercent", 50,
                "Breite des Kompasses in Prozent der Bildschirmbreite.",
                new AcceptableValueRange<int>(20, 100));
            FieldOfView = Bind(Config, Section, "FieldOfView", 180,
                "So viel Grad zeigt die Leiste (180 = von West bis Ost, wenn du nach Norden schaust).",
                new AcceptableValueRange<int>(90, 360));
            OffsetY = Bind(Config, Section, "OffsetY", 10,
                "Abstand vom oberen Bildschirmrand in Pixeln. Boss- und Raid-Leiste schieben den Kompass zusätzlich nach unten.",
                new AcceptableValueRange<int>(0, 600));
            Scale = Bind(Config, Section, "Scale", 1f, "Größe von Symbolen und Schrift.",
                new AcceptableValueRange<float>(0.5f, 2f));
            MaxDistance = Bind(Config, Section, "MaxDistance", 2000,
                "Andere Markierungen bis zu dieser Entfernung in Metern zeigen. Ziel und Pings immer.",
                new AcceptableValueRange<int>(250, 20000));
            OtherNames = Bind(Config, Section, "OtherNames", NameMode.Near,
                "Namen anderer Markierungen: Always, Near (bis NameDistance) oder Never. Ziel und Pings zeigen ihren Namen immer.");
            NameDistance = Bind(Config, Section, "NameDistance", 300,
                "Bis zu dieser Entfernung in Metern zeigen andere Markierungen ihren Namen (OtherNames = Near).",
                new AcceptableValueRange<int>(25, 5000));
            ShowDistance = Bind(Config, Section, "ShowDistance", true,
                "Entfernung bei Ziel und Pings anzeigen.");
            ShowChecked = Bind(Config, Section, "ShowChecked", false,
                "Auf der Karte abgehakte (durchgestrichene) Markierungen zeigen. Das Ziel wird immer gezeigt.");
            ShowPlayers = Bind(Config, Section, "ShowPlayers", true,
                "Mitspieler zeigen, die auf der Karte sichtbar sind.");
            Icons = Bind(Config, Section, "IconStyle", IconStyle.MapIcon,
                "Symbole: MapIcon (Kartensymbol) oder Dot (Punkt).");

            // Requests a pin update so MapColorPatch runs again and the focus coloring follows the
            // new setting.
            Enabled.SettingChanged += delegate { Focus.RefreshMap(); };
        }

        // Taste + Klick auf eine Markierung im Kartenfenster, nur bei aktivem Kompass.
        internal static bool FocusKeyHeld => On && !Game.m_noMap
            && FocusModifier.Value != KeyCode.None && Input.GetKey(FocusModifier.Value);

        /// <summary>
        /// Stores the type, method and message of the last logged exception, so an error repeating
        /// every frame is logged once until a different one appears.
        /// </summary>
        private static string lastError = "";

        internal static void Tick(GameCamera camera)
        {
            if (IsHeadless) return;
            try
            {
                Player player = Player.m_localPlayer;
                // Runs before the visibility checks, so world changes and the saved focus are
                // tracked even while the compass is hidden.
                Focus.Tick(player);

                // The bar is hidden without a local player, while the HUD is hidden, during the
                // intro or free-fly camera, and while the large map or the dungeon map is open.
                if (!On || player == null || Hud.instance == null || Hud.instance.m_rootObject == null
                    || !Hud.instance.IsVisible() || player.InIntro()
                    || GameCamera.InFreeFly() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                    || GcHooks.IsDungeonMapLargeOpen())
                {
                    View?.Hide();
                    return;
                }
                if (View == null) View = new CompassView();
                View.Draw(player, camera);
            }
            catch (Exception e)
            {
                View?.Hide();
                // For example "NullReferenceException|Draw|Object reference not set…"; a null
                // TargetSite leaves the middle part empty.
                string key = e.GetType().Name + "|" + e.TargetSite?.Name + "|" + e.Message;
                if (key != lastError)
                {
                    lastError = key;
                    Log.LogError($"Kompass: {e}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class CameraPatch
    {
        /// <summary>
        /// Runs after the camera's own LateUpdate, so Draw sees the camera as it stands for this
        /// frame.
        /// </summary>
        private static void Postfix(GameCamera __instance) => Plugin.Tick(__instance);
    }
    
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class FocusClickPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Minimap __instance)
        {
            if (!Plugin.FocusKeyHeld) return true;
            __instance.HidePinTextInput(false);

            // A pin under the cursor toggles the focus; an empty spot clears an active focus;
            // otherwise a message is shown.
            Minimap.PinData pin = Focus.PinAtCursor(__instance);
            if (pin != null) Focus.Toggle(pin);
            else if (Focus.Active) Focus.Remove();
            else Gc.TopLeft(GcLoc.Get("gcc_no_pin"));
            // Returning false skips the game's own left-click handling while the focus key is
            // held.
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class FocusDoubleClickPatch
    {
        /// <summary>
        /// While the focus key is held, double clicks are swallowed so the game's double-click
        /// action does not fire during focus selection.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix() => !Plugin.FocusKeyHeld;
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class MapColorPatch
    {
        /// <summary>
        /// After each pin refresh, paints the focused pin's icon and name label in FocusColor, but
        /// only while the compass is on.
        /// </summary>
        private static void Postfix()
        {
            Minimap.PinData pin = Focus.Pin;
            if (!Plugin.On || pin == null) return;
            if (pin.m_iconElement != null) pin.m_iconElement.color = CompassView.FocusColor;
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null)
                pin.m_NamePinData.PinNameText.color = CompassView.FocusColor;
        }
    }

    // Ziel-Markierung, je Welt in den CustomData des Charakters gespeichert.
    internal static class Focus
    {
        private const string DataPrefix = "gc_compass_focus_";

        /// <summary>
        /// The live map pin for the focus; it can be null while active is true, until Find matches
        /// the stored identity.
        /// </summary>
        internal static Minimap.PinData Pin;
        internal static bool Active => active;

        private static bool active;
        /// <summary>
        /// Type, name and position form the identity used to find the pin again after a reload or a
        /// map rebuild.
        /// </summary>
        private static Minimap.PinType type;
        private static string name = "";
        private static Vector3 position;

        /// <summary>
        /// everFound and searchUntil decide when a missing pin counts as gone; nextSearch limits
        /// searches to one every half second.
        /// </summary>
        private static bool everFound;
        private static float searchUntil;
        private static float nextSearch;

        /// <summary>
        /// These remember the session and character the state belongs to, so a new world or another
        /// character resets or moves the focus.
        /// </summary>
        private static Game game;
        private static Player owner;
        private static bool loaded;

        internal static void Tick(Player player)
        {
            // Logout und neue Welt: alles Alte verwerfen.
            if (!ReferenceEquals(Game.instance, game))
            {
                game = Game.instance;
                Pin = null;
                active = false;
                owner = null;
                loaded = false;
            }

            Minimap map = Minimap.instance;
            if (player == null || map == null || ZNet.instance == null) return;

            // The first player after a reset loads the saved focus; a later player change in the
            // same game writes the current focus into the new owner's data.
            if (!ReferenceEquals(player, owner))
            {
                owner = player;
                if (!loaded)
                {
                    loaded = true;
                    Load(player);
                }
                else Save();
            }
            if (!active || !Plugin.On) return;

            // Mitspieler wandern, ihre Position wird nicht nachgeführt.
            if (Pin != null)
            {
                // A pin that was removed, or whose type or name changed, is dropped and searched
                // for again.
                if (!map.m_pins.Contains(Pin) || Pin.m_type != type || Pin.m_name != name)
                {
                    Pin = null;
                }
                else if (type != Minimap.PinType.Player && Utils.DistanceXZ(Pin.m_pos, position) > 1f)
                {
                    position = Pin.m_pos; // hat der Spieler selbst verschoben
                    Save();
                }
            }

            // Example: Load at time 100 sets searchUntil to 120; a non-player pin that never
            // matches is searched at 100, 100.5 and so on, then cleared after 120. Once found, one
            // failed search clears it at once. Player pins are never cleared this way.
            if (Pin == null && Time.time >= nextSearch)
            {
                nextSearch = Time.time + 0.5f;
                Pin = Find(map);
                if (Pin != null)
                {
                    everFound = true;
                    map.m_pinUpdateRequired = true;
                }
                else if (type != Minimap.PinType.Player && (everFound || Time.time > searchUntil))
                {
                    Clear(); // Markierung ist weg
                }
            }
        }
        // Markierung unter dem Cursor im großen Kartenfenster.
        internal static Minimap.PinData PinAtCursor(Minimap map)
        {
            // Checks every pin against the world point under the pointer and shrinks the radius to
            // each closer hit, so the nearest pin within PinInteractRadius wins, or null.
            Vector3 world = map.ScreenToWorldPoint(ZInput.pointerPosition);
            float radius = map.PinInteractRadius;
            Minimap.PinData found = null;

            foreach (Minimap.PinData pin in map.m_pins)
            {
                // Nur wählbare, gerade sichtbare Markierungen.
                if (!Selectable(pin) || pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy)
                    continue;

                float distance = Utils.DistanceXZ(world, pin.m_pos);
                if (distance < radius) { radius = distance; found = pin; }
            }
            return found;
        }

        /// <summary>
        /// Shout, Ping and EventArea pins cannot be focused, and None-type pins only when they have
        /// an icon.
        /// </summary>
        internal static bool Selectable(Minimap.PinData pin) => pin.m_type switch
        {
            Minimap.PinType.Shout => false,
            Minimap.PinType.Ping => false,
            Minimap.PinType.EventArea => false,
            Minimap.PinType.None => pin.m_icon != null,
            _ => true,
        };

        internal static void Toggle(Minimap.PinData pin)
        {
            // Clicking the pin that is already focused clears the focus instead of setting it
            // again.
            if (active && ReferenceEquals(Pin, pin)) { Remove(); return; }
            Pin = pin;
            active = true;
            everFound = true;
            type = pin.m_type;
            name = pin.m_name;
            position = pin.m_pos;
            Save();
            RefreshMap();
            Gc.TopLeft(GcLoc.Get("gcc_focus_set", CompassView.PinName(pin, true)));
        }

        internal static void Remove()
        {
            Clear();
            Gc.TopLeft(GcLoc.Get("gcc_focus_clear"));
        }

        internal static void RefreshMap()
        {
            if (Minimap.instance != null) Minimap.instance.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// Because active is false, Save removes the stored entry rather than writing it.
        /// </summary>
        private static void Clear()
        {
            active = false;
            Pin = null;
            Save();
            RefreshMap();
        }

        /// <summary>
        /// Returns the first match in m_pins order; non-player pins must also lie within 1 m on the
        /// XZ plane.
        /// </summary>
        private static Minimap.PinData Find(Minimap map)
        {
            foreach (Minimap.PinData pin in map.m_pins)
            {
                if (pin.m_type != type || pin.m_name != name) continue;
                // Mitspieler wandern: dort genügen Typ und Name.
                if (type == Minimap.PinType.Player
                    || Utils.DistanceXZ(pin.m_pos, position) < 1f)
                    return pin;
            }
            return null;
        }

        /// <summary>
        /// The key includes the world UID, so each world keeps its own focus in the character's
        /// data.
        /// </summary>
        private static string Key() => DataPrefix + ZNet.instance.GetWorldUID()
            .ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Always resets the state and starts a 20 second grace period before a stored pin that is
        /// not found may be cleared.
        /// </summary>
        private static void Load(Player player)
        {
            active = false;
            Pin = null;
            everFound = false;
            searchUntil = Time.time + 20f;
            if (!player.m_customData.TryGetValue(Key(), out string data)) return;

            // A limit of 4 keeps semicolons inside the name, for example "2;12.5;-40;My;Pin" gives
            // the name "My;Pin".
            string[] parts = data.Split(new[] { ';' }, 4);
            if (parts.Length == 4
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                type = (Minimap.PinType)t;
                // Height is not stored, and all position matching uses XZ distance only.
                position = new Vector3(x, 0f, z);
                name = parts[3];
                active = true; // bleibt gesetzt, bis die Markierung nachweislich weg ist
            }
        }

        /// <summary>
        /// Writes "type;x;z;name" using the round-trip "R" format, so Load parses back the same
        /// floats; without an owner nothing is written.
        /// </summary>
        private static void Save()
        {
            if (owner == null || ZNet.instance == null) return;
            if (!active) { owner.m_customData.Remove(Key()); return; }
            owner.m_customData[Key()] = string.Join(";",
                ((int)type).ToString(CultureInfo.InvariantCulture),
                position.x.ToString("R", CultureInfo.InvariantCulture),
                position.z.ToString("R", CultureInfo.InvariantCulture),
                name);
        }
    }
}
