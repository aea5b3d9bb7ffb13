using System;
using System.Collections.Generic;
using System.Linq;
using Gc = GC.Shared.Gc;
using ItemData = ItemDrop.ItemData;
using Object = global::UnityEngine.Object;

namespace GC.Client.Sort;

/// <summary>
/// Sortiert ein Inventar neu.
///
/// Aus den Sachen ab der ersten sortierbaren Zeile wird ein SORTIERPLAN gemacht: auf Wunsch werden gleiche
/// Gegenstände zu vollen Stapeln zusammengelegt, danach wird nach der eingestellten Reihenfolge geordnet.
/// Enthält der Plan nicht genau die Mengen des Inventars oder reichen die freien Plätze nicht, bleibt das
/// Inventar unverändert. Sonst werden die Sachen der Reihe nach auf die freien Plätze gelegt;
/// feste Sachen bleiben, wo sie sind.
/// </summary>
internal static class Sorter
{
    /// <summary>
    /// Sortiert ab der Zeile firstRow. Was darüber liegt oder gesperrt ist, bleibt liegen.
    /// </summary>
    public static void Sort(Inventory inventory, int firstRow)
    {
        int width  = inventory.GetWidth();
        int height = inventory.GetHeight();

        List<ItemData> items = inventory.m_inventory;

        // An item counts as fixed when it sits above firstRow or is locked; fixed items keep their
        // slot and are left out of the plan.
        List<ItemData> fixedItems = items.Where(item => item.m_gridPos.y < firstRow || Gc.IsLocked(item)).ToList();
        // Contains compares references, so every item not picked as fixed lands in the sort list
        // exactly once.
        List<ItemData> sortList = items.Where(item => !fixedItems.Contains(item)).ToList();

        // Nothing to sort: the inventory is not touched and Changed is not raised.
        if (sortList.Count == 0) return;

        // Ein Plan, der weiter unten ins Inventar geschrieben wird
        List<(ItemData item, int amount)> mergedSortList = Plugin.MergeStacks.Value ? Merge(sortList)   // Gleiche Gegenstände in einem Stapel
                                                                                     : sortList.Select(item => (item, item.m_stack)).ToList();                   
        // Ordering runs after merging so the sort keys see the merged amounts, not the old partial
        // stacks.
        mergedSortList = Order(mergedSortList).ToList();                           // Sortieren

        // Der Plan muss genau die Mengen des Inventars enthalten.
        if (!SameAmounts(sortList, mergedSortList))
        {
            Plugin.Log.LogWarning("Sortieren abgebrochen: Der Plan enthält nicht genau die Mengen des Inventars. Inventar bleibt unverändert.");
            return;
        }

        // Feste Sachen bleiben wo sie sind. Ihre Plätze scheiden als Ziel aus.
        HashSet<(int x, int y)> fixedSlots = new HashSet<(int, int)>(fixedItems.Select(item => (item.m_gridPos.x, item.m_gridPos.y)));

        // Free slots run row by row, left to right, from firstRow down; the plan fills them in
        // this order.
        List<Vector2i> freeSlots = new List<Vector2i>();
        for (int y = firstRow; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!fixedSlots.Contains((x, y))) freeSlots.Add(new Vector2i(x, y));
            }
        }

        // Kein Platz für alles – dann lieber nichts anfassen.
        if (freeSlots.Count < mergedSortList.Count)
        {
            Plugin.Log.LogWarning("Sortieren abgebrochen: nicht genug freie Plätze. Inventar bleibt unverändert.");
            return;
        }

        // The list is rebuilt in place: fixed items first, then the plan in order. Items the merge
        // left out of the plan are dropped here, because their amount has gone into other stacks.
        items.Clear();
        items.AddRange(fixedItems);
        for (int i = 0; i < mergedSortList.Count; i++)
        {
            // Stack size and position are only written once both checks have passed.
            mergedSortList[i].item.m_stack   = mergedSortList[i].amount;
            mergedSortList[i].item.m_gridPos = freeSlots[i];
            items.Add(mergedSortList[i].item);
        }

        // Tells the game the inventory changed so that views and weight are recalculated.
        inventory.Changed(false, false);
    }

    /// <summary>
    /// Gleiche Gegenstände zu möglichst vollen Stapeln zusammenlegen.
    /// Einzelstücke, Sachen mit eigenen Daten, Angelegtes und schon übervolle Gruppen bleiben, wie sie sind.
    /// </summary>
    private static List<(ItemData item, int amount)> Merge(List<ItemData> items)
    {
        List<(ItemData item, int amount)> result = new List<(ItemData item, int amount)>();

        foreach (IGrouping<string, ItemData> group in items.GroupBy(StackKey))
        {
            List<ItemData> candidates = group.ToList();
            // Sums are taken as long so that many large stacks cannot overflow int.
            long total = candidates.Sum(item => (long)item.m_stack);
            long maxTotal = candidates.Sum(item => (long)item.m_shared.m_maxStackSize);

            // A group is kept as it is when there is nothing to merge, when it already holds more
            // than its stacks can take, or when any member does not stack, has custom data or is
            // equipped.
            bool alreadyPacked = candidates.Count == 1
                               || maxTotal < total
                               || candidates.Any(item => item.m_shared.m_maxStackSize <= 1 || item.m_customData.Count > 0 || item.m_equipped);

            if (alreadyPacked)
            {
                result.AddRange(candidates.Select(item => (item, item.m_stack)));
                continue;
            }

            // Die Menge auf die Stapel verteilen, jeden so voll wie möglich.
            foreach (ItemData item in candidates.OrderByDescending(it => it.m_shared.m_maxStackSize))
            {
                if (total <= 0) break;

                // The cast is safe because the value is at most m_maxStackSize, which is an int.
                int amount = (int)Math.Min(item.m_shared.m_maxStackSize, total);
                total -= amount;
                result.Add((item, amount));
            }
        }

        return result;
    }

    /// <summary>
    /// Die Mengen des Inventars und die des Plans müssen übereinstimmen,
    /// und kein Gegenstand darf im Plan doppelt stehen.
    /// </summary>
    private static bool SameAmounts(List<ItemData> items, List<(ItemData item, int amount)> plan)
    {
        Dictionary<string, long> supply = new Dictionary<string, long>();                           // Bestand
        foreach (ItemData item in items)
        {
            string key = StackKey(item);
            // Supply is summed per stack key, not per item, since merging moves amounts between
            // items of the same key.
            supply[key] = (supply.TryGetValue(key, out long sum) ? sum : 0L) + item.m_stack;
        }

        HashSet<ItemData> usedItems = new HashSet<ItemData>();
        foreach ((ItemData item, int amount) entry in plan)
        {
            ItemData item = entry.item;
            int amount = entry.amount;

            string key = StackKey(item);
            // Rejects negative amounts, the same item listed twice, and keys that never appeared
            // in the inventory.
            if (amount < 0 || !usedItems.Add(item) || !supply.ContainsKey(key)) return false;
            supply[key] -= amount;
        }
        // Every key has to end at exactly zero, so the plan may neither lose nor invent amounts.
        return supply.Values.All(sum => sum == 0);
    }

    /// <summary>
    /// Gleich ist, was in Name, Qualität, Variante, Weltstufe und Hersteller übereinstimmt.
    /// </summary>
    private static string StackKey(ItemData item)
    {
        // Merged stacks have to match on every field here; items differing in quality, variant,
        // world level or crafter stay apart.
        return $"{item.m_shared.m_name}|{item.m_quality}|{item.m_variant}|{item.m_worldLevel}|{item.m_crafterID}";
    }

    /// <summary>
    /// Sortiert nach den Schlüsseln.
    /// </summary>
    private static IEnumerable<(ItemData item, int amount)> Order(List<(ItemData item, int amount)> items)
    {
        // The secondary key is the displayed name, so the order follows the game's current
        // language.
        Func<(ItemData item, int amount), string> inLanguage = entry => Localization.instance.Localize(entry.item.m_shared.m_name);

        return Plugin.Mode.Value switch
        {
            SortMode.Name   => items.OrderBy(inLanguage).ThenByDescending(e => e.item.m_quality).ThenByDescending(e => e.amount),
            SortMode.Weight => items.OrderByDescending(e => e.item.m_shared.m_weight * e.amount).ThenBy(inLanguage),
            SortMode.Value  => items.OrderByDescending(e => e.item.m_shared.m_value * e.amount).ThenBy(inLanguage),
            _ /* Type */    => items.OrderBy(e => TypeRank(e.item)).ThenBy(inLanguage).ThenByDescending(e => e.item.m_quality).ThenByDescending(e => e.amount)
        };
    }

    /// <summary>
    /// Reihenfolge nach Gruppen.
    /// </summary>
    private static int TypeRank(ItemData item)
    {
        // Types not listed here share rank 17 and come last, sorted by name.
        return item.m_shared.m_itemType switch
        {
            ItemData.ItemType.OneHandedWeapon => 0,
            ItemData.ItemType.TwoHandedWeapon or ItemData.ItemType.TwoHandedWeaponLeft => 1,
            ItemData.ItemType.Bow => 2,
            ItemData.ItemType.Shield => 3,
            ItemData.ItemType.Tool => 4,
            ItemData.ItemType.Torch => 5,
            ItemData.ItemType.Helmet => 6,
            ItemData.ItemType.Chest => 7,
            ItemData.ItemType.Legs => 8,
            ItemData.ItemType.Shoulder => 9,
            ItemData.ItemType.Utility or ItemData.ItemType.Trinket => 10,
            ItemData.ItemType.Ammo or ItemData.ItemType.AmmoNonEquipable => 11,
            ItemData.ItemType.Consumable => 12,
            ItemData.ItemType.Fish => 13,
            ItemData.ItemType.Material => 14,
            ItemData.ItemType.Trophy => 15,
            ItemData.ItemType.Misc => 16,
            _ => 17 // zuletzt
        };
    }
}
