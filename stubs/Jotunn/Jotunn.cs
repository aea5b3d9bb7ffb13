// Stand-in for Jotunn: the Main plugin, the NetworkCompatibility attribute and its enums, and
// GUIManager (fonts, colours, CreateText, GetSprite, the CustomGUIFront/Back canvases).
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager instance;
        static GameObject front, back;

        public static GUIManager Instance => instance ??= new GUIManager();

        // Screen-sized canvases for mod GUI, in front of and behind the game's own GUI. Made when
        // first asked for, and again after a session change destroyed them.
        public static GameObject CustomGUIFront => front != null ? front : front = MakeCanvas("CustomGUIFront", 2);
        public static GameObject CustomGUIBack => back != null ? back : back = MakeCanvas("CustomGUIBack", 1);

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifBold");
        public Font NorseBold { get; } = new Font("NorseBold");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            return go;
        }

        // The art of the game is missing here, so no sprite is found.
        public Sprite GetSprite(string spriteName) => null;

        // A Text on its own GameObject under the parent; outline has nothing to draw in the stand-in.
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }
    }
}
