/*
 * Turns the game's hold-to-interact into an area pickup. Each fresh interaction by the local
 * player queries colliders around the picked target and collects up to MaxPerTick others of the
 * same kind. ZNetSceneAwakePatch rebuilds the crop name set whenever the scene awakes, and
 * Collectible uses that set to limit pickup to crops when Everything is off. A dictionary of
 * instance IDs with their request times keeps the same object from being requested twice within
 * one second. Plugin.On gates all of it: the config switch, the absence of the standalone plugin,
 * and ModStateMirror.Allowed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Client.MassHarvest
{
    // 6 - MassHarvest: Gedrückthalten der Ernte-(Umsehen-)Taste sammelt alles Aufsammelbare im
    // Umkreis der anvisierten Pflanze mit – Feldfrüchte, Büsche, wilde Pflanzen, Pilze, Steine,
    // Feuerstein, Äste, Schätze und liegende Gegenstände.
    internal static class Plugin
    {
        /// <summary>
        /// Guid of the standalone plugin, not of this module; Blocked looks for it among the loaded
        /// plugins.
        /// </summary>
        public const string Guid = "sollavex.gc_massharvest";
        public const string ModName = "GC_MassHarvest";
        public const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log = null;

        internal static ConfigEntry<bool>  Enabled = null;
        internal static ConfigEntry<float> Radius = null;
        internal static ConfigEntry<int>   MaxPerTick = null;
        internal static ConfigEntry<bool>  RequireHold = null;
        internal static ConfigEntry<bool>  Everything = null;

        // die eigenständige Mod ist geladen – dann nicht doppelt einsammeln
        internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// Checked at the start of every Interact postfix.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && ModStateMirror.Allowed;

        // Feldfrucht-Prefab-Namen der geladenen Welt
        internal static readonly HashSet<string> Crops = new HashSet<string>();

        /// <summary>
        /// Log comes from ModStateMirror, so that has to be set before this runs. The ranges keep
        /// Radius within 0.5 to 8 m and MaxPerTick within 1 to 50.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ModStateMirror.Log;

            Enabled = Gc.Bind(Config, "6 - MassHarvest", "Enabled", true, "Funktion ein- oder ausschalten (auch im Menü GC Option).");
            Radius = Gc.Bind(Config, "6 - MassHarvest", "Radius", 2.5f, "Ernte-Radius um die anvisierte Pflanze in Metern.",
                new AcceptableValueRange<float>(0.5f, 8f));
            MaxPerTick = Gc.Bind(Config, "6 - MassHarvest", "MaxPerTick", 12, "Höchstens so viele Pflanzen pro Ernte-Schritt (alle 0,2 s).",
                new AcceptableValueRange<int>(1, 50));
            RequireHold = Gc.Bind(Config, "6 - MassHarvest", "RequireHold", true, "Nur beim Gedrückthalten ernten (ein einzelner Druck erntet wie Vanilla nur eine Pflanze).");
            Everything = Gc.Bind(Config, "6 - MassHarvest", "Everything", true, "Alles Aufsammelbare im Umkreis, nicht nur Feldfrüchte: Büsche, wilde Pflanzen, Pilze, Steine, Feuerstein, Äste, Schätze und liegende Gegenstände.");
        }
    }

    // Die Feldfrucht-Prefabs erst nach Laden der Welt bekannt – pro Welt neu bestimmen
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetSceneAwakePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            // Cleared first so the crops of a previously loaded world do not carry over when the
            // scene awakes again.
            Plugin.Crops.Clear();
            foreach (GameObject gameObject in __instance.m_prefabs)
            {
                Plant plant = gameObject != null ? gameObject.GetComponent<Plant>() : null;
                if (plant == null) continue;
                // A crop is every grown prefab of a Plant that carries a Pickable; its name is
                // what gets stored.
                foreach (GameObject grow in plant.m_grownPrefabs)
                    if (grow != null && grow.GetComponent<Pickable>() != null)
                        Plugin.Crops.Add(grow.name);
            }
            Plugin.Log.LogInfo($"{Plugin.Crops.Count} Feldfrucht-Arten für die Massenernte erkannt.");
        }
    }

    // Interact läuft beim Gedrückthalten pro Frame – so liest man ab, was anvisiert wird
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class InteractPatch
    {
        /// <summary>
        /// Shared buffer for the overlap query. With more than 128 colliders in range, only the
        /// first 128 are considered.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];

        private static void Postfix(Player __instance, GameObject go, bool hold)
        {
            if (!Plugin.On || __instance != Player.m_localPlayer || go == null) return;
            // With RequireHold off, a single press also sweeps the area.
            if (Plugin.RequireHold.Value && !hold) return;

            // Nur bei frischem Interact in diesem Frame und höchstens einmal je Frame
            if (__instance.m_lastHoverInteractTime != UnityEngine.Time.time || lastFrame == UnityEngine.Time.frameCount)
                return;
            // Recording the frame makes a second Interact call in the same frame find lastFrame
            // already set and return.
            lastFrame = UnityEngine.Time.frameCount;

            // The target decides the kind; only neighbours with exactly the same kind string are
            // collected.
            Component picked = Collectible(go, out string kind);
            if (picked == null) return;

            // Old requests are dropped before new ones are added. The target is recorded too,
            // because the original Interact has just run on it, so the sweep skips it.
            Forget();
            Requested[picked.GetInstanceID()] = UnityEngine.Time.time;

            // The sphere is centred on the target, not on the player. It uses the player's
            // interact mask and ignores trigger colliders.
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(picked.transform.position, Plugin.Radius.Value,
                Hits, __instance.m_interactMask, QueryTriggerInteraction.Ignore);
            int taken = 0;
            // Only collected objects count toward the cap. Example: Radius 2.5 and MaxPerTick 12
            // with 20 ready neighbours of the same kind take 12 now. The other 8 can be taken on a
            // later frame, while the 12 stay in Requested for a second.
            for (int i = 0; i < count && taken < Plugin.MaxPerTick.Value; i++)
            {
                Collider collider = Hits[i];
                if (collider == null) continue;
                Component other = Collectible(collider.gameObject, out string otherKind);
                if (other == null || otherKind != kind) continue;
                // Several colliders of one object resolve to the same component, and this ID check
                // stops it being collected twice.
                if (Requested.ContainsKey(other.GetInstanceID())) continue;
                if (!Ready(other)) continue;

                Requested[other.GetInstanceID()] = UnityEngine.Time.time;
                Collect(__instance, other);
                taken++;
            }
        }

        // Ein Tastendruck verliert seine Anforderung nach dieser Zeit
        private const float RequestMemory = 1f;
        private static readonly Dictionary<int, float> Requested = new Dictionary<int, float>();
        private static readonly List<int> Expired = new List<int>();
        private static int lastFrame = -1;

        /// <summary>
        /// Drops requests at least RequestMemory seconds old. Keys are gathered in Expired first,
        /// because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void Forget()
        {
            foreach (var pair in Requested)
                if (UnityEngine.Time.time - pair.Value >= RequestMemory) Expired.Add(pair.Key);
            foreach (int id in Expired) Requested.Remove(id);
            Expired.Clear();
        }

        // Was unter dem Treffer stecken kann
        private static Component Collectible(GameObject go, out string kind)
        {
            // Order matters: Pickable wins over PickableItem, which wins over ItemDrop.
            // GetComponentInParent lets a hit on a child collider find its owner.
            kind = "";
            var pickable = go.GetComponentInParent<Pickable>();
            if (pickable != null)
            {
                string prefab = Utils.GetPrefabName(pickable.gameObject);
                // The prefixes keep the types apart. A Pickable and an ItemDrop with the same
                // prefab name get "P:" and "I:" kinds and are never mixed.
                kind = "P:" + prefab;
                // With Everything off, only Pickables whose prefab is in Crops pass, and the other
                // two types are rejected below.
                if (!Plugin.Everything.Value && !Plugin.Crops.Contains(prefab)) return null;
                return pickable;
            }
            if (!Plugin.Everything.Value) return null;

            var pickableItem = go.GetComponentInParent<PickableItem>();
            if (pickableItem != null)
            {
                // Uses the name of the item prefab the PickableItem holds when one is set,
                // otherwise its own prefab name.
                kind = "L:" + (pickableItem.m_itemPrefab != null ? pickableItem.m_itemPrefab.name : Utils.GetPrefabName(pickableItem.gameObject));
                return pickableItem;
            }

            var item = go.GetComponentInParent<ItemDrop>();
            if (item != null && item.m_itemData != null)
            {
                kind = "I:" + Utils.GetPrefabName(item.gameObject);
                return item;
            }
            return null;
        }

        // Gültig und noch zu haben — ItemDrops, die Bauteil sind oder im Teer stecken, nicht
        private static bool Ready(Component other)
        {
            var view = other.GetComponent<ZNetView>();
            // Objects without a valid network view are skipped before any type check.
            if (view == null || !view.IsValid()) return false;
            if (other is Pickable p) return !p.GetPicked() && p.CanBePicked();
            if (other is PickableItem pi) return !pi.m_picked;
            if (other is ItemDrop d) return !d.IsPiece() && !d.InTar();
            return false;
        }

        // Einsammeln wie bei einem eigenen Tastendruck des Spielers
        private static void Collect(Player player, Component other)
        {
            // Hold and alt are passed as false, as for a plain press; ItemDrops are picked up
            // directly.
            if (other is Pickable p) p.Interact(player, false, false);
            else if (other is PickableItem pi) pi.Interact(player, false, false);
            else if (other is ItemDrop d) d.Pickup(player);
        }
    }
}
