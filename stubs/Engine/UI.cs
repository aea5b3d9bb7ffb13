// Stand-in for the engine's UI: Canvas, CanvasGroup, RectTransformUtility (UnityEngine), Graphic, Image,
// Text, Button, RectMask2D, LayoutRebuilder (UnityEngine.UI), UnityEvent, UnityAction (UnityEngine.Events),
// TMP_Text, TextMeshProUGUI (TMPro).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // The topmost canvas covers the screen (see RectTransform).
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // The screen point's ray (straight into the screen without a camera) meets the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 origin = cam == null ? new Vector3(screenPoint.x, screenPoint.y, -100f) : cam.transform.position;
            Vector3 dir = cam == null ? Vector3.forward : cam.ScreenDirection(screenPoint);
            Vector3 normal = rect.rotation * Vector3.forward;
            float along = Vector3.Dot(normal, dir);
            if (Mathf.Abs(along) < 1e-6f) return false;
            float t = Vector3.Dot(normal, rect.position - origin) / along;
            if (t < 0f) return false;
            localPoint = rect.InverseTransformPoint(origin + dir * t);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    // Runtime listeners only.
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;

        // Half the font size per visible character of the longest line.
        public float preferredWidth
        {
            get
            {
                string shown = supportRichText ? Regex.Replace(text ?? "", "<[^<>]*>", "") : text ?? "";
                int longest = 0;
                foreach (string line in shown.Split('\n')) longest = Math.Max(longest, line.Length);
                // The font is never consulted, whereas Unity measures the actual glyph widths.
                return longest * fontSize * 0.5f;
            }
        }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// Nothing here turns pointer input into a click, so onClick only runs when a caller
        /// invokes it. A Unity Button invokes it when clicked.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class RectMask2D : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        // Sizes here come only from anchors and sizeDelta; there are no layout groups to run.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
