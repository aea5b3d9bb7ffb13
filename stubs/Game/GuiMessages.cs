// Stand-in for the game's messages and popups: MessageHud (keeps what it shows), UnifiedPopup with
// PopupBase/YesNoPopup, Localization, and EffectList (visual effects, nothing to show here).
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Every message shown, oldest first.
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType type, string text)>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_shown.Add((type, text));
}

public delegate void PopupButtonCallback();

public partial class PopupBase
{
}

// A question with Yes and No; the user answers by pressing one of them.
public partial class YesNoPopup : PopupBase
{
    public readonly string header;
    public readonly string text;
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

// The popups on screen, the newest on top.
public static partial class UnifiedPopup
{
    static readonly Stack<PopupBase> s_popups = new Stack<PopupBase>();

    public static void Push(PopupBase popup) => s_popups.Push(popup);
    public static void Pop()
    {
        if (s_popups.Count > 0) s_popups.Pop();
    }
    public static PopupBase Peek() => s_popups.Count > 0 ? s_popups.Peek() : null;
    public static void Clear() => s_popups.Clear();
}

// Plain: texts come back as they are, `$` tokens included.
public partial class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text) => text;
    public string GetSelectedLanguage() => "English";
}

public partial class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1,
        ZDOID parentID = default)
    {
    }
}
