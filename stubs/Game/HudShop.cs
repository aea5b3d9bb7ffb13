// Stand-in for the game's tooltips and shop: UITooltip, StoreGui, Trader.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A UI element with a tooltip: while the pointer is over it, the tooltip prefab is shown beside the pointer.
public partial class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    static readonly Vector3[] corners = new Vector3[4];

    public void Set(string topic, string text)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!Hovered() || m_topic.Length + m_text.Length == 0)
        {
            if (m_current == this) HideTooltip();
            return;
        }
        if (m_current != this || m_tooltip == null)
        {
            HideTooltip();
            if (m_tooltipPrefab == null) return;
            m_tooltip = Instantiate(m_tooltipPrefab, GetComponentInParent<Canvas>().rootCanvas.transform, false);
            m_tooltip.SetActive(true);
            m_current = this;
        }
        foreach (TMP_Text text in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
            if (text.name == "Topic") text.text = Localization.instance.Localize(m_topic);
            else if (text.name == "Text") text.text = Localization.instance.Localize(m_text);
        Place((RectTransform)m_tooltip.transform);
    }

    // Top left corner below right of the pointer; to the pointer's left where it would leave the screen.
    static void Place(RectTransform tip)
    {
        Vector3 p = Input.mousePosition;
        Vector2 size = tip.rect.size;
        float x = p.x + 16f + size.x > Screen.width ? p.x - 16f - size.x : p.x + 16f;
        float y = Mathf.Clamp(p.y - 16f, size.y, Screen.height);
        tip.position = new Vector3(x + tip.pivot.x * size.x, y - (1f - tip.pivot.y) * size.y, 0f);
    }

    /// <summary>
    /// Hover is a rectangle test of the pointer against the element's world corners, checked every
    /// frame. That matches screen pixels only on an overlay canvas. The game's tooltip uses pointer
    /// enter and exit events instead.
    /// </summary>
    internal bool Hovered()
    {
        if (!(transform is RectTransform rt)) return false;
        rt.GetWorldCorners(corners);
        Vector3 p = Input.mousePosition;
        return p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

// The trader's shop: one row per offered item, each with the item's tooltip.
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public float m_itemSpacing = 44f;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader m_trader;

    void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_trader == null) return;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem entry = items[i];
            ItemDrop.ItemData item = entry.m_prefab.m_itemData;
            GameObject row = Instantiate(m_listElement, m_listRoot, false);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -i * m_itemSpacing);
            row.transform.Find("name").GetComponent<Text>().text = item.m_shared.m_name + (entry.m_stack > 1 ? " x" + entry.m_stack : "");
            row.transform.Find("price").GetComponent<Text>().text = entry.m_price.ToString();
            string tip = string.IsNullOrEmpty(entry.m_tooltip) ? item.GetTooltip() : entry.m_tooltip;
            row.GetComponent<UITooltip>().Set(item.m_shared.m_name, tip);
            m_itemList.Add(row);
        }
    }
}

// A trader: using it opens the shop with its offer.
public partial class Trader : MonoBehaviour, Interactable
{
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price;
        public string m_tooltip = "";
    }

    public List<TradeItem> m_items = new List<TradeItem>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    /// <summary>
    /// Every listed item is offered, as a fresh copy of the list. The game's trader leaves out
    /// items whose required global key is not yet set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
}
