// Stand-in for Unity (UnityEngine, UnityEngine.UIElements), which no registry serves: only what the mod
// calls. Input and Time are set by whoever plays the game's part, a frame at a time; VisualElement keeps
// its style, classes and picking mode and hands an event sent to it to the callbacks for its type.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's names and values for the keys that players bind.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<int> s_mouseDown = new HashSet<int>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_mouseDown.Contains(button);

        // The game's part: keys go down in this frame and stay held until released.
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys) { s_held.Add(key); s_down.Add(key); }
        }

        public static void Release(params KeyCode[] keys)
        {
            foreach (var key in keys) s_held.Remove(key);
        }

        public static void PressMouse(int button) => s_mouseDown.Add(button);

        // Ends the frame: what went down in it is only held from now on.
        public static void NextFrame()
        {
            Time.frameCount++;
            s_down.Clear();
            s_mouseDown.Clear();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unity advances this itself each frame; here it moves only when Input.NextFrame runs.
        /// </summary>
        public static int frameCount { get; internal set; }
    }

    public struct Color
    {
        public float r, g, b;
        /// <summary>
        /// Unity's Color also has alpha, which its three-argument constructor sets to 1; this stub
        /// keeps none.
        /// </summary>
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
    }
}

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown }
    public enum MouseButton { LeftMouse, RightMouse }

    public abstract class MouseEventBase
    {
        public int button { get; set; }
    }
    public sealed class MouseUpEvent : MouseEventBase { }
    public sealed class MouseDownEvent : MouseEventBase { }

    public struct StyleLength
    {
        public float value;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color v) { value = v; }
    }

    public interface IStyle
    {
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
    }

    public class VisualElement
    {
        private readonly HashSet<string> m_classes = new HashSet<string>();
        private readonly List<KeyValuePair<Type, Action<object>>> m_callbacks =
            new List<KeyValuePair<Type, Action<object>>>();

        public IStyle style { get; } = new Style();
        public PickingMode pickingMode { get; set; }

        public void AddToClassList(string className) => m_classes.Add(className);
        public bool ClassListContains(string className) => m_classes.Contains(className);

        /// <summary>
        /// The trickle-down argument is ignored in this stub, while Unity can run a callback in the
        /// trickle-down phase.
        /// </summary>
        public void RegisterCallback<TEvent>(Action<TEvent> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        {
            m_callbacks.Add(new KeyValuePair<Type, Action<object>>(typeof(TEvent), e => callback((TEvent)e)));
        }

        public void SendEvent(object evt)
        {
            // Unlike Unity, which dispatches the event through its event system along the
            // element's parents, this stub at once calls only this element's callbacks registered
            // for the event's exact runtime type.
            foreach (var cb in m_callbacks.ToArray())
                if (cb.Key == evt.GetType()) cb.Value(evt);
        }

        private sealed class Style : IStyle
        {
            public StyleLength paddingLeft { get; set; }
            public StyleLength paddingRight { get; set; }
            public StyleLength paddingTop { get; set; }
            public StyleLength paddingBottom { get; set; }
            public StyleLength marginLeft { get; set; }
            public StyleFloat flexGrow { get; set; }
            public StyleFloat flexShrink { get; set; }
            public StyleFloat opacity { get; set; }
            public StyleFloat borderTopWidth { get; set; }
            public StyleFloat borderBottomWidth { get; set; }
            public StyleFloat borderLeftWidth { get; set; }
            public StyleFloat borderRightWidth { get; set; }
            public StyleColor borderTopColor { get; set; }
            public StyleColor borderBottomColor { get; set; }
            public StyleColor borderLeftColor { get; set; }
            public StyleColor borderRightColor { get; set; }
        }
    }
}
