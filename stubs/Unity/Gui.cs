// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, Event...), written from the plugin's calls,
// not Unity's code. It draws nothing: it records what each OnGUI pass drew (ImGui.LastPass) and lets a
// caller press a button, type into a text field, flip a toggle or send a key for the next pass.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum EventType { MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { background = other.normal.background };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin _skin = new GUISkin();

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get => _skin; set => _skin = value ?? new GUISkin(); }

        public static void Box(Rect position, GUIContent content) => ImGui.Add(ImGui.Kind.Box, content?.text);
        public static void Box(Rect position, string text, GUIStyle style) => ImGui.Add(ImGui.Kind.Box, text);
        public static bool Button(Rect position, GUIContent content) => ImGui.RectButton(content?.text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            ImGui.Add(ImGui.Kind.Window, text);
            ImGui.Dragged = Vector2.zero;
            func?.Invoke(id);
            return new Rect(clientRect.x + ImGui.Dragged.x, clientRect.y + ImGui.Dragged.y, clientRect.width, clientRect.height);
        }
        /// <summary>A mouse drag over the window being drawn moves it by the drag's delta.</summary>
        public static void DragWindow()
        {
            if (Event.current.type != EventType.MouseDrag) return;
            ImGui.Dragged = Event.current.delta;
            Event.current.Use();
        }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void SetNextControlName(string name) { }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) => ImGui.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Button(text);
        public static void Label(string text, params GUILayoutOption[] options) => ImGui.Add(ImGui.Kind.Label, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Add(ImGui.Kind.Label, text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => ImGui.TextField(text, maxLength);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => ImGui.Toggle(value, text);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    /// <summary>The record of OnGUI passes and the input queued for the next one. The host calls
    /// BeginPass before a frame's OnGUI calls and EndPass after; input queued by Press/PressRect/Type/
    /// Flip/SendKey/SendMouseUp applies to the next pass only and is dropped after it if nothing matched.
    /// Only controls drawn while GUI.enabled is true take input.</summary>
    public static class ImGui
    {
        public enum Kind { Window, Label, Button, TextField, Toggle, Box }

        public sealed class Entry
        {
            public Entry(Kind kind, string text, bool enabled) { Kind = kind; Text = text; Enabled = enabled; }
            public Kind Kind { get; }
            public string Text { get; }
            public bool Enabled { get; }
            public override string ToString() => $"{Kind} \"{Text}\"{(Enabled ? "" : " (disabled)")}";
        }

        // A press or flip by text: exact match if the last pass had an enabled control with exactly that
        // text, otherwise the first enabled control whose text contains it.
        sealed class ByText { public string Text; public bool Exact; }

        static List<Entry> _pass = new List<Entry>();
        static IReadOnlyList<Entry> _last = new List<Entry>();
        static readonly List<string> _pressQ = new List<string>(), _flipQ = new List<string>();
        static readonly List<int> _rectQ = new List<int>();
        static readonly Dictionary<int, string> _typeQ = new Dictionary<int, string>();
        static Event _eventQ;
        static List<ByText> _presses = new List<ByText>(), _flips = new List<ByText>();
        static List<int> _rects = new List<int>();
        static Dictionary<int, string> _types = new Dictionary<int, string>();
        static int _rectCount, _fieldCount;

        /// <summary>What the last finished pass drew, in order.</summary>
        public static IReadOnlyList<Entry> LastPass => _last;
        /// <summary>The window titles of the last pass.</summary>
        public static IReadOnlyList<string> Windows => Texts(Kind.Window);
        public static IReadOnlyList<string> Texts(Kind kind) => _last.Where(e => e.Kind == kind).Select(e => e.Text).ToList();
        public static bool Has(string textContains) => _last.Any(e => e.Text.Contains(textContains));

        public static void Press(string buttonText) => _pressQ.Add(buttonText ?? "");
        /// <summary>The order-th (0-based) GUI.Button(Rect, ...) of the next pass returns true.</summary>
        public static void PressRect(int order) => _rectQ.Add(order);
        /// <summary>The fieldIndex-th (0-based) TextField of the next pass returns text (cut to its maxLength).</summary>
        public static void Type(int fieldIndex, string text) => _typeQ[fieldIndex] = text ?? "";
        public static void Flip(string toggleLabel) => _flipQ.Add(toggleLabel ?? "");
        /// <summary>The next pass's Event.current is a KeyDown with this key (a later Send* replaces it).</summary>
        public static void SendKey(KeyCode key) => _eventQ = new Event { type = EventType.KeyDown, keyCode = key };
        public static void SendMouseUp() => _eventQ = new Event { type = EventType.MouseUp };
        /// <summary>The next pass's Event.current drags the mouse by <paramref name="delta"/> (a window that calls DragWindow moves).</summary>
        public static void SendDrag(Vector2 delta) => _eventQ = new Event { type = EventType.MouseDrag, delta = delta };
        internal static Vector2 Dragged;

        public static void BeginPass(Event e)
        {
            Event.current = _eventQ ?? e ?? new Event();
            _eventQ = null;
            _presses = Resolve(_pressQ, Kind.Button); _pressQ.Clear();
            _flips = Resolve(_flipQ, Kind.Toggle); _flipQ.Clear();
            _rects = new List<int>(_rectQ); _rectQ.Clear();
            _types = new Dictionary<int, string>(_typeQ); _typeQ.Clear();
            _rectCount = _fieldCount = 0;
            _pass = new List<Entry>();
            GUI.enabled = true;
            GUI.color = Color.white;
        }

        public static void EndPass()
        {
            _last = _pass;
            _pass = new List<Entry>();
            _presses.Clear(); _flips.Clear(); _rects.Clear(); _types.Clear();
        }

        static List<ByText> Resolve(List<string> queued, Kind kind) =>
            queued.Select(t => new ByText { Text = t, Exact = _last.Any(e => e.Kind == kind && e.Enabled && e.Text == t) }).ToList();

        static bool Take(List<ByText> wanted, string text)
        {
            if (!GUI.enabled) return false;
            int i = wanted.FindIndex(w => w.Exact ? text == w.Text : text.Contains(w.Text));
            if (i < 0) return false;
            wanted.RemoveAt(i);
            return true;
        }

        internal static void Add(Kind kind, string text) => _pass.Add(new Entry(kind, text ?? "", GUI.enabled));

        internal static bool Button(string text)
        {
            Add(Kind.Button, text);
            return Take(_presses, text ?? "");
        }

        internal static bool RectButton(string text)
        {
            Add(Kind.Button, text);
            int order = _rectCount++;
            return GUI.enabled && _rects.Remove(order);
        }

        internal static string TextField(string text, int maxLength)
        {
            int index = _fieldCount++;
            if (GUI.enabled && _types.TryGetValue(index, out string typed))
            {
                _types.Remove(index);
                text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            Add(Kind.TextField, text);
            return text ?? "";
        }

        internal static bool Toggle(bool value, string text)
        {
            Add(Kind.Toggle, text);
            return Take(_flips, text ?? "") ? !value : value;
        }
    }
}
