// Stand-in for the game's input and text classes: ZInput, Chat (focus, pings), Console, TextInput.
using System.Collections.Generic;
using UnityEngine;

public static partial class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;
    public static bool IsMouseActive() => true;
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    const float PingTime = 6f;

    public class WorldTextInstance
    {
        public string m_name;
        public Vector3 m_position;
        public bool m_ping;
        public float m_time;
    }

    readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    bool m_focused;

    private void Awake() => instance = this;

    // Return opens the chat's input line and sends/closes it again; Escape closes it.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
        else if (m_focused && Input.GetKeyDown(KeyCode.Escape)) m_focused = false;
        m_worldTexts.RemoveAll(t => Time.time - t.m_time > PingTime);
    }

    public bool HasFocus() => m_focused;

    // A player's ping at a world position; it shows for a few seconds.
    public void OnPing(string playerName, Vector3 position) =>
        m_worldTexts.Add(new WorldTextInstance { m_name = playerName, m_position = position, m_ping = true, m_time = Time.time });

    public void GetPingWorldTexts(List<WorldTextInstance> pings)
    {
        foreach (WorldTextInstance text in m_worldTexts)
            if (text.m_ping) pings.Add(text);
    }
}

// The developer console: F5 shows and hides it.
public partial class Console : MonoBehaviour
{
    public static Console instance;
    bool m_visible;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The text input dialog (a portal's or sign's name): shown on request, the typed text goes to the receiver.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    TextReceiver m_queuedSign;
    int m_charLimit;
    bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // The user confirms what was typed (Enter).
    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        m_visible = false;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        sign?.SetText(text);
    }
}
