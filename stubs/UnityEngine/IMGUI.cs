// Stand-in for Unity's immediate-mode GUI (plain, not Unity's code). Each pass records what it
// draws, a line a row, so the host can print the window; input arrives through Event.current.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Controls here paint nothing: each adds a line of text to the pass's list, and a click
    /// reaches a control by its label and its count among controls with that label, unlike Unity,
    /// which tests the mouse position against each control's rectangle.
    /// </summary>
    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        /// <summary>A click's target: the n-th clickable control with this label, and the value
        /// a slider takes (NaN for a click).</summary>
        public string label;
        public int n = 1;
        public float value = float.NaN;

        public void Use() { type = EventType.Used; }

        public static Event Key(KeyCode key) => new Event { type = EventType.KeyDown, keyCode = key };
        public static Event Char(char c) => new Event { type = EventType.KeyDown, character = c };
        public static Event Click(string label, int n) => new Event { type = EventType.MouseDown, label = label, n = n };
        public static Event Slide(float value) => new Event { type = EventType.MouseDown, label = "slider", value = value };
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize = 13;
        public bool wordWrap, richText = true;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0);
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            fontStyle = other.fontStyle; alignment = other.alignment; border = other.border;
            padding = other.padding; contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal); onHover = Copy(other.onHover);
            onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }

        private static GUIStyleState Copy(GUIStyleState s) =>
            new GUIStyleState { textColor = s.textColor, background = s.background };

        /// <summary>A style by its name in the skin; every style draws alike here.</summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public class GUISkin : Object
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(),
            textField = new GUIStyle(), toggle = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix;
        public static bool enabled = true, changed;

        internal static string s_nextName, s_focus;
        internal static int s_depth;
        internal static List<string> s_drawn = new List<string>();
        private static List<string> s_row;
        private static readonly Dictionary<string, int> s_seen = new Dictionary<string, int>();

        internal static void BeginPass()
        {
            s_drawn = new List<string>();
            s_row = null;
            s_depth = 0;
            s_seen.Clear();
            enabled = true;
            changed = false;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }
        public static void FocusControl(string name) { s_focus = name; }
        public static string GetNameOfFocusedControl() => s_focus ?? "";
        /// <summary>
        /// Empty here, so a window never moves, while Unity's DragWindow lets a mouse drag move the
        /// window.
        /// </summary>
        public static void DragWindow() { }

        /// <summary>Draws one control into the current row, or as a row of its own.</summary>
        internal static void Draw(string text)
        {
            s_nextName = null;
            if (s_row != null) s_row.Add(text);
            else s_drawn.Add(text);
        }

        internal static void BeginRow() { if (s_row == null) s_row = new List<string>(); else s_row.Add("|"); }

        internal static void EndRow(bool outer)
        {
            if (!outer || s_row == null) return;
            if (s_row.Count > 0) s_drawn.Add(string.Join("  ", s_row));
            s_row = null;
        }

        /// <summary>Whether this control is the one the current click is on; counted by label.</summary>
        internal static bool Hit(string label)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.label != label) return false;
            int n = s_seen.TryGetValue(label, out int k) ? k + 1 : 1;
            s_seen[label] = n;
            if (n != e.n || !enabled) return false;
            e.Use();
            return true;
        }

        /// <summary>Typing and Backspace go to the focused field, cut at its longest.</summary>
        internal static string Edit(string name, string text, int maxLength)
        {
            Event e = Event.current;
            if (name == null || name != s_focus || e == null || e.type != EventType.KeyDown) return text;
            if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
            else if (e.character != 0 && e.character != '\n' && text.Length < maxLength) text += e.character;
            else return text;
            e.Use();
            changed = true;
            return text;
        }

        internal static string Format(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static class GUILayout
    {
        /// <summary>
        /// The size is ignored and the option carries nothing, unlike Unity, where it fixes the
        /// control's width or height.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        /// <summary>
        /// Calls the window function once, inline, and hands back the rectangle unchanged, while
        /// Unity may return the window moved or resized by layout.
        /// </summary>
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUIStyle style)
        {
            GUI.Draw("== " + title + " ==");
            func(id);
            return rect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Draw(text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Draw(GUI.enabled ? "[" + text + "]" : "(" + text + ")");
            return GUI.Hit(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Draw((value ? "[x]" : "[ ]") + (text.Length > 0 ? " " + text : ""));
            if (!GUI.Hit(text)) return value;
            GUI.changed = true;
            return !value;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string name = GUI.s_nextName;
            // A click on a text box ("box") gives it the keyboard.
            if (GUI.Hit("box")) GUI.s_focus = name;
            // A key only adds a character at the end or removes the last one, with no caret or
            // selection, unlike Unity's field, which edits at the cursor.
            text = GUI.Edit(name, text, maxLength);
            GUI.Draw("{" + text + (name != null && name == GUI.s_focus ? "_" : "") + "}");
            return text;
        }

        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options)
        {
            Event e = Event.current;
            bool hit = e != null && !float.IsNaN(e.value) && GUI.Hit("slider");
            if (hit) { value = Mathf.Clamp(e.value, left, right); GUI.changed = true; }
            GUI.Draw("<" + GUI.Format(value) + ">");
            return value;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.s_depth++; GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(--GUI.s_depth == 0); }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position comes back as given, and vertical groups and spaces lay nothing out,
        /// where Unity scrolls and arranges controls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}
