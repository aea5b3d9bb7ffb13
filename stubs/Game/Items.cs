// Stand-in for the game's item classes: ItemDrop (an item lying in the world) with its ItemData and
// SharedData, and Inventory (a grid of item stacks).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Interactable
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public bool m_autoPickup = true;
    float m_spawnTime;

    public partial class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy, TwoHandedWeapon,
            Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;

        // A copy with its own custom data; the shared data stays shared, as in the game.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    // A copy of a prefab gets its own item data; a drop's count lives in its ZDO.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_nview != null && m_nview.IsValid()) Save();
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    // Only the owner picks a drop up, and a fresh drop only after half a second unless asked otherwise.
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    // There are no building pieces or tar pits in this world.
    public bool IsPiece() => false;
    public bool InTar() => false;

    public void Pickup(Humanoid character)
    {
        if (InTar() || !CanPickup()) return;
        Load();
        character.Pickup(gameObject);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Pickup(character);
        return true;
    }
}

public static partial class ZDOVars
{
    public static readonly string s_stack = "stack";
    public static readonly string s_inUse = "InUse";
}

// A grid of width x height slots; each item sits on its own slot with a stack count.
public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    float m_totalWeight;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public float GetTotalWeight() => m_totalWeight;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int NrOfItemsIncludingStacks()
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory) n += item.m_stack;
        return n;
    }

    // Room left in the partial stacks of that name and world level.
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize) >= stack;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Fills partial stacks of the same name and world level first, then puts the rest on
    // empty slots, the item itself on the first one. Adds only what fits; true when all of it went in.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_worldLevel != item.m_worldLevel) continue;
            int room = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (room <= 0) continue;
            stack.m_stack += room;
            left -= room;
        }
        ItemDrop.ItemData piece = item;
        for (Vector2i slot = FindEmptySlot(); left > 0 && slot.x >= 0; slot = FindEmptySlot())
        {
            if (m_inventory.Contains(piece)) piece = piece.Clone();
            piece.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            piece.m_gridPos = slot;
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed();
        return left <= 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Moves as much of the stack as fits into this inventory; the rest stays where it was.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        int before = NrOfItemsIncludingStacks();
        AddItem(item.Clone());
        int moved = NrOfItemsIncludingStacks() - before;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
    }

    // Puts amount of the stack on slot (x, y): an empty slot or a stack of the same item with room.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        amount = Math.Min(amount, item.m_stack);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_worldLevel != item.m_worldLevel) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    // Everything of fromInventory that fits, stack by stack.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray()) MoveItemToThis(fromInventory, item);
    }

    // The game's note that the contents changed: the total weight is worked out again. The two
    // flags of the game's call make no difference here.
    public void Changed(bool a = false, bool b = false)
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        m_totalWeight = weight;
    }
}
