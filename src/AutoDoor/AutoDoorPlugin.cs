/*
 * Opens doors near the local player and closes only the doors it opened itself, once every player
 * is far enough away. A Door.Awake hook puts each door that has a network view and ZDO into a
 * shared set. The per-frame Update scans that set every 0.15 seconds and skips doors that are
 * keyed, cannot be closed or are excluded by prefab name. For each door it sends an open or close
 * request, which records the ZDO data revision and holds the door back until that revision changes
 * or a deadline passes. A nearby raid or alerted enemy stops doors from opening, and the teleport,
 * death and shutdown hooks close the doors it opened.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GC.Client.AutoDoor
{
    /// <summary>
    /// Öffnet Türen, sobald du nah bist, und schließt sie wieder, wenn alle
    /// Spieler weit genug weg sind. Türen ohne Zugriff bleiben zu.
    /// </summary>
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_autodoor";
        public const string ModName = "GC_AutoDoor";
        public const string Version = "1.0.0";

        private const string Section = "7 - AutoDoor";
        private const string SafetySection = "7 - AutoDoor - Safety";
        private const string FilterSection = "7 - AutoDoor - Filter";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> OpenDistance;
        internal static ConfigEntry<float> CloseDistance;
        internal static ConfigEntry<float> EnemyRange;
        internal static ConfigEntry<bool> BlockDuringRaid;
        internal static ConfigEntry<bool> CloseWhenDanger;
        internal static ConfigEntry<string> ExcludedPrefabs;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        /// <summary>
        /// True when the chainloader has a plugin loaded under this feature's own Guid; through On,
        /// that turns the automation off.
        /// </summary>
        internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// ModStateBridge.Allowed is true while no module is registered, so before registration
        /// only the config switch and Blocked decide.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && ModStateBridge.Allowed;

        /// <summary>Alle geladenen Türen.</summary>
        internal static readonly HashSet<Door> Doors = new HashSet<Door>();

        // Türen, die wir selbst geöffnet haben. Nur diese schließen wir.
        private static readonly HashSet<Door> openedByUs = new HashSet<Door>();

        /// <summary>
        /// One pending wish. Revision is the ZDO data revision at send time, Until is when the door
        /// is looked at again even without a revision change, and Pause marks that the single retry
        /// wait has been used.
        /// </summary>
        private sealed class Request
        {
            internal bool Open;
            internal uint Revision;
            internal float Until;
            internal bool Pause;
        }

        // Noch nicht bestätigte Wünsche. Solange einer aussteht, verschicken
        // wir keinen neuen.
        private static readonly Dictionary<Door, Request> requests = new Dictionary<Door, Request>();

        /// <summary>
        /// Replaced as a whole on every setting change, so Usable never sees a half-built set.
        /// </summary>
        private static HashSet<string> excluded = new HashSet<string>();
        /// <summary>
        /// Time.time thresholds: nextTick limits the door scan to one pass per 0.15 s, and
        /// nextCleanup drops destroyed doors every 5 s.
        /// </summary>
        private static float nextTick;
        private static float nextCleanup;
        /// <summary>
        /// Flipped by ToggleKey; while set, the scan is skipped but the cleanup keeps running.
        /// </summary>
        private static bool paused;
        private static bool dangerShown;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ModStateBridge.Log;

            Enabled = Gc.Bind(Config, Section, "Enabled", true,
                "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            OpenDistance = Gc.Bind(Config, Section, "OpenDistance", 2.5f,
                "Tür öffnet sich, wenn du näher als so viele Meter bist.",
                new AcceptableValueRange<float>(1f, 6f));
            CloseDistance = Gc.Bind(Config, Section, "CloseDistance", 4f,
                "Tür schließt sich, wenn alle Spieler weiter weg sind.",
                new AcceptableValueRange<float>(1.5f, 10f));

            EnemyRange = Gc.Bind(Config, SafetySection, "EnemyRange", 20f,
                "Keine Automatik, solange ein lebender Gegner in diesem Umkreis ist.",
                new AcceptableValueRange<float>(0f, 60f));
            BlockDuringRaid = Gc.Bind(Config, SafetySection, "BlockDuringRaid", true,
                "Keine Automatik während eines Raids in deiner Nähe.");
            CloseWhenDanger = Gc.Bind(Config, SafetySection, "CloseWhenDanger", true,
                "Bei Gefahr die von der Mod geöffneten Türen schließen, sobald niemand im Durchgang steht.");

            ExcludedPrefabs = Gc.Bind(Config, FilterSection, "ExcludedPrefabs", "",
                "Kommagetrennte Prefab-Namen von Türen, die nie automatisch bedient werden (z. B. Tore).");
            ToggleKey = Gc.Bind(Config, Section, "ToggleKey", new KeyboardShortcut(KeyCode.None),
                "Optionale Taste zum Pausieren der Automatik.");

            // Parsed at startup and again on every change, so edits to the list take effect while
            // the game runs.
            excluded = Gc.ParseList(ExcludedPrefabs.Value);
            ExcludedPrefabs.SettingChanged += (_, _) => excluded = Gc.ParseList(ExcludedPrefabs.Value);
        }

        internal static void Update()
        {
            // Runs before the On check, so destroyed doors leave the sets even while the feature
            // is off or no player exists.
            if (Time.time >= nextCleanup)
            {
                nextCleanup = Time.time + 5f;
                Forget();
            }

            Player player = Player.m_localPlayer;
            if (!On || Gc.IsHeadless || player == null)
                return;

            // Checked on every frame before the tick throttle, so a press between ticks still
            // toggles.
            if (Gc.Down(ToggleKey))
            {
                paused = !paused;
                Gc.Center(GcLoc.Get(paused ? "gcad_paused" : "gcad_resumed"));
            }
            if (paused || Time.time < nextTick)
                return;
            nextTick = Time.time + 0.15f;
            // Repeated each tick so the loop below never touches a destroyed door.
            Forget();

            if (player.IsTeleporting())
                return;

            // Worked out once per tick and used for every door.
            bool danger = InDanger(player);
            if (danger && !dangerShown) dangerShown = true;
            else if (!danger) dangerShown = false;

            Vector3 pos = player.transform.position;
            List<Player> players = Player.GetAllPlayers();

            foreach (Door door in Doors)
            {
                if (!Usable(door))
                    continue;

                ZDO zdo = door.m_nview.GetZDO();
                // A door with an unconfirmed request is left alone until Waiting releases it, so
                // no second toggle is sent on top of the first.
                if (Waiting(door, zdo))
                    continue;

                // Zero means closed and any other value counts as open. A door seen closed, by
                // anyone, loses its ownership mark, so a door someone else opens later is never
                // closed by the mod.
                int state = zdo.GetInt(ZDOVars.s_state, 0);
                if (state == 0)
                    openedByUs.Remove(door);

                float dist = Vector3.Distance(pos, door.transform.position);

                // Geschlossene Tür in Reichweite öffnen, sofern keine Gefahr besteht.
                if (state == 0 && !danger && dist < OpenDistance.Value && door.CanInteract()
                    && PrivateArea.CheckAccess(door.transform.position, 0f, false, false))
                {
                    // Direction from the door toward the player, handed to Door.Open.
                    Vector3 direction = (pos - door.transform.position).normalized;
                    Send(door, zdo, true, direction);
                    openedByUs.Add(door);
                    continue;
                }

                // Nur Türen, die wir selbst geöffnet haben, schließen wir.
                if (state == 0 || !openedByUs.Contains(door) || !door.CanInteract())
                    continue;

                // Bei Gefahr nur schließen, wenn sich niemand im Durchgang aufhält,
                // sonst schließt die Tür jemandem die Öffnung zu.
                float closest = players.Count == 0 ? dist : players.Min(p => Vector3.Distance(p.transform.position, door.transform.position));
                // Groups as (danger && CloseWhenDanger) ? closest > 1.2 : closest > CloseDistance.
                // Example: CloseDistance 4 and the nearest player at 3 m keeps the door open
                // normally, but under danger it closes because 3 > 1.2. With an empty player list
                // the local distance stands in.
                if (danger && CloseWhenDanger.Value ? closest > PassageDistance : closest > CloseDistance.Value)
                    Send(door, zdo, false, Vector3.zero);
            }
        }

        /// <summary>
        /// Players within this radius count as standing in the doorway.
        /// </summary>
        private const float PassageDistance = 1.2f;

        /// <summary>
        /// Unity objects that were destroyed compare equal to null, and this removes them from all
        /// three collections. Request keys are copied to a list first because a dictionary cannot
        /// be changed while it is enumerated.
        /// </summary>
        private static void Forget()
        {
            Doors.RemoveWhere(door => door == null);
            openedByUs.RemoveWhere(door => door == null);
            if (requests.Count > 0)
                foreach (Door door in requests.Keys.Where(d => d == null).ToList())
                    requests.Remove(door);
        }

        /// <summary>
        /// The wish is stored before the door is used, so the next tick waits for it. Closing uses
        /// the same Door.Open call with a zero direction, and only the wish's Open flag records
        /// which state is expected.
        /// </summary>
        private static void Send(Door door, ZDO zdo, bool open, Vector3 direction)
        {
            requests[door] = new Request { Open = open, Revision = zdo.DataRevision, Until = Time.time + 1f };
            door.Open(direction);
        }

        /// <summary>
        /// Wartet auf die Bestätigung eines gesendeten Wunsches. Passt der
        /// Zustand danach nicht, wird einmal kurz zufällig abgewartet.
        /// </summary>
        private static bool Waiting(Door door, ZDO zdo)
        {
            if (!requests.TryGetValue(door, out Request wish))
                return false;

            // Same revision as at send time and still before the deadline: the change has not
            // arrived yet.
            if (zdo.DataRevision == wish.Revision && Time.time < wish.Until)
                return true;

            bool open = zdo.GetInt(ZDOVars.s_state, 0) != 0;
            // On the first mismatch only, wait a random 0.3 to 1 s counted from the current
            // revision; the random length spreads repeated tries apart.
            if (!wish.Pause && open != wish.Open)
            {
                wish.Pause = true;
                wish.Revision = zdo.DataRevision;
                wish.Until = Time.time + UnityEngine.Random.Range(0.3f, 1f);
                return true;
            }

            // Either the state matches or the one pause is used up; the wish is dropped so Update
            // may act again even if the state still differs.
            requests.Remove(door);
            return false;
        }

        /// <summary>
        /// Schließt die von der Mod geöffneten Türen, sofern kein anderer
        /// Spieler im Durchgang steht.
        /// </summary>
        internal static void CloseOwnDoors()
        {
            if (openedByUs.Count == 0)
                return;

            Player me = Player.m_localPlayer;
            List<Player> players = Player.GetAllPlayers();
            // Entries are not removed here; Update drops a door once it sees it closed.
            foreach (Door door in openedByUs)
            {
                // These hooks run outside the tick's cleanup, so destroyed or invalid doors are
                // checked here.
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                    continue;
                ZDO zdo = door.m_nview.GetZDO();
                if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
                    continue;
                if (requests.TryGetValue(door, out Request wish) && !wish.Open && zdo.DataRevision == wish.Revision)
                    continue; // Schließen ist schon unterwegs

                // The local player is not counted, so dying or leaving while standing in the
                // doorway still closes it.
                bool occupied = players.Any(p => p != null && p != me
                    && Vector3.Distance(p.transform.position, door.transform.position) <= PassageDistance);
                if (!occupied)
                    Send(door, zdo, false, Vector3.zero);
            }
        }

        /// <summary>
        /// A door needs a valid network view, no key item, and must be closable; a prefab name
        /// found in the exclusion set skips it.
        /// </summary>
        private static bool Usable(Door door)
        {
            if (door.m_nview == null || !door.m_nview.IsValid() || door.m_keyItem != null || door.m_canNotBeClosed)
                return false;
            return excluded.Count == 0 || !excluded.Contains(Gc.PrefabName(door.gameObject));
        }

        /// <summary>
        /// Danger means an active random event whose XZ range covers the player (only with
        /// BlockDuringRaid), or a living, untamed non-player with a non-animal AI within EnemyRange
        /// that is an enemy of the player and alerted or aggravated.
        /// </summary>
        private static bool InDanger(Player player)
        {
            Vector3 pos = player.transform.position;

            if (BlockDuringRaid.Value && RandEventSystem.instance != null)
            {
                RandomEvent activeEvent = RandEventSystem.instance.GetActiveEvent();
                if (activeEvent != null && Utils.DistanceXZ(pos, activeEvent.m_pos) < activeEvent.m_eventRange)
                    return true;
            }

            float range = EnemyRange.Value;
            // An EnemyRange of 0 turns the enemy check off, leaving only the raid check.
            if (range <= 0)
                return false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || Vector3.Distance(pos, c.transform.position) > range)
                    continue;
                BaseAI ai = c.GetBaseAI();
                if (ai == null || ai is AnimalAI || !BaseAI.IsEnemy(player, c))
                    continue;
                if (ai.IsAlerted() || ai.IsAggravated())
                    return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Door), "Awake")]
    internal static class DoorAwakePatch
    {
        /// <summary>
        /// Only doors whose network view already has a ZDO are tracked; other doors never enter the
        /// set.
        /// </summary>
        private static void Postfix(Door __instance)
        {
            if (__instance.m_nview != null && __instance.m_nview.GetZDO() != null)
                Plugin.Doors.Add(__instance);
        }
    }

    /// <summary>Nach einer Teleportation schließen wir unsere Türen.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class TeleportPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // Only after a teleport that returned true for the local player.
            if (__result && __instance == Player.m_localPlayer)
                Plugin.CloseOwnDoors();
        }
    }

    /// <summary>Beim Sterben schließen wir unsere Türen.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class DeathPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                Plugin.CloseOwnDoors();
        }
    }

    /// <summary>Beim Ausloggen schließen, sonst bleibt eine verlassene Mod-Tür offen liegen.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
    internal static class ShutdownPatch
    {
        private static void Prefix(Game __instance)
        {
            // Runs only while m_shuttingDown is not yet set.
            if (!__instance.m_shuttingDown)
                Plugin.CloseOwnDoors();
        }
    }
}
