// Stand-in for Unity's immediate-mode GUI (UnityEngine): the current event, the GUI matrix and
// colours, and the renderer's part: every label, texture and button drawn during a Repaint is
// recorded (text, screen rect, colour) so the host can show or check what is on screen. Text is
// measured with fixed per-character metrics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        private static Event _current = new() { type = EventType.Repaint };
        private Vector2 _screenMouse;

        /// <summary>Set by the host for each event; a Repaint starts a new recording of the screen.</summary>
        public static Event current
        {
            get => _current;
            set
            {
                _current = value;
                if (value.type == EventType.Repaint) GUI.Drawn.Clear();
            }
        }

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }

        /// <summary>Set in screen pixels; read in the coordinates of the current GUI.matrix.</summary>
        public Vector2 mousePosition
        {
            get
            {
                var p = GUI.matrix.inverse.MultiplyPoint3x4(_screenMouse);
                return new Vector2(p.x, p.y);
            }
            set => _screenMouse = value;
        }

        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        /// <summary>One thing drawn: its text (null for a texture), rect in screen pixels, colour.</summary>
        public record Drawing(string Text, Rect Rect, Color Color);

        /// <summary>What the current Repaint has drawn so far, in order.</summary>
        public static readonly List<Drawing> Drawn = new();

        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static void DrawTexture(Rect r, Texture texture) => Record(null, r, color);

        public static void Label(Rect r, string text, GUIStyle style) => Record(text, r, contentColor);

        /// <summary>True for a left click inside the rect, which it uses up, as Unity's does.</summary>
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            Record(content.text, r, contentColor);
            var e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        private static void Record(string text, Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            var b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            Drawn.Add(new Drawing(text, new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)), c));
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new() { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; } = new();
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text) => this.text = text;
    }

    public sealed class GUIStyle : Il2CppSystem.Object
    {
        private static readonly Regex Tags = new("<[^<>]*>");

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        // Each character is half the font size wide (bold a little wider); a line is the size plus 4.
        private float CharWidth => (fontSize > 0 ? fontSize : 13) * (fontStyle == FontStyle.Bold ? 0.55f : 0.5f);
        private float LineHeight => (fontSize > 0 ? fontSize : 13) + 4f;

        private string[] Lines(GUIContent c) => (richText ? Tags.Replace(c.text ?? "", "") : c.text ?? "").Split('\n');

        /// <summary>The size of the text on unwrapped lines.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Length * LineHeight);
        }

        /// <summary>The height at this width, wrapping at spaces when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var lines = Lines(content);
            if (!wordWrap) return lines.Length * LineHeight;

            var perLine = Math.Max(1, (int)(width / CharWidth));
            var count = 0;
            foreach (var line in lines)
            {
                var used = 0;
                count++;
                foreach (var word in line.Split(' '))
                {
                    var need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (used > 0 && need > perLine)
                    {
                        count++;
                        used = word.Length;
                    }
                    else used = need;
                }
            }
            return count * LineHeight;
        }
    }
}
