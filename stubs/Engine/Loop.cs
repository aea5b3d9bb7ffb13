// Stand-in for the engine's player loop, clock and input: EngineLoop (frame driver), Time, Input, KeyCode, Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Most-derived parameterless method of that name, private or public.
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        static void Call(MonoBehaviour b, string name)
        {
            try { Find(b.GetType(), name)?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Awake once per behaviour, when its object is first active.
        internal static void Awake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        // Advances one frame: clock, held keys, then Update and LateUpdate of every active, enabled behaviour.
        public static void Frame(float dt = 0.02f, params KeyCode[] held)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Input.NextFrame(held);
            MonoBehaviour[] all = GameObject.live.ToArray()
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in all)
                    if (b.isActiveAndEnabled) Call(b, step);
        }

        // Destroys every object of the previous session except those kept by DontDestroyOnLoad.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keep) Object.Destroy(go);
            Input.NextFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set in this stub, whereas Unity's Screen.width and Screen.height
        /// are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        /// <summary>
        /// Can be set in this stub, whereas Unity's Input.mousePosition is read-only and follows
        /// the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        internal static void NextFrame(params KeyCode[] held)
        {
            before = now;
            now = new HashSet<KeyCode>(held);
        }

        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    /// <summary>
    /// Members here take consecutive values from zero, not Unity's KeyCode numbers, so casting a
    /// key to or from int gives different results than in Unity.
    /// </summary>
    public enum KeyCode
    {
        None,
        Backspace, Tab, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter, KeypadPlus, KeypadMinus,
        Comma, Period, Minus, Plus, Slash, BackQuote, Tilde, CapsLock,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
