// Stand-in for the Unity engine: the automatic layout behind GUILayout. The Layout pass records
// each call as an entry and computes every rect when its area ends; the later passes of the same
// frame take those rects back in call order.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Layout
    {
        internal sealed class Entry
        {
            public List<Entry> Children;   // null for a leaf
            public bool Vertical;
            public bool Scroll;
            public GUIContent Content;
            public GUIStyle Style;
            public float MinWidth, MinHeight;
            public float? FixedWidth, FixedHeight;
            public bool ExpandWidth, ExpandHeight;
            public Rect Rect;
            public Entry Inner;            // a scroll view's content
        }

        /// <summary>What one behaviour's OnGUI laid out in this frame's Layout pass.</summary>
        internal sealed class Record
        {
            internal readonly List<Entry> Calls = new List<Entry>();
            internal int Cursor;
        }

        static Record _record;
        static bool _building;
        static readonly Stack<Entry> Open = new Stack<Entry>();
        static Entry _root;
        internal static Rect Last;

        /// <summary>Starts one OnGUI call of a behaviour; its record is reused after the Layout pass.</summary>
        internal static void BeginCall(Record record)
        {
            _record = record;
            _building = Event.current.type == EventType.Layout;
            Open.Clear();
            Last = new Rect(0, 0, 1, 1);
            if (_building)
            {
                record.Calls.Clear();
                _root = new Entry { Children = new List<Entry>(), Vertical = true };
                Open.Push(_root);
            }
            record.Cursor = 0;
        }

        /// <summary>Ends the call: the implicit area covers the screen as the GUI matrix sees it.</summary>
        internal static void EndCall()
        {
            if (!_building) return;
            Vector2 size = GUI.matrix.InverseMultiplyPoint(new Vector2(Screen.width, Screen.height));
            Arrange(_root, new Rect(0, 0, size.x, size.y));
            _building = false;
        }

        static Entry Take()
        {
            // Asking for more rects than the Layout pass recorded quietly gives an empty entry
            // here, whereas Unity throws an ArgumentException for getting a control's position in
            // a group with too few controls.
            if (_record == null || _record.Cursor >= _record.Calls.Count) return new Entry { Children = new List<Entry>() };
            return _record.Calls[_record.Cursor++];
        }

        static Entry Add(Entry entry)
        {
            if (Open.Count == 0) Open.Push(_root);
            Open.Peek().Children.Add(entry);
            _record.Calls.Add(entry);
            return entry;
        }

        static void Apply(Entry entry, GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption option in options)
            {
                if (option.Kind == 'w') { entry.FixedWidth = option.Value; entry.ExpandWidth = false; }
                else if (option.Kind == 'h') entry.FixedHeight = option.Value;
                else entry.ExpandWidth = option.Value > 0f;
            }
        }

        internal static Rect Leaf(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return Leaf(content, style, 0f, 0f, 0f, false, options);
        }

        /// <summary>A control, a reserved rect, a space (<paramref name="space"/>) or a flexible space.</summary>
        internal static Rect Leaf(GUIContent content, GUIStyle style, float width, float height, float space,
                                  bool flexible, params GUILayoutOption[] options)
        {
            if (!_building)
            {
                Last = Take().Rect;
                return Last;
            }
            var entry = new Entry { Content = content, Style = style };
            bool alongY = Open.Count == 0 || Open.Peek().Vertical;
            if (content != null)
            {
                Vector2 size = style.CalcSize(content);
                entry.MinWidth = style.wordWrap ? Math.Min(size.x, 32f) : size.x;
                entry.MinHeight = size.y;
                entry.ExpandWidth = style.StretchWidth;
            }
            else if (space > 0f)
            {
                if (alongY) entry.MinHeight = space; else entry.MinWidth = space;
            }
            else
            {
                entry.MinWidth = width;
                entry.MinHeight = height;
            }
            if (flexible)
            {
                if (alongY) entry.ExpandHeight = true; else entry.ExpandWidth = true;
            }
            Apply(entry, options);
            Add(entry);
            return new Rect(0, 0, 1, 1);
        }

        internal static void BeginArea(Rect rect)
        {
            if (!_building)
            {
                Take();
                Gui.PushClip(rect, Vector2.zero);
                return;
            }
            var entry = new Entry { Children = new List<Entry>(), Vertical = true, Rect = rect };
            _record.Calls.Add(entry);
            Open.Push(entry);
        }

        internal static void EndArea()
        {
            if (!_building)
            {
                Gui.PopClip();
                return;
            }
            Entry area = Open.Pop();
            Arrange(area, new Rect(0, 0, area.Rect.width, area.Rect.height));
        }

        internal static void Begin(bool vertical, GUILayoutOption[] options)
        {
            if (!_building)
            {
                Open.Push(Take());
                return;
            }
            var entry = new Entry { Children = new List<Entry>(), Vertical = vertical, ExpandWidth = true };
            Apply(entry, options);
            Add(entry);
            Open.Push(entry);
        }

        internal static Vector2 BeginScroll(Vector2 position, GUILayoutOption[] options)
        {
            if (!_building)
            {
                Entry view = Take();
                Open.Push(view);
                Vector2 clamped = Clamp(view, position);
                Gui.PushClip(view.Rect, clamped);
                return clamped;
            }
            var entry = new Entry
            {
                Children = new List<Entry>(), Vertical = true, Scroll = true, ExpandWidth = true, ExpandHeight = true
            };
            entry.Inner = new Entry { Children = entry.Children, Vertical = true };
            Apply(entry, options);
            Add(entry);
            Open.Push(entry);
            return position;
        }

        static Vector2 Clamp(Entry view, Vector2 position)
        {
            if (view.Inner == null) return position;
            return new Vector2(Mathf.Clamp(position.x, 0f, Math.Max(0f, view.Inner.Rect.width - view.Rect.width)),
                               Mathf.Clamp(position.y, 0f, Math.Max(0f, view.Inner.Rect.height - view.Rect.height)));
        }

        internal static void End()
        {
            if (Open.Count == 0) return;
            Entry group = Open.Pop();
            if (!_building)
            {
                if (group.Scroll) Gui.PopClip();
                Last = group.Rect;
            }
        }

        // --- Sizes and places ------------------------------------------------------

        static void Arrange(Entry group, Rect rect)
        {
            MeasureWidth(group);
            PlaceX(group, rect.x, rect.width);
            MeasureHeight(group);
            PlaceY(group, rect.y, rect.height);
        }

        static void MeasureWidth(Entry e)
        {
            if (e.Children == null)
            {
                if (e.FixedWidth.HasValue) e.MinWidth = e.FixedWidth.Value;
                return;
            }
            float sum = 0f, max = 0f;
            foreach (Entry c in e.Children)
            {
                MeasureWidth(c);
                sum += c.MinWidth;
                max = Math.Max(max, c.MinWidth);
            }
            e.MinWidth = e.FixedWidth ?? (e.Scroll ? 0f : e.Vertical ? max : sum);
            if (e.Scroll) e.Inner.MinWidth = max;
        }

        static void PlaceX(Entry e, float x, float width)
        {
            e.Rect.x = x;
            e.Rect.width = width;
            if (e.Children == null) return;
            if (e.Scroll)
            {
                float inner = Math.Max(width, e.Inner.MinWidth);
                e.Inner.Rect.width = inner;
                PlaceChildrenX(e.Inner, 0f, inner);
                return;
            }
            PlaceChildrenX(e, x, width);
        }

        static void PlaceChildrenX(Entry e, float x, float width)
        {
            if (e.Vertical)
            {
                foreach (Entry c in e.Children)
                    PlaceX(c, x, c.FixedWidth ?? (c.ExpandWidth ? width : Math.Min(c.MinWidth, width)));
                return;
            }
            Stack(e.Children, x, width, c => c.MinWidth, c => c.ExpandWidth && !c.FixedWidth.HasValue, PlaceX);
        }

        static void MeasureHeight(Entry e)
        {
            if (e.Children == null)
            {
                if (e.FixedHeight.HasValue) e.MinHeight = e.FixedHeight.Value;
                else if (e.Content != null && e.Style.wordWrap) e.MinHeight = e.Style.CalcHeight(e.Content, e.Rect.width);
                return;
            }
            float sum = 0f, max = 0f;
            foreach (Entry c in e.Children)
            {
                MeasureHeight(c);
                sum += c.MinHeight;
                max = Math.Max(max, c.MinHeight);
            }
            e.MinHeight = e.FixedHeight ?? (e.Scroll ? 0f : e.Vertical ? sum : max);
            if (e.Scroll) e.Inner.MinHeight = sum;
        }

        static void PlaceY(Entry e, float y, float height)
        {
            e.Rect.y = y;
            e.Rect.height = height;
            if (e.Children == null) return;
            if (e.Scroll)
            {
                float inner = Math.Max(height, e.Inner.MinHeight);
                e.Inner.Rect.height = inner;
                PlaceChildrenY(e.Inner, 0f, inner);
                return;
            }
            PlaceChildrenY(e, y, height);
        }

        static void PlaceChildrenY(Entry e, float y, float height)
        {
            if (!e.Vertical)
            {
                foreach (Entry c in e.Children)
                    PlaceY(c, y, c.FixedHeight ?? (c.Children != null ? height : c.MinHeight));
                return;
            }
            Stack(e.Children, y, height, c => c.MinHeight, c => c.ExpandHeight && !c.FixedHeight.HasValue, PlaceY);
        }

        /// <summary>
        /// Lays children one after the other along an axis, each at its minimum size; the room
        /// left over is shared equally among those that expand.
        /// </summary>
        static void Stack(List<Entry> children, float start, float length, Func<Entry, float> min,
                          Func<Entry, bool> expands, Action<Entry, float, float> place)
        {
            float extra = length;
            int expanders = 0;
            foreach (Entry c in children)
            {
                extra -= min(c);
                if (expands(c)) expanders++;
            }
            float share = expanders > 0 && extra > 0f ? extra / expanders : 0f;
            foreach (Entry c in children)
            {
                float size = min(c) + (expands(c) ? share : 0f);
                place(c, start, size);
                start += size;
            }
        }
    }
}
