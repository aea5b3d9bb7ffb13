// Stand-in for the game's world objects the player uses: Door, TeleportWorld, PrivateArea, Pickable,
// PickableItem, Plant, Vagon, Ship, and the Interactable/TextReceiver interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class Door : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    int State => m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);

    public bool CanInteract() => m_nview != null && m_nview.IsValid() && (!m_canNotBeClosed || State == 0);

    // The user's use: a door with a key item opens only for a holder of the key.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        if (m_keyItem != null && !character.GetInventory().ContainsItemByName(m_keyItem.m_itemData.m_shared.m_name)) return false;
        Open((character.transform.position - transform.position).normalized);
        return true;
    }

    // Closed -> open towards the user (1 when the user stands in front, else -1); open -> closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(Vector3 direction)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (State == 0)
            m_nview.GetZDO().Set(ZDOVars.s_state, Vector3.Dot(transform.rotation * Vector3.forward, direction) >= 0f ? 1 : -1);
        else if (!m_canNotBeClosed)
            m_nview.GetZDO().Set(ZDOVars.s_state, 0);
    }
}

public partial class TeleportWorld : MonoBehaviour, Interactable, TextReceiver
{
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string tag = GetText().RemoveRichTextTags();
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + tag + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    // Using a portal opens the rename text input (inside a ward only with access).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void GetTagSignature(out string tagRaw, out string authorId)
    {
        ZDO zdo = m_nview.GetZDO();
        tagRaw = zdo.GetString(ZDOVars.s_tag, "");
        authorId = zdo.GetString(ZDOVars.s_tagAuthor, "");
    }

    // The new name goes to the owner as the "SetTag" call, signed by this user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_SetTag(ZNet.GetUID(), text, ZNet.GetUID().ToString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTag(long sender, string tag, string authorId)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || GetText() == tag) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_tag, tag);
        zdo.Set(ZDOVars.s_tagAuthor, authorId);
    }
}

// A ward: an enabled one bars everyone but its creator within its radius.
public partial class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public long m_creator;

    private void Awake() => s_allAreas.Add(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        s_allAreas.RemoveAll(a => a == null);
        foreach (PrivateArea area in s_allAreas)
            if (area.m_enabled && area.m_creator != ZNet.GetUID()
                && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
                return false;
        return true;
    }
}

// Something that grows and is picked by hand (a crop, a berry bush): picking drops its item; a
// pickable that doesn't come back (crops) goes, others stay picked.
public partial class Pickable : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_respawns;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !GetPicked();

    // Each use picks what it is used on, a held use too.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        Drop(m_itemPrefab, transform.position + Vector3.up * 0.2f, m_amount);
        return true;
    }

    // One that doesn't come back leaves the world at the end of the frame it was picked in, as the
    // engine removes objects.
    private void LateUpdate()
    {
        if (!m_respawns && GetPicked()) ZNetScene.instance.Destroy(gameObject);
    }

    // The item lies on the ground where it was picked, to be picked up by the player.
    internal static ItemDrop Drop(GameObject itemPrefab, Vector3 position, int amount)
    {
        GameObject go = Object.Instantiate(itemPrefab);
        go.transform.position = position;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

// An item lying in the world as part of it (flint, a stone): using it picks it up.
public partial class PickableItem : MonoBehaviour, Interactable
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        ItemDrop drop = Pickable.Drop(m_itemPrefab.gameObject, transform.position, m_stack);
        character.Pickup(drop.gameObject, false);
        return true;
    }

    private void LateUpdate()
    {
        if (m_picked) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

// A cart: using its handle attaches it to the user or lets it go.
public partial class Vagon : MonoBehaviour, Interactable
{
    public Character m_attachedTo;

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachedTo = IsAttached(character) ? null : character;
        return true;
    }
}

public partial class Ship : MonoBehaviour
{
}
