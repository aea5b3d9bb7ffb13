/*
 * Static helpers shared by the modules, plus two holders: GcHooks, a set of delegate slots that
 * one module fills and others call, and GcUi, builders for buttons and labels. Gc.Bind is the only
 * path that records entries. It binds through the file and files the entry under that ConfigFile
 * in a weak table. BoundIn later hands that list to GcModule.TakeOverOldSettings, so a setting
 * bound directly on the file is never taken over. The other members read game singletons and give
 * false, or do nothing, when those are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GC.Shared
{
    /// <summary>Gemeinsame Helfer der Module.</summary>
    public static class Gc
    {
        /// <summary>Die Sperrmarke des Kerns: Schlüssel in m_customData eines Gegenstands, bool im ZDO einer Kiste.</summary>
        public const string LockKey = "gc_lock";

        // Die über Bind gebundenen Einträge je Datei, für die Übernahme der alten Einstellungen.
        static readonly ConditionalWeakTable<ConfigFile, List<ConfigEntryBase>> bound = new ConditionalWeakTable<ConfigFile, List<ConfigEntryBase>>();

        /// <summary>
        /// Wraps config.Bind with a ConfigDescription built from the text and the optional range,
        /// where null means no clamping, then records the returned entry for that file.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description,
            AcceptableValueBase range = null)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, range));
            // The weak table creates an empty list the first time a file is seen and drops it
            // together with the file object, so this registry keeps no file alive.
            List<ConfigEntryBase> list = bound.GetOrCreateValue(config);
            // If config.Bind hands back an entry that is already listed, as when the same section
            // and key are bound a second time, it stays listed only once.
            if (!list.Contains(entry)) list.Add(entry);
            return entry;
        }

        /// <summary>
        /// A file that was never passed to Bind yields an empty sequence instead of null; otherwise
        /// the live list itself is returned.
        /// </summary>
        internal static IEnumerable<ConfigEntryBase> BoundIn(ConfigFile config) =>
            bound.TryGetValue(config, out List<ConfigEntryBase> list) ? list : Enumerable.Empty<ConfigEntryBase>();

        /// <summary>Ein dedizierter Server ohne Grafik.</summary>
        public static bool IsHeadless => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>Die Tastenkombination ging in diesem Frame nieder, ohne aktive Texteingabe.</summary>
        public static bool Down(ConfigEntry<KeyboardShortcut> shortcut) =>
            shortcut.Value.MainKey != KeyCode.None && !TextInputActive() && shortcut.Value.IsDown();

        public static void Center(string text) => Show(MessageHud.MessageType.Center, text);
        public static void TopLeft(string text) => Show(MessageHud.MessageType.TopLeft, text);

        /// <summary>
        /// Without a MessageHud instance, for example before the HUD exists, the message is dropped
        /// without notice.
        /// </summary>
        static void Show(MessageHud.MessageType type, string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, text);
        }

        /// <summary>Konsole, Texteingabe oder Chat haben den Fokus.</summary>
        public static bool TextInputActive() =>
            global::Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());

        /// <summary>
        /// Only the presence of the key counts; its stored value is never read.
        /// </summary>
        public static bool IsLocked(ItemDrop.ItemData item) =>
            item != null && item.m_customData != null && item.m_customData.ContainsKey(LockKey);

        public static bool IsAutoLocked(Container container)
        {
            ZNetView view = container != null ? container.m_nview : null;
            // A null container, a missing net view or an invalid one all give false, because
            // GetZDO is reached only after IsValid has passed.
            return view != null && view.IsValid() && view.GetZDO().GetBool(LockKey);
        }

        /// <summary>Die Netzansicht der offenen Kiste ist gültig.</summary>
        public static bool LinkedViewHealthy()
        {
            // False when the inventory GUI does not exist or when no container is open.
            Container container = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            return container != null && container.m_nview != null && container.m_nview.IsValid();
        }

        /// <summary>Kommaliste: getrimmt, leere Teile fallen weg.</summary>
        public static HashSet<string> ParseList(string list) =>
            new HashSet<string>((list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        public static string PrefabName(GameObject go) => Utils.GetPrefabName(go);
    }

    /// <summary>Haken, über die Module einander erreichen.</summary>
    public static class GcHooks
    {
        public static Func<bool> PortalGuardActive;
        public static Action<TeleportWorld, string> PortalRename;
        public static Func<bool> DungeonMapLargeOpen;

        /// <summary>
        /// An unset hook counts as closed, so callers work whether or not any module has filled it.
        /// </summary>
        public static bool IsDungeonMapLargeOpen() => DungeonMapLargeOpen != null && DungeonMapLargeOpen();
    }

    /// <summary>Bausteine für die Oberfläche.</summary>
    public static class GcUi
    {
        /// <summary>Eine Kopie des Vorlage-Knopfs unter parent: benannt, verankert, platziert, beschriftet, nur mit onClick.</summary>
        public static Button CloneButton(Button template, Transform parent, string name, string label, Vector2 anchor, Vector2 pivot,
            Vector2 position, Vector2 size, UnityAction onClick)
        {
            // worldPositionStays false keeps the template's local layout values under the new
            // parent until the lines below overwrite them.
            Button button = UnityEngine.Object.Instantiate(template, parent, false);
            button.name = name;
            var rt = (RectTransform)button.transform;
            // One anchor point for both corners makes sizeDelta the real width and height, and
            // makes anchoredPosition the pivot's offset from that point.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            // Both the legacy Text and a TextMeshPro text receive the label, so templates built
            // with either kind show it.
            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null) text.text = label;
            TMPro.TMP_Text tmp = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.text = label;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            // Activated because the copy inherits the template's active state, and the template
            // may be inactive.
            button.gameObject.SetActive(true);
            return button;
        }

        /// <summary>Ein Text, der zwischen offsetMin und offsetMax im Anker-Rechteck liegt.</summary>
        public static Text CreateLabel(Transform parent, string text, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax,
            int fontSize, TextAnchor alignment, Color color, bool outline)
        {
            GameObject go = GUIManager.Instance.CreateText(text, parent, anchorMin, anchorMax, Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, fontSize, color, outline, Color.black, 0f, 0f, false);
            var rt = (RectTransform)go.transform;
            // The offsets replace the placement CreateText gave and are measured from the corners
            // of the anchor rectangle. Anchors (0,1) to (1,1) with offsets (0,-50) and (0,-10), as
            // used for the menu title, give a full-width strip 40 high whose top edge sits 10
            // below the panel's top.
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            Text label = go.GetComponent<Text>();
            label.alignment = alignment;
            return label;
        }
    }
}
