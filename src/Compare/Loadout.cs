/*
 * Copies a player's nine equipment slots into an array indexed by the slot constants, and works
 * out the loadout that would follow from equipping one more item. Of takes the snapshot and, when
 * both visible hands are empty but a hidden pair exists, uses that pair and sets Hidden. With
 * copies the slots, applies the game-like hand and armour rules for the item's type and lists
 * every item it unequips in the caller's list. The original snapshot is never changed by With, so
 * one snapshot can be tried against many items.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GC.Client.Compare
{
  /// <summary>
  /// A snapshot of the player's equipment slots.  It is a copy rather than a
  /// live reference, so that a change of equipment can be tried out on it
  /// without touching the player.
  /// </summary>
  internal sealed class Loadout
  {
    /// <summary>
    /// Indices into Slots, 0 through 8; the array length of nine must match this set of constants.
    /// </summary>
    internal const int Right = 0;
    internal const int Left = 1;
    internal const int Chest = 2;
    internal const int Legs = 3;
    internal const int Helmet = 4;
    internal const int Shoulder = 5;
    internal const int Utility = 6;
    internal const int Trinket = 7;
    internal const int Ammo = 8;

    internal readonly ItemDrop.ItemData[] Slots = new ItemDrop.ItemData[9];

    /// <summary>
    /// Set only by Of when the hand pair came from the hidden slots; With then lays both hands down
    /// before equipping any hand item.
    /// </summary>
    internal bool Hidden;

    internal static Loadout Of(Player player)
    {
      Loadout loadout = new Loadout();
      ItemDrop.ItemData[] slots = loadout.Slots;
      slots[Right] = player.m_rightItem;
      slots[Left] = player.m_leftItem;
      slots[Chest] = player.m_chestItem;
      slots[Legs] = player.m_legItem;
      slots[Helmet] = player.m_helmetItem;
      slots[Shoulder] = player.m_shoulderItem;
      slots[Utility] = player.m_utilityItem;
      slots[Trinket] = player.m_trinketItem;
      slots[Ammo] = player.m_ammoItem;
      // The game nulls the visible pair while stowed and parks what was there
      // in the hidden slots, so the hidden pair is what was equipped.
      if (slots[Right] == null && slots[Left] == null && (player.m_hiddenRightItem != null || player.m_hiddenLeftItem != null))
      {
        slots[Right] = player.m_hiddenRightItem;
        slots[Left] = player.m_hiddenLeftItem;
        loadout.Hidden = true;
      }
      return loadout;
    }

    /// <summary>
    /// Compares the item against every slot; a null argument matches any empty slot, since IndexOf
    /// also finds null entries.
    /// </summary>
    internal bool Holds(ItemDrop.ItemData item)
    {
      return System.Array.IndexOf(Slots, item) >= 0;
    }

    /// <summary>
    /// The seven types that go into the Right or Left slot; each of them has its own case in With.
    /// </summary>
    internal static bool IsHandItem(ItemDrop.ItemData.ItemType type)
    {
      return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow ||
        type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
        type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool ||
        type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    /// <summary>
    /// The slots with <paramref name="item"/> equipped, and everything that
    /// would be laid down as a consequence in <paramref name="displaced"/>;
    /// stowed hand items are laid down first when a hand item is equipped.
    /// Null if the item goes into none of the slots.
    /// </summary>
    internal Loadout With(ItemDrop.ItemData item, List<ItemDrop.ItemData> displaced)
    {
      // Only the array of references is copied, so this loadout keeps its slots while next is
      // changed.
      Loadout next = new Loadout();
      System.Array.Copy(Slots, next.Slots, Slots.Length);
      ItemDrop.ItemData[] slots = next.Slots;

      // Records the held item before clearing the slot, so displaced lists items in the order they
      // are laid down; an empty slot adds nothing.
      void Drop(int slot)
      {
        ItemDrop.ItemData held = slots[slot];
        if (held != null)
        {
          displaced.Add(held);
          slots[slot] = null;
        }
      }
      bool Is(int slot, ItemDrop.ItemData.ItemType type)
      {
        ItemDrop.ItemData held = slots[slot];
        return held != null && held.m_shared.m_itemType == type;
      }

      ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
      // The stowed pair counts as laid down even where the new item could have shared the hands
      // with it.
      if (Hidden && IsHandItem(type)) { Drop(Right); Drop(Left); }
      switch (type)
      {
        case ItemDrop.ItemData.ItemType.Tool:
          Drop(Right); Drop(Left);
          slots[Right] = item;
          break;
        case ItemDrop.ItemData.ItemType.Torch:
          // A torch joins a lone one-handed weapon: sword in Right, Left empty gives torch in Left
          // with nothing displaced; otherwise it takes Right and keeps only a shield in Left.
          if (slots[Right] != null && slots[Left] == null && Is(Right, ItemDrop.ItemData.ItemType.OneHandedWeapon))
          {
            slots[Left] = item;
          }
          else
          {
            Drop(Right);
            if (slots[Left] != null && !Is(Left, ItemDrop.ItemData.ItemType.Shield)) Drop(Left);
            slots[Right] = item;
          }
          break;
        case ItemDrop.ItemData.ItemType.OneHandedWeapon:
          // A torch alone in Right moves to Left instead of being laid down: torch in Right, Left
          // empty gives torch in Left, weapon in Right, displaced empty.
          if (Is(Right, ItemDrop.ItemData.ItemType.Torch) && slots[Left] == null)
          {
            slots[Left] = slots[Right];
            slots[Right] = null;
          }
          Drop(Right);
          if (slots[Left] != null && !Is(Left, ItemDrop.ItemData.ItemType.Shield) && !Is(Left, ItemDrop.ItemData.ItemType.Torch)) Drop(Left);
          slots[Right] = item;
          break;
        case ItemDrop.ItemData.ItemType.Shield:
          Drop(Left);
          // Only a one-handed weapon or torch may stay beside a shield; a tool or two-handed item
          // in Right is laid down.
          if (slots[Right] != null && !Is(Right, ItemDrop.ItemData.ItemType.OneHandedWeapon) && !Is(Right, ItemDrop.ItemData.ItemType.Torch)) Drop(Right);
          slots[Left] = item;
          break;
        case ItemDrop.ItemData.ItemType.Bow:
          // Bow and both two-handed kinds clear both hands; they differ only in which slot they
          // occupy.
          Drop(Left); Drop(Right);
          slots[Left] = item;
          break;
        case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
          Drop(Left); Drop(Right);
          slots[Right] = item;
          break;
        case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
          Drop(Left); Drop(Right);
          slots[Left] = item;
          break;
        case ItemDrop.ItemData.ItemType.Chest:
          Drop(Chest);
          slots[Chest] = item;
          break;
        case ItemDrop.ItemData.ItemType.Legs:
          Drop(Legs);
          slots[Legs] = item;
          break;
        case ItemDrop.ItemData.ItemType.Helmet:
          Drop(Helmet);
          slots[Helmet] = item;
          break;
        case ItemDrop.ItemData.ItemType.Shoulder:
          Drop(Shoulder);
          slots[Shoulder] = item;
          break;
        case ItemDrop.ItemData.ItemType.Utility:
          Drop(Utility);
          slots[Utility] = item;
          break;
        case ItemDrop.ItemData.ItemType.Trinket:
          Drop(Trinket);
          slots[Trinket] = item;
          break;
        case ItemDrop.ItemData.ItemType.Ammo:
          Drop(Ammo);
          slots[Ammo] = item;
          break;
        // No hand type reaches this case, so displaced is left untouched when null is returned.
        default:
          return null;
      }
      return next;
    }
  }
}
