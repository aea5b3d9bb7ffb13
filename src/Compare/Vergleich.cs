/*
 * Drives a gear comparison under item tooltips in the inventory grid and the trader list, and
 * decides each frame whether the comparison is wanted. Harmony postfixes record which item stands
 * behind a tooltip. Grid tooltips are stored together with the frame they were built in. Trader
 * rows are matched by pairing the list that GetAvailableItems returns during FillList with the
 * rows that FillList creates. Hover.Of maps the active tooltip back to its item, TooltipLatePatch
 * refreshes the panel after the current tooltip's LateUpdate, and TooltipHidePatch hides it. Init
 * must run before any patch or Update, since they read the config entries it binds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.Compare
{
    // 13 - Compare: der Ausrüstungs-Vergleich unter den Item-Tooltips im Inventar und im Laden.
    // Reine Anzeige, je nach Einstellung immer, beim Halten oder per Umschalt-Taste.
    internal static class Plugin
    {
        internal static ConfigEntry<bool> Enabled = null;
        internal static ConfigEntry<Activation> Mode = null;
        internal static ConfigEntry<KeyboardShortcut> Key = null;
        internal static ConfigEntry<bool> Details = null;

        /// <summary>
        /// Binds the four entries under section 13 - Compare. Log is copied from ClientContext
        /// here, so ClientContext.Log has to be set before this runs.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientContext.Log;
            Enabled = Gc.Bind(Config, "13 - Compare", "Enabled", true,
                "Ausrüstungs-Vergleich ein- oder ausschalten (auch im Menü GC Option).");
            Mode = Gc.Bind(Config, "13 - Compare", "Activation", Activation.Always,
                "Always = immer, Hold = nur solange die Taste gehalten wird, Toggle = Taste schaltet an/aus.");
            Key = Gc.Bind(Config, "13 - Compare", "Key", new KeyboardShortcut(KeyCode.LeftShift),
                "Taste für Hold bzw. Toggle.");
            Details = Gc.Bind(Config, "13 - Compare", "Details", true,
                "Im Feld Ausgerüstet unter den Unterschieden auch den vollständigen Tooltip der ausgerüsteten Items zeigen.");
        }

        internal static BepInEx.Logging.ManualLogSource Log = null;

        /// <summary>
        /// Starts true, so Toggle mode shows the comparison until the key is first pressed. The
        /// value is kept when the mode changes.
        /// </summary>
        private static bool toggledOn = true;

        internal static void Update()
        {
            bool open = InventoryGui.IsVisible() || StoreGui.IsVisible();
            // A toggle press counts only in Toggle mode, while the inventory or trader window is
            // open, no text field or chat has focus, and a key is set. IsDown is true only on the
            // press frame, so holding the key flips the state once.
            if (Enabled.Value && Mode.Value == Activation.Toggle && open && !Typing()
                && Key.Value.MainKey != KeyCode.None && Key.Value.IsDown())
            {
                toggledOn = !toggledOn;
                Gc.Center(GcLoc.Get(toggledOn ? "gccmp_on" : "gccmp_off"));
            }
            // Runs every frame, whatever the mode or toggle state.
            Panel.Watch();
        }

        // Tippt der Spieler gerade (Konsole, Texteingabe oder Chat)?
        private static bool Typing()
        {
            return Console.IsVisible() || TextInput.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// Hold needs the key held right now, Toggle follows toggledOn, and Always or any other
        /// value gives true. A disabled feature, or an unset key in Hold mode, gives false.
        /// </summary>
        internal static bool Wanted
        {
            get
            {
                if (!Enabled.Value) return false;
                switch (Mode.Value)
                {
                    case Activation.Hold: return Key.Value.MainKey != KeyCode.None && Key.Value.IsPressed();
                    case Activation.Toggle: return toggledOn;
                    default: return true;
                }
            }
        }
    }

    // Welches Item hinter dem gerade gezeigten Tooltip steht
    internal static class Hover
    {
        /// <summary>
        /// Starts far in the past so that no grid item counts before the first Grid call.
        /// </summary>
        private static int gridFrame = -10;
        private static UITooltip gridTooltip;
        private static ItemDrop.ItemData gridItem;

        // Das Inventar-Item gilt nur, wenn sein Tooltip im selben oder letzten Frame aufgebaut wurde
        internal static void Grid(UITooltip tooltip, ItemDrop.ItemData item)
        {
            gridTooltip = tooltip;
            gridItem = item;
            gridFrame = Time.frameCount;
        }

        internal static ItemDrop.ItemData Of(UITooltip current)
        {
            // Example: Grid at frame 100 gives the item at frames 100 and 101, but null from frame
            // 102 on. This way a grid item is not returned for a tooltip that is no longer being
            // rebuilt.
            if (current == gridTooltip)
                return Time.frameCount - gridFrame <= 1 ? gridItem : null;
            ItemDrop.ItemData item;
            // Any other tooltip is looked up among the trader rows; unknown tooltips give null.
            return Shop.TryGetValue(current, out item) ? item : null;
        }

        // Im Laden: Tooltip eines Eintrags und das angebotene Item
        internal static readonly Dictionary<UITooltip, ItemDrop.ItemData> Shop = new Dictionary<UITooltip, ItemDrop.ItemData>();
    }

    // Merkt das Item hinter dem Inventar-Tooltip; wo der eigene Vergleich erscheint, schweigt der von EpicLoot
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    internal static class GridTooltipPatch
    {
        private static bool reported = false;

        /// <summary>
        /// Runs first and before the other mod's postfix, so the hover record exists and the
        /// suppression call is made before that postfix runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("randyknapp.mods.epicloot")]
        private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item == null || tooltip == null) return;
            Hover.Grid(tooltip, item);
            try
            {
                if (EpicLootLink.CanSuppress && Comparison.Shown(item))
                    EpicLootLink.SuppressComparison();
            }
            catch (System.Exception e)
            {
                // Only the first exception is logged. Later ones are swallowed, so a repeating
                // error does not fill the log each time a tooltip is built.
                if (!reported) { reported = true; Plugin.Log.LogWarning($"Ausrüstungs-Vergleich: {e}"); }
            }
        }
    }

    // Ordnet nach dem Füllen der Ladenliste jedem Eintrags-Tooltip sein Item zu
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
    internal static class ShopListPatch
    {
        /// <summary>
        /// Filling is true only between the Prefix and the Postfix of FillList, so ShopItemsPatch
        /// captures just the list requested during that call.
        /// </summary>
        internal static bool Filling = false;
        internal static List<Trader.TradeItem> Listed = null;

        private static void Prefix() { Filling = true; Listed = null; }

        [HarmonyPriority(Priority.First)]
        private static void Postfix(StoreGui __instance)
        {
            Filling = false;
            Hover.Shop.Clear();
            // The list is taken and reset at once so a later fill never reuses it. Shop was
            // cleared just before, so rows from an earlier fill do not linger.
            var list = Listed; Listed = null;
            if (list == null) return;
            // Rows are paired with trade items by index. Example: 5 items and 4 rows pair indices
            // 0 to 3, and the fifth item is left out.
            int shown = Mathf.Min(list.Count, __instance.m_itemList.Count);
            for (int i = 0; i < shown; i++)
            {
                var entry = list[i];
                var gameObject = __instance.m_itemList[i];
                var tooltip = gameObject != null ? gameObject.GetComponent<UITooltip>() : null;
                // Nur Einträge mit Prefab, ohne eigenen Tooltip-Text und mit passendem Tooltip-Thema
                if (tooltip == null || entry.m_prefab == null || !string.IsNullOrEmpty(entry.m_tooltip)) continue;
                // The topic must equal the item's shared name, which skips rows whose index does
                // not line up with the captured list.
                if (tooltip.m_topic != entry.m_prefab.m_itemData.m_shared.m_name) continue;
                // A clone is stored and given the current world level, so the prefab's own item
                // data stays unchanged.
                var item = entry.m_prefab.m_itemData.Clone();
                item.m_worldLevel = Game.m_worldLevel;
                Hover.Shop[tooltip] = item;
            }
        }
    }

    // Merkt die Angebotsliste, die FillList gerade durchläuft
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class ShopItemsPatch
    {
        /// <summary>
        /// Priority Last places this after other postfixes on GetAvailableItems, so it keeps the
        /// list as they leave it. Only the first result during a fill is kept.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(List<Trader.TradeItem> __result)
        {
            if (ShopListPatch.Filling && ShopListPatch.Listed == null) ShopListPatch.Listed = __result;
        }
    }

    // Nach dem Aufbau des aktiven Tooltips das Vergleichsfeld nachziehen
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
    internal static class TooltipLatePatch
    {
        /// <summary>
        /// Ordered after the other mod's postfix, so the panel refresh follows that postfix's work
        /// on the tooltip.
        /// </summary>
        [HarmonyAfter("randyknapp.mods.epicloot")]
        private static void Postfix(UITooltip __instance)
        {
            // LateUpdate runs for every tooltip, but only the one currently shown refreshes the
            // panel.
            if (__instance == UITooltip.m_current) Panel.Refresh(__instance);
        }
    }

    // Verschwindet der Tooltip, verschwindet auch das Vergleichsfeld
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip))]
    internal static class TooltipHidePatch
    {
        /// <summary>
        /// Hides the panel on any tooltip hide, not just for the tooltip the panel belongs to.
        /// </summary>
        private static void Postfix() { Panel.Hide(); }
    }
}
