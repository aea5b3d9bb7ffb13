/*
 * Draws a small corner map and a toggleable large map of the dungeon rooms the player has entered
 * while inside an interior. Tick is the per-frame entry: it builds the UI once, optionally hides
 * the game's small minimap, rescans for the nearest dungeon every 3 seconds, marks rooms explored
 * every 0.25 seconds and then redraws. Explored room keys live in current and persist in the
 * player's custom data under a per-dungeon key, written on leaving, on switching dungeon and
 * before each player save. The dirty flag, set by scanning, exploring, clearing and toggling,
 * tells Draw to create missing room images and refit the large map.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace GC.Client.DungeonMap
{
    internal sealed class MapView
    {
        /// <summary>
        /// A room is drawn in CurrentColor when the player is in it, RoomColor when it lies on the
        /// player's floor, and OtherFloorColor, the same tint at a quarter alpha, otherwise.
        /// </summary>
        private static readonly Color RoomColor = new Color(0.82f, 0.72f, 0.52f, .95f);
        private static readonly Color CurrentColor = new Color(1f, .85f, .45f, 1f);
        private static readonly Color OtherFloorColor = new Color(0.82f, 0.72f, 0.52f, .25f);
        private static readonly Color DoorColor = new Color(.25f, .15f, .07f, 1f);
        /// <summary>
        /// One image per explored room for each map, keyed by the live Room object; both are
        /// emptied by ClearImages when the dungeon changes and otherwise only grow.
        /// </summary>
        private readonly Dictionary<Room, Image> smallRooms = new Dictionary<Room, Image>();
        private readonly Dictionary<Room, Image> largeRooms = new Dictionary<Room, Image>();
        /// <summary>
        /// Custom-data key prefix; the full key appends the dungeon key, e.g. gc_dmap_ followed by
        /// MyWorld_120_-340.
        /// </summary>
        private const string DataPrefix = "gc_dmap_";
        private GameObject small, large;
        private RectTransform smallContent, largeContent;
        private Image smallPlayer, largePlayer;
        private DungeonData current;
        /// <summary>
        /// Starts true so the first Draw creates images and fits the large map.
        /// </summary>
        private bool dirty = true;
        private float nextScan, nextTick;
        private bool minimapHidden;
        /// <summary>
        /// Frame number of the last CloseLarge call; starts at -10, below any real frame count.
        /// </summary>
        public int EscFrame { get; private set; } = -10;
        public bool LargeOpen { get { return large != null && large.activeSelf; } }

        public void CloseLarge()
        {
            if (large != null) large.SetActive(false);
            EscFrame = Time.frameCount;
        }

        public void Hide()
        {
            if (small != null) small.SetActive(false);
            if (large != null) large.SetActive(false);
            // Only reopens the game's minimap if this view hid it.
            RestoreMinimap();
        }

        /// <summary>
        /// Build runs first because large may not exist yet; setting dirty makes the next Draw
        /// refit the large map.
        /// </summary>
        public void ToggleLarge()
        {
            Build();
            bool open = !large.activeSelf;
            large.SetActive(open);
            dirty = true;
        }

        public void Tick(Player player)
        {
            // Leaving the interior saves the explored set and drops current, so the next entry
            // starts with a fresh Scan and Load.
            if (!player.InInterior())
            {
                if (current != null) { Save(player); current = null; }
                Hide();
                return;
            }

            Build();
            if (large.activeSelf && Input.GetKeyDown(KeyCode.Escape)) CloseLarge();

            // The game's small minimap is hidden only when the setting is on and it is active;
            // minimapHidden records this so RestoreMinimap reopens only what was hidden here.
            if (Plugin.HideVanillaMinimap.Value && Minimap.instance != null &&
                Minimap.instance.m_smallRoot != null && Minimap.instance.m_smallRoot.activeSelf)
            {
                Minimap.instance.m_smallRoot.SetActive(false);
                minimapHidden = true;
            }

            small.SetActive(true);
            // Rescans every 3 seconds, or at once while no dungeon is known; if none is found,
            // current stays null and nothing is drawn.
            if (Time.time >= nextScan || current == null)
            {
                nextScan = Time.time + 3f;
                Scan(player);
            }
            if (current == null) return;

            // Exploration checks run four times per second, while drawing runs every frame so the
            // maps follow the player smoothly.
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 0.25f;
                Explore(player);
            }
            Draw(player);
        }

        void RestoreMinimap()
        {
            // The small root is shown again only if the minimap is still in Small mode; the flag
            // is cleared either way.
            if (minimapHidden && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Small)
                Minimap.instance.m_smallRoot.SetActive(true);
            minimapHidden = false;
        }

        void Scan(Player player)
        {
            Vector3 pos = player.transform.position;
            // Only generators above y 2000 count; the nearest by horizontal distance is taken, and
            // none within 400 m leaves the state unchanged.
            DungeonGenerator gen = Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None)
                .Where(g => g != null && g.transform.position.y > 2000f)
                .OrderBy(g => Utils.DistanceXZ(g.transform.position, pos))
                .FirstOrDefault();
            if (gen == null || Utils.DistanceXZ(gen.transform.position, pos) > 400f) return;

            Vector3 origin = gen.transform.position;
            string worldName = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // The key combines world name and rounded horizontal origin, e.g. origin (120.4, 5000,
            // -339.6) in world MyWorld gives MyWorld_120_-340, so the same dungeon keeps its key
            // across sessions.
            string key = $"{worldName}_{Mathf.RoundToInt(origin.x)}_{Mathf.RoundToInt(origin.z)}";
            // On a new dungeon the old one is saved first, then the new one's explored keys are
            // loaded and all previous room images destroyed.
            if (current == null || current.Key != key)
            {
                if (current != null) Save(player);
                current = new DungeonData { Key = key, Origin = origin };
                Load(player);
                ClearImages();
            }

            // Rooms belong to this dungeon when above y 2000 and within 400 m of its origin
            // horizontally.
            List<Room> rooms = Object.FindObjectsByType<Room>(FindObjectsSortMode.None)
                .Where(r => r != null && r.transform.position.y > 2000f && Utils.DistanceXZ(r.transform.position, origin) < 400f)
                .ToList();
            // Rooms and RoomKeys are replaced together, and only when the room count changes, so
            // every room in Rooms has an entry for the indexer in Explore.
            if (rooms.Count != current.Rooms.Count)
            {
                current.Rooms = rooms;
                current.RoomKeys = rooms.ToDictionary(r => r, r => RoomKey(r, origin));
                dirty = true;
            }
        }

        /// <summary>
        /// Uses the room position relative to the dungeon origin, rounded per axis, e.g. local
        /// (10.4, 2.6, -7.3) gives 10:3:-7; keys depend on layout, not object identity, so they
        /// match after reloading.
        /// </summary>
        static string RoomKey(Room room, Vector3 origin)
        {
            Vector3 local = room.transform.position - origin;
            return $"{Mathf.RoundToInt(local.x)}:{Mathf.RoundToInt(local.y)}:{Mathf.RoundToInt(local.z)}";
        }

        /// <summary>
        /// Tests the point in the room's local space against its half size, padded by 0.5
        /// horizontally and 1 vertically; a room 10 wide accepts local x from -5.5 to 5.5.
        /// </summary>
        static bool Inside(Room room, Vector3 point)
        {
            Vector3 local = room.transform.InverseTransformPoint(point);
            Vector3 half = new Vector3(room.m_size.x * 0.5f + 0.5f, room.m_size.y * 0.5f + 1f, room.m_size.z * 0.5f + 0.5f);
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        void Explore(Player player)
        {
            // Uses a point one unit above the player's feet; every room containing it is marked,
            // so overlapping rooms can be explored together.
            Vector3 point = player.transform.position + Vector3.up;
            foreach (Room room in current.Rooms)
            {
                if (room == null || !Inside(room, point)) continue;
                // Add returns true only for a new key, so dirty is set just when something was
                // newly explored.
                if (current.Explored.Add(current.RoomKeys[room])) dirty = true;
            }
        }

        void Load(Player player)
        {
            // The stored value is a comma-separated key list; empty entries are dropped.
            if (player.m_customData.TryGetValue(DataPrefix + current.Key, out string data))
                foreach (string value in data.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                    current.Explored.Add(value);
        }

        public void Save(Player player)
        {
            // Returns early while no room is explored, so an existing entry is never replaced by
            // an empty list.
            if (current == null || current.Explored.Count == 0) return;
            player.m_customData[DataPrefix + current.Key] = string.Join(",", current.Explored);
        }

        void ClearImages()
        {
            // Destroying each image also removes its door children; dirty makes Draw rebuild them.
            foreach (Image img in smallRooms.Values.Concat(largeRooms.Values))
                if (img != null) Object.Destroy(img.gameObject);
            smallRooms.Clear(); largeRooms.Clear(); dirty = true;
        }

        void Draw(Player player)
        {
            DungeonData data = current; float playerY = player.transform.position.y;
            // here is the first room containing the same point Explore uses and gets the highlight
            // colour.
            Room here = data.Rooms.FirstOrDefault(r => r != null && Inside(r, player.transform.position + Vector3.up));
            // Images are only added, for explored rooms that lack one, and the large map is
            // refitted after each such pass.
            if (dirty)
            {
                dirty = false;
                foreach (Room room in data.Rooms)
                {
                    if (room == null || !data.RoomKeys.TryGetValue(room, out string k) || !data.Explored.Contains(k)) continue;
                    if (!smallRooms.ContainsKey(room)) smallRooms[room] = CreateRoom(smallContent, room);
                    if (!largeRooms.ContainsKey(room)) largeRooms[room] = CreateRoom(largeContent, room);
                }
                FitLarge(data);
            }

            float smallZoom = Plugin.SmallZoom.Value;
            Place(smallRooms, smallZoom, data, here, playerY);
            // The small map keeps the player centred: content moves opposite to the player's map
            // position, e.g. 30 m east at zoom 2 shifts it 60 units left, and the marker stays at
            // the frame centre.
            smallContent.anchoredPosition = -MapPoint(player.transform.position, data.Origin) * smallZoom;
            PlacePlayer(smallPlayer, player, Vector2.zero);

            if (large.activeSelf)
            {
                // Rooms are placed at zoom 1 here because FitLarge puts the zoom into the
                // content's scale; the marker is a sibling of the content, so its position is the
                // content offset plus the scaled map point.
                float largeZoom = largeContent.localScale.x;
                Place(largeRooms, 1f, data, here, playerY);
                PlacePlayer(largePlayer, player, largeContent.anchoredPosition + MapPoint(player.transform.position, data.Origin) * largeZoom);
            }
        }

        /// <summary>
        /// Projects onto the horizontal plane: world X becomes UI x, world Z becomes UI y, and
        /// height is dropped.
        /// </summary>
        static Vector2 MapPoint(Vector3 world, Vector3 origin)
        {
            return new Vector2(world.x - origin.x, world.z - origin.z);
        }

        static void Place(Dictionary<Room, Image> images, float zoom, DungeonData data, Room here, float playerY)
        {
            foreach (KeyValuePair<Room, Image> pair in images)
            {
                Room room = pair.Key; Image img = pair.Value;
                if (room == null || img == null) continue;
                RectTransform rt = img.rectTransform;
                rt.anchoredPosition = MapPoint(room.transform.position, data.Origin) * zoom;
                rt.sizeDelta = new Vector2(room.m_size.x, room.m_size.z) * zoom;
                // Yaw is negated because world yaw turns clockwise seen from above while UI z
                // rotation turns counterclockwise.
                rt.localEulerAngles = new Vector3(0f, 0f, -room.transform.eulerAngles.y);
                // A room counts as the player's floor when its centre is within half its height
                // plus 3 m of the player, e.g. within 6 m for a room 6 high.
                bool floor = Mathf.Abs(room.transform.position.y - playerY) < room.m_size.y * 0.5f + 3f;
                img.color = room == here ? CurrentColor : (floor ? RoomColor : OtherFloorColor);
                // The image's children are its door markers, sized to the larger of 3 units and
                // 1.5 times the zoom, e.g. 6 at zoom 4.
                foreach (RectTransform marker in rt)
                    marker.sizeDelta = Vector2.one * Mathf.Max(3f, zoom * 1.5f);
            }
        }

        static Image CreateRoom(RectTransform parent, Room room)
        {
            GameObject obj = new GameObject("Room", typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            Image img = obj.GetComponent<Image>();
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            // Centre anchors and pivot make anchoredPosition an offset from the content centre,
            // matching MapPoint.
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            // doors as small markers on the edge they lead through (local +-X/+-Z)
            foreach (RoomConnection conn in room.GetConnections())
            {
                if (conn == null) continue;
                Vector3 local = room.transform.InverseTransformPoint(conn.transform.position);
                GameObject door = new GameObject("Door", typeof(RectTransform), typeof(Image));
                door.transform.SetParent(obj.transform, false);
                Image di = door.GetComponent<Image>();
                di.color = DoorColor;
                di.raycastTarget = false;
                RectTransform drt = di.rectTransform;
                // The anchor is the door's local offset as a fraction of room size around 0.5,
                // clamped to the image, e.g. local x 5 in a 10 wide room gives 1, the right edge;
                // Max(1, size) avoids dividing by zero.
                Vector2 a = new Vector2(
                    Mathf.Clamp01(0.5f + local.x / Mathf.Max(1f, room.m_size.x)),
                    Mathf.Clamp01(0.5f + local.z / Mathf.Max(1f, room.m_size.z)));
                drt.anchorMax = drt.anchorMin = a;
                drt.anchoredPosition = Vector2.zero;
            }
            return img;
        }

        void FitLarge(DungeonData data)
        {
            // With no room images, the previous scale and offset are kept.
            if (largeRooms.Count == 0) return;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Room room in largeRooms.Keys)
            {
                if (room == null) continue;
                Vector2 p = MapPoint(room.transform.position, data.Origin);
                // Each room adds a square margin of 0.75 times its larger side around its centre,
                // more than half the diagonal of a square room, so turned rooms stay within the
                // box.
                float r = Mathf.Max(room.m_size.x, room.m_size.z) * 0.75f;
                min = Vector2.Min(min, p - Vector2.one * r); max = Vector2.Max(max, p + Vector2.one * r);
            }
            // Usable area is the frame less 80 by 120 units, leaving space for the title; the 1000
            // by 760 frame gives 920 by 640.
            Vector2 viewport = ((RectTransform)large.transform).rect.size - new Vector2(80f, 120f);
            Vector2 size = max - min;
            // Zoom is the largest that fits both axes, clamped to 1..12, e.g. a 200 by 100 box in
            // 920 by 640 gives min(4.6, 6.4) = 4.6.
            float zoom = Mathf.Clamp(Mathf.Min(viewport.x / Mathf.Max(1f, size.x), viewport.y / Mathf.Max(1f, size.y)), 1f, 12f);
            largeContent.localScale = Vector3.one * zoom;
            // Moves the box centre to the frame centre at that scale.
            largeContent.anchoredPosition = -((min + max) * 0.5f) * zoom;
        }

        static void PlacePlayer(Image marker, Player player, Vector2 position)
        {
            marker.rectTransform.anchoredPosition = position;
            marker.rectTransform.localEulerAngles = new Vector3(0f, 0f, -player.transform.eulerAngles.y);
            // As last sibling the marker renders above the content.
            marker.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Creates both frames once; the small one goes under the HUD root when it exists, else
        /// under the Jotunn back GUI layer, and becomes the first sibling so the rest of the HUD
        /// draws over it; both start hidden until Tick or ToggleLarge shows them.
        /// </summary>
        void Build()
        {
            if (small != null && large != null) return;
            Transform parent = Hud.instance != null && Hud.instance.m_rootObject != null
                ? Hud.instance.m_rootObject.transform : GUIManager.CustomGUIBack.transform;
            small = CreateFrame("GC_DungeonMap_Small", parent, new Vector2(1f, 1f), Plugin.SmallOffset.Value, Vector2.one * Plugin.SmallSize.Value, out smallContent, out smallPlayer);
            small.transform.SetAsFirstSibling();
            large = CreateFrame("GC_DungeonMap_Large", GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(1000f, 760f), out largeContent, out largePlayer);
            var title = GcUi.CreateLabel(large.transform, GcLoc.Get("gcdm_title"), new Vector2(0, 1), new Vector2(1, 1), new Vector2(20, -60), new Vector2(-20, -10), 30, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange, true);
            title.raycastTarget = false; large.SetActive(false); small.SetActive(false);
        }

        /// <summary>
        /// The RectMask2D clips room images to the frame; content is a zero-sized centred container
        /// that Place and FitLarge move and scale, and the player marker is its sibling so that
        /// scaling never affects it.
        /// </summary>
        static GameObject CreateFrame(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, out RectTransform content, out Image player)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMax = rt.anchorMin = anchor; rt.pivot = anchor; rt.anchoredPosition = position; rt.sizeDelta = size;
            var bg = go.GetComponent<Image>();
            bg.color = new Color(.08f, .06f, .04f, .85f);
            bg.raycastTarget = false;
            var sprite = GUIManager.Instance.GetSprite("panel_interior_bkg_128");
            // The panel sprite is used sliced when the GUI manager provides it; otherwise the
            // plain tinted colour remains.
            if (sprite != null) { bg.sprite = sprite; bg.type = Image.Type.Sliced; }

            GameObject c = new GameObject("Content", typeof(RectTransform));
            c.transform.SetParent(go.transform, false);
            content = (RectTransform)c.transform;
            content.anchorMax = content.anchorMin = new Vector2(.5f, .5f);
            content.pivot = new Vector2(.5f, .5f);
            content.sizeDelta = Vector2.zero;

            GameObject pg = new GameObject("Player", typeof(RectTransform), typeof(Image));
            pg.transform.SetParent(go.transform, false);
            player = pg.GetComponent<Image>();
            player.sprite = Arrow();
            player.color = Color.white;
            player.raycastTarget = false;
            player.rectTransform.anchorMax = player.rectTransform.anchorMin = new Vector2(.5f, .5f);
            player.rectTransform.sizeDelta = new Vector2(18f, 18f);
            return go;
        }

        /// <summary>
        /// Generated once and shared by both frames.
        /// </summary>
        static Sprite arrow;
        static Sprite Arrow()
        {
            if (arrow) return arrow;
            // Draws a red upward-pointing triangle on transparent, widest near the bottom, with
            // rows 0 to 2 empty and a notch cut into the centre of its base below y 10.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float half = (32 - y) * 0.45f;
                bool body = y > 2 && Mathf.Abs(x - 16f) < (32 - y) * 0.5f && (y >= 10 || Mathf.Abs(x - 16f) >= half * 0.45f);
                tex.SetPixel(x, y, body ? new Color(1f, 0.3f, 0.2f, 1f) : new Color(0, 0, 0, 0));
            }
            tex.Apply();
            arrow = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
            return arrow;
        }
    }

    /// <summary>
    /// Prefix on Player.Save: before the local player is saved inside an interior, the explored
    /// rooms are written into custom data so they are stored with it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class PlayerSavePatch
    {
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && Plugin.View != null && __instance.InInterior())
                Plugin.View.Save(__instance);
        }
    }
}
