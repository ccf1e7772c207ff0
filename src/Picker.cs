/*
 * Shows a searchable, tabbed, scrollable list of quests drawn with immediate-mode GUI calls, and
 * lets the user track or untrack each one. Toggle opens the panel, and Refresh then rebuilds the
 * entries and tab set from Tracker's loaded achievements. After that, Draw runs on each GUI event,
 * handling typing, layout, filtering, scrolling and rows in that order. Search text, focus, the
 * active tab, the show-completed flag and the scroll position are static state kept between calls.
 * Most edits to the filter reset the scroll position to the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using UnityEngine;
using Event = UnityEngine.Event;

namespace QuestTracker
{
    /// <summary>Searchable quest list - the way to track. Visuals only, never touches game state.</summary>
    internal static class Picker
    {
        /// <summary>
        /// Vertical step per row. Rows are drawn 58 high, which leaves a 4-pixel gap. The number of
        /// visible rows is the view height divided by this.
        /// </summary>
        private const float RowH = 62f;
        private const float ScrollbarW = 10f;
        /// <summary>
        /// Typed characters beyond this length are still consumed but not appended.
        /// </summary>
        private const int MaxSearchLength = 40;
        private static bool _searchFocused;
        private static bool _showDone;
        /// <summary>
        /// Index of the first filtered entry shown, not a pixel offset. Draw clamps it to 0..maxRow
        /// on every call.
        /// </summary>
        private static int _scrollRow;
        private static bool _draggingScrollbar;

        private sealed class Entry
        {
            public string Id, Name, Desc, Type, Progress;
            public MyAchievement Ach;
            public bool Done;
        }

        /// <summary>
        /// Rebuilt only by Refresh when the panel opens, so Done flags and progress text reflect
        /// the moment of opening.
        /// </summary>
        private static List<Entry> _entries = new();
        /// <summary>
        /// Tab keys are the English strings that Filtered compares against. TabName only changes
        /// how they are labelled.
        /// </summary>
        private static string[] _tabs = { "All" };
        private static string _tab = "All";
        private static string _search = "";

        public static bool Open { get; private set; }
        public static bool SearchFocused => Open && _searchFocused;

        /// <summary>
        /// Focus and drag state are cleared both when opening and when closing. Only opening
        /// reloads the entries.
        /// </summary>
        public static void Toggle()
        {
            Open = !Open;
            _searchFocused = false;
            _draggingScrollbar = false;
            if (Open) Refresh();
        }

        /// <summary>
        /// A failing achievement is swallowed by the per-item catch and drops only itself. Progress
        /// text appears only when the target exceeds 1, with the current value floored at 0 and N0
        /// grouping, e.g. 1500 of 2000 gives "1,500 / 2,000".
        /// </summary>
        private static void Refresh()
        {
            Tracker.LoadAll();

            var list = new List<Entry>();
            foreach (MyAchievement ach in Tracker.All.Values)
            {
                try
                {
                    if (ach.IsHiddenInMenus()) continue;
                    list.Add(new Entry
                    {
                        Id       = ach.internalName,
                        Ach      = ach,
                        Name     = Strip(ach.GetDisplayName()),
                        Desc     = Strip(ach.GetUnlockRequirement()),
                        Type     = ach.achievementType.ToString(),
                        Done     = ach.IsCompleted(),
                        Progress = (ach.IsUsingTargetValue() && ach.targetValue > 1)
                            ? $"{Math.Max(0, ach.GetCurrentValue()):N0} / {ach.targetValue:N0}" : ""
                    });
                }
                catch { }
            }

            // False sorts before true, so unfinished quests come first, then by type, then by
            // name.
            _entries = list.OrderBy(e => e.Done).ThenBy(e => e.Type).ThenBy(e => e.Name).ToList();
            // Distinct keeps first-occurrence order. Types of unfinished quests therefore appear
            // alphabetically, and types found only among completed quests follow after them.
            _tabs = new[] { "All", "Tracked" }.Concat(_entries.Select(e => e.Type).Distinct()).ToArray();
            _scrollRow = 0;
        }


        /// <summary>
        /// Typing is handled first. A key it takes is marked used, so later handlers in the same
        /// event see it as consumed.
        /// </summary>
        public static void Draw(float sw, float sh, Vector2 mouse)
        {
            Event e = Event.current;
            HandleTyping(e);

            // The panel is capped at 680x660 and shrinks to keep a 20-pixel margin on each side,
            // then is centred. On a 1280x720 screen that gives x=300, y=30.
            float w = Mathf.Min(680f, sw - 40f);
            float h = Mathf.Min(660f, sh - 40f);
            Rect panel = new(sw / 2f - w / 2f, sh / 2f - h / 2f, w, h);



            Hud.Fill(panel, new Color(0.04f, 0.04f, 0.07f, 0.96f));
            Hud.Fill(new Rect(panel.x, panel.y, panel.width, 4f), Hud.GoldColor);

            float x = panel.x + 16f;
            float y = panel.y + 14f;
            float innerW = panel.width - 32f;

            Hud.Label(new Rect(x, y, innerW - 220f, 28f),
                L.T($"Quest Tracker  ·  {Tracker.Pinned.Count}/{Plugin.Cfg.MaxPinned.Value} tracked", $"متتبع المهام  ·  {Tracker.Pinned.Count}/{Plugin.Cfg.MaxPinned.Value} متتبعة"), Hud.Header, Hud.GoldColor);
            // Both header buttons return at once, so nothing more is drawn this event after
            // switching to layout mode or closing.
            if (Hud.Btn(new Rect(panel.xMax - 196f, panel.y + 12f, 140f, 28f), L.T("Move / Resize", "تحريك / تحجيم"), Hud.Button))
            {
                Hud.SetLayoutMode(true);
                return;
            }
            if (Hud.Btn(new Rect(panel.xMax - 48f, panel.y + 12f, 34f, 28f), "X", Hud.Button))
            {
                Toggle();
                return;
            }

            y += 38f;
            DrawSearchBox(new Rect(x, y, innerW - 210f, 30f), e, mouse);
            if (Hud.Btn(new Rect(panel.xMax - 190f, y + 3f, 174f, 24f), (_showDone ? "[x]" : "[  ]") + L.T("  Show completed", "  إظهار المكتملة"), Hud.Tab))
            {
                // The filtered count changes, so the scroll position restarts at the top.
                _showDone = !_showDone;
                _scrollRow = 0;
            }
            y += 40f;

            float tx = x;
            // Tabs run left to right. The first one that would overflow the inner width ends the
            // loop, and any tabs after it are not shown.
            foreach (string t in _tabs)
            {
                float tw = Hud.Measure(TabName(t), Hud.Tab).x + 18f;
                if (tx + tw > x + innerW) break;
                if (Hud.Btn(new Rect(tx, y, tw, 26f), TabName(t), t == _tab ? Hud.TabOn : Hud.Tab)) { _tab = t; _scrollRow = 0; }
                tx += tw + 4f;
            }
            y += 34f;

            // Materialised once per call so the same count drives rows, scroll range, scrollbar
            // and footer. With a 400-high view, visible=6 (400/62≈6.45), and 20 entries give
            // maxRow=14.
            List<Entry> filtered = Filtered().ToList();
            Rect view = new(x, y, innerW, panel.yMax - y - 36f);
            int visible = Mathf.Max(1, (int)(view.height / RowH));
            int maxRow = Mathf.Max(0, filtered.Count - visible);

            // Wheel steps can overshoot either end, so the clamp must come after scrolling.
            HandleScrolling(e, mouse, view, visible, maxRow, filtered.Count);
            _scrollRow = Mathf.Clamp(_scrollRow, 0, maxRow);

            float rowW = view.width - ScrollbarW - 8f;
            // Stops at the end of the list when fewer entries than visible rows remain.
            for (int i = 0; i < visible && _scrollRow + i < filtered.Count; i++)
                DrawRow(filtered[_scrollRow + i], new Rect(view.x, view.y + i * RowH, rowW, 58f));

            if (filtered.Count == 0)
                Hud.Label(new Rect(view.x + ScrollbarW, view.y + ScrollbarW, view.width - 20f, 24f),
                    _search.Length > 0 ? L.T("No quests match \"" + _search + "\"", "لا توجد مهام تطابق \"" + _search + "\"") : L.T("No quests here", "لا توجد مهام هنا"), Hud.RowDesc, Hud.GreyColor);

            // The scrollbar appears only when the list overflows the view.
            if (maxRow > 0) DrawScrollbar(ScrollbarRect(view), visible, filtered.Count);

            Hud.Label(new Rect(x, panel.yMax - 30f, innerW, 22f),
                L.T($"{filtered.Count} quests  ·  Scroll with the mouse wheel  ·  Tip: hover any quest or locked skin in the game's menus and press [{Plugin.Cfg.PinKey.Value}]  ·  [Esc] close", $"{filtered.Count} مهمة  ·  استخدم عجلة الفأرة للتمرير  ·  نصيحة: مرر فوق أي مهمة أو مظهر مقفل في قوائم اللعبة واضغط [{Plugin.Cfg.PinKey.Value}]  ·  [Esc] إغلاق"), Hud.RowDesc, Hud.GreyColor);
        }


        // Click-to-focus + a clear (x) button, no IMGUI field needed.
        private static void DrawSearchBox(Rect box, Event e, Vector2 mouse)
        {
            // The clear area is the box's rightmost 28 pixels and is tested first so it wins over
            // a plain click. Clicks outside unfocus without consuming the event, so other controls
            // still get them.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                Rect clear = new(box.xMax - 28f, box.y, 28f, box.height);
                if (_search.Length > 0 && clear.Contains(mouse))
                {
                    _search = "";
                    _scrollRow = 0;
                    _searchFocused = true;
                    e.Use();
                }
                else if (box.Contains(mouse))
                {
                    _searchFocused = true;
                    e.Use();
                }
                else
                {
                    _searchFocused = false;
                }
            }

            Hud.Fill(box, new Color(1f, 1f, 1f, _searchFocused ? 0.12f : 0.07f));
            Hud.Outline(box, _searchFocused ? Hud.GoldColor : new Color(1f, 1f, 1f, 0.25f), 1f);
            Rect inner = new(box.x + 8f, box.y + 5f, box.width - 44f, box.height - 8f);

            if (_search.Length == 0 && !_searchFocused)
            {
                Hud.Label(inner, L.T("Click here to search quests...", "انقر هنا للبحث عن مهمة..."), Hud.RowDesc, Hud.GreyColor);
                return;
            }

            // On for half a second, off for half a second. Unscaled time keeps it blinking while
            // the game's timeScale is 0.
            bool caret = _searchFocused && ((int)(Time.unscaledTime * 2f) % 2) == 0;
            Hud.Label(inner, _search + (caret ? "|" : ""), Hud.Field, Color.white);
            if (_search.Length > 0)
                Hud.Label(new Rect(box.xMax - 22f, box.y + 5f, 18f, 20f), "x", Hud.RowTitle, Hud.GreyColor);
        }

        /// <summary>
        /// Acts only while focused and only on KeyDown. Keys that produce no printable character
        /// and aren't handled below are left unconsumed.
        /// </summary>
        private static void HandleTyping(Event e)
        {
            if (!_searchFocused || e.type != EventType.KeyDown) return;

            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (_search.Length > 0) { _search = _search.Substring(0, _search.Length - 1); _scrollRow = 0; }
                    e.Use();
                    break;
                case KeyCode.Return:
                case KeyCode.Escape:
                case KeyCode.KeypadEnter:
                    _searchFocused = false;
                    e.Use();
                    break;
                default:
                    char c = e.character;
                    if (c != '\0' && !char.IsControl(c))
                    {
                        // At the length cap the character is still consumed, so it does not leak
                        // to other handlers.
                        if (_search.Length < MaxSearchLength) { _search += c; _scrollRow = 0; }
                        e.Use();
                    }
                    break;
            }
        }





        private static Rect ScrollbarRect(Rect view) =>
            new(view.xMax - ScrollbarW, view.y, ScrollbarW, view.height);

        /// <summary>
        /// The wheel moves two rows per event in the delta's direction, regardless of magnitude,
        /// and only over the list. Dragging maps the pointer's fraction of the bar height onto
        /// maxRow: for a bar from 200 to 600, a pointer at 320 and maxRow 14, 0.3×14=4.2 rounds to
        /// row 4.
        /// </summary>
        private static void HandleScrolling(Event e, Vector2 mouse, Rect view, int visible, int maxRow, int total)
        {
            if (e.type == EventType.ScrollWheel && view.Contains(mouse))
            {
                _scrollRow += e.delta.y > 0f ? 2 : -2;
                e.Use();
                return;
            }

            if (maxRow == 0) return;

            Rect bar = ScrollbarRect(view);
            // Widened by 6 pixels on each side so the thin bar is easier to grab.
            Rect grabArea = new(bar.x - 6f, bar.y, bar.width + 12f, bar.height);

            if (e.type == EventType.MouseDown && e.button == 0 && grabArea.Contains(mouse))
                _draggingScrollbar = true;
            // A release anywhere ends the drag, even off the bar.
            if (e.type == EventType.MouseUp)
                _draggingScrollbar = false;

            if (_draggingScrollbar && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                _scrollRow = Mathf.RoundToInt(Mathf.InverseLerp(bar.y, bar.yMax, mouse.y) * maxRow);
                e.Use();
            }
        }


        /// <summary>
        /// Thumb height is proportional to visible/total with a 30-pixel minimum. For a 400 bar
        /// with 6 of 20 rows, the thumb is 120 high; at row 7 of range 14 it sits 280×0.5=140 below
        /// the top.
        /// </summary>
        private static void DrawScrollbar(Rect bar, int visible, int total)
        {
            Hud.Fill(bar, new Color(1f, 1f, 1f, 0.08f));

            float thumbH = Mathf.Max(30f, bar.height * visible / total);
            float scrollRange = Mathf.Max(1, total - visible);
            float thumbY = bar.y + (bar.height - thumbH) * (_scrollRow / scrollRange);
            Hud.Fill(new Rect(bar.x, thumbY, bar.width, thumbH),
                _draggingScrollbar ? Hud.GoldColor : new Color(1f, 1f, 1f, 0.45f));
        }


        /// <summary>
        /// Tracked shows only pinned quests, and a type tab needs an exact type match. Pinned
        /// completed quests stay visible even with completed hidden. Search is trimmed and matched
        /// case-insensitively as a substring of name or description.
        /// </summary>
        private static IEnumerable<Entry> Filtered()
        {
            string search = (_search ?? "").Trim();
            foreach (Entry entry in _entries)
            {
                bool pinned = Tracker.IsPinned(entry.Id);
                if (_tab == "Tracked" && !pinned) continue;
                if (_tab != "All" && _tab != "Tracked" && entry.Type != _tab) continue;
                if (entry.Done && !_showDone && !pinned) continue;
                if (search.Length > 0
                    && entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                    && entry.Desc.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                yield return entry;
            }
        }

        /// <summary>
        /// The pinned state is read before the button, so the toast describes the change just made.
        /// </summary>
        private static void DrawRow(Entry entry, Rect row)
        {
            bool pinned = Tracker.IsPinned(entry.Id);
            Hud.Fill(row, pinned ? new Color(1f, 0.82f, 0.25f, 0.14f) : new Color(1f, 1f, 1f, 0.04f));


            float buttonW = 96f;
            // Uses rich-text size tags, so the label style must have rich text enabled for these
            // to render rather than show literally.
            string title = entry.Name + (entry.Done ? L.T("  <size=12>(completed)</size>", "  (مكتملة)") : "")
                         + (entry.Progress.Length > 0 ? $"   <size=12>({entry.Progress})</size>" : "");
            Hud.Label(new Rect(row.x + ScrollbarW, row.y + 5f, row.width - buttonW - 24f, 22f),
                title, Hud.RowTitle, entry.Done ? Hud.GreenColor : Color.white);
            Hud.Label(new Rect(row.x + ScrollbarW, row.y + 27f, row.width - buttonW - 24f, row.height - 28f),
                entry.Desc, Hud.RowDesc, Hud.GreyColor);

            var button = new Rect(row.xMax - buttonW - 8f, row.y + (row.height - 30f) / 2f, buttonW, 30f);
            if (Hud.Btn(button, pinned ? L.T("Untrack", "إلغاء") : L.T("Track", "تتبع"), Hud.Button))
            {
                Tracker.TogglePin(entry.Ach);
                Hud.Toast(pinned ? L.T("Quest untracked", "تم إلغاء تتبع المهمة") : L.T("Quest tracked!", "تم تتبع المهمة!"));
            }
        }

        /// <summary>
        /// Translates known tab keys only in Arabic mode; unknown types pass through unchanged.
        /// </summary>
        private static string TabName(string tab) => L.Arabic ? tab switch
        {
            "All"        => "الكل",
            "Tracked"    => "المتتبعة",
            "General"    => "عام",
            "Characters" => "الشخصيات",
            "Weapons"    => "الأسلحة",
            "Challenges" => "التحديات",
            "Items"      => "الأغراض",
            "Tomes"      => "الكتب",
            "Skins"      => "المظاهر",
            "Hats"       => "القبعات",
            _            => tab
        } : tab;

        /// <summary>
        /// The non-greedy pattern removes each tag separately, e.g. "&lt;b&gt;Kill&lt;/b&gt; 10"
        /// becomes "Kill 10". Null or empty gives "".
        /// </summary>
        private static string Strip(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<.*?>", "").Trim();
        }
    }
}
