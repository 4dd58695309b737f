// Stand-in for Unity: immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event). Nothing is
// drawn: during Repaint each control records what it would draw (kind, text, rect on screen after
// GUI.matrix, groups and scroll views) for the host's `screen` command, and during input events the
// controls react as Unity's do (a button fires on mouse up after a mouse down on it, a text field
// takes typed characters, a slider follows the mouse). The frame driver is in GuiHost.cs.
using System;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>An empty content; a fresh one each time, so a caller cannot change the shared value.</summary>
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Temp(string t) => new GUIContent(t);
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    [Serializable]
    public class GUIStyle
    {
        static GUIStyle s_None;

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        /// <summary>The style that draws nothing and has no padding or margin.</summary>
        public static GUIStyle none => s_None ??= new GUIStyle { name = "none" };

        // ---- text measuring: a plain monospace estimate from the font size ----
        float Size => fontSize > 0 ? fontSize : 13f;
        float CharWidth => Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);
        public float lineHeight => Mathf.Round(Size * 1.2f);

        string Measured(GUIContent c) => c == null ? "" : richText ? GuiText.StripTags(c.text) : (c.text ?? "");

        public Vector2 CalcSize(GUIContent content)
        {
            string t = Measured(content);
            float w = 0f, h = 0f;
            if (t.Length > 0)
            {
                string[] lines = t.Split('\n');
                int longest = 0;
                foreach (var l in lines) longest = Math.Max(longest, l.Length);
                w = longest * CharWidth;
                h = lines.Length * lineHeight;
            }
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, Mathf.Ceil(h) + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            string t = Measured(content);
            float inner = Math.Max(1f, width - padding.horizontal);
            int perLine = Math.Max(1, (int)(inner / CharWidth));
            int lines = 0;
            foreach (var l in t.Split('\n')) lines += Math.Max(1, (l.Length + perLine - 1) / perLine);
            float h = t.Length == 0 ? 0f : lines * lineHeight;
            return Mathf.Ceil(h) + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = wordWrap ? Math.Min(maxWidth, CharWidth * 4f + padding.horizontal) : maxWidth;
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    /// <summary>The styles GUI.skin hands out; the default skin's values are plausible, not Unity's own art.</summary>
    public class GUISkin : ScriptableObject
    {
        /// <summary>
        /// Only these eight styles exist in this stub; Unity's GUISkin also carries window,
        /// vertical slider, horizontal scrollbar, custom styles and skin settings, among others.
        /// </summary>
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }

        internal static GUISkin CreateDefault()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle Make(string name, int padL, int padR, int padT, int padB, int margin, TextAnchor anchor, bool wrap)
            {
                var s = new GUIStyle
                {
                    name = name, padding = new RectOffset(padL, padR, padT, padB), margin = new RectOffset(margin, margin, margin / 2, margin / 2),
                    alignment = anchor, wordWrap = wrap, richText = true,
                };
                s.normal.textColor = text; s.hover.textColor = Color.white; s.active.textColor = Color.white; s.focused.textColor = Color.white;
                s.normal.background = Texture2D.whiteTexture;
                return s;
            }
            var skin = new GUISkin { name = "Default Skin" };
            skin.box = Make("box", 4, 4, 4, 4, 4, TextAnchor.UpperCenter, true);
            skin.label = Make("label", 2, 2, 1, 2, 4, TextAnchor.UpperLeft, true);
            skin.label.normal.background = null;
            skin.button = Make("button", 6, 6, 3, 3, 4, TextAnchor.MiddleCenter, false);
            skin.toggle = Make("toggle", 16, 0, 2, 2, 4, TextAnchor.UpperLeft, false);
            skin.textField = Make("textfield", 3, 3, 2, 2, 4, TextAnchor.UpperLeft, false);
            skin.textField.clipping = TextClipping.Clip;
            skin.horizontalSlider = Make("horizontalslider", 0, 0, 0, 0, 4, TextAnchor.UpperLeft, false);
            skin.horizontalSlider.fixedHeight = 12f;
            skin.horizontalSliderThumb = Make("horizontalsliderthumb", 0, 0, 0, 0, 0, TextAnchor.UpperLeft, false);
            skin.horizontalSliderThumb.fixedWidth = 10f; skin.horizontalSliderThumb.fixedHeight = 12f;
            skin.verticalScrollbar = Make("verticalscrollbar", 0, 0, 0, 0, 2, TextAnchor.UpperLeft, false);
            skin.verticalScrollbar.fixedWidth = 15f; skin.verticalScrollbar.stretchWidth = false; skin.verticalScrollbar.stretchHeight = true;
            return skin;
        }
    }

    /// <summary>
    /// Only some of Unity's event types are declared, with Unity's numbers; others such as the
    /// drag-and-drop events, Ignore and ExecuteCommand are absent.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12, ContextClick = 16,
    }

    /// <summary>A GUI event. Its mouse position is kept on screen and read in the coordinates of the
    /// current GUI.matrix, group and scroll view, as OnGUI code sees it in Unity.</summary>
    public sealed class Event
    {
        Vector2 m_Mouse, m_Delta;
        internal Vector2 m_ScreenMouse, m_ScreenDelta;
        internal bool m_OnScreen;
        /// <summary>Set on the two events of a `click TEXT` request.</summary>
        internal bool m_ByText;
        /// <summary>Set on the key events of a `type TEXT` request.</summary>
        internal bool m_Typed;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public Vector2 mousePosition
        {
            get => m_OnScreen ? GuiState.ScreenToGui(m_ScreenMouse) : m_Mouse;
            set { m_Mouse = value; m_OnScreen = false; }
        }
        public Vector2 delta
        {
            get => m_OnScreen && type != EventType.ScrollWheel ? GuiState.ScreenToGuiVector(m_ScreenDelta) : m_Delta;
            set { m_Delta = value; m_ScreenDelta = value; }
        }

        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ContextClick;

        /// <summary>Marks the event as taken; later controls and scripts see EventType.Used. Layout and Repaint cannot be used.</summary>
        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }

        public override string ToString() => $"Event:{type} mouse:{mousePosition} button:{button} key:{keyCode}";
    }

    public static class GUI
    {
        static GUISkin s_Skin;

        /// <summary>
        /// Read-only in this stub, unlike Unity, where GUI.skin can also be assigned to swap the
        /// skin for later controls.
        /// </summary>
        public static GUISkin skin => (object)s_Skin != null ? s_Skin : s_Skin = GUISkin.CreateDefault();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Kept per script: scripts with a higher depth are drawn first (behind) and get input last.</summary>
        public static int depth { get => GuiState.GetDepth(); set => GuiState.SetDepth(value); }

        /// <summary>Called before each OnGUI call: Unity starts each one from a clean state.</summary>
        internal static void ResetForCall()
        {
            color = Color.white; contentColor = Color.white;
            enabled = true; changed = false; matrix = Matrix4x4.identity;
        }
        internal static void ResetAll() { ResetForCall(); s_Skin = null; }

        // ---- Label, Box ----
        public static void Label(Rect position, string text, GUIStyle style) => DoLabel("Label", position, GUIContent.Temp(text), style);

        /// <summary>
        /// The style argument is ignored here, since nothing is drawn and the given rect is
        /// recorded as it is; in Unity the style decides how the label or box is drawn.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => DoLabel("Box", position, GUIContent.Temp(text), style);

        internal static void DoLabel(string kind, Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
                GuiState.Record(kind, position, content?.text, null);
        }

        // ---- Button ----
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, GUIContent.Temp(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content, style);

        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which draws the button with it.
        /// </summary>
        internal static bool DoButton(Rect position, GUIContent content, GUIStyle style) => DoPress("Button", position, content?.text, null);

        /// <summary>A control that fires when pressed and released on it (or clicked by its text).</summary>
        static bool DoPress(string kind, Rect position, string text, string value)
        {
            int id = GuiState.NextControlId();
            Event e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.Presses(id, kind, text, position)) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.IsHot(id))
                    {
                        bool fired = GuiState.HotByText || GuiState.MouseHits(position);
                        GuiState.ReleaseHot();
                        e.Use();
                        if (fired) { changed = true; return true; }
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.IsHot(id)) e.Use();
                    break;
                case EventType.Repaint:
                    GuiState.Record(kind, position, text, value);
                    break;
            }
            return false;
        }

        // ---- Toggle ----
        public static bool Toggle(Rect position, bool value, string text) => DoToggle(position, value, GUIContent.Temp(text), skin.toggle);

        /// <summary>
        /// The style is passed in but never used here; Unity draws the check box and its text with
        /// it.
        /// </summary>
        internal static bool DoToggle(Rect position, bool value, GUIContent content, GUIStyle style)
            => DoPress("Toggle", position, content?.text, value ? "on" : "off") ? !value : value;

        // ---- TextField ----
        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = GuiState.NextControlId();
            Event e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.Presses(id, "TextField", text, position))
                    {
                        GuiState.ReleaseHot();
                        GuiState.Focus(id);
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (enabled && GuiState.TakesKeys(id))
                    {
                        if (e.character != '\0' && e.character != '\n' && e.character != '\t')
                        {
                            // Typed characters are only appended at the end, and Backspace only
                            // drops the last character; Unity's text field keeps a cursor and
                            // selection, inserts at the cursor and handles arrow keys, Delete and
                            // copy and paste.
                            if (maxLength < 0 || text.Length < maxLength) { text += e.character; changed = true; }
                            e.Use();
                        }
                        else if (e.keyCode == KeyCode.Backspace)
                        {
                            if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                            e.Use();
                        }
                    }
                    break;
                case EventType.Repaint:
                    GuiState.Record("TextField", position, text, null);
                    GuiState.SeenTextField(id);
                    break;
            }
            return text;
        }

        // ---- Slider ----
        internal static float DoSlider(Rect position, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            int id = GuiState.NextControlId();
            Event e = Event.current;
            if (e == null) return value;
            float thumbW = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            float FromMouse()
            {
                float span = Math.Max(1f, position.width - thumbW);
                float t = Mathf.Clamp01((GuiState.LocalMouse.x - position.x - thumbW / 2f) / span);
                return left + (right - left) * t;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.Presses(id, "Slider", null, position))
                    {
                        float v = FromMouse();
                        if (v != value) changed = true;
                        value = v;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.IsHot(id))
                    {
                        float v = FromMouse();
                        if (v != value) changed = true;
                        value = v;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GuiState.IsHot(id)) { GuiState.ReleaseHot(); e.Use(); }
                    break;
                case EventType.Repaint:
                    GuiState.Record("Slider", position, null, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                    break;
            }
            return value;
        }

        // ---- Textures ----
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Scale mode, alpha blending and image aspect are ignored in this stub, which only records
        /// the texture's name and rect; Unity uses them to fit and blend the image inside the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint && (object)image != null)
                GuiState.Record("Texture", position, image.name, null);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// The texture coordinates are ignored here and the whole texture is recorded, unlike
        /// Unity, which draws only the given part of the image.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        // ---- groups and scroll views: they move the origin and clip what is inside ----
        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            if (style != null && style != GUIStyle.none && content != null && !string.IsNullOrEmpty(content.text)) DoLabel("Box", position, content, style);
            GuiState.PushClip(position, Vector2.zero);
        }
        public static void EndGroup() => GuiState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, null, null);
        /// <summary>
        /// The always-show flags and scrollbar styles are ignored, and no scrollbars are drawn or
        /// take clicks in this stub; in Unity they add scrollbars beside the view that can be
        /// dragged.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Event e = Event.current;
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            if (e != null && e.type == EventType.ScrollWheel && GuiState.MouseHits(position))
            {
                scrollPosition.y += e.delta.y * 20f;
                scrollPosition.x += e.delta.x * 20f;
                e.Use();
            }
            // During Layout the rects are not known yet, so the position is kept as it is.
            if (e == null || e.type != EventType.Layout)
            {
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, maxX);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, maxY);
            }
            GuiState.PushClip(position, new Vector2(viewRect.x - scrollPosition.x, viewRect.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView() => GuiState.PopClip();
    }

    /// <summary>Rich text helpers for measuring and for the recorded text.</summary>
    internal static class GuiText
    {
        static readonly string[] s_Tags = { "b", "i", "color", "size", "material", "quad" };

        /// <summary>Drops Unity's rich-text tags (&lt;b&gt;, &lt;color=…&gt; …) and keeps everything else.</summary>
        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        string tag = s.Substring(i + 1, end - i - 1);
                        if (tag.StartsWith("/")) tag = tag.Substring(1);
                        int eq = tag.IndexOf('=');
                        string tname = (eq >= 0 ? tag.Substring(0, eq) : tag).Trim().ToLowerInvariant();
                        if (Array.IndexOf(s_Tags, tname) >= 0) { i = end + 1; continue; }
                    }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }
    }
}
