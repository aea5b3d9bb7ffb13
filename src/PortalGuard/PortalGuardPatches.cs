using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using GC.Shared;

namespace GC.Client.PortalGuard
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_portalguard";
        public const string ModName = "GC_PortalGuard";
        public const string Version = "1.0.0";
        internal const string PrevKey = "gc_portal_prev";
        internal const string PrevTimeKey = "gc_portal_prev_time";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Confirm;
        internal static ConfigEntry<KeyCode> RestoreModifier;
        /// <summary>Set while the guard itself renames, so no confirmation is asked.</summary>
        internal static bool Bypass;

        /// <summary>
        /// The guard switches itself off when a plugin with this Guid is loaded, so the two never
        /// act on the same portal.
        /// </summary>
        internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>
        /// All three conditions must hold. If Module is unset, Allowed reports true, so only the
        /// config setting and Blocked decide.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && ClientState.Allowed;

        /// <summary>Binds the module's settings.</summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ClientState.Log;
            Enabled = Gc.Bind(Config, "8 - PortalGuard", "Enabled", true, "Schutz beim Umbenennen von Portalen (auch im Menü GC Option).");
            Confirm = Gc.Bind(Config, "8 - PortalGuard", "ConfirmRename",
                true, "Vor dem Umbenennen eines benannten Portals nachfragen.");
            RestoreModifier = Gc.Bind(Config, "8 - PortalGuard",
                "RestoreModifier", KeyCode.LeftShift,
                "Diese Taste halten und ein Portal benutzen (E): vorherigen Namen wiederherstellen statt umbenennen.");
        }

        internal static void Update()
        {
        }

        /// <summary>The restore modifier is held and no text input is active.</summary>
        internal static bool RestoreHeld => On && RestoreModifier.Value != KeyCode.None
            && Input.GetKey(RestoreModifier.Value) && !Gc.TextInputActive();

        /// <summary>Asks and then restores the previous portal name.</summary>
        internal static void AskRestore(TeleportWorld portal)
        {
            // Reads the name remembered by SetTagPatch. It is empty when none has been stored yet.
            string previous = portal.m_nview.GetZDO().GetString(PrevKey, "");
            string current = portal.GetText();
            UnifiedPopup.Push(new YesNoPopup(GcLoc.Get("gcpg_restore_title"),
                GcLoc.Get("gcpg_restore_text", current, previous),
                () => { UnifiedPopup.Pop(); Rename(portal, previous); },
                UnifiedPopup.Pop));
        }

        /// <summary>Renames a portal without asking for confirmation.</summary>
        internal static void Rename(TeleportWorld portal, string text)
        {
            if (portal == null) return;
            // SetTextPatch sees Bypass and lets this call through without asking again. The
            // finally resets it even if SetText throws, so later renames are still confirmed.
            Bypass = true;
            try { portal.SetText(text); }
            finally { Bypass = false; }
        }
    }

    /// <summary>
    /// Holding the configured modifier while using a portal restores its previous name 
    /// instead of opening the rename panel.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class RestoreInteractPatch
    {
        /// <summary>
        /// Priority.Last lets earlier prefixes decide first; __runOriginal then shows whether one
        /// of them already skipped the original.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold,
            bool __runOriginal, ref bool __result)
        {
            // Held interactions, other humanoids and a released modifier keep the normal rename
            // panel.
            if (hold || human != Player.m_localPlayer || !Plugin.RestoreHeld) return true;
            if (!__runOriginal) return false; // another mod claimed the interaction entirely anyway
            // Without a valid view or with no access in a warded area, the game's own handling
            // runs and shows its usual response.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()
                || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;
            if (string.IsNullOrEmpty(__instance.m_nview.GetZDO().GetString(Plugin.PrevKey, "")))
            {
                // __result = true reports the interaction as handled, so the message replaces the
                // rename panel.
                Gc.Center(GcLoc.Get("gcpg_no_previous")); __result = true; return false;
            }
            Plugin.AskRestore(__instance); __result = true; return false;
        }
    }

    /// <summary>
    /// A portal's own rename panel asks before a client sets a name that differs from
    /// the existing one; approving routes the same text through with the guard's blessing.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
    internal static class SetTextPatch
    {
        private static bool Prefix(TeleportWorld __instance, string text)
        {
            // Bypass is set by Plugin.Rename, so a rename already approved in the popup is not
            // asked about a second time.
            if (!Plugin.On || Plugin.Bypass || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
            // Null is treated as empty on both sides, so a null request on an unnamed portal also
            // counts as no change.
            string current = __instance.GetText() ?? "";
            string wanted = text ?? "";
            if (wanted == current) return false; // renames nothing
            // A first name, or turned-off confirmation, goes straight through without a popup.
            if (!Plugin.Confirm.Value || current.Length == 0) return true; // unnamed portal, just set it
            TeleportWorld portal = __instance;
            UnifiedPopup.Push(new YesNoPopup(GcLoc.Get("gcpg_confirm_title"),
                GcLoc.Get("gcpg_confirm_text", current, wanted),
                () => { UnifiedPopup.Pop(); Plugin.Rename(portal, wanted); },
                UnifiedPopup.Pop));
            // The original is skipped here. The rename only happens later, through Plugin.Rename,
            // if Yes is chosen.
            return false;
        }
    }

    /// <summary>Remembers the previous portal name in the portal's synced data.</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.RPC_SetTag))]
    internal static class SetTagPatch
    {
        private static bool Prefix(TeleportWorld __instance, string tag, string authorId)
        {
            // Only the owner writes the ZDO, so the previous name is stored once rather than once
            // per client.
            if (!Plugin.On || __instance.m_nview == null || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner()) return true;
            __instance.GetTagSignature(out string oldTag, out string oldAuthor);
            // Skipping an unchanged tag keeps the stored previous name from being overwritten by
            // the current one.
            if (oldTag == tag) return false; // no rename
            ZDO zdo = __instance.m_nview.GetZDO();
            // An empty old name is not stored, so a blank never replaces a real previous name.
            if (!string.IsNullOrEmpty(oldTag))
            {
                zdo.Set(Plugin.PrevKey, oldTag);
                // Stored as UTC ticks.
                zdo.Set(Plugin.PrevTimeKey, DateTime.UtcNow.Ticks);
            }
            Plugin.Log.LogInfo(string.Format("Portal bei {0:F0} umbenannt: '{1}' -> '{2}' (von {3}, vorher {4}).",
                __instance.transform.position, oldTag, tag, authorId, oldAuthor));
            // The original RPC still applies the new tag; this prefix only records the old one.
            return true; // the original rename goes through unchanged
        }
    }

    /// <summary>
    /// The known previous name appears in the hover text, with the restore key
    /// or as a list entry when the vehicle mod is loaded.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class HoverPatch
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (!Plugin.On || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            string previous = __instance.m_nview.GetZDO().GetString(Plugin.PrevKey, "");
            if (string.IsNullOrEmpty(previous)) return;
            bool hasList = Chainloader.PluginInfos.ContainsKey("sollavex.guilds_vehicle");
            // With no list mod loaded and no restore key set, the hint would offer no way to use
            // the name, so none is shown.
            if (!hasList && Plugin.RestoreModifier.Value == KeyCode.None) return;
            string keyName = Plugin.RestoreModifier.Value.ToString();
            // Rich-text tags are removed so a stored name cannot change the formatting of the
            // hover text.
            __result += "\n" + (hasList ? GcLoc.Get("gcpg_hover_previous_list", previous.RemoveRichTextTags())
                : GcLoc.Get("gcpg_hover_previous", previous.RemoveRichTextTags(), keyName + " + " + Localization.instance.Localize("$KEY_Use")));
        }
    }
}
