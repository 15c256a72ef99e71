// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, styles, events), written
// from the game's call sites. Layout rects are computed in the Layout pass and handed out again,
// in call order, to the event and Repaint passes; what Repaint draws is recorded for the screen
// listing (see StandIn.Engine).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Only six event types exist here, so code that casts an EventType to int sees other values
    /// than in Unity, whose enum also has mouse-move, key and scroll events.
    /// </summary>
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        Repaint,
        Layout,
        Used
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }

        /// <summary>Where the pointer is, in screen pixels from the top left.</summary>
        internal Vector2 ScreenPosition;

        /// <summary>The pointer in GUI space: through the inverse GUI matrix, then the current clip.</summary>
        public Vector2 mousePosition => Gui.Local(ScreenPosition);

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum FontStyle
    {
        Bold
    }

    public enum TextClipping
    {
        Clip
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleToFit
    }

    public class GUIContent
    {
        /// <summary>
        /// A new empty content is built on every read, whereas Unity's none is one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        internal string Text;

        public GUIContent(string text)
        {
            Text = text ?? "";
        }

        public GUIContent(GUIContent src)
        {
            Text = src.Text;
            tooltip = src.tooltip;
        }

        public string tooltip { internal get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        internal RectOffset Padding = new RectOffset();
        internal bool StretchWidth;

        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            // The copy shares the other style's RectOffset, so setting padding.left on one changes
            // both, while a style copied in Unity has its own padding.
            Padding = other.Padding;
            StretchWidth = other.StretchWidth;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
        }

        /// <summary>
        /// Here the game can set these style properties, but only the engine code can read them,
        /// while in Unity they are readable too.
        /// </summary>
        public int fontSize { internal get; set; }
        public bool wordWrap { internal get; set; }
        public bool richText { internal get; set; }
        public FontStyle fontStyle { internal get; set; }
        public TextAnchor alignment { internal get; set; }
        public TextClipping clipping { internal get; set; }
        public RectOffset padding { internal get => Padding; set => Padding = value ?? new RectOffset(); }

        // One plain estimate of text size: each character 0.55 of the font size wide, each line
        // 1.25 of it tall.
        float Font => fontSize > 0 ? fontSize : 13f;
        float CharWidth => Font * 0.55f;
        float LineHeight => Mathf.Round(Font * 1.25f);

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.Text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth + Padding.left + Padding.right,
                               lines.Length * LineHeight + Padding.top + Padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            // Wrapping counts characters rather than words, unlike Unity, which wraps at word
            // boundaries using glyph widths. With font 13 a character is 7.15 wide, so a 100 px
            // label with padding 2 and 2 fits 13 characters per line, and a 30-character line
            // takes 3 lines.
            int perLine = Math.Max(1, (int)((width - Padding.left - Padding.right) / CharWidth));
            int count = 0;
            foreach (string line in content.Text.Split('\n'))
                count += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return count * LineHeight + Padding.top + Padding.bottom;
        }
    }

    public class GUISkin
    {
        internal GUISkin()
        {
        }

        public GUIStyle label { get; } = new GUIStyle
        {
            wordWrap = true, StretchWidth = true, Padding = new RectOffset { left = 2, right = 2, top = 1, bottom = 1 }
        };

        public GUIStyle button { get; } = new GUIStyle
        {
            alignment = TextAnchor.MiddleCenter, StretchWidth = true, Padding = new RectOffset { left = 6, right = 6, top = 3, bottom = 3 }
        };

        public GUIStyle scrollView { get; } = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int hotControl { internal get => Gui.HotControl; set => Gui.HotControl = value; }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 turn = Matrix4x4.Multiply(Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one),
                                                Matrix4x4.TRS(pivotPoint * -1f, Quaternion.identity, Vector3.one));
            GUI.matrix = Matrix4x4.Multiply(turn, GUI.matrix);
        }
    }

    public static class GUI
    {
        /// <summary>
        /// The skin is fixed, while Unity's GUI.skin can also be assigned.
        /// </summary>
        static readonly GUISkin Skin = new GUISkin();

        public static GUISkin skin => Skin;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Identity;
        /// <summary>
        /// Only a tooltip under the pointer sets this, while in Unity the game may set GUI.tooltip
        /// too.
        /// </summary>
        public static string tooltip { get; internal set; } = "";

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text));

        public static bool Button(Rect position, GUIContent content)
        {
            return Gui.Control(position, content, "button", false);
        }

        /// <summary>
        /// The style is not used for drawing, whereas Unity draws the toggle with it.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return Toggle(position, value, new GUIContent(text), style);
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            return Gui.Control(position, content, "toggle", value) ? !value : value;
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), Skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        /// <summary>
        /// The style is not used for drawing, only for sizing when the label comes through
        /// GUILayout, whereas Unity draws the label with its font, alignment and padding.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Gui.Hover(position, content);
            Gui.Draw("label", position, content, false, contentColor);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            DrawTexture(position, image, scaleMode, true, 0f, color, 0f, 0f);
        }

        /// <summary>
        /// Scale mode, alpha blending, aspect, border width and radius are all ignored. The whole
        /// position is recorded even for ScaleToFit, where Unity fits the image inside it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend,
                                       float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            Gui.Draw(image == Texture2D.whiteTexture ? "fill" : "image", position, new GUIContent(image?.name), false, color);
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly char Kind;
        internal readonly float Value;

        internal GUILayoutOption(char kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('e', expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect) => Layout.BeginArea(screenRect);
        public static void EndArea() => Layout.EndArea();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Layout.Begin(false, options);
        public static void EndHorizontal() => Layout.End();
        public static void BeginVertical(params GUILayoutOption[] options) => Layout.Begin(true, options);
        public static void EndVertical() => Layout.End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background,
                                              params GUILayoutOption[] options)
        {
            // The scrollbar flags and styles are ignored: no scrollbars are drawn and none takes
            // room from the content, unlike Unity's scroll view.
            return Layout.BeginScroll(scrollPosition, options);
        }

        public static void EndScrollView() => Layout.End();

        public static void Space(float pixels) => Layout.Leaf(null, null, 0f, 0f, pixels, false);

        public static void FlexibleSpace() => Layout.Leaf(null, null, 0f, 0f, 0f, true);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(Layout.Leaf(content, style, options), content, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Button(Layout.Leaf(content, GUI.skin.button, options), content);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Toggle(Layout.Leaf(content, style, options), value, content, style);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GetRect(width, height, Array.Empty<GUILayoutOption>());

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return Layout.Leaf(null, null, width, height, 0f, false, options);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return Layout.Leaf(content, style, options);
        }

        public static Rect GetLastRect() => Layout.Last;
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>One thing the last Repaint showed, in screen pixels from the top left.</summary>
    public sealed class Drawn
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public string Tooltip;
        public bool On;
        public Color Color;

        public override string ToString()
        {
            if (Kind == "mesh" || Kind == "camera") return Kind + " " + Text;
            string line = Kind + " " + (Kind == "caption" ? Rect.x.ToString("0") + " " + Rect.y.ToString("0") : Rect.ToString());
            if (Kind == "fill") return line + " " + Color;
            if (!string.IsNullOrEmpty(Text)) line += " \"" + Text.Replace("\n", "\\n") + "\"";
            if (!string.IsNullOrEmpty(Tooltip)) line += " tooltip=\"" + Tooltip + "\"";
            if (Kind == "toggle") line += On ? " on" : " off";
            return line;
        }
    }

    /// <summary>The GUI's state between controls: events, hot control, clips and what Repaint drew.</summary>
    internal static class Gui
    {
        internal struct Clip
        {
            /// <summary>Where local (0, 0) lies, in the space under the GUI matrix.</summary>
            public Vector2 Origin;
            public Rect Visible;
        }

        internal static int HotControl;
        internal static int NextId;
        internal static readonly List<Clip> Clips = new List<Clip>();

        static Clip Top => Clips[Clips.Count - 1];

        /// <summary>GUI state the engine resets before each OnGUI call.</summary>
        internal static void BeginCall(int behaviourIndex)
        {
            NextId = behaviourIndex * 100000;
            GUI.matrix = Matrix4x4.Identity;
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;
            GUI.tooltip = "";
            Clips.Clear();
            Clips.Add(new Clip { Origin = Vector2.zero, Visible = new Rect(-1e6f, -1e6f, 2e6f, 2e6f) });
        }

        internal static void PushClip(Rect local, Vector2 scroll)
        {
            Clip parent = Top;
            Rect abs = new Rect(local.x + parent.Origin.x, local.y + parent.Origin.y, local.width, local.height);
            Clips.Add(new Clip
            {
                Origin = new Vector2(abs.x - scroll.x, abs.y - scroll.y),
                Visible = Rect.MinMaxRect(Math.Max(abs.xMin, parent.Visible.xMin), Math.Max(abs.yMin, parent.Visible.yMin),
                                          Math.Min(abs.xMax, parent.Visible.xMax), Math.Min(abs.yMax, parent.Visible.yMax))
            });
        }

        internal static void PopClip()
        {
            if (Clips.Count > 1) Clips.RemoveAt(Clips.Count - 1);
        }

        internal static Vector2 Local(Vector2 screen)
        {
            Vector2 gui = GUI.matrix.InverseMultiplyPoint(screen);
            return Clips.Count == 0 ? gui : gui - Top.Origin;
        }

        static bool Inside(Rect rect)
        {
            Vector2 screen = Event.current.ScreenPosition;
            return rect.Contains(Local(screen)) && Top.Visible.Contains(GUI.matrix.InverseMultiplyPoint(screen));
        }

        internal static void Hover(Rect rect, GUIContent content)
        {
            if (!string.IsNullOrEmpty(content.tooltip) && Event.current.type != EventType.Layout && Inside(rect))
                GUI.tooltip = content.tooltip;
        }

        /// <summary>A button or toggle: true when released inside after a press that it took.</summary>
        internal static bool Control(Rect rect, GUIContent content, string kind, bool on)
        {
            int id = ++NextId;
            Event e = Event.current;
            Hover(rect, content);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && Inside(rect))
                    {
                        HotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (HotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (HotControl == id)
                    {
                        HotControl = 0;
                        e.Use();
                        return GUI.enabled && Inside(rect);
                    }
                    break;
                case EventType.Repaint:
                    Draw(kind, rect, content, on, GUI.contentColor);
                    break;
            }
            return false;
        }

        internal static void Draw(string kind, Rect rect, GUIContent content, bool on, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 origin = Top.Origin;
            Rect abs = new Rect(rect.x + origin.x, rect.y + origin.y, rect.width, rect.height);
            Rect visible = Top.Visible;
            if (abs.xMax <= visible.xMin || abs.xMin >= visible.xMax || abs.yMax <= visible.yMin || abs.yMin >= visible.yMax) return;
            // The bounds of the four corners, so a turned rect still covers what it drew.
            Vector2 a = GUI.matrix.MultiplyPoint(abs.min), b = GUI.matrix.MultiplyPoint(abs.max);
            Vector2 c = GUI.matrix.MultiplyPoint(new Vector2(abs.xMin, abs.yMax)), d = GUI.matrix.MultiplyPoint(new Vector2(abs.xMax, abs.yMin));
            Engine.Shown.Add(new Drawn
            {
                Kind = kind,
                Rect = Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                       Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y))),
                Text = content.Text,
                Tooltip = content.tooltip,
                On = on,
                Color = color
            });
        }
    }
}
