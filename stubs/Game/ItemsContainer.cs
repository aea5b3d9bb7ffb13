// Stand-in for the game's Container (a chest, or the hold of a cart or ship) and how it is opened.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Interactable
{
    public string m_name = "$piece_chest";
    public int m_width = 6;
    public int m_height = 4;
    public ZNetView m_nview;
    Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    public void SetInUse(bool inUse)
    {
        if (IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // The contents are kept on the object here, not written into the ZDO: nothing to read back.
    public void Load()
    {
    }

    // Using the chest asks its owner to open it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        RPC_RequestOpen(ZNet.GetUID());
        return true;
    }

    // The owner's answer (this process, or the session standing in for the peer that owns it): no
    // while someone else has the chest open, otherwise ownership goes to the asker and the answer is yes.
    void RPC_RequestOpen(long uid)
    {
        ZDO zdo = m_nview.GetZDO();
        if (IsInUse() && zdo.GetOwner() != uid)
        {
            RPC_OpenResponse(uid, false);
            return;
        }
        zdo.SetOwner(uid);
        RPC_OpenResponse(uid, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_inuse");
    }
}
