// Stand-in for Unity: automatic GUI layout (GUILayout, GUILayoutUtility, GUILayoutOption). As in
// Unity, the Layout event of each OnGUI call collects what the call asks for (controls, spaces,
// horizontal and vertical groups, areas, scroll views) into a tree, the tree is sized (natural sizes
// from the styles' text, margins and padding, Width/Height/ExpandWidth options, flexible space),
// and the later events of that call get their rects back from the tree in the same order.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Leaf controls and spaces become LayoutEntry objects, groups and areas become LayoutGroup,
    /// and scroll views become LayoutScroll, which wraps a vertical group. LayoutRoot sizes each
    /// axis in two steps, width first: Calc works out each entry's minimum, natural size and
    /// stretch from the leaves upward, then Set hands out lengths downward, and a word-wrapped
    /// label measures its height against the width it was given. Along a group's flow the space
    /// past the minimums first grows each child toward its natural size, and only the rest goes to
    /// stretching children. The LayoutCache belongs to the current script through GuiState, and a
    /// cursor in each group matches later calls to the entries the Layout event made.
    /// </summary>
    public sealed class GUILayoutOption
    {
        /// <summary>
        /// Only these three options exist here; Unity's others, such as MinWidth, MaxHeight or
        /// ExpandHeight, cannot be asked for in this stub.
        /// </summary>
        internal enum Kind { Width, Height, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        // ---- Label, Box ----
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => DoLabel("Label", GUIContent.Temp(text), style, options);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => DoLabel("Box", GUIContent.Temp(text), style, options);

        static void DoLabel(string kind, GUIContent content, GUIStyle style, GUILayoutOption[] options)
            => GUI.DoLabel(kind, GUILayoutUtility.GetRect(content, style, options), content, style);

        // ---- controls ----
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => DoButton(GUIContent.Temp(text), style, options);
        static bool DoButton(GUIContent content, GUIStyle style, GUILayoutOption[] options)
            => GUI.DoButton(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => DoToggle(value, GUIContent.Temp(text), GUI.skin.toggle, options);
        static bool DoToggle(bool value, GUIContent content, GUIStyle style, GUILayoutOption[] options)
            => GUI.DoToggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => DoTextField(text, -1, style, options);
        static string DoTextField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            // A text field is one line high and measured with at least one character in it.
            var measure = GUIContent.Temp(string.IsNullOrEmpty(text) ? " " : text);
            return GUI.DoTextField(GUILayoutUtility.GetRect(measure, style, options), text, maxLength, style);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            float h = thumb != null && thumb.fixedHeight > 0f ? thumb.fixedHeight : 12f;
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, slider, options, Math.Max(h, slider != null ? slider.fixedHeight : 0f));
            return GUI.DoSlider(r, value, leftValue, rightValue, slider, thumb);
        }

        // ---- spacing ----
        public static void Space(float pixels) => GuiLayoutEngine.Space(pixels);
        public static void FlexibleSpace() => GuiLayoutEngine.Flexible();

        // ---- groups ----
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiLayoutEngine.BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiLayoutEngine.BeginGroup(false, style, options);
        public static void EndHorizontal() => GuiLayoutEngine.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GuiLayoutEngine.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiLayoutEngine.BeginGroup(true, style, options);
        public static void EndVertical() => GuiLayoutEngine.EndGroup();

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIContent.none, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
        {
            GUI.BeginGroup(screenRect, content, style);
            GuiLayoutEngine.BeginArea(screenRect, style);
        }
        public static void EndArea()
        {
            GuiLayoutEngine.EndArea();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, false, false, GUIStyle.none, GUIStyle.none, GUIStyle.none, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, GUIStyle.none, GUIStyle.none, GUIStyle.none, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, GUIStyle.none, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            var view = GuiLayoutEngine.BeginScroll(background, options);
            return GUI.BeginScrollView(view.rect, scrollPosition, new Rect(0f, 0f, view.inner.rect.width, view.inner.rect.height),
                alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }
        public static void EndScrollView()
        {
            GuiLayoutEngine.EndScroll();
            GUI.EndScrollView();
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GuiLayoutEngine.Leaf(null, GUIStyle.none, null, new Vector2(width, height), 0f);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GuiLayoutEngine.Leaf(null, GUIStyle.none, options, new Vector2(width, height), 0f);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiLayoutEngine.Leaf(content, style, options, null, 0f);
        internal static Rect GetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options, float minHeight) => GuiLayoutEngine.Leaf(content, style, options, null, minHeight);

        /// <summary>The rect of the last control or group laid out; (0,0,1,1) during the Layout event, as in Unity.</summary>
        public static Rect GetLastRect() => GuiLayoutEngine.LastRect;
    }

    // ------------------------------------------------------------------------------------------
    // The layout tree. Axis 0 is x (width), axis 1 is y (height).
    // ------------------------------------------------------------------------------------------

    internal class LayoutEntry
    {
        internal readonly float[] min = new float[2], max = new float[2], stretch = new float[2];
        internal readonly bool[] hard = new bool[2];
        internal RectOffset margin = new RectOffset();
        internal GUIStyle style = GUIStyle.none;
        internal GUILayoutOption[] options;
        internal Rect rect;

        // What a leaf measures: its content, or explicit sizes (GetRect(w, h)).
        internal GUIContent content;
        internal Vector2? size;
        internal float minHeight;
        internal int spaceAxis = -1;     // Space / FlexibleSpace: the axis of the group it is in
        internal float spacePixels;
        internal bool flexible;

        internal float MarginStart(int axis) => axis == 0 ? margin.left : margin.top;
        internal float MarginEnd(int axis) => axis == 0 ? margin.right : margin.bottom;

        internal virtual void Calc(int axis)
        {
            if (spaceAxis >= 0)
            {
                float v = axis == spaceAxis ? spacePixels : 0f;
                min[axis] = max[axis] = v;
                stretch[axis] = flexible && axis == spaceAxis ? 10000f : 0f;
                hard[axis] = !flexible;
                return;
            }
            float natural, lo;
            if (size.HasValue)
            {
                natural = lo = axis == 0 ? size.Value.x : size.Value.y;
            }
            else if (axis == 0)
            {
                style.CalcMinMaxWidth(content, out lo, out natural);
            }
            else
            {
                natural = lo = style.wordWrap ? style.CalcHeight(content, rect.width) : style.CalcSize(content).y;
                natural = lo = Math.Max(natural, minHeight);
            }
            min[axis] = lo;
            max[axis] = natural;
            stretch[axis] = (axis == 0 ? style.stretchWidth : style.stretchHeight) ? 1f : 0f;
            hard[axis] = false;
            float fixedSize = axis == 0 ? style.fixedWidth : style.fixedHeight;
            if (fixedSize > 0f) { min[axis] = max[axis] = fixedSize; stretch[axis] = 0f; hard[axis] = true; }
            ApplyOptions(axis);
        }

        internal void ApplyOptions(int axis)
        {
            if (options == null) return;
            foreach (var o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: if (axis == 0) Fix(0, o.value); break;
                    case GUILayoutOption.Kind.Height: if (axis == 1) Fix(1, o.value); break;
                    case GUILayoutOption.Kind.ExpandWidth: if (axis == 0) { stretch[0] = o.value; if (o.value > 0f) hard[0] = false; } break;
                }
            }
        }

        void Fix(int axis, float v) { min[axis] = max[axis] = v; stretch[axis] = 0f; hard[axis] = true; }

        internal virtual void Set(int axis, float pos, float length)
        {
            if (axis == 0) { rect.x = pos; rect.width = length; }
            else { rect.y = pos; rect.height = length; }
        }
    }

    internal class LayoutGroup : LayoutEntry
    {
        internal readonly bool vertical;
        internal readonly List<LayoutEntry> children = new List<LayoutEntry>();
        internal RectOffset padding = new RectOffset();
        internal Rect rootRect;
        internal int cursor;
        // Where entries that the Layout event did not see go (a call that drew more in a later event).
        internal float fallback;

        internal LayoutGroup(bool vertical) { this.vertical = vertical; }

        int Flow => vertical ? 1 : 0;
        float PadStart(int axis) => axis == 0 ? padding.left : padding.top;
        float PadEnd(int axis) => axis == 0 ? padding.right : padding.bottom;

        internal override void Calc(int axis)
        {
            foreach (var c in children) c.Calc(axis);
            float lo = 0f, hi = 0f, st = 0f;
            if (axis == Flow)
            {
                for (int i = 0; i < children.Count; i++)
                {
                    var c = children[i];
                    float gap = i == 0 ? c.MarginStart(axis) : Math.Max(children[i - 1].MarginEnd(axis), c.MarginStart(axis));
                    lo += gap + c.min[axis];
                    hi += gap + c.max[axis];
                    if (c.stretch[axis] > 0f) st = 1f;
                }
                if (children.Count > 0) { float end = children[children.Count - 1].MarginEnd(axis); lo += end; hi += end; }
            }
            else
            {
                foreach (var c in children)
                {
                    float m = c.MarginStart(axis) + c.MarginEnd(axis);
                    lo = Math.Max(lo, c.min[axis] + m);
                    hi = Math.Max(hi, c.max[axis] + m);
                    if (c.stretch[axis] > 0f) st = 1f;
                }
            }
            float pad = PadStart(axis) + PadEnd(axis);
            min[axis] = lo + pad;
            max[axis] = Math.Max(hi, lo) + pad;
            // A horizontal group fills the width of the group it is in, as in Unity.
            stretch[axis] = axis == 0 && !vertical ? 1f : st;
            hard[axis] = false;
            float fixedSize = axis == 0 ? style.fixedWidth : style.fixedHeight;
            if (fixedSize > 0f) { min[axis] = max[axis] = fixedSize; stretch[axis] = 0f; hard[axis] = true; }
            ApplyOptions(axis);
        }

        internal override void Set(int axis, float pos, float length)
        {
            base.Set(axis, pos, length);
            float start = pos + PadStart(axis);
            float inner = length - PadStart(axis) - PadEnd(axis);
            if (axis != Flow)
            {
                foreach (var c in children)
                {
                    float avail = inner - c.MarginStart(axis) - c.MarginEnd(axis);
                    float s = c.stretch[axis] > 0f && !c.hard[axis] ? Math.Max(c.min[axis], avail) : Mathf.Clamp(avail, c.min[axis], Math.Max(c.min[axis], c.max[axis]));
                    c.Set(axis, start + c.MarginStart(axis), s);
                }
                return;
            }
            int n = children.Count;
            if (n == 0) return;
            var gaps = new float[n];
            var sizes = new float[n];
            float gapSum = children[n - 1].MarginEnd(axis), minSum = 0f, capSum = 0f, stretchSum = 0f;
            for (int i = 0; i < n; i++)
            {
                var c = children[i];
                gaps[i] = i == 0 ? c.MarginStart(axis) : Math.Max(children[i - 1].MarginEnd(axis), c.MarginStart(axis));
                gapSum += gaps[i];
                sizes[i] = c.min[axis];
                minSum += c.min[axis];
                capSum += Math.Max(0f, c.max[axis] - c.min[axis]);
                if (c.stretch[axis] > 0f && !c.hard[axis]) stretchSum += c.stretch[axis];
            }
            float extra = inner - gapSum - minSum;
            if (extra > 0f && capSum > 0f)
            {
                float t = Math.Min(1f, extra / capSum);
                for (int i = 0; i < n; i++) sizes[i] += Math.Max(0f, children[i].max[axis] - children[i].min[axis]) * t;
                extra -= capSum * t;
            }
            if (extra > 0f && stretchSum > 0f)
                for (int i = 0; i < n; i++)
                    if (children[i].stretch[axis] > 0f && !children[i].hard[axis]) sizes[i] += extra * children[i].stretch[axis] / stretchSum;
            float p = start;
            for (int i = 0; i < n; i++)
            {
                p += gaps[i];
                children[i].Set(axis, p, sizes[i]);
                p += sizes[i];
            }
        }

        /// <summary>Sizes a root (the screen, or an area) to its fixed rect.</summary>
        internal void LayoutRoot()
        {
            Calc(0); Set(0, rootRect.x, rootRect.width);
            Calc(1); Set(1, rootRect.y, rootRect.height);
        }

        /// <summary>Places an entry the Layout event did not see, after the last one placed.</summary>
        internal Rect PlaceExtra(LayoutEntry e)
        {
            e.Calc(0);
            e.rect.width = e.max[0];
            e.Calc(1);
            int flow = Flow, cross = 1 - flow;
            if (cursor > 0 && cursor <= children.Count)
            {
                var last = children[cursor - 1].rect;
                fallback = Math.Max(fallback, flow == 0 ? last.xMax : last.yMax);
            }
            if (fallback == 0f) fallback = (flow == 0 ? rect.x : rect.y) + PadStart(flow);
            float crossStart = (cross == 0 ? rect.x : rect.y) + PadStart(cross);
            float crossInner = (cross == 0 ? rect.width : rect.height) - PadStart(cross) - PadEnd(cross);
            float crossSize = e.stretch[cross] > 0f ? Math.Max(e.min[cross], crossInner) : e.max[cross];
            float pos = fallback + e.MarginStart(flow);
            e.Set(flow, pos, e.max[flow]);
            e.Set(cross, crossStart + e.MarginStart(cross), crossSize);
            fallback = pos + e.max[flow] + e.MarginEnd(flow);
            return e.rect;
        }
    }

    internal sealed class LayoutScroll : LayoutEntry
    {
        internal readonly LayoutGroup inner = new LayoutGroup(true);

        internal override void Calc(int axis)
        {
            inner.Calc(axis);
            min[axis] = inner.min[axis];
            max[axis] = Math.Max(inner.max[axis], inner.min[axis]);
            stretch[axis] = 1f;
            hard[axis] = false;
            ApplyOptions(axis);
        }

        internal override void Set(int axis, float pos, float length)
        {
            base.Set(axis, pos, length);
            inner.Set(axis, 0f, Math.Max(length, inner.min[axis]));
        }
    }

    /// <summary>One script's layout: the tree its last Layout event built and where later events are in it.</summary>
    internal sealed class LayoutCache
    {
        internal readonly List<LayoutGroup> roots = new List<LayoutGroup>();
        internal readonly Stack<LayoutGroup> stack = new Stack<LayoutGroup>();
        internal int rootCursor;
        internal bool layoutPass;
        internal Rect lastRect = new Rect(0f, 0f, 1f, 1f);

        internal void Begin(bool layout)
        {
            layoutPass = layout;
            stack.Clear();
            lastRect = new Rect(0f, 0f, 1f, 1f);
            if (layout || roots.Count == 0)
            {
                roots.Clear();
                roots.Add(new LayoutGroup(true) { rootRect = new Rect(0f, 0f, Screen.width, Screen.height) });
            }
            Enter(roots[0]);
            rootCursor = 1;
        }

        internal void Enter(LayoutGroup g)
        {
            g.cursor = 0;
            g.fallback = 0f;
            stack.Push(g);
        }

        internal void End()
        {
            if (!layoutPass) return;
            foreach (var r in roots) r.LayoutRoot();
        }
    }

    /// <summary>What GUILayout asks of the current script's layout.</summary>
    internal static class GuiLayoutEngine
    {
        static readonly Rect s_Dummy = new Rect(0f, 0f, 1f, 1f);
        static LayoutCache Cache => GuiState.Layout;

        internal static Rect LastRect => Cache == null || Cache.layoutPass ? s_Dummy : Cache.lastRect;

        static LayoutGroup Current(LayoutCache c)
        {
            if (c.stack.Count == 0) c.Enter(c.roots[0]);
            return c.stack.Peek();
        }

        /// <summary>Adds an entry (Layout event) or hands back the entry the Layout event made for this call.</summary>
        static LayoutEntry Next(LayoutEntry request)
        {
            var c = Cache;
            // Outside OnGUI Unity throws an ArgumentException for any GUILayout call; this stub
            // instead sizes the entry to its natural size and places it at the origin.
            if (c == null) { request.Calc(0); request.Calc(1); request.rect = new Rect(0f, 0f, request.max[0], request.max[1]); return request; }
            var g = Current(c);
            if (c.layoutPass) { g.children.Add(request); return request; }
            if (g.cursor < g.children.Count)
            {
                var found = g.children[g.cursor++];
                return found;
            }
            // When a later event asks for more entries than the Layout event made, Unity reports
            // an error about getting a control's position in a group with too few controls; this
            // stub places the extra entry after the last one instead.
            g.PlaceExtra(request);
            return request;
        }

        static Rect Result(LayoutEntry e)
        {
            var c = Cache;
            if (c == null) return e.rect;
            if (c.layoutPass) return s_Dummy;
            c.lastRect = e.rect;
            return e.rect;
        }

        internal static Rect Leaf(GUIContent content, GUIStyle style, GUILayoutOption[] options, Vector2? size, float minHeight)
        {
            style ??= GUIStyle.none;
            var e = new LayoutEntry { content = content ?? GUIContent.none, style = style, options = options, size = size, minHeight = minHeight, margin = style.margin };
            return Result(Next(e));
        }

        static int Flow()
        {
            var c = Cache;
            if (c == null) return 1;
            return Current(c).vertical ? 1 : 0;
        }

        internal static void Space(float pixels) => Next(new LayoutEntry { spaceAxis = Flow(), spacePixels = pixels });

        internal static void Flexible() => Next(new LayoutEntry { spaceAxis = Flow(), flexible = true });

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var request = new LayoutGroup(vertical) { style = style, options = options, margin = style.margin, padding = style.padding };
            var c = Cache;
            if (c == null) return;
            var e = Next(request);
            var g = e as LayoutGroup;
            if (g == null || g.vertical != vertical)
            {
                // The Layout event saw something else here: lay this group out where that entry was.
                request.rect = e.rect;
                g = request;
            }
            c.Enter(g);
        }

        internal static void EndGroup()
        {
            var c = Cache;
            // Unity reports an error when an EndHorizontal or EndVertical has no open group to
            // close; here the call is ignored, and the root group is never popped.
            if (c == null || c.stack.Count <= 1) return;
            var g = c.stack.Pop();
            if (!c.layoutPass) c.lastRect = g.rect;
        }

        internal static void BeginArea(Rect screenRect, GUIStyle style)
        {
            var c = Cache;
            if (c == null) return;
            style ??= GUIStyle.none;
            LayoutGroup area = null;
            if (c.layoutPass)
            {
                area = new LayoutGroup(true) { style = style, padding = style.padding };
                c.roots.Add(area);
            }
            else if (c.rootCursor < c.roots.Count)
            {
                area = c.roots[c.rootCursor++];
            }
            else
            {
                area = new LayoutGroup(true) { style = style, padding = style.padding };
            }
            // Inside the area the origin is the area's corner (GUILayout.BeginArea opens a group).
            area.rootRect = new Rect(0f, 0f, screenRect.width, screenRect.height);
            if (!c.layoutPass && area.children.Count == 0) area.rect = area.rootRect;
            c.Enter(area);
        }

        internal static void EndArea()
        {
            var c = Cache;
            if (c == null || c.stack.Count <= 1) return;
            c.stack.Pop();
        }

        internal static LayoutScroll BeginScroll(GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var request = new LayoutScroll { style = style, options = options, margin = style.margin };
            var c = Cache;
            if (c == null) { request.Calc(0); request.Calc(1); return request; }
            var e = Next(request);
            var s = e as LayoutScroll;
            if (s == null) { request.rect = e.rect; s = request; }
            if (!c.layoutPass) c.lastRect = s.rect;
            c.Enter(s.inner);
            return s;
        }

        internal static void EndScroll()
        {
            var c = Cache;
            if (c == null || c.stack.Count <= 1) return;
            c.stack.Pop();
        }
    }
}
