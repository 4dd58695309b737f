// Stand-in for Unity: what the engine does around Input and OnGUI each frame, and what the host (the
// player program, the tests) uses to act as the user and to read the screen:
//  - UserInput queues the user's commands (key, hold, release, look, mouse, down, up, click, type);
//    each frame takes from the queue what one frame can hold (a key pressed and released again waits
//    for the next frame) and turns it into Input's state and into GUI events.
//  - Each frame, OnGUI runs once per event: a Layout event before each input event and before the
//    Repaint, scripts ordered by GUI.depth (higher depth drawn first, input given to the front first).
//  - GuiRecord holds what the controls drew in the last Repaint, for the `screen` command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.StandIn
{
    public static partial class PlayerLoop
    {
        static partial void InputBeginFrame() => GuiState.BeginFrame();
        static partial void GuiFrame(List<MonoBehaviour> guiBehaviours) => GuiState.RunFrame(guiBehaviours);
        static partial void ResetInput() => GuiState.ResetAll();
    }

    /// <summary>The user's input, as the player's commands give it. Everything is queued and happens in the coming frames.</summary>
    public static class UserInput
    {
        internal enum Kind { Press, Hold, Release, Look, Move, Down, Up, Click, Type, Scroll }

        internal sealed class Request
        {
            internal Kind kind;
            internal KeyCode key;
            internal Vector2 v;
            internal string text;
        }

        internal static readonly List<Request> s_Pending = new List<Request>();

        /// <summary>`key K`: K goes down in the next frame and up in the frame after.</summary>
        public static void PressKey(KeyCode key) => Add(Kind.Press, key);
        /// <summary>`hold K`: K goes down and stays down.</summary>
        public static void HoldKey(KeyCode key) => Add(Kind.Hold, key);
        /// <summary>`release K`: K goes up.</summary>
        public static void ReleaseKey(KeyCode key) => Add(Kind.Release, key);
        /// <summary>`look DX DY`: the Mouse X / Mouse Y axes of the next frame.</summary>
        public static void Look(float dx, float dy) => s_Pending.Add(new Request { kind = Kind.Look, v = new Vector2(dx, dy) });
        /// <summary>`mouse X Y`: moves the mouse to a screen point, top-left origin as GUI counts (a drag if a button is down).</summary>
        public static void MoveMouse(float x, float y) => s_Pending.Add(new Request { kind = Kind.Move, v = new Vector2(x, y) });
        /// <summary>`down B`: mouse button B (0 left, 1 right, 2 middle …) goes down at the mouse position.</summary>
        public static void MouseDown(int button) => Add(Kind.Down, KeyCode.Mouse0 + Mathf.Clamp(button, 0, 6));
        /// <summary>`up B`: mouse button B goes up at the mouse position.</summary>
        public static void MouseUp(int button) => Add(Kind.Up, KeyCode.Mouse0 + Mathf.Clamp(button, 0, 6));
        /// <summary>Turns the mouse wheel (positive is down, towards the user).</summary>
        public static void Scroll(float notches) => s_Pending.Add(new Request { kind = Kind.Scroll, v = new Vector2(0f, notches) });
        /// <summary>`click TEXT`: a left click on the first enabled control whose text contains TEXT (buttons before
        /// labels, an exact match before a partial one). The mouse moves to the control's centre.</summary>
        public static void Click(string text) => s_Pending.Add(new Request { kind = Kind.Click, text = text ?? "" });
        /// <summary>`type TEXT`: the characters go to the focused text field, or the first one drawn.</summary>
        public static void Type(string text) => s_Pending.Add(new Request { kind = Kind.Type, text = text ?? "" });

        static void Add(Kind kind, KeyCode key) => s_Pending.Add(new Request { kind = kind, key = key });

        /// <summary>Requests still waiting for a frame.</summary>
        public static int Pending => s_Pending.Count;
        /// <summary>The mouse on screen, top-left origin.</summary>
        public static Vector2 MousePosition => Input.s_MouseTopLeft;

        /// <summary>The text of the last click request that has been carried out.</summary>
        public static string LastClickText { get; internal set; }
        /// <summary>Whether that click found a control: one drawn in the last frame with the text, or one that took it by its text.</summary>
        public static bool LastClickFound { get; internal set; }
        /// <summary>The control of the last frame the click aimed at, if any.</summary>
        public static GuiRecord LastClickTarget { get; internal set; }

        /// <summary>Reads a KeyCode by Unity's name ("Space", "Escape", "Alpha1", "LeftShift", "Mouse0"; case does not matter).</summary>
        public static bool TryParseKey(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (Enum.TryParse(name.Trim(), true, out key) && Enum.IsDefined(typeof(KeyCode), key)) return true;
            try { key = KeyNames.Parse(name); return true; }
            catch (ArgumentException) { key = KeyCode.None; return false; }
        }
    }

    /// <summary>One control drawn in a Repaint: what the `screen` command shows.</summary>
    public sealed class GuiRecord
    {
        internal static List<GuiRecord> s_Last = new List<GuiRecord>();

        /// <summary>Label, Box, Button, Toggle, TextField, Slider or Texture.</summary>
        public string Kind { get; internal set; }
        /// <summary>The text as given (rich-text tags included); a texture's name for Texture.</summary>
        public string Text { get; internal set; }
        /// <summary>The text without rich-text tags.</summary>
        public string PlainText { get; internal set; }
        /// <summary>A toggle's on/off, a slider's value.</summary>
        public string Value { get; internal set; }
        /// <summary>On screen (pixels, top-left origin), after GUI.matrix, groups, areas and scroll views.</summary>
        public Rect Rect { get; internal set; }
        /// <summary>GUI.enabled when it was drawn: a disabled control never takes a click.</summary>
        public bool Enabled { get; internal set; }
        /// <summary>Outside the screen or scrolled out of its scroll view / group.</summary>
        public bool Clipped { get; internal set; }
        /// <summary>The type name of the script that drew it.</summary>
        public string Owner { get; internal set; }
        public bool Interactive => Kind == "Button" || Kind == "Toggle" || Kind == "TextField" || Kind == "Slider";

        internal MonoBehaviour OwnerBehaviour;
        internal int Occurrence;

        /// <summary>The controls drawn in the last frame, in draw order.</summary>
        public static IReadOnlyList<GuiRecord> LastFrame => s_Last;

        /// <summary>One line per control. Unless <paramref name="all"/>, controls with no text are left out except interactive ones and textures.</summary>
        public static string Describe(bool all = false)
        {
            var sb = new StringBuilder();
            foreach (var r in s_Last)
            {
                if (!all && !r.Interactive && r.Kind != "Texture" && string.IsNullOrWhiteSpace(r.PlainText)) continue;
                sb.Append(r).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Whether any control of the last frame shows the text (case ignored, rich-text tags ignored).</summary>
        public static bool Shows(string text) => s_Last.Any(r => r.PlainText.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>The control a `click TEXT` aims at: enabled, text contains TEXT; interactive first, then an exact match, then unclipped, then draw order.</summary>
        public static GuiRecord Find(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string t = text.Trim();
            GuiRecord best = null;
            int bestScore = -1;
            foreach (var r in s_Last)
            {
                if (!r.Enabled || r.PlainText.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int score = (r.Interactive ? 4 : 0) + (string.Equals(r.PlainText.Trim(), t, StringComparison.OrdinalIgnoreCase) ? 2 : 0) + (r.Clipped ? 0 : 1);
                if (score > bestScore) { best = r; bestScore = score; }
            }
            return best;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(Kind);
            if (!string.IsNullOrEmpty(PlainText)) sb.Append(" \"").Append(PlainText.Replace("\r", "").Replace("\n", " | ")).Append('"');
            if (Value != null) sb.Append(" = ").Append(Value);
            sb.Append(FormattableString.Invariant($" [{Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0}]"));
            if (!Enabled) sb.Append(" (disabled)");
            if (Clipped) sb.Append(" (clipped)");
            return sb.ToString();
        }
    }

    /// <summary>The IMGUI state of the frame and of the OnGUI call being run.</summary>
    internal static class GuiState
    {
        sealed class Queued
        {
            internal EventType type;
            internal int button, clickCount;
            internal KeyCode key;
            internal char character;
            internal Vector2 screen, delta;
            internal ClickRequest click;
            internal bool typed;
        }

        internal sealed class ClickRequest
        {
            internal string text;
            internal GuiRecord target;
            internal bool claimed;
            internal int seen;
        }

        struct ControlKey : IEquatable<ControlKey>
        {
            internal object owner;
            internal int id;
            public bool Equals(ControlKey o) => ReferenceEquals(owner, o.owner) && id == o.id;
            public override bool Equals(object o) => o is ControlKey k && Equals(k);
            public override int GetHashCode() => (owner == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(owner)) * 31 + id;
        }

        static readonly Rect s_Infinite = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static readonly List<Queued> s_Events = new List<Queued>();
        static readonly List<(KeyCode key, bool guiEvent)> s_ReleaseNext = new List<(KeyCode, bool)>();
        static readonly Dictionary<object, int> s_Depth = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<object, LayoutCache> s_Layouts = new Dictionary<object, LayoutCache>(ReferenceEqualityComparer.Instance);
        static readonly Stack<(Vector2 offset, Rect clip)> s_Clips = new Stack<(Vector2, Rect)>();
        static HashSet<ControlKey> s_TextFieldsLast = new HashSet<ControlKey>();
        static HashSet<ControlKey> s_TextFieldsNow;
        static List<GuiRecord> s_Records;
        static readonly Dictionary<(object, string, string), int> s_Occurrences = new Dictionary<(object, string, string), int>();
        static float s_LastDownTime = -10f;
        static Vector2 s_LastDownPos;
        static int s_LastDownButton = -1;

        internal static MonoBehaviour Owner;
        internal static LayoutCache Layout;
        static int s_Id;
        static Vector2 s_Offset;
        static Rect s_Clip = s_Infinite;
        static ControlKey s_Hot, s_Keyboard;
        static ClickRequest s_Click;
        internal static bool HotByText;

        // ---------------- frame ----------------

        internal static void BeginFrame()
        {
            Input.s_Down.Clear();
            Input.s_Up.Clear();
            Input.s_Look = Vector2.zero;
            Input.s_Scroll = Vector2.zero;
            s_Events.Clear();

            var touched = new HashSet<KeyCode>();
            foreach (var (key, guiEvent) in s_ReleaseNext)
                if (Input.s_Held.Contains(key)) { KeyUp(key, guiEvent); touched.Add(key); }
            s_ReleaseNext.Clear();

            bool clicked = false, typed = false;
            while (UserInput.s_Pending.Count > 0 && Take(UserInput.s_Pending[0], touched, ref clicked, ref typed))
                UserInput.s_Pending.RemoveAt(0);
        }

        /// <summary>Carries out one request in this frame, or says it must wait for the next one.</summary>
        static bool Take(UserInput.Request r, HashSet<KeyCode> touched, ref bool clicked, ref bool typed)
        {
            switch (r.kind)
            {
                case UserInput.Kind.Press:
                    if (!touched.Add(r.key)) return false;
                    if (!Input.s_Held.Contains(r.key)) KeyDown(r.key, true);
                    s_ReleaseNext.Add((r.key, true));
                    return true;
                case UserInput.Kind.Hold:
                case UserInput.Kind.Down:
                    if (!touched.Add(r.key)) return false;
                    if (!Input.s_Held.Contains(r.key)) KeyDown(r.key, true);
                    return true;
                case UserInput.Kind.Release:
                case UserInput.Kind.Up:
                    if (!touched.Add(r.key)) return false;
                    if (Input.s_Held.Contains(r.key)) KeyUp(r.key, true);
                    return true;
                case UserInput.Kind.Look:
                    Input.s_Look += r.v;
                    return true;
                case UserInput.Kind.Move:
                {
                    Vector2 old = Input.s_MouseTopLeft;
                    Input.s_MouseTopLeft = r.v;
                    int held = HeldButton();
                    if (held >= 0) Queue(new Queued { type = EventType.MouseDrag, button = held, delta = r.v - old });
                    return true;
                }
                case UserInput.Kind.Scroll:
                    Input.s_Scroll += r.v;
                    Queue(new Queued { type = EventType.ScrollWheel, delta = r.v });
                    return true;
                case UserInput.Kind.Click:
                {
                    if (clicked || touched.Contains(KeyCode.Mouse0)) return false;
                    clicked = true;
                    touched.Add(KeyCode.Mouse0);
                    var req = new ClickRequest { text = r.text.Trim(), target = GuiRecord.Find(r.text) };
                    if (req.target != null) Input.s_MouseTopLeft = req.target.Rect.center;
                    UserInput.LastClickText = r.text;
                    UserInput.LastClickTarget = req.target;
                    UserInput.LastClickFound = req.target != null;
                    if (req.target == null) return true; // no control, no press
                    if (!Input.s_Held.Contains(KeyCode.Mouse0)) KeyDown(KeyCode.Mouse0, false);
                    s_ReleaseNext.Add((KeyCode.Mouse0, false));
                    Queue(new Queued { type = EventType.MouseDown, button = 0, clickCount = 1, click = req });
                    Queue(new Queued { type = EventType.MouseUp, button = 0, clickCount = 1, click = req });
                    return true;
                }
                case UserInput.Kind.Type:
                    if (typed) return false;
                    typed = true;
                    foreach (char ch in r.text) Queue(new Queued { type = EventType.KeyDown, character = ch, typed = true });
                    return true;
            }
            return true;
        }

        static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        static int HeldButton()
        {
            for (int b = 0; b <= 6; b++) if (Input.s_Held.Contains(KeyCode.Mouse0 + b)) return b;
            return -1;
        }

        static void KeyDown(KeyCode k, bool guiEvent)
        {
            Input.s_Held.Add(k);
            Input.s_Down.Add(k);
            if (!guiEvent) return;
            if (IsMouse(k))
            {
                int b = k - KeyCode.Mouse0;
                Vector2 p = Input.s_MouseTopLeft;
                bool twice = b == s_LastDownButton && Time.unscaledTime - s_LastDownTime <= 0.4f && (p - s_LastDownPos).magnitude < 6f;
                s_LastDownButton = b; s_LastDownTime = Time.unscaledTime; s_LastDownPos = p;
                Queue(new Queued { type = EventType.MouseDown, button = b, clickCount = twice ? 2 : 1 });
            }
            else Queue(new Queued { type = EventType.KeyDown, key = k });
        }

        static void KeyUp(KeyCode k, bool guiEvent)
        {
            Input.s_Held.Remove(k);
            Input.s_Up.Add(k);
            if (!guiEvent) return;
            if (IsMouse(k)) Queue(new Queued { type = EventType.MouseUp, button = k - KeyCode.Mouse0, clickCount = 1 });
            else Queue(new Queued { type = EventType.KeyUp, key = k });
        }

        static void Queue(Queued q)
        {
            q.screen = Input.s_MouseTopLeft;
            s_Events.Add(q);
        }

        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            foreach (var k in s_Depth.Keys.Where(k => ((Object)k).m_Destroyed).ToList()) s_Depth.Remove(k);
            foreach (var k in s_Layouts.Keys.Where(k => ((Object)k).m_Destroyed).ToList()) s_Layouts.Remove(k);

            var drawOrder = behaviours.Select((mb, i) => (mb, i)).OrderByDescending(p => s_Depth.TryGetValue(p.mb, out int d) ? d : 0)
                .ThenBy(p => p.i).Select(p => p.mb).ToList();
            var inputOrder = Enumerable.Reverse(drawOrder).ToList();

            // Keyboard focus lasts while its text field is still drawn.
            if (s_Keyboard.owner != null && !s_TextFieldsLast.Contains(s_Keyboard)) s_Keyboard = default;

            try
            {
                foreach (var q in s_Events)
                {
                    RunPass(drawOrder, new Event { type = EventType.Layout, m_ScreenMouse = q.screen, m_OnScreen = true }, true);
                    var e = new Event
                    {
                        type = q.type, button = q.button, clickCount = q.clickCount, keyCode = q.key, character = q.character,
                        m_ScreenMouse = q.screen, m_OnScreen = true, m_ByText = q.click != null, m_Typed = q.typed,
                    };
                    e.delta = q.delta;
                    s_Click = q.type == EventType.MouseDown ? q.click : null;
                    RunPass(inputOrder, e, false);
                    if (s_Click != null && s_Click.claimed) UserInput.LastClickFound = true;
                    s_Click = null;
                    if (q.type == EventType.MouseUp) ReleaseHot();
                }

                Vector2 mouse = Input.s_MouseTopLeft;
                RunPass(drawOrder, new Event { type = EventType.Layout, m_ScreenMouse = mouse, m_OnScreen = true }, true);
                s_Records = new List<GuiRecord>();
                s_TextFieldsNow = new HashSet<ControlKey>();
                s_Occurrences.Clear();
                RunPass(drawOrder, new Event { type = EventType.Repaint, m_ScreenMouse = mouse, m_OnScreen = true }, false);
                GuiRecord.s_Last = s_Records;
                s_TextFieldsLast = s_TextFieldsNow;
            }
            finally
            {
                s_Records = null;
                s_TextFieldsNow = null;
                s_Click = null;
                s_Events.Clear();
                Event.current = null;
            }
        }

        static void RunPass(List<MonoBehaviour> order, Event e, bool layout)
        {
            foreach (var mb in order)
            {
                if (mb == null || !mb.isActiveAndEnabled) continue;
                if (layout && !mb.useGUILayout) continue;
                BeginCall(mb, e, layout);
                try { PlayerLoop.SendMessage(mb, "OnGUI"); }
                finally { EndCall(); }
            }
        }

        static void BeginCall(MonoBehaviour mb, Event e, bool layout)
        {
            Owner = mb;
            s_Id = 0;
            Event.current = e;
            GUI.ResetForCall();
            s_Offset = Vector2.zero;
            s_Clip = s_Infinite;
            s_Clips.Clear();
            if (!s_Layouts.TryGetValue(mb, out var cache)) s_Layouts[mb] = cache = new LayoutCache();
            Layout = cache;
            cache.Begin(layout);
            if (s_Click != null) s_Click.seen = 0;
        }

        static void EndCall()
        {
            try { Layout?.End(); }
            catch (Exception ex) { PlayerLoop.Report(ex); }
            Layout = null;
            Owner = null;
            s_Clips.Clear();
            s_Offset = Vector2.zero;
            s_Clip = s_Infinite;
        }

        internal static void ResetAll()
        {
            UserInput.s_Pending.Clear();
            UserInput.LastClickText = null;
            UserInput.LastClickFound = false;
            UserInput.LastClickTarget = null;
            s_Events.Clear();
            s_ReleaseNext.Clear();
            s_Depth.Clear();
            s_Layouts.Clear();
            s_TextFieldsLast = new HashSet<ControlKey>();
            GuiRecord.s_Last = new List<GuiRecord>();
            s_Hot = default; s_Keyboard = default; HotByText = false;
            s_LastDownTime = -10f; s_LastDownButton = -1;
            Event.current = null;
            GUI.ResetAll();
            Screen.ResetState();
            Input.ResetState();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            QualitySettings.vSyncCount = 1;
        }

        // ---------------- depth ----------------

        internal static int GetDepth() => Owner != null && s_Depth.TryGetValue(Owner, out int d) ? d : 0;
        internal static void SetDepth(int depth) { if (Owner != null) s_Depth[Owner] = depth; }

        // ---------------- coordinates ----------------

        static Vector2 MatrixPoint(Vector2 p)
        {
            var m = GUI.matrix;
            return new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);
        }

        static Vector2 InverseMatrix(Vector2 s, bool point)
        {
            var m = GUI.matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            float x = point ? s.x - m.m03 : s.x, y = point ? s.y - m.m13 : s.y;
            if (Math.Abs(det) < 1e-9f) return new Vector2(x, y);
            return new Vector2((m.m11 * x - m.m01 * y) / det, (-m.m10 * x + m.m00 * y) / det);
        }

        /// <summary>A screen point in the coordinates the current OnGUI code sees (inverse of GUI.matrix, minus groups and scrolling).</summary>
        internal static Vector2 ScreenToGui(Vector2 screen) => InverseMatrix(screen, true) - s_Offset;
        internal static Vector2 ScreenToGuiVector(Vector2 screen) => InverseMatrix(screen, false);

        /// <summary>The mouse of the current event, in the current GUI coordinates.</summary>
        internal static Vector2 LocalMouse => Event.current != null ? Event.current.mousePosition : ScreenToGui(Input.s_MouseTopLeft);

        /// <summary>Whether the mouse of the current event is on the rect and inside the visible part of the current group.</summary>
        internal static bool MouseHits(Rect r)
        {
            Vector2 p = LocalMouse;
            return r.Contains(p) && s_Clip.Contains(p + s_Offset);
        }

        static Rect ToScreen(Rect r)
        {
            Vector2 o = s_Offset;
            Vector2 a = MatrixPoint(new Vector2(r.xMin + o.x, r.yMin + o.y)), b = MatrixPoint(new Vector2(r.xMax + o.x, r.yMin + o.y));
            Vector2 c = MatrixPoint(new Vector2(r.xMin + o.x, r.yMax + o.y)), d = MatrixPoint(new Vector2(r.xMax + o.x, r.yMax + o.y));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        internal static void PushClip(Rect position, Vector2 inner)
        {
            s_Clips.Push((s_Offset, s_Clip));
            var abs = new Rect(position.x + s_Offset.x, position.y + s_Offset.y, position.width, position.height);
            float x0 = Math.Max(abs.xMin, s_Clip.xMin), y0 = Math.Max(abs.yMin, s_Clip.yMin);
            float x1 = Math.Min(abs.xMax, s_Clip.xMax), y1 = Math.Min(abs.yMax, s_Clip.yMax);
            s_Clip = new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
            s_Offset = abs.position + inner;
        }

        internal static void PopClip()
        {
            if (s_Clips.Count == 0) return;
            (s_Offset, s_Clip) = s_Clips.Pop();
        }

        // ---------------- controls ----------------

        internal static int NextControlId() => ++s_Id;

        static ControlKey Key(int id) => new ControlKey { owner = Owner, id = id };

        internal static bool IsHot(int id) => Owner != null && s_Hot.Equals(Key(id));
        internal static void ReleaseHot() { s_Hot = default; HotByText = false; }

        /// <summary>On a mouse down: whether this control takes it (an enabled control under the mouse, or the one a click request names).</summary>
        internal static bool Presses(int id, string kind, string text, Rect r)
        {
            bool byText = ClaimsClick(kind, text);
            if (!GUI.enabled || Owner == null) return false;
            if (!byText && !MouseHits(r)) return false;
            s_Hot = Key(id);
            HotByText = byText;
            return true;
        }

        static bool ClaimsClick(string kind, string text)
        {
            var e = Event.current;
            var c = s_Click;
            if (c == null || e == null || !e.m_ByText || e.type != EventType.MouseDown || c.claimed || kind == "Slider") return false;
            string plain = GuiText.StripTags(text ?? "");
            if (c.target != null)
            {
                var t = c.target;
                if (!ReferenceEquals(t.OwnerBehaviour, Owner) || t.Kind != kind || t.PlainText != plain) return false;
                if (c.seen++ != t.Occurrence) return false;
            }
            else if (plain.Trim().Length == 0 || plain.IndexOf(c.text, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (!GUI.enabled) return false;
            c.claimed = true;
            return true;
        }

        internal static void Focus(int id) => s_Keyboard = Key(id);

        /// <summary>On a key down: whether this text field gets it (it has the focus, or nothing has and the key was typed).</summary>
        internal static bool TakesKeys(int id)
        {
            if (Owner == null) return false;
            if (s_Keyboard.Equals(Key(id))) return true;
            if (s_Keyboard.owner == null && Event.current != null && Event.current.m_Typed) { s_Keyboard = Key(id); return true; }
            return false;
        }

        internal static void SeenTextField(int id) { if (Owner != null) s_TextFieldsNow?.Add(Key(id)); }

        /// <summary>Records a control drawn in the Repaint event.</summary>
        internal static void Record(string kind, Rect r, string text, string value)
        {
            if (s_Records == null || Owner == null) return;
            Rect screen = ToScreen(r);
            var abs = new Rect(r.x + s_Offset.x, r.y + s_Offset.y, r.width, r.height);
            bool clipped = !abs.Overlaps(s_Clip) && !(r.width == 0f || r.height == 0f)
                || !screen.Overlaps(new Rect(0f, 0f, Screen.width, Screen.height));
            string plain = GuiText.StripTags(text ?? "");
            var key = ((object)Owner, kind, plain);
            s_Occurrences.TryGetValue(key, out int n);
            s_Occurrences[key] = n + 1;
            s_Records.Add(new GuiRecord
            {
                Kind = kind, Text = text ?? "", PlainText = plain, Value = value, Rect = screen, Enabled = GUI.enabled, Clipped = clipped,
                Owner = Owner.GetType().Name, OwnerBehaviour = Owner, Occurrence = n,
            });
        }
    }
}
