// Stand-in for the game's combat values and item stats: HitData (damage types, damage modifiers),
// StatusEffect, and the stat members of ItemDrop.ItemData, SharedData, Player and InventoryGrid that
// the equipment comparison reads (pieces of the classes in Items*.cs, Player*.cs and Gui*.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // This plus other times the factor, type by type.
        public DamageTypes Add(DamageTypes o, float factor) => new DamageTypes
        {
            m_damage = m_damage + o.m_damage * factor, m_blunt = m_blunt + o.m_blunt * factor, m_slash = m_slash + o.m_slash * factor,
            m_pierce = m_pierce + o.m_pierce * factor, m_chop = m_chop + o.m_chop * factor, m_pickaxe = m_pickaxe + o.m_pickaxe * factor,
            m_fire = m_fire + o.m_fire * factor, m_frost = m_frost + o.m_frost * factor, m_lightning = m_lightning + o.m_lightning * factor,
            m_poison = m_poison + o.m_poison * factor, m_spirit = m_spirit + o.m_spirit * factor,
        };
    }

    // How a character takes each damage type.
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;

        // Worn armour: a modifier replaces Normal; of two others the one letting less damage through wins.
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                DamageModifier now = GetModifier(pair.m_type);
                if (pair.m_modifier == DamageModifier.Normal) continue;
                if (now == DamageModifier.Normal || Factor(pair.m_modifier) < Factor(now)) Set(pair.m_type, pair.m_modifier);
            }
        }

        static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.Resistant => 0.5f,
            DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            _ => 1f,
        };

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce,
            DamageType.Chop => m_chop, DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire,
            DamageType.Frost => m_frost, DamageType.Lightning => m_lightning, DamageType.Poison => m_poison,
            DamageType.Spirit => m_spirit, _ => DamageModifier.Normal,
        };

        void Set(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }
    }
}

// An effect a worn item or a full set gives.
public partial class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public float m_durability;

        public partial class SharedData
        {
            public float m_armor, m_armorPerLevel;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1f, m_backstabBonus = 1f, m_attackForce;
            public Attack m_attack = new Attack();
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect, m_equipStatusEffect, m_fullAdrenalineSE;
            // What wearing it changes, as fractions (0.05 = 5 %); listed in Player.s_equipmentModifierSources.
            public float m_movementModifier, m_runStaminaModifier, m_attackStaminaModifier, m_eitrRegenModifier, m_maxAdrenaline;
        }

        // Each quality level above the first adds the per-level amount.
        int Levels => Math.Max(0, m_quality - 1);

        /// <summary>
        /// Armour here grows with quality alone. The game's item data also adds a bonus for the
        /// world level (compare m_worldLevel), both to armour and to damage, and this stub leaves
        /// that out.
        /// </summary>
        public float GetArmor() => m_shared.m_armor + Levels * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages.Add(m_shared.m_damagesPerLevel, Levels);
        public float GetMaxDurability() => m_shared.m_maxDurability + Levels * m_shared.m_durabilityPerLevel;
        public float GetBaseBlockPower() => m_shared.m_blockPower + Levels * m_shared.m_blockPowerPerLevel;
        public float GetDeflectionForce() => m_shared.m_deflectionForce + Levels * m_shared.m_deflectionForcePerLevel;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Tool or ItemType.Shield or ItemType.Helmet
            or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Trinket or ItemType.Ammo;

        // The tooltip text: the item's stats, one per line.
        public string GetTooltip()
        {
            // The stub's tooltip is a short, fixed list of raw stats. The game builds its tooltip
            // text with more lines and other wording, so text matched against this output proves
            // nothing about the game's tooltips.
            var sb = new StringBuilder();
            void Line(string label, float value) { if (value != 0f) sb.Append('\n').Append(label).Append(": ").Append(value.ToString("0.#", CultureInfo.InvariantCulture)); }
            sb.Append("$item_quality: ").Append(m_quality);
            Line("$item_weight", GetWeight());
            if (m_shared.m_useDurability) sb.Append("\n$item_durability: ").Append(Mathf.RoundToInt(m_durability)).Append('/').Append(Mathf.RoundToInt(GetMaxDurability()));
            Line("$item_armor", GetArmor());
            HitData.DamageTypes d = GetDamage();
            Line("$inventory_blunt", d.m_blunt); Line("$inventory_slash", d.m_slash); Line("$inventory_pierce", d.m_pierce);
            Line("$inventory_fire", d.m_fire); Line("$inventory_frost", d.m_frost); Line("$inventory_lightning", d.m_lightning);
            Line("$inventory_poison", d.m_poison); Line("$inventory_spirit", d.m_spirit);
            Line("$inventory_chop", d.m_chop); Line("$inventory_pickaxe", d.m_pickaxe);
            Line("$item_blockarmor", GetBaseBlockPower());
            foreach (HitData.DamageModPair pair in m_shared.m_damageModifiers) sb.Append('\n').Append(pair.m_modifier).Append(": ").Append(pair.m_type);
            if (m_shared.m_setSize > 1) sb.Append("\n$item_seteffect: ").Append(m_shared.m_setName).Append(" (").Append(m_shared.m_setSize).Append(')');
            return sb.ToString();
        }
    }
}

// An item's attack: what one swing costs.
public partial class Attack
{
    public float m_attackStamina, m_attackEitr, m_attackHealth;
}

public partial class Character
{
    public bool m_boss;
    public HitData.DamageModifiers m_damageModifiers;

    public bool IsBoss() => m_boss;
}

public partial class Player
{
    // The SharedData fields of worn items that change the player, and their tooltip labels.
    public static readonly string[] s_equipmentModifierSources = { "m_movementModifier", "m_runStaminaModifier", "m_attackStaminaModifier", "m_maxAdrenaline" };
    /// <summary>
    /// The stub lists four equipment modifier fields. The game's list covers more stamina and
    /// resistance modifiers, so code that walks these arrays sees fewer entries here than in the
    /// game.
    /// </summary>
    public static readonly string[] s_equipmentModifierTooltips = { "$item_movement_modifier", "$item_runstamina_modifier", "$item_attackstamina_modifier", "$item_maxadrenaline" };
    // The character's data as the profile keeps it between sessions (written by Save).
    public static Dictionary<string, string> s_profileData = new Dictionary<string, string>();

    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public ItemDrop m_unarmedWeapon;

    // Dungeons lie high above the world.
    public bool InInterior() => transform.position.y > 3000f;
    // This world has no arrival intro.
    public bool InIntro() => false;

    // Saves the character into the profile.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() => s_profileData = new Dictionary<string, string>(m_customData);

    // The blocking item: a shield in the left hand, else the weapon, else the bare hands.
    public ItemDrop.ItemData GetCurrentBlocker() =>
        m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem
        : m_rightItem ?? m_leftItem ?? m_unarmedWeapon?.m_itemData;

    // Wears the item in its slot; what was there (both hands for a two-handed item) is laid down.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // Equipping here only fills the slot fields and sets m_equipped. In the game, equipping
        // also sets up the visible equipment and the equip status effects, and none of that
        // happens in this stub.
        if (!item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        bool both = type is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        bool TwoHanded(ItemDrop.ItemData held) => held != null && held.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        ref ItemDrop.ItemData slot = ref SlotOf(type);
        if (both || TwoHanded(m_rightItem) || TwoHanded(m_leftItem)) { Unequip(ref m_rightItem); Unequip(ref m_leftItem); }
        Unequip(ref slot);
        slot = item;
        item.m_equipped = true;
        return true;
    }

    static void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null) slot.m_equipped = false;
        slot = null;
    }

    ref ItemDrop.ItemData SlotOf(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            case ItemDrop.ItemData.ItemType.Ammo: return ref m_ammoItem;
            default: return ref m_rightItem;
        }
    }
}

public partial class InventoryGrid
{
    // Each frame the tooltip of the slot under the pointer is made for the item on it.
    void Update()
    {
        if (m_inventory == null) return;
        foreach (InventoryElement element in m_elements)
        {
            UITooltip tooltip = element.GetComponent<UITooltip>();
            if (tooltip == null)
            {
                tooltip = element.gameObject.AddComponent<UITooltip>();
                tooltip.m_tooltipPrefab = GameSession.TooltipPrefab;
                ((RectTransform)element.transform).sizeDelta = new Vector2(64f, 64f);
            }
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            if (item == null) tooltip.Set("", "");
            else if (tooltip.Hovered()) CreateItemTooltip(item, tooltip);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip());
}
