// Stand-in for the Unity engine API: immediate-mode GUI. Nothing is laid out or drawn; the text of
// every label, box, button and text field is recorded per frame for the host (GUI.drawnText), and
// the host can press a button by its label (GUI.PressButton) for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static readonly List<string> DrawnText = new List<string>();
        private static string _pressedButton;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }

        /// <summary>Text drawn by OnGUI in the last frame, in drawing order.</summary>
        public static IReadOnlyList<string> drawnText => DrawnText;

        /// <summary>In the next frame's OnGUI, the first button with this label reports a click.</summary>
        public static void PressButton(string label)
        {
            _pressedButton = label;
        }

        public static void Box(Rect position, string text) => Record(text);

        public static void Box(Rect position, GUIContent content)
        {
        }

        public static void Label(Rect position, string text) => Record(text);

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) DrawnText.Add(text);
        }

        internal static bool TakePress(string label)
        {
            if (_pressedButton != label) return false;
            _pressedButton = null;
            return true;
        }

        internal static void BeginFrame()
        {
            DrawnText.Clear();
        }

        internal static void EndFrame()
        {
            _pressedButton = null;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void Label(string text) => GUI.Record(text);

        public static void Label(string text, GUIStyle style) => GUI.Record(text);

        public static bool Button(string text)
        {
            GUI.Record(text);
            return GUI.TakePress(text);
        }

        public static string TextField(string text)
        {
            GUI.Record(text);
            return text;
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>No layout is computed: the rect has the asked size at the origin.</summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
        }
    }

    public sealed class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }

        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    /// <summary>OnGUI is called once per frame, as the repaint event.</summary>
    public sealed class Event
    {
        public static Event current { get; } = new Event();

        public EventType type => EventType.Repaint;
    }

    public enum EventType
    {
        Repaint
    }
}
