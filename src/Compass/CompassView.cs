/*
 * Draws a horizontal compass strip at the top of the HUD. It has a dial of direction letters and
 * ticks that turns with the camera heading, and markers for map pins, the focused pin and chat
 * pings, each placed by its horizontal angle from that heading. Draw runs once per frame: it
 * builds the UI objects once, lays out the strip and pushes it below HUD bars that overlap it,
 * draws the dial, collects pins into two per-frame lists and then draws them. Marker objects come
 * from two pools that grow on demand and are hidden, never destroyed, when unused. Labels share
 * three rows whose taken spans are tracked per frame, and the focus and pings claim space before
 * plain pin names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GC.Client.Compass;

// The dial and the markers. Built once, hidden when the dial is off.
internal sealed class CompassView
{
    internal static readonly Color FocusColor = new(1f, 0.80f, 0.20f, 1f);
    private static readonly Color PingColor = new(0.45f, 0.62f, 1f, 1f);
    private static readonly Color NorthColor = new(1f, 0.6f, 0.35f, 1f);
    private static readonly Color MinorColor = new(0.85f, 0.85f, 0.85f, 1f);
    /// <summary>
    /// Semi-transparent black plate drawn behind highlight labels so the text stays readable over
    /// the world.
    /// </summary>
    private static readonly Color PlateColor = new(0f, 0f, 0f, 0.6f);

    // Markers closer than this are drawn at full size.
    private const float NearDistance = 50f;
    /// <summary>
    /// Cap on plain pin markers drawn per frame; DrawNormals keeps the nearest ones, e.g. 100
    /// collected pins draw only indices 20..99 of the far-first list.
    /// </summary>
    private const int MaxNormals = 80;

    // Rows of the strip, measured from its top edge.
    private const float RowLabel = -12f;
    /// <summary>
    /// Each row value is multiplied by the scale before use. Row 0 of the labels sits above the
    /// icons, and rows 1 and 2 sit below the direction letters.
    /// </summary>
    private const float RowIcon = -37f;
    private const float RowLine = -55f;
    private const float RowLetters = -69f;
    private const float RowLabel1 = -92f;
    private const float RowLabel2 = -115f;

    /// <summary>
    /// Extra space, in parent units, added below a blocking HUD element when the strip is pushed
    /// down.
    /// </summary>
    private const float BlockerGap = 6f;

    private GameObject root;
    private RectTransform rootRect;
    private RectTransform normalLayer;    // the markers in bulk
    private RectTransform highlightLayer; // in front: focus and pings

    private readonly Image[] ticks = new Image[16];
    private readonly Text[] letters = new Text[8];
    private Image band;               // background band behind the cardinals
    private Image line;               // the horizon line it all lines up on
    private Image center;             // the viewing direction: straight ahead
    private Image leftEnd, rightEnd;  // the ends of the line

    /// <summary>
    /// Label rows scaled by the current scale, set in Draw before any drawing so LabelRow and the
    /// normal names use this frame's size.
    /// </summary>
    private float rowLabel0, rowLabel1, rowLabel2; // this frame's label rows

    private readonly List<Marker> normalPool = new();
    private readonly List<Marker> highlightPool = new();
    private Sprite pingSprite;

    // A pooled marker: icon, label and the plate behind the label.
    private sealed class Marker
    {
        public Image Icon;
        public Image Plate;
        public Text Label;
    }

    // Filled anew every frame.
    private readonly List<Item> normals = new();
    private readonly List<Item> highlights = new();
    private readonly List<Chat.WorldTextInstance> pings = new();

    private static readonly FarFirstComparer FarFirst = new();
    private static readonly HighlightComparer HighlightOrder = new();
    private static readonly string[] BossParts = { "Health", "Name" };
    /// <summary>
    /// Three label rows, each a list of occupied x spans (x = left, y = right). They are cleared at
    /// the start of DrawHighlights and filled as labels are placed.
    /// </summary>
    private readonly List<Vector2>[] taken = { new(), new(), new() };
    private readonly List<RectTransform> blockers = new();
    private readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Width percent and scale of the last Stretch; the -1 start value forces a Stretch on the
    /// first Layout after a build.
    /// </summary>
    private Vector3 layoutKey = new(-1f, -1f, -1f);
    /// <summary>
    /// Static, so the no-width warning is logged at most once while the program runs, even across
    /// rebuilt roots.
    /// </summary>
    private static bool widthWarned;

    // Bars that another part of the program adds to the HUD and the inventory - searched for by name once a second.
    private const string LeashBarHud = "GC_LeashBar";
    private const string LeashBarGrid = "GC_LeashBarGrid";
    private RectTransform leashBarHud;
    private RectTransform leashBarGrid;
    /// <summary>
    /// Time.time at which AddLeashBars may search again for bars it has not found yet.
    /// </summary>
    private float nextLeashBarSearch;

    // Location names by position, refreshed at most every five seconds.
    private static readonly Dictionary<Vector3, string> LocationNames = new();
    /// <summary>
    /// Scratch dictionary filled by the zone system and then copied into LocationNames; both are
    /// cleared before each refill.
    /// </summary>
    private static readonly Dictionary<Vector3, string> LocationScan = new();
    private static float nextLocationScan;

    /// <summary>
    /// Per-frame data for one marker. It is a struct, so the draw loops copy it out of the list,
    /// change it and write it back by index; otherwise X, Fade and Marker would be lost.
    /// </summary>
    private struct Item
    {
        public Minimap.PinData Pin;
        public Sprite Icon;
        public string Name;
        public Color Color;
        public float Distance;
        public float Rel;
        public bool Focus;
        public bool Faded;
        public float X;
        public float Fade;
        public Marker Marker;
    }

    // Far ones first.
    private sealed class FarFirstComparer : IComparer<Item>
    {
        /// <summary>
        /// Compares b to a, so larger distances sort first; e.g. distances 10, 200, 50 sort as 200,
        /// 50, 10.
        /// </summary>
        public int Compare(Item a, Item b) => b.Distance.CompareTo(a.Distance);
    }

    // Pings far first, the focus last.
    private sealed class HighlightComparer : IComparer<Item>
    {
        /// <summary>
        /// Non-focus items sort before the focus, and within the same group the farther item comes
        /// first, so the focus is drawn last and ends up in front.
        /// </summary>
        public int Compare(Item a, Item b)
        {
            if (a.Focus == b.Focus)
                return b.Distance.CompareTo(a.Distance);
            return !a.Focus ? -1 : 1;
        }
    }

    public void Hide()
    {
        if (root != null && root.activeSelf)
            root.SetActive(false);
    }

    /// <summary>
    /// Order matters: the layout must be set before the width is read, and DrawNormals must run
    /// before DrawHighlights. DrawHighlights reads the X, Fade and Marker that DrawNormals writes
    /// into the normal items, and reserves label space for the focus and pings before the normal
    /// names are placed.
    /// </summary>
    public void Draw(Player player, GameCamera camera)
    {
        Build();
        if (!root.activeSelf)
            root.SetActive(true);

        float scale = Plugin.Scale.Value;
        Layout(scale);

        float half = rootRect.rect.width * 0.5f;
        // A strip that is still at most one unit wide after Layout would divide positions into
        // nothing useful, so it is hidden for this frame.
        if (half <= 1f)
        {
            root.SetActive(false);
            return;
        }

        // The configured field of view is clamped to 30..360 degrees and halved. For example, 180
        // gives halfFov 90, so an angle of 90 degrees maps to the strip's edge.
        float halfFov = Mathf.Clamp(Plugin.FieldOfView.Value, 30, 360) * 0.5f;
        float heading = camera.transform.eulerAngles.y;
        rowLabel0 = RowLabel * scale;
        rowLabel1 = RowLabel1 * scale;
        rowLabel2 = RowLabel2 * scale;

        DrawDial(heading, half, halfFov, scale);
        Collect(player, heading, halfFov);
        DrawNormals(half, halfFov, scale);
        DrawHighlights(half, halfFov, scale);
    }

    /// <summary>
    /// Runs every frame but only builds when root is null, which includes a root destroyed together
    /// with the HUD. Creation order sets sibling order: band, line, ends, ticks, center, letters,
    /// then the two marker layers. Later siblings draw on top, so highlights cover normal markers.
    /// </summary>
    private void Build()
    {
        if (root != null)
            return;

        // Pooled objects of an old root are gone with it.
        normalPool.Clear();
        highlightPool.Clear();
        pingSprite = null;
        layoutKey = new Vector3(-1f, -1f, -1f);

        root = new GameObject("GC_Compass", typeof(RectTransform), typeof(CanvasGroup));
        root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        root.transform.SetAsFirstSibling(); // drawn first = behind the inventory, map etc.

        var group = root.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        rootRect = (RectTransform)root.transform;
        // With the top-center pivot and a top-edge anchor set in Stretch, a negative
        // anchoredPosition.y moves the whole strip down.
        rootRect.pivot = new Vector2(0.5f, 1f); // hangs from the top edge, grows downwards

        band = CreateImage(root.transform, "Band", Sprites.Band);
        band.preserveAspect = false;
        band.color = new Color(0f, 0f, 0f, 0.35f);

        line = CreateImage(root.transform, "Line", null);
        line.color = new Color(1f, 1f, 1f, 0.85f);

        leftEnd = CreateImage(root.transform, "LeftEnd", Sprites.Triangle);
        leftEnd.rectTransform.localEulerAngles = new Vector3(0f, 0f, 180f);
        leftEnd.color = line.color;
        rightEnd = CreateImage(root.transform, "RightEnd", Sprites.Triangle);
        rightEnd.color = line.color;

        // Sixteen ticks match the sixteen 15-degree positions of a full circle that are not
        // multiples of 45 degrees; DrawDial fills them in that order.
        for (int i = 0; i < ticks.Length; i++)
            ticks[i] = CreateImage(root.transform, "Tick", null);

        center = CreateImage(root.transform, "Center", null);
        center.color = new Color(1f, 1f, 1f, 0.95f);

        // Index i stands for the direction i * 45 degrees, starting at north and going clockwise;
        // DrawDial relies on this order.
        string[] names = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };
        for (int i = 0; i < letters.Length; i++)
        {
            letters[i] = CreateText(root.transform, GUIManager.Instance.NorseBold);
            letters[i].text = GcLoc.Get("gcc_dir_" + names[i]);
        }

        normalLayer = CreateLayer("Markers");
        highlightLayer = CreateLayer("Highlights");

        // Kept inactive until the first Draw turns it on.
        root.SetActive(false);
    }

    /// <summary>
    /// A layer stretched over the whole root, so markers placed in it use the same top-center
    /// coordinates as the dial.
    /// </summary>
    private RectTransform CreateLayer(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(root.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero; // full size
        return rt;
    }

    /// <summary>
    /// Anchors at the top center, so Place takes x from the strip's middle and negative y downward
    /// from its top edge. Images without a sprite draw as plain rectangles and keep their aspect
    /// free.
    /// </summary>
    private static Image CreateImage(Transform parent, string name, Sprite sprite)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var image = go.GetComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        image.preserveAspect = sprite != null;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        return image;
    }

    private static Text CreateText(Transform parent, Font font)
    {
        var text = GUIManager.Instance.CreateText("", parent,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            Vector2.zero, font, 14, Color.white, true, Color.black, 300f, 30f, false)
            .GetComponent<Text>();
        text.alignment = TextAnchor.MiddleCenter;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.supportRichText = true; // the distance is color-marked
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Grows the pool until it holds the index, creating whole markers in one layer. Plate, label
    /// and icon are created in that order, so the icon draws over the label and the label over its
    /// plate. New plates and labels start hidden; icons are shown or hidden by the caller.
    /// </summary>
    private Marker GetMarker(List<Marker> pool, RectTransform layer, int index)
    {
        while (pool.Count <= index)
        {
            var marker = new Marker
            {
                Plate = CreateImage(layer, "Plate", null),
                Label = CreateText(layer, GUIManager.Instance.AveriaSerifBold),
                Icon = CreateImage(layer, "Icon", null)
            };
            marker.Plate.color = PlateColor;
            Show(marker.Plate, false);
            Show(marker.Label, false);
            pool.Add(marker);
        }

        return pool[index];
    }

    // Only toggles when the state changes: the pool is reused every frame.
    private static void Show(Graphic graphic, bool show)
    {
        if (graphic.gameObject.activeSelf != show)
            graphic.gameObject.SetActive(show);
    }

    /// <summary>
    /// Hides every pooled marker from start onward, i.e. those not used this frame, without
    /// destroying them.
    /// </summary>
    private static void HideFrom(List<Marker> pool, int start)
    {
        for (int i = start; i < pool.Count; i++)
        {
            Show(pool[i].Icon, false);
            Show(pool[i].Plate, false);
            Show(pool[i].Label, false);
        }
    }

    private static void Place(Graphic graphic, float x, float y, float width, float height)
    {
        RectTransform rt = graphic.rectTransform;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Stretch runs only when width percent or scale changed since the last call. The vertical
    /// position is checked every frame.
    /// </summary>
    private void Layout(float s)
    {
        var key = new Vector3(Plugin.WidthPercent.Value, s, 0f);
        if (key != layoutKey)
        {
            layoutKey = key;
            Stretch(s);
        }

        // A parent without width leaves the strip without width - move it under the canvas then.
        if (rootRect.rect.width <= 2f && MoveToCanvas())
            Stretch(s);

        // Set every frame, so other HUD elements can push the strip down.
        float pos = -BlockerOffset(Plugin.OffsetY.Value);
        // Approximately avoids setting the position again, and marking the layout dirty, when the
        // value has not changed.
        if (!Mathf.Approximately(rootRect.anchoredPosition.y, pos))
            rootRect.anchoredPosition = new Vector2(0f, pos);
    }

    private void Stretch(float s)
    {
        // Width as a share of the parent, clamped to 10..100 percent. For example, 60 gives
        // anchors 0.2 to 0.8 around the middle. The height is fixed at 130 units times the scale.
        float fraction = Mathf.Clamp(Plugin.WidthPercent.Value, 10, 100) / 100f;
        rootRect.anchorMin = new Vector2(0.5f - fraction * 0.5f, 1f);
        rootRect.anchorMax = new Vector2(0.5f + fraction * 0.5f, 1f);
        rootRect.sizeDelta = new Vector2(0f, 130f * s);
    }

    // The parent has no width, so the strip goes under the root canvas - unless that has no width either.
    private bool MoveToCanvas()
    {
        var parent = (RectTransform)rootRect.parent;
        var enclosing = parent.GetComponentInParent<Canvas>();
        var canvas = enclosing != null ? (RectTransform)enclosing.rootCanvas.transform : null;

        if (!widthWarned)
        {
            widthWarned = true;
            string path = parent.name;
            // Builds the parent's full hierarchy path, such as Root/Hud/Parent, for the warning.
            for (Transform t = parent.parent; t != null; t = t.parent)
                path = t.name + "/" + path;
            Plugin.Log.LogWarning("Kompass: Elternbereich " + path + " hat keine Breite (" + parent.rect +
                "); hänge die Leiste unter die Zeichenfläche " + (canvas != null ? canvas.name + " " + canvas.rect : "-") + ".");
        }

        if (canvas == null || canvas == parent || canvas.rect.width <= 2f)
            return false;

        rootRect.SetParent(canvas, false);
        // First sibling again, so under the canvas the strip still draws behind other UI.
        rootRect.SetAsFirstSibling();
        return true;
    }

    // Overlay canvases need no camera for screen conversions.
    private static Camera CanvasCamera(Transform transform)
    {
        var c = transform.GetComponentInParent<Canvas>();
        c = c != null ? c.rootCanvas : null;
        return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
    }

    // How far the strip moves down so it does not run into the event bar, boss bars or the other bars that
    // reach into its area.
    private float BlockerOffset(float offset)
    {
        blockers.Clear();
        Hud hud = Hud.instance;
        if (hud != null && hud.m_eventBar != null && hud.m_eventBar.activeInHierarchy)
            blockers.Add((RectTransform)hud.m_eventBar.transform);

        AddLeashBars(hud);
        var enemies = EnemyHud.instance;
        if (enemies != null)
            foreach (var hudData in enemies.m_huds.Values)
            {
                // Only bosses with an active GUI count; normal enemy bars are ignored.
                if (hudData.m_character == null || !hudData.m_character.IsBoss() || hudData.m_gui == null || !hudData.m_gui.activeInHierarchy)
                    continue;
                foreach (string name in BossParts)
                    if (hudData.m_gui.transform.Find(name) is RectTransform part && part.gameObject.activeInHierarchy)
                        blockers.Add(part);
            }

        if (blockers.Count == 0)
            return offset;

        var parent = (RectTransform)rootRect.parent;
        var cam = CanvasCamera(parent);
        rootRect.GetWorldCorners(corners);
        // The strip's left and right screen x come from its bottom-left (corners[0]) and top-right
        // (corners[2]) world corners.
        float left = RectTransformUtility.WorldToScreenPoint(cam, corners[0]).x;
        float right = RectTransformUtility.WorldToScreenPoint(cam, corners[2]).x;

        float result = offset;
        foreach (var blocker in blockers)
        {
            blocker.GetWorldCorners(corners);
            var blockerCam = CanvasCamera(blocker);
            Vector2 blockLeft = RectTransformUtility.WorldToScreenPoint(blockerCam, corners[0]);
            // A blocker is skipped when it lies fully left or right of the strip, or when its
            // bottom-left corner cannot be converted into the parent's local space. Each blocker
            // uses the camera of its own canvas.
            if (RectTransformUtility.WorldToScreenPoint(blockerCam, corners[2]).x < left || blockLeft.x > right ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, blockLeft, cam, out Vector2 local))
                continue;

            // Only blockers that reach into the upper half of the parent count.
            float overlap = parent.rect.yMax - local.y;
            if (overlap > 0f && overlap < parent.rect.height * 0.5f)
                result = Mathf.Max(result, overlap + BlockerGap);
        }
        return result;
    }

    /// <summary>
    /// Searching by name is throttled to once a second, and only while a reference is missing. A
    /// destroyed bar compares equal to null and is searched for again. The inventory bar only
    /// blocks while the inventory is shown.
    /// </summary>
    private void AddLeashBars(Hud hud)
    {
        if (Time.time >= nextLeashBarSearch)
        {
            nextLeashBarSearch = Time.time + 1f;
            if (leashBarHud == null && hud != null)
            {
                // The HUD bar is looked up as a sibling of the hotkey bar, found even while
                // inactive.
                var bar = hud.GetComponentInChildren<HotkeyBar>(true);
                if (bar != null && bar.transform.parent != null)
                    leashBarHud = bar.transform.parent.Find(LeashBarHud) as RectTransform;
            }
            if (leashBarGrid == null && InventoryGui.instance != null && InventoryGui.instance.m_inventoryRoot != null)
                leashBarGrid = InventoryGui.instance.m_inventoryRoot.Find(LeashBarGrid) as RectTransform;
        }
        if (leashBarHud != null && leashBarHud.gameObject.activeInHierarchy)
            blockers.Add(leashBarHud);
        if (leashBarGrid != null && leashBarGrid.gameObject.activeInHierarchy && InventoryGui.IsVisible())
            blockers.Add(leashBarGrid);
    }

    // Smoothstep, used for the opacity at the edges.
    private static float Smooth(float edge0, float edge1, float x)
    {
        // Clamps x to 0..1 between the two edges, then applies the cubic 3t² - 2t³. For example, x
        // halfway between the edges gives t 0.5 and a result of 0.5.
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    // 1 towards the middle, 0 at the very edge.
    private static float EdgeFade(float part) => 1f - Smooth(0.8f, 1f, part);

    private void DrawDial(float heading, float half, float halfFov, float s)
    {
        // The band is 40 units wider than the line, which leaves room for the end triangles 5
        // units outside each end.
        Place(band, 0f, -53f * s, half * 2f + 40f * s, 58f * s);

        Place(line, 0f, RowLine * s, half * 2f, Mathf.Max(1f, 2f * s));
        Place(leftEnd, -half - 5f * s, RowLine * s, 10f * s, 10f * s);
        Place(rightEnd, half + 5f * s, RowLine * s, 10f * s, 10f * s);
        Place(center, 0f, RowLine * s, Mathf.Max(1f, 2f * s), 16f * s);

        // Cardinals and ticks fade out towards the edges.
        for (int i = 0; i < letters.Length; i++)
        {
            Text letter = letters[i];
            // DeltaAngle gives the signed shortest angle from the heading to the direction. For
            // example, heading 30 and east (90) give rel 60; with halfFov 90 that places the
            // letter at 60/90 of the half width to the right.
            float rel = Mathf.DeltaAngle(heading, i * 45f);
            bool visible = Mathf.Abs(rel) <= halfFov;
            Show(letter, visible);
            if (!visible)
                continue;

            bool cardinal = (i & 1) == 0; // "N E S W" stand out against the in-between directions
            letter.fontSize = Mathf.Max(6, Mathf.RoundToInt((cardinal ? 20f : 14f) * s));
            Color ink = i == 0 ? NorthColor : cardinal ? Color.white : MinorColor;
            ink.a = EdgeFade(Mathf.Abs(rel) / halfFov);
            letter.color = ink;
            Place(letter, rel / halfFov * half, RowLetters * s, 60f * s, 26f * s);
        }

        int used = 0;
        // Walks 24 positions of 15 degrees and skips each third one (0, 45, 90 ...), which the
        // letters already mark, so exactly 16 ticks are used.
        for (int i = 0; i < 24; i++)
        {
            if (i % 3 == 0)
                continue; // the cardinal positions carry the letters
            Image tick = ticks[used++];
            float rel = Mathf.DeltaAngle(heading, i * 15f);
            bool visible = Mathf.Abs(rel) <= halfFov;
            Show(tick, visible);
            if (!visible)
                continue;

            tick.color = new Color(1f, 1f, 1f, 0.7f * EdgeFade(Mathf.Abs(rel) / halfFov));
            Place(tick, rel / halfFov * half, -59f * s, Mathf.Max(1f, 2f * s), 8f * s);
        }
    }

    // Horizontal angle from the heading, -180..180, or 0 when too close.
    private static float Rel(Vector3 from, Vector3 to, float heading)
    {
        float dx = to.x - from.x;
        float dz = to.z - from.z;
        if (dx * dx + dz * dz < 0.25f)
            return 0f; // on top of it

        return Mathf.DeltaAngle(heading, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
    }

    // The display name of a pin, with a generic name as fallback if asked for.
    internal static string PinName(Minimap.PinData pin, bool fallback)
    {
        string name = pin.m_name ?? "";
        if (name.IndexOf('$') >= 0 && Localization.instance != null)
            name = Localization.instance.Localize(name);

        if (name.Length == 0 && pin.m_type == Minimap.PinType.None) // location pins carry no name
            name = LocationName(pin.m_pos);

        if (name.Length == 0 && fallback)
            name = GcLoc.Get(pin.m_type == Minimap.PinType.Bed ? "gcc_bed"
                : pin.m_type == Minimap.PinType.None ? "gcc_loc" : "gcc_marker");

        return name;
    }

    // The name of the location at a position: the traders and the start temple.
    private static string LocationName(Vector3 position)
    {
        // Refreshes at most every five seconds and only when the zone system and network exist;
        // between refreshes, lookups use the cached names.
        if (Time.time >= nextLocationScan && ZoneSystem.instance != null && ZNet.instance != null)
        {
            nextLocationScan = Time.time + 5f;
            LocationScan.Clear();
            ZoneSystem.instance.GetLocationIcons(LocationScan);
            LocationNames.Clear();
            foreach (var entry in LocationScan)
                LocationNames[entry.Key] = entry.Value;
        }

        // The lookup needs the pin position to equal a key exactly; otherwise the name stays
        // empty.
        if (!LocationNames.TryGetValue(position, out string locationName))
            return "";

        string lower = locationName.ToLowerInvariant();
        // A vendor key is chosen by substrings of the lowercased location name. It is used only
        // when localizing it gives a text that does not start with '['; otherwise the start-temple
        // check decides.
        string vendorKey = lower.Contains("vendor") || lower.Contains("haldor") ? "$npc_haldor"
            : lower.Contains("hildir") ? "$npc_hildir"
            : lower.Contains("bogwitch") ? "$npc_bogwitch" : "";
        if (vendorKey.Length > 0 && Localization.instance != null)
        {
            string vendorName = Localization.instance.Localize(vendorKey);
            if (!vendorName.StartsWith("[", StringComparison.Ordinal))
                return vendorName;
        }

        return lower.Contains("starttemple") ? GcLoc.Get("gcc_loc_start") : "";
    }

    /// <summary>
    /// A pin passes when Focus allows it, when the player and checked-pin settings allow it, and
    /// when the map shows its icon type. Type values outside the map's array are not filtered by
    /// it. Pins owned by someone else only count while shared map data is shown.
    /// </summary>
    private static bool Wanted(Minimap map, Minimap.PinData pin)
    {
        if (!Focus.Selectable(pin))
            return false;
        if (pin.m_type == Minimap.PinType.Player && !Plugin.ShowPlayers.Value)
            return false;
        if (pin.m_checked && !Plugin.ShowChecked.Value)
            return false;

        // The map's own icon filters.
        int type = (int)pin.m_type;
        if (type >= 0 && type < map.m_visibleIconTypes.Length && !map.m_visibleIconTypes[type])
            return false;

        return pin.m_ownerID == 0L || map.m_sharedMapDataFade > 0f;
    }

    // Per frame: filtering and distances.
    private void Collect(Player player, float heading, float halfFov)
    {
        // Both lists are cleared before the no-map check, so without a map nothing from an earlier
        // frame is drawn.
        normals.Clear();
        highlights.Clear();

        Minimap map = Minimap.instance;
        if (Game.m_noMap || map == null)
            return;

        Vector3 here = player.transform.position;
        Minimap.PinData focus = Focus.Pin;
        bool dots = Plugin.Icons.Value == IconStyle.Dot;
        float maxDistance = Plugin.MaxDistance.Value;

        foreach (Minimap.PinData pin in map.m_pins)
        {
            // The focus is excluded here because it is added as a highlight below.
            if (pin == focus || !Wanted(map, pin))
                continue;

            float distance = Utils.DistanceXZ(here, pin.m_pos);
            if (distance > maxDistance)
                continue;

            float rel = Rel(here, pin.m_pos, heading);
            if (Mathf.Abs(rel) > halfFov)
                continue; // normal markers outside the field of view are skipped

            normals.Add(new Item
            {
                Pin = pin,
                Icon = dots ? Sprites.Circle : pin.m_icon,
                Name = "",
                Color = Color.white,
                Distance = distance,
                Rel = rel,
                Faded = pin.m_checked // checked ones fade out
            });
        }

        // The focused pin, with its name and the focus color.
        if (focus != null)
        {
            // Unlike normal pins, the focus is added whatever its distance and angle;
            // DrawHighlights pins it to the edge when it is outside the view.
            highlights.Add(new Item
            {
                Pin = focus,
                Icon = dots ? Sprites.Circle : focus.m_icon,
                Name = PinName(focus, true),
                Color = FocusColor,
                Distance = Utils.DistanceXZ(here, focus.m_pos),
                Rel = Rel(here, focus.m_pos, heading),
                Focus = true
            });
        }

        // The pings that the chat shows in the world.
        if (Chat.instance != null)
        {
            // Pings have no Pin and no Focus, so they sort before the focus and get no name
            // lookup.
            pings.Clear();
            Chat.instance.GetPingWorldTexts(pings);

            if (pingSprite == null)
                pingSprite = map.GetSprite(Minimap.PinType.Ping);

            foreach (Chat.WorldTextInstance ping in pings)
            {
                highlights.Add(new Item
                {
                    Icon = dots || pingSprite == null ? Sprites.Circle : pingSprite,
                    Name = ping.m_name,
                    Color = PingColor,
                    Distance = Utils.DistanceXZ(here, ping.m_position),
                    Rel = Rel(here, ping.m_position, heading)
                });
            }
        }
    }

    /// <summary>
    /// Below 1000 the value is whole units with " m"; above, kilometers with one decimal in the
    /// current culture. For example, 850 gives "850 m" and 2340 gives "2.3 km".
    /// </summary>
    private static string FormatDistance(float meters) =>
        meters < 1000f
            ? meters.ToString("0", CultureInfo.CurrentCulture) + " m"
            : (meters / 1000f).ToString("0.0", CultureInfo.CurrentCulture) + " km";

    // Whether the span is still free in the given label row.
    private bool Free(int row, float min, float max)
    {
        // Open-interval overlap test: spans that only touch at an edge still count as free.
        foreach (Vector2 other in taken[row])
            if (min < other.y && max > other.x)
                return false;
        return true;
    }

    private float LabelRow(int row) => row switch
    {
        0 => rowLabel0,
        1 => rowLabel1,
        _ => rowLabel2
    };

    private void DrawNormals(float half, float halfFov, float s)
    {
        // Far first, so the near markers are drawn on top.
        normals.Sort(FarFirst);

        // Only the nearest markers up to the limit are drawn.
        int first = Mathf.Max(0, normals.Count - MaxNormals);
        int used = 0;
        // Range is at least NearDistance + 1 so InverseLerp never gets equal ends.
        float range = Mathf.Max(NearDistance + 1f, Plugin.MaxDistance.Value);

        for (int i = first; i < normals.Count; i++)
        {
            Item item = normals[i];
            Marker marker = GetMarker(normalPool, normalLayer, used++);

            // t runs 0..1 from NearDistance to the maximum distance. For example, range 300 and
            // distance 175 give t 0.5, a size of 22 * s * 0.775 and a base fade of 0.625. Checked
            // pins halve it, and the edge fade multiplies it.
            float t = Mathf.InverseLerp(NearDistance, range, item.Distance);
            float size = 22f * s * Mathf.Lerp(1f, 0.55f, t);
            item.Fade = Mathf.Lerp(0.95f, 0.3f, t) * (item.Faded ? 0.5f : 1f) * EdgeFade(Mathf.Abs(item.Rel) / halfFov);
            item.X = item.Rel / halfFov * half;
            item.Marker = marker;
            normals[i] = item;

            marker.Icon.sprite = item.Icon;
            marker.Icon.color = new Color(1f, 1f, 1f, item.Fade);
            Place(marker.Icon, item.X, RowIcon * s, size, size);
            Show(marker.Icon, item.Icon != null);
        }

        HideFrom(normalPool, used);
    }

    private void DrawHighlights(float half, float halfFov, float s)
    {
        // Label rows are cleared here because the highlight labels are the first to claim them
        // this frame.
        foreach (List<Vector2> row in taken)
            row.Clear();

        // Pings far first, the focus last (= in front).
        highlights.Sort(HighlightOrder);

        int used = 0;
        for (int i = 0; i < highlights.Count; i++)
        {
            Item item = highlights[i];
            Marker marker = GetMarker(highlightPool, highlightLayer, used++);

            // Highlights outside the field of view stick to the edge.
            bool clamped = Mathf.Abs(item.Rel) > halfFov;
            // For example, with halfFov 60 a ping at rel -120 is clamped to x = -half, the left
            // end.
            item.X = clamped ? Mathf.Sign(item.Rel) * half : item.Rel / halfFov * half;
            item.Marker = marker;
            highlights[i] = item;

            // The focus has a steady size of 30. Pings pulse between 0.88 and 1.12 of 27, about
            // once a second.
            float size = (item.Focus ? 30f : 27f) * s * (item.Focus ? 1f : 1f + 0.12f * Mathf.Sin(Time.time * 6f));
            marker.Icon.sprite = item.Icon;
            marker.Icon.color = item.Color;
            Place(marker.Icon, item.X, RowIcon * s, size, size);
            Show(marker.Icon, item.Icon != null);
        }

        HideFrom(highlightPool, used);

        // The labels: first the focus, so the pings move out of its row.
        for (int pass = 0; pass < 2; pass++)
            for (int i = highlights.Count - 1; i >= 0; i--)
            {
                Item item = highlights[i];
                if (item.Focus != (pass == 0) || item.Marker == null)
                    continue;

                Text label = item.Marker.Label;
                string text = item.Name;
                if (Plugin.ShowDistance.Value)
                    text = (text.Length > 0 ? text + "  " : "") + "<color=#E6E6E6>" + FormatDistance(item.Distance) + "</color>";
                // Labels of targets outside the view get an arrow towards the side where they lie.
                if (Mathf.Abs(item.Rel) > halfFov)
                    text = item.Rel < 0f ? "« " + text : text + " »";

                label.fontSize = Mathf.Max(6, Mathf.RoundToInt(17f * s)); // one step above the normals
                label.text = text;
                label.color = item.Color;

                float width = label.preferredWidth + 14f * s;
                float height = 22f * s;
                // Clamps the label center so the whole label stays inside the strip. For example,
                // with half 400 and width 100 the center stays within -350..350.
                float clampedX = Mathf.Clamp(item.X, -half + width * 0.5f, half - width * 0.5f);

                // The first free row, else the last one.
                int row = 0;
                // Takes the first row where the span is free. If none is free, the last row is
                // used even though it overlaps.
                while (row < taken.Length - 1 && !Free(row, clampedX - width * 0.5f, clampedX + width * 0.5f))
                    row++;
                taken[row].Add(new Vector2(clampedX - width * 0.5f, clampedX + width * 0.5f));

                Place(label, clampedX, LabelRow(row), width, height);
                Place(item.Marker.Plate, clampedX, LabelRow(row), width, height); // behind the text
                Show(label, text.Length > 0);
                Show(item.Marker.Plate, text.Length > 0);
            }

        // The names of the normal markers: only in the first row and only where it is still free.
        NameMode nameMode = Plugin.OtherNames.Value;
        float nameRange = Plugin.NameDistance.Value;
        float labelRange = Mathf.Max(NearDistance + 1f, Plugin.MaxDistance.Value);

        // Walks from the nearest normal marker outwards, so near names claim row 0 first. The
        // plate is hidden because normal names have none.
        for (int i = normals.Count - 1; i >= 0; i--)
        {
            Item item = normals[i];
            if (item.Marker == null)
                continue;
            Text label = item.Marker.Label;
            Show(item.Marker.Plate, false);

            // Names come only from pins, and only when the name mode is Always, or Near within the
            // name distance. No generic fallback is used, so unnamed pins get no label.
            string text = item.Pin != null && (nameMode == NameMode.Always || (nameMode == NameMode.Near && item.Distance <= nameRange))
                ? PinName(item.Pin, false) : "";
            if (text.Length == 0)
            {
                Show(label, false);
                continue;
            }

            // The font shrinks from full size at NearDistance to 0.85 of it at the maximum
            // distance, and the label takes the marker's fade as its alpha.
            float nameT = Mathf.InverseLerp(NearDistance, labelRange, item.Distance);
            label.fontSize = Mathf.Max(6, Mathf.RoundToInt(14f * s * Mathf.Lerp(1f, 0.85f, nameT)));
            label.text = text;
            label.color = new Color(1f, 1f, 1f, item.Fade);

            float width = label.preferredWidth + 6f * s;
            float clampedX = Mathf.Clamp(item.X, -half + width * 0.5f, half - width * 0.5f);
            // A name that would overlap any label already in row 0 is hidden rather than moved to
            // another row.
            if (!Free(0, clampedX - width * 0.5f, clampedX + width * 0.5f))
            {
                Show(label, false);
                continue;
            }

            taken[0].Add(new Vector2(clampedX - width * 0.5f, clampedX + width * 0.5f));
            Place(label, clampedX, rowLabel0, width, 20f * s);
            Show(label, true);
        }
    }
}
