// Stand-in for the game's characters: Character, Humanoid (inventory, pickup) and Player (the local
// player: use key, auto pickup, carry weight).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_running;
    public bool m_teleporting;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsRunning() => m_running;
    public bool IsTeleporting() => m_teleporting;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public partial class Humanoid : Character
{
    public EffectList m_pickupEffects = new EffectList();
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    // The game's pickup: the whole stack goes into the inventory if there is room for it, and the
    // drop leaves the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!drop.CanPickup(autoPickupDelay) || m_inventory.ContainsItem(item)) return false;
        if (!m_inventory.CanAddItem(item))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        int stack = item.m_stack;
        m_inventory.AddItem(item);
        ZNetScene.instance.Destroy(go);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (this is Player player) player.ShowPickupMessage(item, stack);
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public int m_autoPickupMask;
    public int m_interactMask;
    public float m_lastHoverInteractTime;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // What the player looks at (the object under the crosshair).
    public GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_autoPickupMask = LayerMask.GetMask("item");
        m_interactMask = LayerMask.GetMask("Default", "character", "piece", "terrain", "item", "vehicle");
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name + " x" + amount);

    // The use key (E) on the hovered object: a press uses it once, holding repeats; Left Shift is the alternative use.
    private void Update()
    {
        if (this != m_localPlayer) return;
        // Keys are read straight from Unity's Input here, while the game reads its rebindable Use
        // and AltPlace buttons through ZInput.
        bool alt = Input.GetKey(KeyCode.LeftShift);
        if (m_hovering != null && Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, alt);
        else if (m_hovering != null && Input.GetKey(KeyCode.E)) Interact(m_hovering, true, alt);
        AutoPickup(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || (hold && Time.time - m_lastHoverInteractTime < 0.2f)) return;
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target == null) return;
        m_lastHoverInteractTime = Time.time;
        target.Interact(this, hold, alt);
    }

    // Drops in range that fit (room and carry weight) fly to the player and are picked up when close.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup) return;
        Vector3 center = transform.position + Vector3.up;
        var hits = new Collider[64];
        int found = Physics.OverlapSphereNonAlloc(center, m_autoPickupRange, hits, m_autoPickupMask);
        for (int i = 0; i < found; i++)
        {
            Rigidbody body = hits[i].attachedRigidbody;
            ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : null;
            if (drop == null || !drop.m_autoPickup || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
            if (!drop.CanPickup() || drop.InTar()) continue;
            drop.Load();
            if (!m_inventory.CanAddItem(drop.m_itemData) || drop.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight())
                continue;
            float distance = Vector3.Distance(drop.transform.position, center);
            if (distance > m_autoPickupRange) continue;
            if (distance < 0.3f) Pickup(drop.gameObject);
            else drop.transform.position += (center - drop.transform.position).normalized * Mathf.Min(15f * dt, distance);
        }
    }
}
