// Stand-in for the game's inventory screen: InventoryGui (player and chest panels, drag state,
// take-all), InventoryGrid and InventoryElement (the slots).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public Button m_takeAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public EffectList m_moveItemEffects = new EffectList();

    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;

    // The screen as the game's prefab has it: a hidden root with the player panel and the chest
    // panel (its grid and the take-all button).
    private void Awake()
    {
        instance = this;
        m_inventoryRoot = Panel("root", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_player = Panel("Player", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -170f), new Vector2(590f, 300f));
        m_container = Panel("Container", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 200f), new Vector2(590f, 300f));
        m_playerGrid = Panel("PlayerGrid", m_player, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = Panel("ContainerGrid", m_container, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        RectTransform take = Panel("TakeAll", m_container, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(80f, -20f), new Vector2(150f, 32f));
        take.gameObject.AddComponent<Image>();
        m_takeAllButton = take.gameObject.AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        Panel("Text", take, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Text>().text = "$inventory_takeall";
        m_container.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    static RectTransform Panel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    // Tab opens and closes the inventory; the grids follow the inventories they show.
    private void Update()
    {
        // Only a fixed Tab key toggles the screen in this stub, while the game reads its
        // configurable Inventory button binding, whose default is Tab.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (IsVisible()) Hide();
            else Show(null);
        }
        if (m_currentContainer == null && m_container.gameObject.activeSelf) CloseContainer();
        UpdateGrids();
    }

    void UpdateGrids()
    {
        if (Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    public void Show(Container container)
    {
        m_inventoryRoot.gameObject.SetActive(true);
        if (container != null)
        {
            if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
            m_container.gameObject.SetActive(true);
        }
        UpdateGrids();
    }

    public void Hide()
    {
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) m_dragGo = new GameObject("drag_item", typeof(RectTransform));
    }

    // Take all: everything of the open chest that fits goes into the player's inventory.
    public void OnTakeAll()
    {
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    // A click on a slot: with an item held it is put down there; otherwise Move sends the stack to
    // the other side of the open chest, Split takes half of it (the split dialog's default) and a
    // plain click takes the stack up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            if (!m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
            else if (grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
            {
                SetupDragItem(null, null, 1);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
            }
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (item.m_shared.m_questItem || m_currentContainer == null) return;
                Inventory chest = m_currentContainer.GetInventory();
                (grid.GetInventory() == chest ? player.GetInventory() : chest).MoveItemToThis(grid.GetInventory(), item);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
                return;
            case InventoryGrid.Modifier.Split:
                // A split here takes half the stack into the hand at once, while the game opens
                // its split dialog and lets the player choose the amount.
                if (item.m_stack > 1) SetupDragItem(item, grid.GetInventory(), item.m_stack / 2);
                return;
            default:
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
                return;
        }
    }
}

// The slots of one inventory on screen.
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    // The slot under the mouse pointer (set as the pointer moves over the grid).
    public InventoryElement m_hoveredElement;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;
    public InventoryElement GetHoveredElement() => m_hoveredElement;
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition) => m_inventory?.GetItemAt(cursorPosition.x, cursorPosition.y);
    public InventoryElement GetElement(int x, int y) => m_elements[y * m_inventory.GetWidth() + x];

    // One slot element per grid position, made again when the grid shows another inventory.
    public void UpdateInventory(Inventory inventory)
    {
        if (inventory == m_inventory) return;
        m_inventory = inventory;
        foreach (InventoryElement element in m_elements) Destroy(element.gameObject);
        m_elements.Clear();
        m_hoveredElement = null;
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("slot " + x + "," + y, typeof(RectTransform));
                go.transform.SetParent(transform, false);
                ((RectTransform)go.transform).anchoredPosition = new Vector2(x * 70f, -y * 70f);
                InventoryElement element = go.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }

    // A left click on a slot: Left Shift splits, Left Ctrl moves.
    public void OnLeftClick(InventoryElement element)
    {
        Modifier mod = Input.GetKey(KeyCode.LeftShift) ? Modifier.Split
            : Input.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, GetItem(element.Position), element.Position, mod);
    }
}

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}
