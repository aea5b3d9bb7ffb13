/*
 * Builds and runs the GC Option panel. GcKern.LateUpdate calls Tick once per frame. Tick either
 * waits for a key for a pending shortcut entry or toggles the panel on the core's menu key, and
 * while the panel is open it rewrites every value label. Open rebuilds the panel from
 * GcKern.Modules, laying out each group's main entry and its subs from top to bottom and starting
 * a new column when a group would overflow. Clicks go through Press or Step, which write
 * BoxedValue on the config entry itself, so the entry's own clamping and saving apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>
    /// Das Menü GC Option: die Gruppen aller Module in der Reihenfolge der Anmeldung, Spalte für
    /// Spalte. Die Menütaste des Kerns öffnet und schließt es; jede Änderung geht über den Eintrag.
    /// </summary>
    internal static class GcMenu
    {
        /// <summary>
        /// Layout in canvas units: each row is 28 high, columns start 600 apart, and the first row
        /// sits 60 below the top to leave room for the title.
        /// </summary>
        const float RowHeight = 28f, ColumnWidth = 600f, Top = 60f;
        /// <summary>
        /// Gives float values a decimal comma, so 12.5f shows as "12,5".
        /// </summary>
        static readonly NumberFormatInfo German = new NumberFormatInfo { NumberDecimalSeparator = "," };
        static readonly Color Title = new Color(1f, 0.631f, 0.235f, 1f);
        /// <summary>
        /// Pairs each entry with the label that shows its value; Row fills it, Open clears it, and
        /// Refresh walks it.
        /// </summary>
        static readonly List<(GcMenuEntry Entry, Text Value)> rows = new List<(GcMenuEntry, Text)>();
        static GameObject root;
        /// <summary>
        /// The entry that is waiting for a key; Tick clears it whenever the panel is closed.
        /// </summary>
        static GcMenuEntry capturing;

        internal static bool IsOpen => root != null && root.activeSelf;

        internal static void Tick()
        {
            if (!IsOpen) capturing = null;
            // While a key is awaited the menu key is not checked, so pressing the menu key assigns
            // that key instead of closing the panel.
            if (capturing != null) TakeKey();
            else if (Gc.Down(GcKern.MenuKey))
            {
                // Closing only deactivates the panel; the next Open destroys it and builds it
                // again.
                if (IsOpen) root.SetActive(false);
                else Open();
            }
            // Refreshed every frame, so values that change outside the panel also show.
            if (IsOpen) Refresh();
        }

        // Neu gebaut bei jedem Öffnen, so zeigt es stets die angemeldeten Module.
        static void Open()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            rows.Clear();
            root = new GameObject("GC_Option", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(40f, 40f);
            rt.offsetMax = new Vector2(-40f, -40f);
            root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            GcUi.CreateLabel(root.transform, GcLoc.Get("gcm_title"), new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -50f),
                new Vector2(0f, -10f), 30, TextAnchor.MiddleCenter, Title, true);

            float x = 20f, y = -Top;
            foreach (GcModule module in GcKern.Modules)
            {
                GcMenuGroup group = module.Group;
                // A module that never created a group, or never called Main on it, gets no rows,
                // even if it added subs.
                if (group?.MainEntry == null) continue;
                float height = (group.Subs.Count + 1) * RowHeight + 10f;
                // A new column starts only when the current column already holds a group (y below
                // -Top), so an oversized group is still placed. With a panel 600 high, y at -520
                // and a group with three subs (4 × 28 + 10 = 122), 520 + 122 = 642 exceeds 600, so
                // x moves 600 to the right and y returns to -60.
                if (y < -Top && -y + height > rt.rect.height) { x += ColumnWidth; y = -Top; }
                Row(group.MainEntry, true, x, ref y);
                foreach (GcMenuEntry sub in group.Subs) Row(sub, false, x, ref y);
                // The 10-unit gap after each group matches the 10 added to the group's height
                // above.
                y -= 10f;
            }
            root.transform.SetAsLastSibling();
        }

        // Eine Zeile: Name links, rechts der Wert; Zahlen mit - und +, sonst ein Knopf für den Wert.
        static void Row(GcMenuEntry entry, bool main, float x, ref float y)
        {
            var row = new GameObject(entry.Id, typeof(RectTransform));
            row.transform.SetParent(root.transform, false);
            var rt = (RectTransform)row.transform;
            // A top-left anchor and pivot make anchoredPosition the row's top-left corner, so y
            // counts downward from the panel's top.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            float indent = main ? 0f : 20f;
            rt.anchoredPosition = new Vector2(x + indent, y);
            // The width leaves a 30-unit gap before the next column and also subtracts the 20-unit
            // indent of subs.
            rt.sizeDelta = new Vector2(ColumnWidth - 30f - indent, RowHeight - 2f);
            y -= RowHeight;
            GcUi.CreateLabel(row.transform, entry.Label, Vector2.zero, new Vector2(0.55f, 1f), Vector2.zero, Vector2.zero,
                main ? 20 : 16, TextAnchor.MiddleLeft, main ? Title : Color.white, false).name = "Name";

            // Int and float rows get minus and plus buttons around the value. Bool, enum and
            // shortcut rows get one clickable value button. Any other type, such as string or
            // double, is only shown. KeyCode is an enum, so it gets a button too, and Press treats
            // it as a key to capture rather than a value to cycle.
            Type type = entry.Entry.SettingType;
            Text value;
            if (type == typeof(int) || type == typeof(float))
            {
                CreateButton(row.transform, "Minus", "-", new Vector2(0.55f, 0f), new Vector2(0.62f, 1f), () => Step(entry, -1));
                CreateButton(row.transform, "Plus", "+", new Vector2(0.93f, 0f), Vector2.one, () => Step(entry, 1));
                value = GcUi.CreateLabel(row.transform, "", new Vector2(0.62f, 0f), new Vector2(0.93f, 1f), Vector2.zero, Vector2.zero,
                    16, TextAnchor.MiddleCenter, Color.white, false);
                value.name = "Wert";
            }
            else if (type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut))
                value = CreateButton(row.transform, "Wert", "", new Vector2(0.55f, 0f), Vector2.one, () => Press(entry))
                    .GetComponentInChildren<Text>();
            else
            {
                value = GcUi.CreateLabel(row.transform, "", new Vector2(0.55f, 0f), Vector2.one, Vector2.zero, Vector2.zero,
                    16, TextAnchor.MiddleCenter, Color.white, false);
                value.name = "Wert";
            }
            rows.Add((entry, value));
        }

        /// <summary>Ein schlichter Knopf, der das Rechteck zwischen anchorMin und anchorMax füllt, mit Beschriftung.</summary>
        static Button CreateButton(Transform parent, string name, string label, Vector2 anchorMin, Vector2 anchorMax, UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            // Inset by 2 and 1 so that neighbouring buttons show a gap between them.
            rt.offsetMin = new Vector2(2f, 1f);
            rt.offsetMax = new Vector2(-2f, -1f);
            go.GetComponent<Image>().color = new Color(0.25f, 0.2f, 0.15f, 1f);
            GcUi.CreateLabel(go.transform, label, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 16, TextAnchor.MiddleCenter,
                Color.white, false).raycastTarget = false;
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            return button;
        }

        static bool Blocked(GcMenuEntry entry) => entry.Blocked != null && entry.Blocked();

        // Ein Schalter schaltet, eine Auswahl geht zum nächsten Wert, eine Taste wartet auf die nächste.
        static void Press(GcMenuEntry entry)
        {
            // A blocked entry ignores clicks; through ValueText it shows which module took it
            // over.
            if (Blocked(entry)) return;
            ConfigEntryBase setting = entry.Entry;
            Type type = setting.SettingType;
            if (type == typeof(bool)) setting.BoxedValue = !(bool)setting.BoxedValue;
            else if (type == typeof(KeyCode) || type == typeof(KeyboardShortcut)) capturing = entry;
            else
            {
                Array values = Enum.GetValues(type);
                // Cycles in declaration order and wraps around: with values A, B, C and C set, (2
                // + 1) % 3 = 0 gives A. A value that is not in the list gives index -1 and so
                // moves to the first value.
                setting.BoxedValue = values.GetValue((Array.IndexOf(values, setting.BoxedValue) + 1) % values.Length);
            }
            Refresh();
        }

        // Um step nach unten oder oben; den Bereich hält der Eintrag selbst ein.
        static void Step(GcMenuEntry entry, int direction)
        {
            ConfigEntryBase setting = entry.Entry;
            // A step of zero or less counts as 1. A float at 2.5 with step 0.5 goes to 2 when
            // minus is pressed.
            double value = Convert.ToDouble(setting.BoxedValue) + direction * (entry.Step > 0 ? entry.Step : 1);
            // Int results are rounded. Floats are rounded to four places, which removes float
            // error such as 0.1f widening to 0.100000001. Clamping to the allowed range happens in
            // the entry's setter.
            setting.BoxedValue = setting.SettingType == typeof(int) ? (object)(int)Math.Round(value) : (float)Math.Round(value, 4);
            Refresh();
        }

        // Die nächste gedrückte Taste (ohne Maustasten) wird der neue Wert; Escape bricht ab.
        static void TakeKey()
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                // Mouse buttons are skipped, so the click that started the capture is not taken as
                // the key. When several keys go down at once, the first in KeyCode order wins. If
                // no key goes down this frame, the capture continues next frame.
                if (key == KeyCode.None || key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 || !Input.GetKeyDown(key)) continue;
                ConfigEntryBase setting = capturing.Entry;
                if (key != KeyCode.Escape)
                    setting.BoxedValue = setting.SettingType == typeof(KeyCode) ? (object)key : new KeyboardShortcut(key);
                capturing = null;
                return;
            }
        }

        static void Refresh()
        {
            foreach ((GcMenuEntry entry, Text value) in rows) value.text = ValueText(entry);
        }

        static string ValueText(GcMenuEntry entry)
        {
            // The capture prompt takes precedence, then the blocker, then the value itself.
            if (entry == capturing) return GcLoc.Get("gcm_press_key");
            if (Blocked(entry)) return GcLoc.Get("gcm_blocked", entry.BlockerName);
            switch (entry.Entry.BoxedValue)
            {
                case bool on: return GcLoc.Get(on ? "gcm_on" : "gcm_off");
                case float f: return f.ToString("0.##", German) + entry.Unit;
                case int i: return i + entry.Unit;
                // Enums and shortcuts show their ToString text; the bool, float and int cases must
                // stay above this catch-all case.
                case object v: return v.ToString();
                // Reached only when the value is null.
                default: return "";
            }
        }
    }
}
