// Stand-in for the game's map and dungeon classes: Minimap (modes, pins, clicks on the large map),
// PinNameData, ZoneSystem (location icons), DungeonGenerator, Room, RoomConnection.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootLarge;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public bool[] m_visibleIconTypes = Array.ConvertAll(new bool[Enum.GetValues(typeof(PinType)).Length], _ => true);
    public float m_sharedMapDataFade;
    // The large map: its centre in the world and metres per screen pixel.
    public Vector3 m_mapCenter;
    public float m_largeZoom = 2f;
    public PinData m_namePin;
    readonly Sprite[] icons = new Sprite[Enum.GetValues(typeof(PinType)).Length];
    float lastClick = -1f;
    float nextLocationScan;

    public float PinInteractRadius => 16f * m_largeZoom;

    void Awake() { instance = this; }

    // The map key switches between the small and the large map; clicks on the large map go to its handlers.
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (Input.GetKeyDown(KeyCode.M)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(0))
        {
            if (Time.time - lastClick < 0.3f) { OnMapDblClick(); lastClick = -1f; }
            else { OnMapLeftClick(); lastClick = Time.time; }
        }
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(1)) OnMapRightClick();
        if (Time.time >= nextLocationScan) { nextLocationScan = Time.time + 1f; UpdateLocationPins(); }
        UpdatePins();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large && Player.m_localPlayer != null) m_mapCenter = Player.m_localPlayer.transform.position;
        m_pinUpdateRequired = true;
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        m_mapCenter + new Vector3((mousePos.x - Screen.width * 0.5f) * m_largeZoom, 0f, (mousePos.y - Screen.height * 0.5f) * m_largeZoom);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_name = name ?? "", m_type = type, m_icon = GetSprite(type), m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    public Sprite GetSprite(PinType type)
    {
        int i = (int)type;
        if (icons[i] == null)
        {
            icons[i] = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            icons[i].name = "mapicon_" + type;
        }
        return icons[i];
    }

    // The nearest pin shown on the large map within the click radius of the pointer.
    PinData PinUnderPointer()
    {
        Vector3 world = ScreenToWorldPoint(Input.mousePosition);
        PinData best = null;
        float radius = PinInteractRadius;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            float d = Utils.DistanceXZ(world, pin.m_pos);
            if (d < radius) { radius = d; best = pin; }
        }
        return best;
    }

    // A click on a pin crosses it out (or back).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = PinUnderPointer();
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    // A double click places a new pin and asks for its name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        m_namePin = AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Icon0, "", true, false);
    }

    // A right click removes the pin under the pointer.
    public void OnMapRightClick()
    {
        PinData pin = PinUnderPointer();
        if (pin != null) RemovePin(pin);
    }

    public void HidePinTextInput(bool delayTextInput) { m_namePin = null; }

    // Each location with an icon gets a nameless pin of type None.
    void UpdateLocationPins()
    {
        if (ZoneSystem.instance == null) return;
        var icons = new Dictionary<Vector3, string>();
        ZoneSystem.instance.GetLocationIcons(icons);
        foreach (Vector3 pos in icons.Keys)
            if (!m_pins.Exists(p => p.m_type == PinType.None && p.m_pos == pos))
                AddPin(pos, PinType.None, "", false, false);
    }

    // Places and colours the pins on the large map; hidden types and faded shared pins stay off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        m_pinUpdateRequired = false;
        bool large = m_mode == MapMode.Large;
        foreach (PinData pin in m_pins)
        {
            bool show = large && m_visibleIconTypes[(int)pin.m_type] && (pin.m_ownerID == 0L || m_sharedMapDataFade > 0f);
            if (pin.m_uiElement == null)
            {
                if (!show) continue;
                var go = new GameObject("pin", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(m_pinRootLarge, false);
                pin.m_uiElement = (RectTransform)go.transform;
                pin.m_uiElement.sizeDelta = new Vector2(32f, 32f);
                pin.m_iconElement = go.GetComponent<Image>();
                var name = new GameObject("name", typeof(RectTransform), typeof(TextMeshProUGUI));
                name.transform.SetParent(go.transform, false);
                ((RectTransform)name.transform).anchoredPosition = new Vector2(0f, -28f);
                pin.m_NamePinData = new PinNameData { PinNameText = name.GetComponent<TextMeshProUGUI>() };
            }
            pin.m_uiElement.gameObject.SetActive(show);
            if (!show) continue;
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x - m_mapCenter.x, pin.m_pos.z - m_mapCenter.z) / m_largeZoom;
            pin.m_iconElement.sprite = pin.m_icon;
            Color color = pin.m_checked ? new Color(0.6f, 0.6f, 0.6f, 0.8f) : Color.white;
            if (pin.m_ownerID != 0L) color.a *= m_sharedMapDataFade;
            pin.m_iconElement.color = color;
            pin.m_NamePinData.PinNameText.text = pin.m_name;
            pin.m_NamePinData.PinNameText.color = color;
        }
    }
}

public partial class PinNameData
{
    public TMP_Text PinNameText;
}

// The placed locations of the world by position, with the names of those that show an icon on the map.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    void Awake() { instance = this; }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (KeyValuePair<Vector3, string> pair in m_locationIcons) icons[pair.Key] = pair.Value;
    }
}

// A dungeon's generator; its rooms lie around it, high above the world.
public partial class DungeonGenerator : MonoBehaviour { }

// A room of a dungeon: a box of m_size around its position, turned with it.
public partial class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(8f, 4f, 8f);

    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}

// A doorway of a room.
public partial class RoomConnection : MonoBehaviour { }
