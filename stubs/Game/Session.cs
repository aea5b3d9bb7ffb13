// Stand-in for the game loading a world: GameSession.Open() makes the objects a loaded world has.
// The world part (network, scene, game, chat, console) is OpenWorld, the HUD part OpenHud; this
// part makes the local player, the inventory screen and the message HUD.
using UnityEngine;

public static partial class GameSession
{
    static partial void OpenWorld();
    static partial void OpenHud();

    // Leaves the previous session's objects behind (the plugins' own objects stay), then opens a fresh one.
    public static void Open()
    {
        EngineLoop.Reset();
        // The way back through the main menu: a frame without a world or a player.
        EngineLoop.Frame();
        UnifiedPopup.Clear();
        Player.m_enableAutoPickup = true;
        OpenWorld();
        Player.m_localPlayer = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        new GameObject("InventoryGui", typeof(RectTransform), typeof(Canvas), typeof(InventoryGui));
        new GameObject("MessageHud", typeof(MessageHud));
        OpenHud();
    }
}
