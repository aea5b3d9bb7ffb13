// Stand-in for the game's HUD objects: Hud, Menu (pause menu), GameCamera, EnemyHud, HotkeyBar, and the
// HUD part of the game session (GameSession.OpenHud).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GameObject m_eventBar;

    void Awake() { instance = this; }

    // Ctrl+F3 hides and shows the HUD; the raid bar shows while a raid runs; a tooltip whose element
    // left the screen goes with it.
    void Update()
    {
        m_eventBar.SetActive(RandEventSystem.instance != null && RandEventSystem.instance.GetActiveEvent() != null);
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F3))
            m_rootObject.SetActive(!m_rootObject.activeSelf);
        if (UITooltip.m_tooltip != null && (UITooltip.m_current == null || !UITooltip.m_current.isActiveAndEnabled))
            UITooltip.HideTooltip();
    }

    public bool IsVisible() => m_rootObject != null && m_rootObject.activeSelf;
}

// The pause menu: Escape opens it, Escape again closes it.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeSelf;
}

// Follows the local player from behind, looking where the player looks.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public bool m_freeFly;
    public float m_distance = 4f;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (m_freeFly || player == null) return;
        Quaternion look = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
        transform.rotation = look;
        transform.position = player.transform.position + Vector3.up * 2f - look * Vector3.forward * m_distance;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

// The health bars over enemies; boss bars hang at the top of the screen.
public partial class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() { instance = this; }
}

public partial class HotkeyBar : MonoBehaviour { }

public static partial class GameSession
{
    // The tooltip prefab the game's UI elements use.
    public static GameObject TooltipPrefab;

    static partial void OpenHud()
    {
        GameObject canvas = Canvas("Hud");
        Hud hud = canvas.AddComponent<Hud>();
        hud.m_rootObject = Rect("hudroot", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero);
        hud.m_eventBar = Rect("EventBar", hud.m_rootObject.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(600f, 60f));
        hud.m_eventBar.SetActive(false);
        Rect("HotKeyBar", hud.m_rootObject.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(600f, 80f)).AddComponent<HotkeyBar>();
        canvas.AddComponent<EnemyHud>();

        GameObject map = Rect("Minimap", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero);
        GameObject small = Rect("small", map.transform, Vector2.one, Vector2.one, new Vector2(200f, 200f));
        GameObject large = Rect("large", map.transform, Vector2.zero, Vector2.one, Vector2.zero);
        Minimap minimap = map.AddComponent<Minimap>();
        minimap.m_smallRoot = small;
        minimap.m_largeRoot = large;
        minimap.m_pinRootLarge = (RectTransform)Rect("pins", large.transform, Vector2.zero, Vector2.one, Vector2.zero).transform;
        minimap.SetMapMode(Minimap.MapMode.Small);
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();

        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));

        GameObject menu = Canvas("Menu");
        GameObject menuRoot = Rect("root", menu.transform, Vector2.zero, Vector2.one, Vector2.zero);
        menuRoot.SetActive(false);
        menu.AddComponent<Menu>().m_root = menuRoot.transform;

        TooltipPrefab = Tooltip();
        LoadCharacter(Player.m_localPlayer);
        Store(canvas.transform);
    }

    // The local player's character data from the profile, and its bare hands.
    static void LoadCharacter(Player player)
    {
        player.m_customData = new Dictionary<string, string>(Player.s_profileData);
        var hands = new GameObject("PlayerUnarmed");
        hands.SetActive(false);
        hands.transform.SetParent(player.transform, false);
        player.m_unarmedWeapon = hands.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = player.m_unarmedWeapon.m_itemData.m_shared;
        shared.m_name = "Unarmed";
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_damages.m_blunt = 5f;
        shared.m_blockPower = 4f;
    }

    static GameObject Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go;
    }

    static GameObject Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = new Vector2(anchorMin.x == anchorMax.x ? anchorMin.x : 0.5f, anchorMin.y == anchorMax.y ? anchorMin.y : 0.5f);
        rt.sizeDelta = size;
        return go;
    }

    static T Add<T>(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size) where T : Component =>
        Rect(name, parent, anchorMin, anchorMax, size).AddComponent<T>();

    // The item tooltip: a background box holding the topic and the text; kept inactive like a prefab.
    static GameObject Tooltip()
    {
        GameObject root = Rect("ItemTooltip", null, Vector2.zero, Vector2.zero, new Vector2(300f, 360f));
        ((RectTransform)root.transform).pivot = new Vector2(0f, 1f);
        root.SetActive(false);
        Transform box = Add<Image>("Bkg", root.transform, Vector2.zero, Vector2.one, Vector2.zero).transform;
        var topic = Add<TextMeshProUGUI>("Topic", box, new Vector2(0f, 1f), Vector2.one, new Vector2(-20f, 40f));
        ((RectTransform)topic.transform).anchoredPosition = new Vector2(0f, -10f);
        var text = Add<TextMeshProUGUI>("Text", box, Vector2.zero, Vector2.one, new Vector2(-20f, -70f));
        ((RectTransform)text.transform).anchoredPosition = new Vector2(0f, -25f);
        return root;
    }

    // The trader's shop: a panel with the offer list; each row carries a tooltip.
    static void Store(Transform canvas)
    {
        GameObject store = Rect("Store", canvas, Vector2.zero, Vector2.one, Vector2.zero);
        GameObject panel = Rect("StorePanel", store.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(420f, 640f));
        ((RectTransform)panel.transform).anchoredPosition = new Vector2(100f, 0f);
        panel.SetActive(false);
        GameObject list = Rect("ItemList", panel.transform, Vector2.zero, Vector2.one, new Vector2(-20f, -20f));
        GameObject element = Rect("ElementTemplate", store.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(380f, 40f));
        element.SetActive(false);
        element.AddComponent<Image>();
        element.AddComponent<UITooltip>().m_tooltipPrefab = TooltipPrefab;
        Add<Text>("name", element.transform, Vector2.zero, new Vector2(0.75f, 1f), Vector2.zero);
        Add<Text>("price", element.transform, new Vector2(0.75f, 0f), Vector2.one, Vector2.zero);
        StoreGui gui = store.AddComponent<StoreGui>();
        gui.m_rootPanel = panel;
        gui.m_listRoot = (RectTransform)list.transform;
        gui.m_listElement = element;
    }
}
