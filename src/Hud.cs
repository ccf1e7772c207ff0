using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// HUD drawn with IMGUI: the tracked-quest panel (draggable, resizable), the layout help
/// line, the floating hint that names what is under the cursor, the quest picker and a toast.
/// </summary>
internal static class Hud
{
    // Layout for the panel's native size (everything at BaseScale 1).
    private const float PanelWidth = 400f;
    private const float Pad = 12f;
    private const float TitleRow = 26f;
    private const float StatusRow = 24f;
    private const float BarRow = 16f;     // progress / timer bar
    private const float Handle = 22f;     // bottom-right resize grip (layout mode)
    private const float RemoveSize = 22f; // red remove button when editing the layout

    private static readonly Color Gold = new(1f, 0.82f, 0.25f);
    private static readonly Color Green = new(0.35f, 0.95f, 0.45f);
    private static readonly Color Yellow = new(1f, 0.85f, 0.2f);
    private static readonly Color Red = new(1f, 0.33f, 0.3f);
    private static readonly Color Grey = new(0.72f, 0.72f, 0.78f);
    private static readonly Color Blue = new(0.45f, 0.78f, 1f);

    /// <summary>True while the tracker is in layout mode (dragging / resizing it).</summary>
    public static bool LayoutMode { get; private set; }

    private static bool _stylesReady;
    private static GUIStyle _title, _desc, _status, _timer, _hint, _tag;
    private static GUIStyle _header, _rowTitle, _rowDesc, _button, _tab, _tabOn, _field;
    private static Texture2D _white;
    private static string _toast;
    private static Color _toastColor = Gold;
    private static float _toastUntil;
    private static bool _mouseHeld;

    // Layout-mode dragging state.
    private enum Drag { None, Move, Resize }
    private static Drag _drag;
    private static Vector2 _dragStart;
    private static float _startX, _startY, _startScale;

    /// <summary>Scale for the whole HUD so it looks the same at any resolution (1080p ≈ 1).</summary>
    internal static float BaseScale => Mathf.Clamp(Screen.height / 1080f, 0.6f, 3f);

    /// <summary>The panel's own scale slider on top of <see cref="BaseScale"/>.</summary>
    private static float PanelScale => BaseScale * Mathf.Clamp(Plugin.Cfg.Scale.Value, 0.5f, 2.5f);

    /// <summary>A sample quest shown while laying the tracker out, so there is something to resize.</summary>
    private static readonly TrackedQuest Sample = new()
    {
        Id = "_sample", Title = L.T("Example quest", "مهمة تجريبية"),
        Description = L.T("Kill 15,000 enemies as Ogre", "اقتل 15,000 من الأعداء بشخصية الغول"),
        HasCount = true, Current = 11162, Target = 15000, Progress = 0.744f,
        Status = QuestStatus.InProgress,
        StatusText = L.T("3,838 left  ·  +312 this run", "متبقي 3,838  ·  +312 في هذه الجولة"),
    };

    // ------------------------------------------------------------------ public entry --

    /// <summary>Called every IMGUI frame from <see cref="TrackerBehaviour"/>.</summary>
    public static void Draw()
    {
        try
        {
            EnsureStyles();
            var e = Event.current;
            var cfg = Plugin.Cfg;
            var mouse = e.mousePosition;
            HandleKeys(e);
            UiHoverScanner.Scan(e);

            // Block the game from using the mouse and keyboard while HUD editing windows
            // are open.
            if (e.type == EventType.MouseDown) _mouseHeld = true;
            else if (e.type == EventType.MouseUp) _mouseHeld = false;

            // Any of these windows takes mouse and keyboard input away from the game.
            var consume = Picker.Open || LayoutMode || KeyBinder.Open;
            // Input stays blocked after the windows close for as long as the button that was
            // pressed is still held. This keeps the rest of that click away from the game.
            InputBlocker.Update(consume || (InputBlocker.Blocking && _mouseHeld));

            // The cursor MUST stay visible while a window is open, because every window here
            // is IMGUI's. It could already be held visible before such a window
            // existed (currency stores, inventory, journal), in which case the old
            // "only if it is hidden" check left the cursor under the window, click landed
            // on the game world, and the store closed.
            if (consume)
            {
                CursorGuard.Hold();
            }
            else if (!InputBlocker.Blocking)
            {
                // Release only once the game's input is no longer blocked.
                CursorGuard.Release();
            }

            // The native size panel content: one card per visible tracked quest.

            var cards = PanelCards();
            var showTracker = LayoutMode || (cfg.ShowHud.Value && cards.Count > 0 && (Tracker.InRun || cfg.ShowInMenus.Value));

            // Hover-to-explain guide is independent of the tracker panel (it explains the
            // quest under the cursor wherever it is visible), so it draws outside this branch.
            Guide.Draw();

            var prevMatrix = GUI.matrix;
            Rect? panelRectForHit = null;

            // -------------------------------------------------------- tracker panel --
            if (showTracker)
            {
                var s = PanelScale;                          // screen = native * PanelScale
                // Cards are measured at the inner width (400 - 2 * 12 = 376), and CardHeight takes
                // 4 more off for the accent strip. The result, 372, is the same width CardRects
                // gives each card, so measured and drawn text wrap the same way.
                var heights = cards.Select(q => CardHeight(q, PanelWidth - 2 * Pad)).ToList();
                // This is the panel height in native units, with one Pad above each card and one
                // below the last. For cards of 80 and 100 it gives 12 + (80 + 12) + (100 + 12) =
                // 216.
                var h = Pad + heights.Sum(x => x + Pad);     // panel height (native units)

                var pr0 = PanelScreenRect(s, h);             // screen rect

                if (LayoutMode) HandleLayoutMouse(e, pr0, s, cards, heights);
                // This is computed again because HandleLayoutMouse may have just changed PosX or
                // PosY. A new Scale only shows next frame, since s was read before the mouse was
                // handled.
                var pr = PanelScreenRect(s, h);              // may have been moved/resized

                // The "press to move" tag only appears when the cursor is visible over the panel
                // and no editing window is open.
                if (!LayoutMode && !Picker.Open && Cursor.visible && pr.Contains(e.mousePosition))
                {
                    panelRectForHit = pr;
                }

                // DrawPanel works in native units under this matrix, so the screen rect is divided
                // back by s.
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                DrawPanel(cards, heights, pr.x / s, pr.y / s, h);
                GUI.matrix = prevMatrix;
            }

            // ----------------------------------------- floating hint / picker / toast --
            var bs = BaseScale;
            // From here on, drawing uses BaseScale units. Screen size and mouse are converted to
            // match.
            GUI.matrix = Matrix4x4.Scale(new Vector3(bs, bs, 1f));
            var sw = Screen.width / bs;
            var sh = Screen.height / bs;
            var mouseN = mouse / bs;

            if (LayoutMode) DrawLayoutHelp(sw);

            if (panelRectForHit != null)
            {
                // The hit rect is in screen pixels, while this pass is in BaseScale units.
                // DrawPanelTag divides by bs.
                DrawPanelTag(panelRectForHit.Value, bs, sh);
            }

            // Later draws land on top, so the picker and key binder cover the hint, and the toast
            // covers everything.
            if (Tracker.HoveredId != null && !Picker.Open && !LayoutMode) DrawHoverHint(mouseN);
            if (Picker.Open) Picker.Draw(sw, sh, mouseN);
            if (KeyBinder.Open) KeyBinder.Draw(sw, sh, mouseN);
            if (_toast != null && Time.unscaledTime < _toastUntil) DrawToast(sw);

            GUI.matrix = prevMatrix;
        }
        catch (Exception ex)
        {
            // IMGUI can throw (e.g. when the screen size changes while laying out). Never let
            // that kill the game.
            Plugin.Logger.LogWarning($"Quest Tracker draw error: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------ panel content --

    private static List<TrackedQuest> PanelCards() =>
        LayoutMode
            ? (Tracker.Pinned.Count > 0 ? Tracker.Pinned.ToList() : new List<TrackedQuest> { Sample })
            : Tracker.Pinned.Where(q => !Tracker.IsHidden(q)).ToList();

    /// <summary>The on-screen rectangle of each card, in native panel units.</summary>
    private static List<Rect> CardRects(float x, float y, List<float> heights)
    {
        var rects = new List<Rect>();
        var cy = y + Pad;
        foreach (var h in heights)
        {
            // The extra 4 keeps cards clear of the 4-wide gold accent strip on the left.
            rects.Add(new Rect(x + Pad + 4, cy, PanelWidth - 2 * Pad - 4, h));
            cy += h + Pad;
        }
        return rects;
    }

    /// <summary>The red "remove this quest" button at the top-right of a card (layout mode).</summary>
    private static Rect RemoveButton(Rect card) => new(card.xMax - RemoveSize, card.y + 2, RemoveSize, RemoveSize);

    /// <summary>The panel's rectangle on screen, from the saved position.</summary>
    private static Rect PanelScreenRect(float s, float h)
    {
        var cfg = Plugin.Cfg;
        var w = PanelWidth * s;
        var ph = h * s;
        // Position is stored as a fraction of the screen. For example, 0.012 on a 1920-wide screen
        // is about 23 px. The Max(0, …) pins a panel wider than the screen to the left edge
        // instead of giving Clamp an inverted range.
        var x = Mathf.Clamp(cfg.PosX.Value * Screen.width, 0f, Mathf.Max(0f, Screen.width - w));
        var y = Mathf.Clamp(cfg.PosY.Value * Screen.height, 0f, Mathf.Max(0f, Screen.height - ph));
        return new Rect(x, y, w, ph);
    }

    // ---------------------------------------------------------------- input / layout --

    private static void HandleKeys(Event e)
    {
        // Only real key presses count. Repeated or unmapped events with KeyCode.None are ignored.
        if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
        var cfg = Plugin.Cfg;

        // While the key binder is open it receives every key, so no shortcut fires during
        // rebinding.
        if (KeyBinder.Open)
        {
            KeyBinder.HandleKey(e);
            return;
        }

        // While typing in the picker's search box, the shortcut keys must reach the text box
        // instead; only the picker key still works.
        if (Picker.SearchFocused && e.keyCode != cfg.PickerKey.Value) return;

        // In layout mode only these keys work; every other shortcut is swallowed by the return.
        if (LayoutMode)
        {
            if (e.keyCode == KeyCode.Escape || e.keyCode == cfg.LayoutKey.Value || e.keyCode == KeyCode.Return)
                SetLayoutMode(false);
            else if (e.keyCode == KeyCode.R)
                ResetLayout();
            else if (e.keyCode == KeyCode.Equals || e.keyCode == KeyCode.Plus || e.keyCode == KeyCode.KeypadPlus)
                Resize(0.1f);
            else if (e.keyCode == KeyCode.Minus || e.keyCode == KeyCode.KeypadMinus)
                Resize(-0.1f);
            return;
        }

        // The pin key only counts when something is hovered. Otherwise the key falls through to
        // the checks below, so a pin key shared with another action reaches that action.
        if (e.keyCode == cfg.PinKey.Value && Tracker.HoveredId != null)
        {
            // The state is read before toggling so the toast can describe what the toggle did.
            var was = Tracker.IsPinned(Tracker.HoveredId);
            Tracker.TogglePinHovered();
            Toast(was ? L.T("Quest untracked", "تم إلغاء تتبع المهمة") : L.T("Quest tracked!", "تم تتبع المهمة!"));
        }
        else if (e.keyCode == cfg.PickerKey.Value)
        {
            Picker.Toggle();
        }
        else if (e.keyCode == KeyCode.Escape && Picker.Open)
        {
            Picker.Toggle();
        }
        else if (e.keyCode == cfg.LayoutKey.Value)
        {
            SetLayoutMode(true);
        }
        else if (e.keyCode == cfg.HudKey.Value)
        {
            cfg.ShowHud.Value = !cfg.ShowHud.Value;
            cfg.Save();
            Toast(cfg.ShowHud.Value ? L.T("Quest tracker shown", "تم إظهار متتبع المهام") : L.T("Quest tracker hidden", "تم إخفاء متتبع المهام"));
        }
        else if (e.keyCode == cfg.GuideKey.Value)
        {
            cfg.ShowGuide.Value = !cfg.ShowGuide.Value;
            cfg.Save();
            Toast(cfg.ShowGuide.Value ? L.T("Quest guide shown", "تم إظهار دليل المهام") : L.T("Quest guide hidden", "تم إخفاء دليل المهام"));
        }
        else if (e.keyCode == cfg.DumpKey.Value)
        {
            try
            {
                // ExportAll's path is reduced to the file name for the toast. Any exception ends
                // up in the toast instead of the log.
                Toast(L.T("Quest list saved to ", "تم حفظ قائمة المهام في ") + System.IO.Path.GetFileName(Tracker.ExportAll()));
            }
            catch (Exception ex)
            {
                Toast(L.T("Export failed: ", "فشل التصدير: ") + ex.Message);
            }
        }
    }

    public static void SetLayoutMode(bool on)
    {
        LayoutMode = on;
        // Clears any drag left over from an earlier session, so an old drag cannot resume.
        _drag = Drag.None;
        if (on)
        {
            // The picker and layout mode both take input, so only one may be open at a time.
            if (Picker.Open) Picker.Toggle();
            // This keeps the panel visible after layout mode ends, since inside it the panel draws
            // regardless of ShowHud.
            Plugin.Cfg.ShowHud.Value = true;
        }
        else
        {
            // Changes made in layout mode, including reset and resize, are only saved here, on
            // exit.
            Plugin.Cfg.Save();
            Toast(L.T("Tracker position saved", "تم حفظ موضع المتتبع"));
        }
    }

    private static void ResetLayout()
    {
        var c = Plugin.Cfg;
        c.PosX.Value = Settings.DefaultPosX;
        c.PosY.Value = Settings.DefaultPosY;
        c.Scale.Value = Settings.DefaultScale;
        Toast(L.T("Tracker reset to default", "تمت إعادة المتتبع للوضع الافتراضي"));
    }

    private static void Resize(float delta)
    {
        var c = Plugin.Cfg;
        // Rounding to two decimals stops repeated 0.1 steps from drifting, so 1.0 + 0.1 stays 1.1.
        // The range matches the clamp in PanelScale.
        c.Scale.Value = Mathf.Clamp((float)Math.Round(c.Scale.Value + delta, 2), 0.5f, 2.5f);
    }

    /// <summary>Handles drag-to-move, the bottom-right resize handle, scroll-wheel resize and
    /// the per-quest remove buttons while in layout mode.</summary>
    private static void HandleLayoutMouse(Event e, Rect r, float s, List<TrackedQuest> cards, List<float> heights)
    {
        var cfg = Plugin.Cfg;
        var mouse = e.mousePosition;
        var handle = new Rect(r.xMax - Handle * s, r.yMax - Handle * s, Handle * s, Handle * s);

        // Remove a quest from the list (any click on its red button).
        if (e.type == EventType.MouseDown && e.button == 0)
        {
            var nativeRects = CardRects(r.x / s, r.y / s, heights);
            for (var i = 0; i < cards.Count; i++)
            {
                if (cards[i] == Sample) continue; // the example is not a real quest
                var rb = RemoveButton(nativeRects[i]);
                // Card rects are in native units, so the button is scaled by s to compare it with
                // the screen-space mouse.
                var sb = new Rect(rb.x * s, rb.y * s, rb.width * s, rb.height * s);
                if (sb.Contains(mouse))
                {
                    Tracker.Untrack(cards[i]);
                    Toast(L.T("Quest untracked", "تم إلغاء تتبع المهمة"));
                    e.Use();
                    return;
                }
            }
        }

        switch (e.type)
        {
            case EventType.MouseDown when e.button == 0 && r.Contains(mouse):
                _drag = handle.Contains(mouse) ? Drag.Resize : Drag.Move;
                _dragStart = mouse;
                // The drag starts from the clamped on-screen position, not from the saved
                // fraction. That way the panel does not jump when the saved spot was partly off
                // screen.
                _startX = r.x;
                _startY = r.y;
                _startScale = cfg.Scale.Value;
                e.Use();
                break;

            case EventType.MouseDrag when _drag != Drag.None:
                var d = mouse - _dragStart;
                if (_drag == Drag.Move)
                {
                    // The position is saved as a fraction of the screen, so it survives resolution
                    // changes. PanelScreenRect then clamps it so the whole panel stays on screen.
                    cfg.PosX.Value = Mathf.Clamp01((_startX + d.x) / Screen.width);
                    cfg.PosY.Value = Mathf.Clamp01((_startY + d.y) / Screen.height);
                }
                else
                {
                    // Dragging the grip to the right makes it bigger and vice versa.
                    var baseW = PanelWidth * BaseScale * _startScale;
                    // The scale grows in proportion to the width gained. From scale 1 at BaseScale
                    // 1, baseW is 400, so dragging 100 px right gives 1 * 500 / 400 = 1.25. The
                    // result is clamped to the same 0.5–2.5 range as PanelScale.
                    cfg.Scale.Value = Mathf.Clamp(_startScale * (baseW + d.x) / baseW, 0.5f, 2.5f);
                }
                e.Use();
                break;

            case EventType.MouseUp when _drag != Drag.None:
                _drag = Drag.None;
                e.Use();
                break;

            case EventType.ScrollWheel:
                // Scrolling down (positive delta) shrinks the panel and scrolling up grows it, in
                // steps of 0.05.
                Resize(e.delta.y > 0 ? -0.05f : 0.05f);
                e.Use();
                break;
        }
    }

    public static void Toast(string text) => Toast(text, Gold, 2.5f);

    public static void Toast(string text, Color color, float seconds)
    {
        _toast = text;
        _toastColor = color;
        // Unscaled time keeps the toast's lifetime unaffected by the game's time scale. A new
        // toast replaces the current one.
        _toastUntil = Time.unscaledTime + seconds;
    }

    // -------------------------------------------------------------------- panel drawing --

    private static void DrawPanel(List<TrackedQuest> cards, List<float> heights, float x, float y, float total)
    {
        var cfg = Plugin.Cfg;

        // The background is at least 85% opaque in layout mode, so a panel set to full
        // transparency can still be seen and grabbed.
        Fill(new Rect(x, y, PanelWidth, total), new Color(0.05f, 0.05f, 0.08f, Mathf.Max(cfg.Opacity.Value, LayoutMode ? 0.85f : 0f)));
        Fill(new Rect(x, y, 4, total), Gold); // left accent

        if (LayoutMode)
        {
            Outline(new Rect(x, y, PanelWidth, total), Gold, 2);
            // This is the same corner, in native units, as the screen-space handle hit-tested in
            // HandleLayoutMouse.
            var grip = new Rect(x + PanelWidth - Handle, y + total - Handle, Handle, Handle);
            Fill(grip, Gold);
            Fill(new Rect(grip.x + 5, grip.yMax - 8, Pad, 3), Color.black);
            Fill(new Rect(grip.xMax - 8, grip.y + 5, 3, Pad), Color.black);
        }

        var rects = CardRects(x, y, heights);
        for (var i = 0; i < cards.Count; i++)
        {
            var q = cards[i];
            if (LayoutMode && Tracker.IsHidden(q)) Fill(rects[i], new Color(1f, 1f, 1f, 0.06f));
            DrawCard(q, rects[i]);

            // Red remove button for real quests (the example card cannot be removed).
            if (LayoutMode && q != Sample)
            {
                var rb = RemoveButton(rects[i]);
                Fill(rb, Red);
                // white bar
                Fill(new Rect(rb.x + 5, rb.center.y - 1.5f, rb.width - 10, 3), Color.white);
            }
        }
    }

    /// <summary>How the quest is completed / how to start it, or null when not needed.</summary>
    private static string HowTo(TrackedQuest q)
    {
        if (!Guide.Visible || q == Sample) return null;
        if (q.Status is QuestStatus.Complete or QuestStatus.Success) return null;

        var how = GuideTargets.For(q)?.HowTo;
        return how == null ? null : L.T("How: ", "الطريقة: ") + how;
    }

    /// <summary>Height of one card (native panel units) for the given quest.</summary>
    private static float CardHeight(TrackedQuest q, float w)
    {
        var h = TitleRow;
        h += TextHeight(q.Description, _desc, w - 4);
        // HowTo is also called by DrawCard. Both rely on it returning the same answer within one
        // frame, so the hint row is either counted and drawn, or neither.
        var how = HowTo(q);
        if (how != null) h += TextHeight(how, _desc, w - 4) + 2;
        if (ShowsBar(q)) h += BarRow;
        h += StatusRow;
        return h;
    }

    /// <summary>
    /// A negative TimerFraction is treated as "no timer" here and in DrawCard.
    /// </summary>
    private static bool ShowsBar(TrackedQuest q) => q.HasCount || q.TimerFraction >= 0f;

    /// <summary>One quest card: status dot, title (+ timer), description, progress bar, status.</summary>
    private static void DrawCard(TrackedQuest q, Rect r)
    {
        // Flash a green highlight when the quest just turned complete.
        if (Time.unscaledTime < q.FlashUntil)
        {
            // Alpha pulses between 0 and 0.5. At 10 rad/s one pulse lasts about 0.63 s.
            var a = 0.25f + 0.25f * Mathf.Sin(Time.unscaledTime * 10f);
            // The glow reaches 6 px past each side of the card and 5 px above and below it.
            Fill(new Rect(r.x - 6, r.y - 5, r.width + Pad, r.height + 10), new Color(Green.r, Green.g, Green.b, a));
        }

        var dot = StatusColor(q);
        var y = r.y;

        // Status dot
        Fill(new Rect(r.x, y + 8, 10, 10), dot);

        // Timer text on the right of the title row (e.g. "12:34") in the status color.
        var timerText = q.TimerText;
        var timerW = string.IsNullOrEmpty(timerText) ? 0f : 70f;
        // In layout mode the title and timer are narrowed to make room for the remove button drawn
        // over this row.
        var removeOnRow = LayoutMode && q != Sample ? RemoveSize + 6 : 0f;

        // Title
        Label(new Rect(r.x + 16, y, r.width - 16 - timerW - removeOnRow, TitleRow), q.Title, _title, Gold);
        if (timerW > 0)
            Label(new Rect(r.xMax - removeOnRow - timerW, y, timerW, TitleRow), timerText, _timer, dot);
        y += TitleRow;

        // Description (wraps, can span multiple lines)
        var descH = TextHeight(q.Description, _desc, r.width);
        Label(new Rect(r.x, y, r.width, descH), q.Description, _desc, Color.white);
        y += descH;

        // "How to complete / how to start" instructions (state-aware), tinted differently from
        // the progress text beneath it.
        var how = HowTo(q);
        if (how != null)
        {
            var howH = TextHeight(how, _desc, r.width);
            Label(new Rect(r.x, y + 2, r.width, howH), how, _desc, Blue);
            y += howH + 2;
        }

        // Progress / countdown bar
        if (ShowsBar(q))
        {
            // A running timer takes over the bar from count progress.
            var frac = q.TimerFraction >= 0f ? q.TimerFraction : q.Progress;
            var bar = new Rect(r.x, y + 4, r.width, 8);
            Fill(bar, new Color(1f, 1f, 1f, 0.15f));
            Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(frac), bar.height), dot);
            y += BarRow;
        }

        // Status line
        var prefix = q.Status switch
        {
            QuestStatus.Failed => "",
            QuestStatus.Success or QuestStatus.Complete => L.T("DONE  ", "تم  "),
            _ => q.HasCount && q.TimerFraction < 0f ? $"{q.Current:N0} / {q.Target:N0}   " : "",
        };
        Label(new Rect(r.x, y, r.width, StatusRow), prefix + q.StatusText, _status, dot);
    }

    // --------------------------------------------------------------- help / hints --

    private static void DrawLayoutHelp(float sw)
    {
        const string Text = "MOVE / RESIZE TRACKER   ·   Drag the panel to move it   ·   Scroll or drag the corner to resize   ·   Red button: untrack   ·   [R] reset   ·   [Esc] done";
        var ar = "تحريك وتغيير حجم المتتبع   ·   اسحب اللوحة لتحريكها   ·   استخدم العجلة أو اسحب الزاوية لتغيير الحجم   ·   الزر الأحمر: إلغاء التتبع   ·   [R] إعادة ضبط   ·   [Esc] تم";
        var text = L.T(Text, ar);
        var size = Measure(text, _hint);
        var r = new Rect((sw - size.x) / 2 - 14, 20, size.x + 28, size.y + 14);
        Fill(r, new Color(0f, 0f, 0f, 0.9f));
        Outline(r, Gold, 2);
        Label(new Rect(r.x + 14, r.y + 7, size.x, size.y), text, _hint, Gold);
    }

    /// <summary>The "Press to move / resize / remove" tag floating above the tracker panel.</summary>
    private static void DrawPanelTag(Rect panelScreen, float b, float sh)
    {
        var text = L.T($"Press [{Plugin.Cfg.LayoutKey.Value}] to move / resize / remove", $"اضغط [{Plugin.Cfg.LayoutKey.Value}] للتحريك / تغيير الحجم / الإزالة");
        var size = Measure(text, _tag);
        var box = new Vector2(size.x + 14, size.y + 6);
        var x = panelScreen.x / b;
        var y = panelScreen.y / b - box.y - 2;
        // The tag sits above the panel. If there is no room at the top of the screen it moves
        // below, and it is kept from running off the bottom.
        if (y < 0) y = panelScreen.yMax / b + 2;
        y = Mathf.Min(y, sh - box.y);
        var r = new Rect(x, y, box.x, box.y);
        Fill(r, new Color(0f, 0f, 0f, 0.85f));
        Fill(new Rect(r.x, r.y, 3, r.height), Gold);
        Label(new Rect(r.x + 8, r.y + 3, size.x, size.y), text, _tag, Gold);
    }

    private static void DrawHoverHint(Vector2 mouse)
    {
        var pinned = Tracker.IsPinned(Tracker.HoveredId);
        var what = pinned ? L.T("Untrack quest", "إلغاء تتبع المهمة") : L.T("Track quest", "تتبع المهمة");

        var click = Tracker.HoveredKind == HoverKind.Clickable && Plugin.Cfg.ClickToTrack.Value
            ? L.T($"[Double-click] or [{Plugin.Cfg.PinKey.Value}]", $"[نقرتان] أو [{Plugin.Cfg.PinKey.Value}]")
            : $"[{Plugin.Cfg.PinKey.Value}]";
        var text = $"{click} {what}";

        var size = Measure(text, _hint);
        // The hint is offset 20 units so it is not drawn under the cursor.
        var r = new Rect(mouse.x + 20, mouse.y + 20, size.x + 18, size.y + 10);
        Fill(r, new Color(0f, 0f, 0f, 0.88f));
        Outline(r, pinned ? Grey : Gold, 1);
        Label(new Rect(r.x + 9, r.y + 5, size.x, size.y), text, _hint, pinned ? Grey : Gold);
    }

    private static void DrawToast(float sw)
    {
        var size = Measure(_toast, _hint);
        var r = new Rect((sw - size.x) / 2 - 14, 80, size.x + 28, size.y + 14);
        Fill(r, new Color(0f, 0f, 0f, 0.88f));
        Label(new Rect(r.x + 14, r.y + 7, size.x, size.y), _toast, _hint, _toastColor);
    }

    private static Color StatusColor(TrackedQuest q) => q.Status switch
    {
        QuestStatus.Success or QuestStatus.Complete => Green,
        QuestStatus.Failed => Red,
        QuestStatus.Hurry => q.TimerFraction < 0.1f ? Red : Yellow,
        QuestStatus.OnTrack => Green,
        QuestStatus.Idle or QuestStatus.NotThisStage => Grey,
        _ => Blue,
    };

    // -------------------------------------------------------------------- drawing kit --

    internal static void Fill(Rect r, Color c)
    {
        var prev = GUI.color;
        // The previous tint is restored so the colour does not leak into later GUI calls.
        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = prev;
    }

    internal static void Outline(Rect r, Color c, float t)
    {
        // The border is drawn inside the rect, t units thick on each edge.
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    /// <summary>A GUI.Button whose text is prepared for right-to-left display.</summary>
    internal static bool Btn(Rect r, string text, GUIStyle style) =>
        GUI.Button(r, new GUIContent(Rtl.Visual(text ?? "", style, 0f)), style);

    /// <summary>
    /// GUI.Label that is language-aware.
    /// Colour uses GUI.contentColor.
    /// Arabic text is reversed to be displayed, and right-aligned so it stays
    /// on a single line instead of wrapping it vertically.
    /// </summary>
    internal static void Label(Rect r, string text, GUIStyle style, Color c)
    {
        text ??= "";
        if (Rtl.HasArabic(text))
        {
            // Exact width needed for single-line word-wrapping, so
            // letters are not split into one-character rows.
            text = Rtl.Visual(text, style, r.width);
            style = RightAligned(style);
        }
        var prev = GUI.contentColor;
        GUI.contentColor = c;
        GUI.Label(r, text, style);
        GUI.contentColor = prev;
    }

    /// <summary>
    /// Width 0 measures the text as a single unwrapped line.
    /// </summary>
    internal static Vector2 Measure(string text, GUIStyle style) =>
        style.CalcSize(new GUIContent(Rtl.Visual(text ?? "", style, 0f)));

    /// <summary>GUIStyle.CalcHeight for mixed-language text (word-wrap aware).</summary>
    internal static float TextHeight(string text, GUIStyle style, float width)
    {
        text ??= "";
        return Rtl.HasArabic(text)
            ? RightAligned(style).CalcHeight(new GUIContent(Rtl.Visual(text, style, width)), width)
            : style.CalcHeight(new GUIContent(text), width);
    }

    // Cached right-aligned variants of the styles (drawn text measures/draws the same).
    private static readonly Dictionary<IntPtr, GUIStyle> RightStyles = new();

    private static GUIStyle RightAligned(GUIStyle s)
    {
        // Entries are keyed by the style's native pointer, not the managed object.
        if (RightStyles.TryGetValue(s.Pointer, out var r)) return r;
        r = new GUIStyle(s)
        {
            wordWrap = false,
            alignment = s.alignment switch
            {
                TextAnchor.UpperLeft => TextAnchor.UpperRight,
                TextAnchor.MiddleLeft => TextAnchor.MiddleRight,
                TextAnchor.LowerLeft => TextAnchor.LowerRight,
                _ => s.alignment,
            },
        };
        RightStyles[s.Pointer] = r;
        return r;
    }

    // ---------------------------------------------------------- styled controls --

    internal static GUIStyle HintStyle => _hint;
    internal static GUIStyle TagStyle => _tag;
    internal static GUIStyle Header => _header;
    internal static GUIStyle RowTitle => _rowTitle;
    internal static GUIStyle RowDesc => _rowDesc;
    internal static GUIStyle Button => _button;
    internal static GUIStyle Tab => _tab;
    internal static GUIStyle TabOn => _tabOn;
    internal static GUIStyle Field => _field;
    internal static Color GoldColor => Gold;
    internal static Color GreenColor => Green;
    internal static Color GreyColor => Grey;
    internal static Color RedColor => Red;

    private static void EnsureStyles()
    {
        // Rebuild if the white texture was released (Unity can destroy native textures
        // while a managed reference still exists, which would leave the old texture dead).
        if (_stylesReady && _white != null) return;

        _white = new Texture2D(1, 1);
        _white.SetPixel(0, 0, Color.white);
        _white.Apply();
        // HideAndDontSave keeps the texture out of the hierarchy and out of
        // Resources.UnloadUnusedAssets.
        _white.hideFlags = HideFlags.HideAndDontSave;

        _title = Make(GUI.skin.label, 19, FontStyle.Bold);
        _desc = Make(GUI.skin.label, 15, FontStyle.Normal, wrap: true);
        _status = Make(GUI.skin.label, 15, FontStyle.Bold);
        _timer = Make(GUI.skin.label, 19, FontStyle.Bold);
        _timer.alignment = TextAnchor.MiddleRight;
        _hint = Make(GUI.skin.label, 15, FontStyle.Bold);
        _tag = Make(GUI.skin.label, 12, FontStyle.Bold);

        _header = Make(GUI.skin.label, 20, FontStyle.Bold);
        _rowTitle = Make(GUI.skin.label, 16, FontStyle.Bold);
        _rowDesc = Make(GUI.skin.label, 13, FontStyle.Normal, wrap: true);
        _button = Make(GUI.skin.button, 14, FontStyle.Bold);
        _tab = Make(GUI.skin.button, 13, FontStyle.Normal);
        _tabOn = Make(GUI.skin.button, 13, FontStyle.Bold);
        _tabOn.normal.textColor = Gold;
        _field = Make(GUI.skin.textField, 15, FontStyle.Normal);

        _stylesReady = true;
    }

    private static GUIStyle Make(GUIStyle baseStyle, int size, FontStyle fs, bool wrap = false) => new(baseStyle)
    {
        fontSize = size,
        fontStyle = fs,
        wordWrap = wrap,
        richText = true,
        normal = { textColor = Color.white },
    };
}
