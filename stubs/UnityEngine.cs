// Stand-in for the Unity engine (UnityEngine), not the engine itself: what the plug-in calls, with IMGUI drawn as a plain text screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public int GetInstanceID()
        {
            // Unity gives each object a unique instance id. The identity hash code used here can
            // repeat between objects.
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    /// <summary>
    /// Advanced by the host's frame loop.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    /// <summary>
    /// Set by the host.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int RoundToInt(float value)
        {
            return (int)Math.Round(value);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    public struct Color
    {
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public float r;
        public float g;
        public float b;
        public float a;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x;
        public float y;
        public float width;
        public float height;
    }

    public enum KeyCode
    {
        Escape = 27,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            // Unity's copy constructor copies every property of the style. This one copies only
            // the font size and the normal text colour.
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    /// <summary>
    /// Layout options change nothing on the text screen.
    /// </summary>
    public sealed class GUILayoutOption
    {
    }

    /// <summary>
    /// Every control drawn in a pass gets a number, from 1 in drawing order, and one line in
    /// <see cref="drawn"/>. The host starts each OnGUI pass with <see cref="BeginPass"/>, naming the
    /// control clicked and the text typed in it.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static readonly List<string> drawn = new List<string>();
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static string _nextName;
        private static string _typed;
        private static int _count;
        private static int _clicked;
        private static int _focused;

        public static void BeginPass(int clickedControl, string typedText)
        {
            drawn.Clear();
            _names.Clear();
            _count = 0;
            _clicked = clickedControl;
            _typed = typedText;
        }

        public static void ClearFocus()
        {
            _focused = 0;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            drawn.Add("window " + text + " at (" + clientRect.x + ", " + clientRect.y + ") size " + clientRect.width + "x" + clientRect.height);
            func(id);
            return clientRect;
        }

        /// <summary>
        /// This does nothing here, while in Unity it lets the user drag the window by the given
        /// area. As a result, the rect that Window returns never moves in this stub.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        public static void SetNextControlName(string name)
        {
            _nextName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            string name;
            return _names.TryGetValue(_focused, out name) ? name : string.Empty;
        }

        /// <summary>
        /// Draws one control; true when this pass clicked it while enabled. A click gives a text
        /// field the focus and takes it away from any other.
        /// </summary>
        internal static bool Control(string kind, string text)
        {
            int number = ++_count;
            if (_nextName != null)
            {
                _names[number] = _nextName;
                _nextName = null;
            }
            drawn.Add(number + " " + kind + " " + text + (enabled ? string.Empty : " (disabled)"));
            if (number != _clicked)
            {
                return false;
            }
            _focused = kind == "textfield" ? number : 0;
            return enabled;
        }

        internal static string TextField(string text)
        {
            Control("textfield", text);
            return _focused == _count && _typed != null ? text + _typed : text;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// Unity returns the position as scrolled by the user's input. This stub returns it
        /// unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Control("label", text);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Control("label", text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Control("button", text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Control("toggle", (value ? "[x] " : "[ ] ") + text) ? !value : value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style is ignored here, as in the other styled overloads of this stub.
            return Toggle(value, text, options);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.TextField(text);
        }
    }
}
