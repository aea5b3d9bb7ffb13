/*
 * Lets the player destroy the inventory item under the mouse or being dragged, after an optional
 * yes/no popup, and bridges to the EpicLoot mod through reflection. The Unity plugin's Awake
 * registers a module with the shared core and stores it in TrashState. It then has Trash.Plugin
 * bind its settings and builds the options menu from them. Each frame, Update forwards to
 * Trash.Plugin.Update, which keeps the button in sync, reads the trash key and sends each request
 * through the locked, equipped and container-ownership checks before anything is removed.
 * EpicLootLink looks up EpicLoot's members once, on first use, and turns off a member for good the
 * first time calling it throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace GC.Client.CarryLimit
{
	public enum Activation
	{
		Hold,
		Toggle,
		Always
	}
}
namespace GC.Client.Sort
{
	public enum SortMode
	{
		Type,
		Name,
		Weight,
		Value
	}
}
namespace GC.Client.Compare
{
	/// <summary>
	/// Every entry point except SuppressComparison calls Search first, so SuppressComparison only
	/// does something after CanSuppress or another entry point has already run the lookup.
	/// </summary>
	internal static class EpicLootLink
	{
		private const string Guid = "randyknapp.mods.epicloot";

		private const string ComparisonBoxName = "ComparisonCanvas";

		private static Assembly assembly;

		/// <summary>
		/// Set before the lookup, so a lookup that throws or finds nothing is never tried again in
		/// this session.
		/// </summary>
		private static bool searched;

		private static MethodInfo apiName;

		private static MethodInfo decorate;

		private static MethodInfo clearComparison;

		private static FieldInfo comparison;

		private static MethodInfo magicDamage;

		private static MethodInfo coinBonus;

		private static MethodInfo shardDamage;

		private static MethodInfo blockPower;

		private static MethodInfo blockForce;

		/// <summary>
		/// Only the object that HideComparison itself switched off, so RestoreComparison never
		/// shows a box that was already hidden for another reason.
		/// </summary>
		private static GameObject hiddenComparison;

		internal static bool CanSuppress
		{
			get
			{
				Search();
				return clearComparison != null;
			}
		}

		private static void Search()
		{
			if (searched)
			{
				return;
			}
			searched = true;
			// When EpicLoot isn't loaded, every member stays null and each caller falls back to
			// plain game values.
			if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
			{
				return;
			}
			try
			{
				// If Find throws partway, the members it resolved before the exception stay set
				// and the rest stay null.
				Find(info);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning($"Ausrüstungs-Vergleich: EpicLoot {info.Metadata.Version} passt nicht ganz, Vergleich ohne die fehlenden Teile ({ex.GetBaseException().Message}).");
			}
		}

		private static void Find(PluginInfo info)
		{
			assembly = info.Instance.GetType().Assembly;
			Type[] signature = new Type[2]
			{
				typeof(ItemDrop.ItemData),
				typeof(string)
			};
			apiName = assembly.GetType("EpicLoot.API")?.GetMethod("GetItemDecoratedName", BindingFlags.Static | BindingFlags.Public, null, signature, null);
			// The extension method is only a fallback, looked up just when
			// API.GetItemDecoratedName is absent.
			if (apiName == null)
			{
				decorate = assembly.GetType("EpicLoot.ItemDataExtensions")?.GetMethod("GetDecoratedName", BindingFlags.Static | BindingFlags.Public, null, signature, null);
			}
			clearComparison = assembly.GetType("EpicLoot.TooltipBoxPatches")?.GetMethod("ClearComparison", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			comparison = assembly.GetType("EpicLoot.PatchOnHoverFix")?.GetField("ComparisonTT", BindingFlags.Static | BindingFlags.Public);
			Type damageType = assembly.GetType("EpicLoot.MagicItemEffects.ModifyDamage");
			magicDamage = damageType?.GetMethod("ApplyMagicDamageModifiers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			coinBonus = assembly.GetType("EpicLoot.MagicItemEffects.CoinHoarder")?.GetMethod("GetDamageBonus", BindingFlags.Static | BindingFlags.Public, null, new Type[1] { typeof(Player) }, null);
			shardDamage = damageType?.GetMethod("ApplyShardWeaponModifiers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			Type blockType = assembly.GetType("EpicLoot.MagicItemEffects.ModifyBlock");
			blockPower = blockType?.GetMethod("GetBlockPowerValue", BindingFlags.Static | BindingFlags.Public);
			blockForce = blockType?.GetMethod("GetDeflectionForceValue", BindingFlags.Static | BindingFlags.Public);
			// The local Note sorts each member into found or missing, only for the summary log
			// line.
			List<string> found = new List<string>();
			List<string> missing = new List<string>();
			Note(apiName, "API.GetItemDecoratedName");
			if (apiName == null)
			{
				Note(decorate, "ItemDataExtensions.GetDecoratedName (Ersatz)");
			}
			Note(magicDamage, "ModifyDamage.ApplyMagicDamageModifiers" + ((magicDamage != null) ? $" ({magicDamage.GetParameters().Length} Parameter)" : ""));
			Note(coinBonus, "CoinHoarder.GetDamageBonus");
			Note(shardDamage, "ModifyDamage.ApplyShardWeaponModifiers");
			Note(blockPower, "ModifyBlock.GetBlockPowerValue");
			Note(blockForce, "ModifyBlock.GetDeflectionForceValue");
			// Lists the ways to deal with EpicLoot's own comparison, in the order they are
			// preferred: ClearComparison, then the ComparisonTT field, then a tooltip child named
			// ComparisonCanvas. HideComparison uses the same field-then-child order.
			string text = ((clearComparison != null) ? "abschalten über TooltipBoxPatches.ClearComparison" : ((comparison != null) ? "ausblenden über PatchOnHoverFix.ComparisonTT" : "ausblenden über das Kind „ComparisonCanvas“ (Ersatz)"));
			Plugin.Log.LogInfo("Ausrüstungs-Vergleich: EpicLoot " + info.Metadata.Version + ". Gefunden: " + string.Join(", ", found) + ". Fehlt: " + ((missing.Count == 0) ? "nichts" : string.Join(", ", missing)) + ". EpicLoots eigenen Vergleich " + text + ".");

			void Note(object member, string name)
			{
				((member != null) ? found : missing).Add(name);
			}
		}

		internal static void AddDamage(Player player, ItemDrop.ItemData item, ref HitData.DamageTypes damage)
		{
			Search();
			if (magicDamage == null)
			{
				return;
			}
			try
			{
				// A four-parameter variant gets the coin bonus as its fourth argument. That bonus
				// is 0f when coinBonus wasn't found or returns null. Any other parameter count
				// gets the three-argument form.
				object[] args = ((magicDamage.GetParameters().Length != 4) ? new object[3] { player, item, damage } : new object[4]
				{
					player,
					item,
					damage,
					coinBonus?.Invoke(null, new object[1] { player }) ?? 0f
				});
				magicDamage.Invoke(null, args);
				// Reflection copies by-ref outputs back into the argument array, so the result is
				// read from args[2] and not from the local damage.
				damage = (HitData.DamageTypes)args[2];
				if (shardDamage != null)
				{
					// Shard modifiers are applied to damage that already includes the magic
					// modifiers, so swapping the two calls changes the result.
					object[] shardArgs = new object[2] { item, damage };
					shardDamage.Invoke(null, shardArgs);
					damage = (HitData.DamageTypes)shardArgs[1];
				}
			}
			catch (Exception ex)
			{
				// After one failure, later calls stop at the null check and return damage
				// unchanged. That also skips the shard step, which is nested inside.
				magicDamage = null;
				Plugin.Log.LogWarning("Ausrüstungs-Vergleich: EpicLoots Schadensrechnung passt nicht zu dieser EpicLoot-Fassung, Vergleich ohne magischen Schaden (" + ex.GetBaseException().Message + ").");
			}
		}

		internal static float Block(Player player, ItemDrop.ItemData item, float value, bool force)
		{
			Search();
			// force selects deflection force; otherwise block power is adjusted.
			MethodInfo methodInfo = (force ? blockForce : blockPower);
			if (methodInfo == null)
			{
				return value;
			}
			try
			{
				object result = methodInfo.Invoke(null, new object[4] { player, item, value, false });
				// Any result that isn't a float returns the input value unchanged.
				if (!(result is float))
				{
					return value;
				}
				return (float)result;
			}
			catch (Exception)
			{
				// A failure in either method disables both, so block power and deflection force
				// are never mixed between modified and plain values.
				blockForce = null;
				blockPower = null;
				return value;
			}
		}

		internal static string Name(ItemDrop.ItemData item)
		{
			Search();
			MethodInfo methodInfo = apiName ?? decorate;
			if (methodInfo != null)
			{
				try
				{
					string text = methodInfo.Invoke(null, new object[2] { item, null }) as string;
					// A null or empty decorated name falls through to the item's shared m_name.
					if (text != null && text.Length > 0)
					{
						return text;
					}
				}
				catch (Exception)
				{
					// Both lookups are cleared, so every later call returns m_shared.m_name
					// directly.
					decorate = null;
					apiName = null;
				}
			}
			return item.m_shared.m_name;
		}

		internal static void SuppressComparison()
		{
			if (clearComparison == null)
			{
				return;
			}
			try
			{
				clearComparison.Invoke(null, null);
			}
			catch (Exception ex)
			{
				// CanSuppress reports false from now on.
				clearComparison = null;
				Plugin.Log.LogWarning("Ausrüstungs-Vergleich: EpicLoots Vergleich ließ sich nicht abschalten, er wird nur noch ausgeblendet (" + ex.GetBaseException().Message + ").");
			}
		}

		internal static void HideComparison()
		{
			Search();
			// assembly stays null when EpicLoot isn't loaded or Find threw before setting it.
			if (assembly == null)
			{
				return;
			}
			GameObject gameObject = comparison?.GetValue(null) as GameObject;
			if (gameObject == null && UITooltip.m_tooltip != null)
			{
				Transform transform = UITooltip.m_tooltip.transform.Find(ComparisonBoxName);
				gameObject = transform != null ? transform.gameObject : null;
			}
			// Only an active box is switched off and remembered. Example: a box that is already
			// inactive leaves hiddenComparison unchanged.
			if (gameObject != null && gameObject.activeSelf)
			{
				gameObject.SetActive(false);
				hiddenComparison = gameObject;
			}
		}

		internal static void RestoreComparison()
		{
			if (hiddenComparison != null)
			{
				hiddenComparison.SetActive(true);
			}
			// Cleared even when the object has been destroyed, because Unity's null check is then
			// true and SetActive is skipped.
			hiddenComparison = null;
		}
	}
	internal enum Activation
	{
		Hold,
		Toggle,
		Always
	}
}
namespace GC.Client.Compass
{
	internal enum IconStyle
	{
		MapIcon,
		Dot
	}
	internal enum NameMode
	{
		Always,
		Near,
		Never
	}
}
namespace GC.Client
{
	/// <summary>
	/// Holds the logger and module set in ModVernichten.Plugin.Awake. Until a module is set,
	/// Allowed is true and OnServer is false.
	/// </summary>
	internal static class TrashState
	{
		internal static ManualLogSource Log;

		internal static GcModule Module;

		internal static bool Allowed => Module == null || Module.Allowed;

		internal static bool OnServer => Module != null && Module.OnServer;
	}
}
namespace GC.Client.Trash
{
	internal static class Plugin
	{
		public const string Guid = "sollavex.gc_trash";

		public const string ModName = "GC_Trash";

		public const string Version = "1.0.0";

		internal static ManualLogSource Log;

		internal static ConfigEntry<bool> Enabled;

		internal static ConfigEntry<bool> Confirm;

		internal static ConfigEntry<bool> ShowButton;

		internal static ConfigEntry<KeyboardShortcut> TrashKey;

		internal static ConfigEntry<Vector2> ButtonOffset;

		private static Button button;

		/// <summary>
		/// True whenever a plugin registered under this Guid is loaded; the trash feature then
		/// stays off even if Enabled is set.
		/// </summary>
		internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

		internal static bool On
		{
			get
			{
				if (Enabled.Value && !Blocked)
				{
					return TrashState.Allowed;
				}
				return false;
			}
		}

		/// <summary>
		/// Reads TrashState.Log, so Awake must fill TrashState before calling this. The bound
		/// entries are used later by the menu and by Update.
		/// </summary>
		internal static void Init(ConfigFile Config, Harmony harmony)
		{
			Log = TrashState.Log;
			Enabled = Gc.Bind(Config, "1 - Trash", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
			Confirm = Gc.Bind(Config, "1 - Trash", "Confirm", true, "Vor dem Vernichten nachfragen.");
			ShowButton = Gc.Bind(Config, "1 - Trash - Interface", "ShowButton", true, "Button 'Vernichten' am Spielerinventar anzeigen.");
			TrashKey = Gc.Bind(Config, "1 - Trash - Interface", "TrashKey", new KeyboardShortcut(KeyCode.Delete), "Taste, die das Item unter dem Mauszeiger vernichtet (Inventar oder Kiste).");
			ButtonOffset = Gc.Bind(Config, "1 - Trash - Interface", "ButtonOffset", new Vector2(0f, 6f), "Position des Buttons relativ zur oberen rechten Ecke des Spielerinventars (x nach rechts, y nach oben).");
		}

		internal static void Update()
		{
			// Does nothing until the inventory GUI and the local player exist.
			if (Gc.IsHeadless || InventoryGui.instance == null || Player.m_localPlayer == null)
			{
				return;
			}
			if (!On)
			{
				// When the feature is off, the button is hidden rather than destroyed, so turning
				// the feature back on only shows it again.
				if (button != null)
				{
					button.gameObject.SetActive(false);
				}
				return;
			}
			EnsureButton();
			if (InventoryGui.IsVisible() && Gc.Down(TrashKey))
			{
				TrashHovered();
			}
		}

		private static void EnsureButton()
		{
			// Once the button exists, later calls only follow ShowButton.
			if (button != null)
			{
				button.gameObject.SetActive(ShowButton.Value);
				return;
			}
			InventoryGui instance = InventoryGui.instance;
			if (instance.m_takeAllButton != null && instance.m_player != null)
			{
				// ButtonOffset is read only here, when the button is created, so changing it later
				// doesn't move an existing button.
				button = GcUi.CloneButton(instance.m_takeAllButton, instance.m_player.transform, "GC_TrashButton", GcLoc.Get("gct_button"), new Vector2(1f, 1f), new Vector2(1f, 0f), ButtonOffset.Value, new Vector2(120f, 32f), OnButton);
			}
		}

		private static void OnButton()
		{
			InventoryGui instance = InventoryGui.instance;
			// The button acts on the dragged item; with nothing dragged it only shows a hint.
			if (instance.m_dragItem == null || instance.m_dragInventory == null)
			{
				Gc.Center(GcLoc.Get("gct_hint"));
			}
			else
			{
				Request(instance.m_dragInventory, instance.m_dragItem, fromDrag: true);
			}
		}

		private static void TrashHovered()
		{
			InventoryGui instance = InventoryGui.instance;
			// The player grid is checked before the container grid. The first grid with a hovered
			// slot ends the search, even if that slot is empty.
			InventoryGrid[] grids = new InventoryGrid[2] { instance.m_playerGrid, instance.m_containerGrid };
			foreach (InventoryGrid grid in grids)
			{
				if (grid == null || !grid.isActiveAndEnabled)
				{
					continue;
				}
				InventoryElement hoveredElement = grid.GetHoveredElement();
				if (hoveredElement != null)
				{
					ItemDrop.ItemData item = grid.GetItem(hoveredElement.Position);
					if (item != null)
					{
						Request(grid.GetInventory(), item, fromDrag: false);
					}
					break;
				}
			}
		}

		private static void Request(Inventory inventory, ItemDrop.ItemData item, bool fromDrag)
		{
			Player localPlayer = Player.m_localPlayer;
			// Locked and equipped items are refused with a message, before the inventory is
			// checked at all.
			if (Gc.IsLocked(item))
			{
				Gc.Center(GcLoc.Get("gct_locked"));
				return;
			}
			if (item.m_equipped || localPlayer.IsItemEquiped(item))
			{
				Gc.Center(GcLoc.Get("gct_equipped"));
				return;
			}
			Container currentContainer = InventoryGui.instance.m_currentContainer;
			// A container's items may only be destroyed when that container is the one open, is
			// owned locally and LinkedViewHealthy passes; otherwise the request is dropped without
			// a message.
			if (inventory != localPlayer.GetInventory() && (currentContainer == null || currentContainer.GetInventory() != inventory || !currentContainer.IsOwner() || !Gc.LinkedViewHealthy()))
			{
				return;
			}
			// Dragging 5 from a stack of 20 destroys 5, and the key destroys all 20. A drag amount
			// of 0 becomes 1, and 30 is cut to 20.
			int amount = (fromDrag ? InventoryGui.instance.m_dragAmount : item.m_stack);
			amount = Mathf.Clamp(amount, 1, item.m_stack);
			string name = Localization.instance.Localize(item.m_shared.m_name);
			if (!Confirm.Value)
			{
				Execute(inventory, item, amount);
			}
			else
			{
				// Execute runs only after Yes, using the item and amount captured when the popup
				// opened.
				UnifiedPopup.Push(new YesNoPopup(GcLoc.Get("gct_confirm_title"), GcLoc.Get("gct_confirm_text", amount, name), delegate
				{
					UnifiedPopup.Pop();
					Execute(inventory, item, amount);
				}, UnifiedPopup.Pop));
			}
		}

		private static void Execute(Inventory inventory, ItemDrop.ItemData item, int amount)
		{
			// The item may have moved or been used up while the popup was open, so nothing happens
			// if it's no longer in this inventory.
			if (inventory.ContainsItem(item))
			{
				InventoryGui instance = InventoryGui.instance;
				// Clears the drag first, so the GUI doesn't keep holding an item that is being
				// removed.
				if (instance.m_dragItem == item)
				{
					instance.SetupDragItem(null, null, 1);
				}
				string name = Localization.instance.Localize(item.m_shared.m_name);
				// A full-stack request removes the item object; a smaller amount only lowers its
				// count.
				if (amount >= item.m_stack)
				{
					inventory.RemoveItem(item);
				}
				else
				{
					inventory.RemoveItem(item, amount);
				}
				inventory.Changed(false, false);
				Gc.TopLeft(GcLoc.Get("gct_done", amount, name));
				Log.LogInfo($"{amount}x {item.m_shared.m_name} vernichtet.");
			}
		}
	}
}
namespace GC.Client.ModVernichten
{
	/// <summary>
	/// Awake must keep its order: register the module, fill TrashState, bind settings through Init,
	/// then build the menu from the bound entries.
	/// </summary>
	[BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
	[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
	[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
	public class Plugin : BaseUnityPlugin
	{
		internal static GcModule Module;

		private void Awake()
		{
			Module = GcKern.Register(this, Logger, GcMod.Info);
			TrashState.Log = Logger;
			TrashState.Module = Module;
			Harmony harmony = new Harmony(GcMod.Guid);
			GC.Client.Trash.Plugin.Init(base.Config, harmony);
			// Runs after Init, so every trash entry is already bound.
			Module.TakeOverOldSettings();
			GcMod.PatchAll(harmony);
			// The main switch also takes Blocked, and the sub-entries are the confirm, button and
			// key settings.
			Module.MenuGroup(key => GcLoc.Get("gccm_" + key)).Main("trash", GC.Client.Trash.Plugin.Enabled, () => GC.Client.Trash.Plugin.Blocked, GC.Client.Trash.Plugin.ModName).Sub("trash_confirm", GC.Client.Trash.Plugin.Confirm)
				.Sub("trash_button", GC.Client.Trash.Plugin.ShowButton)
				.Sub("trash_key", GC.Client.Trash.Plugin.TrashKey);
		}

		private void Update()
		{
			if (!Gc.IsHeadless)
			{
				// On a headless instance nothing runs; otherwise each frame's trash logic goes
				// through Module.Guard.
				Module.Guard("Vernichten", GC.Client.Trash.Plugin.Update);
			}
		}
	}
	internal static class GcMod
	{
		public const string Id = "vernichten";

		public const string Guid = "sollavex.gc.vernichten";

		public const string Name = "GC_Vernichten";

		public const string Version = "1.8.0";

		public const int Stufe = 2;

		public static readonly Type[] PatchTypes = new Type[0];

		public static readonly List<string> FailedPatches = new List<string>();

		/// <summary>
		/// Builds a fresh GcModInfo on every access, with AlteConfig naming the older config file.
		/// </summary>
		public static GcModInfo Info => new GcModInfo
		{
			Id = Id,
			Guid = Guid,
			Name = Name,
			Version = Version,
			Stufe = Stufe,
			Seite = GcSeite.AllesClient,
			Braucht = Array.Empty<string>(),
			Partner = Array.Empty<string>(),
			Fremd = Array.Empty<string>(),
			AlteConfig = "sollavex.gc_client.cfg",
			Ausgleich = 0f
		};

		/// <summary>
		/// Each type is patched on its own. A failing type is logged and recorded in FailedPatches,
		/// and the rest are still patched.
		/// </summary>
		public static void PatchAll(Harmony harmony)
		{
			foreach (Type type in PatchTypes)
			{
				try
				{
					harmony.CreateClassProcessor(type).Patch();
				}
				catch (Exception e)
				{
					FailedPatches.Add(type.Name);
					BepInEx.Logging.Logger.CreateLogSource(Name).LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
				}
			}
		}
	}
}
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal sealed class IgnoresAccessChecksToAttribute : Attribute
	{
		/// <summary>
		/// The argument isn't stored; the attribute only matters by being applied to the assembly.
		/// </summary>
		public IgnoresAccessChecksToAttribute(string assemblyName)
		{
		}
	}
}
