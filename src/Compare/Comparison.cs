/*
 * Builds a rich-text comparison between the local player's current equipment and the loadout that
 * would result from equipping one item. Build asks After for the hypothetical loadout and the
 * items it would push out, then Changes runs a fixed series of comparers (armour, resistances,
 * attack, ammo, block, modifiers, weight and durability, sets, effects). Each comparer appends
 * coloured lines through Number, Percent, Multiplier and Line. The static viewer field is set by
 * Build before those comparers run, because DamageOf and BlockOf read it to add EpicLootLink
 * bonuses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using GC.Shared;
using UnityEngine;

namespace GC.Client.Compare
{
internal static class Comparison
{
  /// <summary>
  /// Colour for a change that helps the player; Bad marks a change that hurts, and Neutral marks
  /// lines with no better or worse reading.
  /// </summary>
  private const string Good = "#8CE68C";
  private const string Bad = "#F27C7C";
  private const string Neutral = "#BFBFBF";

  /// <summary>
  /// Ammo is absent here, so ammo never counts toward modifier, set or effect totals; Trinket is
  /// included.
  /// </summary>
  private static readonly int[] WornSlots =
    { Loadout.Right, Loadout.Left, Loadout.Chest, Loadout.Legs, Loadout.Helmet, Loadout.Shoulder, Loadout.Utility, Loadout.Trinket };
  /// <summary>
  /// Same as WornSlots minus Trinket, used only for the eitr regeneration sum.
  /// </summary>
  private static readonly int[] EitrSlots =
    { Loadout.Right, Loadout.Left, Loadout.Chest, Loadout.Legs, Loadout.Helmet, Loadout.Shoulder, Loadout.Utility };
  /// <summary>
  /// The only slots that count toward armour and resistances; weapons and trinkets are ignored
  /// there.
  /// </summary>
  private static readonly int[] ArmorSlots = { Loadout.Chest, Loadout.Legs, Loadout.Helmet, Loadout.Shoulder };

  /// <summary>
  /// The array order is the order in which resistance lines appear in the tooltip.
  /// </summary>
  private static readonly (HitData.DamageType Type, string Label)[] ResistTypes =
  {
    (HitData.DamageType.Blunt, "$inventory_blunt"),
    (HitData.DamageType.Slash, "$inventory_slash"),
    (HitData.DamageType.Pierce, "$inventory_pierce"),
    (HitData.DamageType.Fire, "$inventory_fire"),
    (HitData.DamageType.Frost, "$inventory_frost"),
    (HitData.DamageType.Lightning, "$inventory_lightning"),
    (HitData.DamageType.Poison, "$inventory_poison"),
    (HitData.DamageType.Spirit, "$inventory_spirit"),
  };

  /// <summary>
  /// May be null if the field is absent, in which case Modifiers skips the eitr line.
  /// </summary>
  private static readonly FieldInfo EitrField = typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier");
  /// <summary>
  /// Filled lazily on the first Modifiers call and then reused, index-aligned with
  /// Player.s_equipmentModifierSources.
  /// </summary>
  private static FieldInfo[] modifierFields;
  /// <summary>
  /// Set by Build on each successful call and left pointing at the last player afterwards.
  /// </summary>
  private static Player viewer;

  /// <summary>
  /// Tools are excluded even when they can be equipped.
  /// </summary>
  internal static bool Possible(ItemDrop.ItemData item)
  {
    return item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool;
  }

  /// <summary>
  /// Folds the item, every equipped and hidden slot, the details setting, a two-second time bucket
  /// and the language into one integer. For example, unscaledTime 5.9 gives bucket 2 and 6.0 gives
  /// bucket 3. A zero result is replaced by 1, so 0 is never returned.
  /// </summary>
  internal static int Hash(Player player, ItemDrop.ItemData item)
  {
    var seed = 17;
    seed = Mix(seed, item);
    seed = Mix(seed, player.m_rightItem);
    seed = Mix(seed, player.m_leftItem);
    seed = Mix(seed, player.m_chestItem);
    seed = Mix(seed, player.m_legItem);
    seed = Mix(seed, player.m_helmetItem);
    seed = Mix(seed, player.m_shoulderItem);
    seed = Mix(seed, player.m_utilityItem);
    seed = Mix(seed, player.m_trinketItem);
    seed = Mix(seed, player.m_ammoItem);
    seed = Mix(seed, player.m_hiddenRightItem);
    seed = Mix(seed, player.m_hiddenLeftItem);
    seed = seed * 31 + (Plugin.Details.Value ? 1 : 2);
    seed = seed * 31 + (int)(Time.unscaledTime / 2f);
    seed = seed * 31 + (Localization.instance?.GetSelectedLanguage()?.GetHashCode() ?? 0);
    return seed == 0 ? 1 : seed;
  }

  private static int Mix(int h, ItemDrop.ItemData item)
  {
    // Uses the identity hash, so two equal-looking items still mix differently. Quality is shifted
    // into the high byte and durability is truncated to a whole number, so durability 99.7 and
    // 99.2 contribute the same. A null slot adds 0.
    return h * 31 + (item == null ? 0 : RuntimeHelpers.GetHashCode(item) ^ (item.m_quality << 24) ^ (int)item.m_durability);
  }

  private static Loadout After(Loadout before, ItemDrop.ItemData item, List<ItemDrop.ItemData> displaced)
  {
    // Yields null for an already equipped or already held item, when With fails, or when nothing
    // would be displaced. Equipping into an empty slot therefore produces no comparison.
    if (item.m_equipped || before.Holds(item)) return null;
    var after = before.With(item, displaced);
    return after != null && displaced.Count > 0 ? after : null;
  }

  /// <summary>
  /// Runs the same test as Build without producing text; the displaced list is thrown away.
  /// </summary>
  internal static bool Shown(ItemDrop.ItemData item)
  {
    var player = Player.m_localPlayer;
    return player != null && Plugin.Wanted && Possible(item)
      && After(Loadout.Of(player), item, new List<ItemDrop.ItemData>()) != null;
  }

  /// <summary>
  /// Returns false with both outputs empty when After gives no comparison.
  /// </summary>
  internal static bool Build(Player player, ItemDrop.ItemData item, out string title, out string text)
  {
    title = "";
    text = "";
    var before = Loadout.Of(player);
    var displaced = new List<ItemDrop.ItemData>();
    var after = After(before, item, displaced);
    if (after == null) return false;
    // Must be set before Changes, since DamageOf and BlockOf consult it.
    viewer = player;

    var body = new StringBuilder();
    Changes(body, player, item, before, after, displaced);
    var sb = new StringBuilder();
    sb.Append($"<color=yellow>{GcLoc.Get("gccmp_changes")}</color>");
    // With no change lines at all, a single neutral "none" line is shown under the header.
    if (body.Length == 0) Line(sb, Neutral, GcLoc.Get("gccmp_none"));
    else sb.Append(body);
    // With details enabled, the full tooltip of each displaced item follows. A name header is
    // added only when more than one item is displaced.
    if (Plugin.Details.Value)
    {
      foreach (var stats in displaced)
      {
        sb.Append("\n\n");
        if (displaced.Count > 1) sb.Append($"<color=orange><b>{EpicLootLink.Name(stats)}</b></color>\n");
        sb.Append(stats.GetTooltip());
      }
    }
    text = sb.ToString();

    // The hidden wording is used only when the current loadout is hidden and the new item goes in
    // a hand.
    var hidden = before.Hidden && Loadout.IsHandItem(item.m_shared.m_itemType);
    var names = new StringBuilder();
    // Displaced item names are joined with " + ".
    foreach (var stats in displaced) names.Append(names.Length > 0 ? " + " : "").Append(EpicLootLink.Name(stats));
    title = $"<color=#A8A8A8><i>{GcLoc.Get(hidden ? "gccmp_equipped_hidden" : "gccmp_equipped")}:</i></color> {names}";
    return true;
  }

  private static void Changes(StringBuilder sb, Player player, ItemDrop.ItemData item,
    Loadout before, Loadout after, List<ItemDrop.ItemData> displaced)
  {
    Number(sb, "$item_armor", Armor(before), Armor(after), true);
    Resistances(sb, player, before, after);

    // Attack stats are compared only when the effective weapon changes, including the unarmed
    // fallback.
    var oldWeapon = Weapon(player, before);
    var newWeapon = Weapon(player, after);
    if (!ReferenceEquals(oldWeapon, newWeapon)) Attack(sb, oldWeapon, newWeapon);

    // The ammo slot is compared on its own here and lies outside WornSlots, so it never feeds
    // armour, modifier, set or effect sums.
    var ammoL = before.Slots[Loadout.Ammo];
    var ammoR = after.Slots[Loadout.Ammo];
    if (!ReferenceEquals(ammoL, ammoR))
    {
      Damage(sb, ammoL, ammoR);
      Number(sb, "$item_knockback", ammoL != null ? ammoL.m_shared.m_attackForce : 0f,
        ammoR != null ? ammoR.m_shared.m_attackForce : 0f, true);
    }

    // Without a left-hand item, the weapon itself is compared for blocking.
    var shieldL = before.Slots[Loadout.Left] ?? oldWeapon;
    var shieldR = after.Slots[Loadout.Left] ?? newWeapon;
    if (!ReferenceEquals(shieldL, shieldR)) Block(sb, shieldL, shieldR);

    Modifiers(sb, before, after);

    // Ammo skips weight and durability. Weight sets all displaced items against the one new item,
    // and lower is better.
    if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
    {
      var weightBefore = 0f;
      foreach (var stats in displaced) weightBefore += stats.GetWeight();
      Number(sb, "$item_weight", weightBefore, item.GetWeight(), false);
      // Durability is compared only one-for-one, and only when both items use durability.
      if (displaced.Count == 1 && item.m_shared.m_useDurability && displaced[0].m_shared.m_useDurability)
        Number(sb, "$item_durability", displaced[0].GetMaxDurability(), item.GetMaxDurability(), true);
    }

    Sets(sb, before, after);
    Effects(sb, before, after);
  }

  /// <summary>
  /// Right hand wins. A left-hand weapon counts unless it is a torch. Otherwise the player's
  /// unarmed weapon is used, or null if there is none.
  /// </summary>
  private static ItemDrop.ItemData Weapon(Player player, Loadout loadout)
  {
    var right = loadout.Slots[Loadout.Right];
    var left = loadout.Slots[Loadout.Left];
    if (right != null && right.IsWeapon()) return right;
    if (left != null && left.IsWeapon() && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return left;
    return player.m_unarmedWeapon != null ? player.m_unarmedWeapon.m_itemData : null;
  }

  private static float Armor(Loadout loadout)
  {
    var armor = 0f;
    foreach (var slot in ArmorSlots)
    {
      var item = loadout.Slots[slot];
      if (item != null) armor += item.GetArmor();
    }
    return armor;
  }

  /// <summary>
  /// Writes a line only where a damage type's modifier differs. It is Good when the damage factor
  /// falls: Normal (1) to Resistant (0.5) is good, and the reverse is bad.
  /// </summary>
  private static void Resistances(StringBuilder sb, Player player, Loadout before, Loadout after)
  {
    var mineBefore = Resist(player, before);
    var mineAfter = Resist(player, after);
    foreach (var (type, label) in ResistTypes)
    {
      var r0 = mineBefore.GetModifier(type);
      var r1 = mineAfter.GetModifier(type);
      if (r0 != r1)
        Line(sb, Factor(r1) < Factor(r0) ? Good : Bad,
          GcLoc.Get("gccmp_resist", label) + ": " + ModifierName(r0) + " » " + ModifierName(r1), true);
    }
  }

  private static HitData.DamageModifiers Resist(Player player, Loadout loadout)
  {
    // Works on a clone so the player's own modifiers stay untouched; pieces are applied in
    // ArmorSlots order.
    var mods = player.m_damageModifiers.Clone();
    foreach (var slot in ArmorSlots)
    {
      var piece = loadout.Slots[slot];
      if (piece != null && piece.m_shared.m_damageModifiers != null) mods.Apply(piece.m_shared.m_damageModifiers);
    }
    return mods;
  }

  /// <summary>
  /// Incoming damage multiplier for each modifier. Immune and Ignore both count as 0, and any value
  /// not listed here counts as 1.
  /// </summary>
  private static float Factor(HitData.DamageModifier mod)
  {
    switch (mod)
    {
      case HitData.DamageModifier.Immune:
      case HitData.DamageModifier.Ignore:
        return 0f;
      case HitData.DamageModifier.VeryResistant:
        return 0.25f;
      case HitData.DamageModifier.Resistant:
        return 0.5f;
      case HitData.DamageModifier.SlightlyResistant:
        return 0.75f;
      case HitData.DamageModifier.SlightlyWeak:
        return 1.25f;
      case HitData.DamageModifier.Weak:
        return 1.5f;
      case HitData.DamageModifier.VeryWeak:
        return 2f;
      default:
        return 1f;
    }
  }

  private static string ModifierName(HitData.DamageModifier mod)
  {
    switch (mod)
    {
      case HitData.DamageModifier.Immune:
      case HitData.DamageModifier.Ignore:
        return "$inventory_immune";
      case HitData.DamageModifier.VeryResistant:
        return "$inventory_veryresistant";
      case HitData.DamageModifier.Resistant:
        return "$inventory_resistant";
      case HitData.DamageModifier.SlightlyResistant:
        return "$inventory_slightlyresistant";
      case HitData.DamageModifier.SlightlyWeak:
        return "$inventory_slightlyweak";
      case HitData.DamageModifier.Weak:
        return "$inventory_weak";
      case HitData.DamageModifier.VeryWeak:
        return "$inventory_veryweak";
      default:
        // This branch returns an already localised string, while the others return $ tokens.
        return GcLoc.Get("gccmp_res_normal");
    }
  }

  /// <summary>
  /// The total line appears only when at least two damage types changed. A null item counts as 0
  /// cost and a 1x backstab.
  /// </summary>
  private static void Attack(StringBuilder sb, ItemDrop.ItemData a, ItemDrop.ItemData b)
  {
    var shown = Damage(sb, a, b);
    if (shown >= 2) Number(sb, GcLoc.Get("gccmp_total"), Total(a), Total(b), true);
    Number(sb, "$item_staminause", a != null ? a.m_shared.m_attack.m_attackStamina : 0f, b != null ? b.m_shared.m_attack.m_attackStamina : 0f, false);
    Number(sb, "$item_eitruse", a != null ? a.m_shared.m_attack.m_attackEitr : 0f, b != null ? b.m_shared.m_attack.m_attackEitr : 0f, false);
    Number(sb, "$item_healthuse", a != null ? a.m_shared.m_attack.m_attackHealth : 0f, b != null ? b.m_shared.m_attack.m_attackHealth : 0f, false);
    Number(sb, "$item_knockback", a != null ? a.m_shared.m_attackForce : 0f, b != null ? b.m_shared.m_attackForce : 0f, true);
    Multiplier(sb, "$item_backstab", a != null ? a.m_shared.m_backstabBonus : 1f, b != null ? b.m_shared.m_backstabBonus : 1f);
  }

  /// <summary>
  /// Returns how many of the nine combat damage lines were written; chop and pickaxe lines may
  /// appear but are not counted.
  /// </summary>
  private static int Damage(StringBuilder sb, ItemDrop.ItemData a, ItemDrop.ItemData b)
  {
    var da = DamageOf(a);
    var db = DamageOf(b);
    var shown = 0;
    if (Number(sb, "$inventory_damage", da.m_damage, db.m_damage, true)) shown++;
    if (Number(sb, "$inventory_blunt", da.m_blunt, db.m_blunt, true)) shown++;
    if (Number(sb, "$inventory_slash", da.m_slash, db.m_slash, true)) shown++;
    if (Number(sb, "$inventory_pierce", da.m_pierce, db.m_pierce, true)) shown++;
    if (Number(sb, "$inventory_fire", da.m_fire, db.m_fire, true)) shown++;
    if (Number(sb, "$inventory_frost", da.m_frost, db.m_frost, true)) shown++;
    if (Number(sb, "$inventory_lightning", da.m_lightning, db.m_lightning, true)) shown++;
    if (Number(sb, "$inventory_poison", da.m_poison, db.m_poison, true)) shown++;
    if (Number(sb, "$inventory_spirit", da.m_spirit, db.m_spirit, true)) shown++;
    Number(sb, "$inventory_chop", da.m_chop, db.m_chop, true);
    Number(sb, "$inventory_pickaxe", da.m_pickaxe, db.m_pickaxe, true);
    return shown;
  }

  private static float Total(ItemDrop.ItemData item)
  {
    if (item == null) return 0f;
    var d = DamageOf(item);
    // Chop and pickaxe are left out, matching the lines Damage counts.
    return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
  }

  private static HitData.DamageTypes DamageOf(ItemDrop.ItemData item)
  {
    if (item == null) return default(HitData.DamageTypes);
    var damage = item.GetDamage();
    // The EpicLootLink bonus is added only for items the viewer does not have equipped.
    if (viewer != null && !viewer.IsItemEquiped(item)) EpicLootLink.AddDamage(viewer, item, ref damage);
    return damage;
  }

  private static void Block(StringBuilder sb, ItemDrop.ItemData a, ItemDrop.ItemData b)
  {
    Number(sb, "$item_blockarmor", BlockOf(a, false), BlockOf(b, false), true);
    Number(sb, "$item_blockforce", BlockOf(a, true), BlockOf(b, true), true);
    Multiplier(sb, "$item_parrybonus", a != null ? a.m_shared.m_timedBlockBonus : 1f, b != null ? b.m_shared.m_timedBlockBonus : 1f);
  }

  private static float BlockOf(ItemDrop.ItemData item, bool force)
  {
    if (item == null) return 0f;
    var value = force ? item.GetDeflectionForce() : item.GetBaseBlockPower();
    // The EpicLootLink adjustment is skipped for the item that is the viewer's current blocker.
    if (viewer != null && viewer.GetCurrentBlocker() != item) value = EpicLootLink.Block(viewer, item, value, force);
    return value;
  }

  private static void Modifiers(StringBuilder sb, Loadout before, Loadout after)
  {
    var sources = Player.s_equipmentModifierSources;
    var labels = Player.s_equipmentModifierTooltips;
    // Names with no public instance field map to null and are skipped below.
    if (modifierFields == null) modifierFields = Array.ConvertAll(sources, name =>
      typeof(ItemDrop.ItemData.SharedData).GetField(name, BindingFlags.Instance | BindingFlags.Public));
    // Runs over the shorter of the field and label arrays.
    for (var i = 0; i < modifierFields.Length && i < labels.Length; i++)
    {
      var field = modifierFields[i];
      if (field == null || field.FieldType != typeof(float)) continue;
      var valueBefore = Sum(before, field, WornSlots);
      var valueAfter = Sum(after, field, WornSlots);
      // Any field whose name contains "Stamina" counts lower as better.
      var higherBetter = !field.Name.Contains("Stamina");
      // This field is shown as a plain grey number, and every other float modifier as a
      // percentage.
      if (field.Name == "m_maxAdrenaline") Number(sb, labels[i], valueBefore, valueAfter, higherBetter, true);
      else Percent(sb, labels[i], valueBefore, valueAfter, higherBetter);
    }
    if (EitrField != null)
      Percent(sb, "$item_eitrregen_modifier", Sum(before, EitrField, EitrSlots), Sum(after, EitrField, EitrSlots), true);
  }

  /// <summary>
  /// Values that are not floats are ignored, and an empty loadout sums to 0.
  /// </summary>
  private static float Sum(Loadout loadout, FieldInfo field, int[] slots)
  {
    var sum = 0f;
    foreach (var slot in slots)
    {
      var item = loadout.Slots[slot];
      if (item != null && field.GetValue(item.m_shared) is float value) sum += value;
    }
    return sum;
  }

  /// <summary>
  /// Scans the new loadout first, and the seen list reports each set name once. Only sets larger
  /// than one piece that carry an effect are considered.
  /// </summary>
  private static void Sets(StringBuilder sb, Loadout before, Loadout after)
  {
    var seen = new List<string>();
    foreach (var loadout in new[] { after, before })
    foreach (var slot in WornSlots)
    {
      var item = loadout.Slots[slot];
      if (item == null || item.m_shared.m_setStatusEffect == null || item.m_shared.m_setSize <= 1
        || string.IsNullOrEmpty(item.m_shared.m_setName) || seen.Contains(item.m_shared.m_setName)) continue;
      var set = item.m_shared.m_setName;
      seen.Add(set);
      var size = item.m_shared.m_setSize;
      var countBefore = Count(before, set);
      var countAfter = Count(after, set);
      var name = EffectName(item.m_shared.m_setStatusEffect);
      if (countBefore == countAfter) continue;
      // With size 3, going from 3 to 2 is lost and from 2 to 3 is gained, while 1 to 2 reports
      // parts as Good. Going from 4 to 3 writes nothing, since the set stays complete.
      if (countBefore >= size && countAfter < size) Line(sb, Bad, GcLoc.Get("gccmp_set_lost", name));
      else if (countBefore < size && countAfter >= size) Line(sb, Good, GcLoc.Get("gccmp_set_gained", name));
      else if (countAfter < size) Line(sb, countAfter > countBefore ? Good : Bad, GcLoc.Get("gccmp_set_parts", name, countBefore, countAfter, size));
    }
  }

  private static int Count(Loadout loadout, string set)
  {
    var n = 0;
    foreach (var slot in WornSlots)
    {
      var item = loadout.Slots[slot];
      if (item != null && item.m_shared.m_setName == set) n++;
    }
    return n;
  }

  /// <summary>
  /// Effects are matched by asset name, so a same-named effect on a different item counts as
  /// unchanged.
  /// </summary>
  private static void Effects(StringBuilder sb, Loadout before, Loadout after)
  {
    var eb = EffectsOf(before);
    var ea = EffectsOf(after);
    foreach (var pair in eb)
      if (!ea.ContainsKey(pair.Key)) Line(sb, Bad, GcLoc.Get("gccmp_effect_lost", EffectName(pair.Value)));
    foreach (var pair in ea)
      if (!eb.ContainsKey(pair.Key)) Line(sb, Good, GcLoc.Get("gccmp_effect_gained", EffectName(pair.Value)));
  }

  private static Dictionary<string, StatusEffect> EffectsOf(Loadout loadout)
  {
    var result = new Dictionary<string, StatusEffect>();
    foreach (var slot in WornSlots)
    {
      var item = loadout.Slots[slot];
      if (item == null) continue;
      foreach (var effect in new[] { item.m_shared.m_equipStatusEffect, item.m_shared.m_fullAdrenalineSE })
        if (effect != null) result[effect.name] = effect;
    }
    return result;
  }

  private static string EffectName(StatusEffect effect)
  {
    // Prefers the display name and falls back to the asset name.
    return !string.IsNullOrEmpty(effect.m_name) ? effect.m_name : effect.name;
  }

  /// <summary>
  /// Differences under 0.05 are skipped, so 10 to 10.04 writes nothing. The neutral flag forces
  /// grey whatever the direction, and the return value tells Damage whether a line was written.
  /// </summary>
  private static bool Number(StringBuilder sb, string label, float before, float after, bool higherIsBetter, bool neutral = false)
  {
    var diff = after - before;
    if (Mathf.Abs(diff) < 0.05f) return false;
    Line(sb, neutral ? Neutral : (diff > 0f) == higherIsBetter ? Good : Bad, label + ": " + Signed(diff), true);
    return true;
  }

  private static void Percent(StringBuilder sb, string label, float before, float after, bool higherIsBetter)
  {
    // Modifiers are fractions, so 0.05 becomes +5%; changes under half a percent are skipped.
    var diff = (after - before) * 100f;
    if (Mathf.Abs(diff) < 0.5f) return;
    Line(sb, (diff > 0f) == higherIsBetter ? Good : Bad, label + ": " + Signed(diff) + "%", true);
  }

  private static void Multiplier(StringBuilder sb, string label, float before, float after)
  {
    // Shows both values, so 1.5 to 2 reads "1.5x » 2x".
    if (Mathf.Abs(after - before) < 0.05f) return;
    Line(sb, after > before ? Good : Bad, $"{label}: {before:0.##}x » {after:0.##}x", true);
  }

  private static string Signed(float value)
  {
    // Rounds to one decimal, so 2.46 shows as "+2.5". Callers filter out values near zero first.
    return (value > 0f ? "+" : "-") + Mathf.Abs(value).ToString("0.#");
  }

  private static void Line(StringBuilder sb, string color, string text, bool labelPlain = false)
  {
    sb.Append('\n');
    // With labelPlain, only the text after the last ": " is coloured, so "Armor: +4" leaves the
    // label plain. A cut at position 0 colours everything.
    var cut = labelPlain ? text.LastIndexOf(": ", StringComparison.Ordinal) : -1;
    if (cut > 0)
      sb.Append(text, 0, cut + 2).Append($"<color={color}>").Append(text, cut + 2, text.Length - cut - 2).Append("</color>");
    else
      sb.Append($"<color={color}>").Append(text).Append("</color>");
  }
}
}
