/*
 * Draws and drives an on-screen quest tracker panel with Unity's immediate-mode GUI, through Draw
 * on each OnGUI event. Each call handles hotkeys and updates input blocking and cursor state. It
 * then measures the pinned quest cards, places the panel from the saved fractional position and
 * scale, and draws it under its own scaling matrix. Overlays (layout help, hover hints, picker,
 * toast) follow at the base resolution scale. A layout mode lets the user drag, resize and untrack
 * cards, and it writes the results back to Plugin.Cfg. Styles and a white texture are built lazily
 * and shared with other UI code through internal accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuestTracker;

/// <summary>Draws the quest panel with IMGUI (runs every frame inside OnGUI).</summary>
internal static class Hud
{
    /// <summary>
    /// True while the panel is in move/resize editing. Only SetLayoutMode changes it, so drag state
    /// and config saving stay in step with it.
    /// </summary>
    public static bool LayoutMode { get; private set; }

    /// <summary>
    /// Shared palette. Gold marks the panel accent and titles, and the rest map quest status to a
    /// color in StatusColor.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.82f, 0.25f);
    private static readonly Color Green = new(0.35f, 0.95f, 0.45f);
    private static readonly Color Yellow = new(1f, 0.85f, 0.20f);
    private static readonly Color Red = new(1f, 0.33f, 0.30f);
    private static readonly Color Grey = new(0.72f, 0.72f, 0.78f);
    private static readonly Color Blue = new(0.45f, 0.78f, 1f);

    /// <summary>
    /// Sizes in unscaled panel units. The panel matrix multiplies them by PanelScale, so at scale
    /// 1.5 the 400-unit panel is 600 screen pixels wide.
    /// </summary>
    private const float PanelWidth = 400f;
    private const float Pad = 12f;
    private const float TitleRow = 26f;
    private const float StatusRow = 24f;
    private const float BarRow = 16f;
    private const float Handle = 22f;
    private const float RemoveSize = 22f;

    /// <summary>
    /// Placeholder card shown in layout mode when nothing is pinned, so there is still a panel to
    /// move and resize. It never gets a remove button and is skipped by the untrack click test.
    /// </summary>
    private static readonly TrackedQuest Sample = new()
    {
        Id = "_sample",
        Title = L.T("Example quest", "مهمة تجريبية"),
        Description = L.T("Kill 15,000 enemies as Ogre", "اقتل 15,000 من الأعداء بشخصية الغول"),
        HasCount = true,
        Current = 11162,
        Target = 15000,
        Progress = 0.744f,
        Status = QuestStatus.InProgress,
        StatusText = L.T("3,838 left  ·  +312 this run", "متبقي 3,838  ·  +312 في هذه الجولة"),
    };

    /// <summary>
    /// Styles are null until EnsureStyles runs inside the first Draw, because GUI.skin can only be
    /// read during OnGUI.
    /// </summary>
    private static bool _stylesReady;
    private static GUIStyle _title, _desc, _status, _timer, _hint, _tag;
    private static GUIStyle _header, _rowTitle, _rowDesc, _button, _tab, _tabOn, _field;
    private static Texture2D _white;
    /// <summary>
    /// Current toast text and the unscaled time at which it stops being drawn.
    /// </summary>
    private static string _toast;
    private static float _toastUntil;

    /// <summary>
    /// Left-button state kept across events, so input blocking can outlast the UI that started it
    /// until the button is released.
    /// </summary>
    private static bool _mouseHeld;

    /// <summary>UI scale relative to 1080p, so the panel looks the same at any resolution.</summary>
    internal static float BaseScale => Mathf.Clamp(Screen.height / 1080f, 0.6f, 3f);

    /// <summary>
    /// Base resolution scale times the user's scale, clamped to 0.5–2.5. At 2160p (base 2) with a
    /// user scale of 1.5, the panel draws at 3×.
    /// </summary>
    private static float PanelScale => BaseScale * Mathf.Clamp(Plugin.Cfg.Scale.Value, 0.5f, 2.5f);

    /// <summary>Called from OnGUI.</summary>
    public static void Draw()
    {
        // Any exception is logged as a warning and the rest of this event's drawing is skipped,
        // rather than letting it escape OnGUI.
        try
        {
            EnsureStyles();
            var e = Event.current;
            var cfg = Plugin.Cfg;
            // Captured before any matrix change, so the overlay code can convert it to its own
            // units by dividing by the base scale.
            var raw = e.mousePosition; // raw screen pixels, top-left origin

            // Keys are handled before anything is measured, so toggles such as layout mode or HUD
            // visibility take effect in this same event.
            HandleKeys(e);

            UiHoverScanner.Scan(e);

            // Event.current.type is unreliable in IL2CPP for OnGUI dispatch, so track
            // the left mouse button directly to decide when blocking can stop.
            if (e.type == EventType.MouseDown) _mouseHeld = true;
            else if (e.type == EventType.MouseUp) _mouseHeld = false;

            // Lock cursor + isolate the game's UI only while an interactive quest UI
            // on our panel is actually up: quest title popup, an interactive quest
            // (examine/accept), the relic seizure confirm (Yes/No after pressing F),
            // or a reward pick screen.
            var uiOpen = Picker.Open || LayoutMode
                         || QuestAttention.TitleOpen
                         || Hover.Active || Hover.StickyBest is not null
                         || Seizure.Open
                         || RewardPick.Open;
            // Blocking also continues while it is already on and the mouse is still held. This
            // keeps a click that closed a UI from reaching the game on release.
            InputBlocker.Update(uiOpen || (InputBlocker.Blocking && _mouseHeld));
            // The cursor is released only after blocking has fully stopped, so it stays held
            // during that trailing mouse-held period.
            if (uiOpen) CursorGuard.Hold();
            else if (!InputBlocker.Blocking) CursorGuard.Release();

            // Computed before the show test, because an empty card list hides the panel outside
            // layout mode.
            var cards = PanelCards();
            // Layout mode always shows the panel. Otherwise it needs ShowHud on, at least one
            // card, and either an active run or ShowInMenus.
            bool show = LayoutMode
                     || (cfg.ShowHud.Value && cards.Count > 0 && (QuestAPI.InRun || cfg.ShowInMenus.Value));

            // Panel (scaled with its own matrix) — it gets hidden by overlays.
            var oldMatrix = GUI.matrix;
            // Screen rect of the panel when the mouse is over it, used later to draw the
            // layout-key tag at overlay scale.
            Rect? hovered = null;
            if (show)
            {
                float s = PanelScale;
                // Cards are measured at 376 units (400 minus 24), which CardHeight narrows by 4
                // more to the 372 units CardRects actually gives each card.
                var heights = cards.Select(q => CardHeight(q, PanelWidth - 24f)).ToList();
                // Total height matches CardRects' stacking: with cards of 100 and 80 it is 12 +
                // 112 + 92 = 216 units.
                float total = Pad + heights.Sum(x => x + Pad);
                var rect = PanelScreenRect(s, total);

                // Runs before drawing so a drag or scroll in this event moves or resizes the panel
                // right away.
                if (LayoutMode) HandleLayoutMouse(e, rect, s, cards, heights);

                // The drag may have changed PosX/PosY in config, so the rect is rebuilt from the
                // new values.
                rect = PanelScreenRect(s, total); // recompute after possible drag
                // The hover tag only appears when the cursor is visible and no editor or picker is
                // up, since those already show their own help.
                if (!LayoutMode && !Picker.Open && Cursor.visible && rect.Contains(e.mousePosition))
                    hovered = rect;

                // Drawing happens in unscaled panel units, so the screen position is divided by
                // the scale before it is passed in.
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                DrawPanel(cards, heights, rect.x / s, rect.y / s, total);
                GUI.matrix = oldMatrix;
            }

            // Overlays (fixed pixel size).
            float b = BaseScale;
            // Overlays use only the resolution scale, so the user's panel scale does not change
            // their size. sw and sh are the screen size in these units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(b, b, 1f));
            float sw = Screen.width / b, sh = Screen.height / b;

            if (LayoutMode) DrawLayoutHelp(sw);
            if (hovered is { } r) DrawPanelTag(r, b, sh);
            // The raw pixel mouse position is divided by the base scale to match the overlay
            // matrix.
            if (Tracker.HoveredId != null && !Picker.Open && !LayoutMode) DrawHoverHint(raw / b);
            if (Picker.Open) Picker.Draw(sw, sh, raw / b);

            // Time.unscaledTime keeps the toast timer running even when the game's time scale is
            // paused or slowed.
            if (_toast != null && Time.unscaledTime < _toastUntil) DrawToast(sw);

            GUI.matrix = oldMatrix;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Quest Tracker draw error: {ex.Message}");
        }
    }

    /// <summary>
    /// Layout mode lists every pinned quest, including hidden ones so they can still be removed, or
    /// the sample card when none are pinned. Normal display drops the hidden ones.
    /// </summary>
    private static List<TrackedQuest> PanelCards()
    {
        if (LayoutMode)
            return Tracker.Pinned.Count > 0 ? Tracker.Pinned.ToList() : new() { Sample };
        return Tracker.Pinned.Where(q => !Tracker.IsHidden(q)).ToList();
    }

    private static List<Rect> CardRects(float x, float y, List<float> heights)
    {
        var rects = new List<Rect>();
        // Cards stack from y + Pad, each followed by Pad. With heights 100 and 80 they start at
        // y+12 and y+124.
        float cy = y + Pad;
        // A little horizontal breathing room on top of the padding the panel
        // already gives, so cards don't crowd the edges.
        const float CardIndent = 4f;
        foreach (float h in heights)
        {
            // Width is 400 − 24 − 4 = 372 units. Draw's height measurement relies on this same
            // width.
            rects.Add(new Rect(x + Pad + CardIndent, cy, PanelWidth - Pad * 2f - CardIndent, h));
            cy += h + Pad;
        }
        return rects;
    }

    /// <summary>Red "untrack" button at the card's top-right corner (layout mode only).</summary>
    private static Rect RemoveButton(Rect card)
        => new(card.xMax - RemoveSize, card.y + 2f, RemoveSize, RemoveSize);

    /// <summary>
    /// Builds the panel's rect in screen pixels. PosX and PosY are fractions of the screen size.
    /// The position is clamped so the whole scaled panel stays on screen: at 1920 wide and width
    /// 400, x ranges 0–1520, and PosX 0.012 gives about 23 pixels.
    /// </summary>
    private static Rect PanelScreenRect(float s, float h)
    {
        var cfg = Plugin.Cfg;
        float w = PanelWidth * s, ph = h * s;
        float x = Mathf.Clamp(cfg.PosX.Value * Screen.width, 0f, Mathf.Max(0f, Screen.width - w));
        float y = Mathf.Clamp(cfg.PosY.Value * Screen.height, 0f, Mathf.Max(0f, Screen.height - ph));
        return new Rect(x, y, w, ph);
    }

    // ---------------------------------------------------------------- input

    private static void HandleKeys(Event e)
    {
        // Only fresh key presses with a real key code are handled, and every other event type
        // passes through.
        if (e is null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
        var cfg = Plugin.Cfg;

        // Typing in the picker's search box: don't grab these keys.
        if (Picker.SearchFocused && e.keyCode != cfg.PickerKey.Value) return;

        if (LayoutMode)
        {
            // In layout mode Escape, Enter or the layout key leave the mode, which also saves the
            // config. Other keys are ignored, because the return stops the normal bindings from
            // running.
            if (e.keyCode == KeyCode.Escape || e.keyCode == cfg.LayoutKey.Value || e.keyCode == KeyCode.Return)
                SetLayoutMode(false);
            else if (e.keyCode == KeyCode.R) ResetLayout();
            else if (e.keyCode is KeyCode.Equals or KeyCode.Plus or KeyCode.KeypadPlus) Resize(0.1f);
            else if (e.keyCode is KeyCode.Minus or KeyCode.KeypadMinus) Resize(-0.1f);
            return;
        }

        // The pin key acts only while a quest is hovered. Because it is tested first, it takes
        // priority over the other bindings when the same key is assigned twice.
        if (e.keyCode == cfg.PinKey.Value && Tracker.HoveredId != null)
        {
            // Read before toggling so the toast can report which way the toggle went.
            bool wasPinned = Tracker.IsPinned(Tracker.HoveredId);
            Tracker.TogglePinHovered();
            Toast(wasPinned ? L.T("Quest untracked", "تم إلغاء تتبع المهمة")
                            : L.T("Quest tracked!", "تم تتبع المهمة!"));
        }
        else if (e.keyCode == cfg.PickerKey.Value) Picker.Toggle();
        else if (e.keyCode == KeyCode.Escape && Picker.Open) Picker.Toggle();
        else if (e.keyCode == cfg.LayoutKey.Value) SetLayoutMode(true);
        else if (e.keyCode == cfg.HudKey.Value)
        {
            // The HUD toggle is saved right away, unlike position changes, which are saved when
            // leaving layout mode.
            cfg.ShowHud.Value = !cfg.ShowHud.Value;
            cfg.Save();
            Toast(cfg.ShowHud.Value ? L.T("Quest tracker shown", "تم إظهار متتبع المهام")
                                    : L.T("Quest tracker hidden", "تم إخفاء متتبع المهام"));
        }
        else if (e.keyCode == cfg.DumpKey.Value)
        {
            try
            {
                // A failure here is shown as a toast with the exception message rather than
                // escaping to Draw's handler.
                var path = Tracker.ExportAll();
                Toast(L.T("Quest list saved to ", "تم حفظ قائمة المهام في ") + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex) { Toast(L.T("Export failed: ", "فشل التصدير: ") + ex.Message); }
        }
    }

    public static void SetLayoutMode(bool on)
    {
        LayoutMode = on;
        // Clearing the drag state on every switch stops a half-done drag from resuming in the next
        // session.
        _drag = Drag.None;
        if (on)
        {
            // Layout mode closes the picker and forces the HUD on, so the panel being edited is
            // visible.
            if (Picker.Open) Picker.Toggle();
            Plugin.Cfg.ShowHud.Value = true;
        }
        else
        {
            // Position and scale edits, including a reset, reach disk only here.
            Plugin.Cfg.Save();
            Toast(L.T("Tracker position saved", "تم حفظ موضع المتتبع"));
        }
    }

    private static void ResetLayout()
    {
        var cfg = Plugin.Cfg;
        // Default position as screen fractions, at the left edge and a bit above mid-height. It is
        // not saved until layout mode ends.
        cfg.PosX.Value = 0.012f;
        cfg.PosY.Value = 0.36f;
        cfg.Scale.Value = 1f;
        Toast(L.T("Tracker reset to default", "تمت إعادة المتتبع للوضع الافتراضي"));
    }

    private static void Resize(float delta)
    {
        var cfg = Plugin.Cfg;
        // Rounding to two decimals keeps repeated steps on clean values, e.g. 1.0 → 1.1 → 1.2,
        // before clamping to 0.5–2.5.
        cfg.Scale.Value = Mathf.Clamp((float)Math.Round(cfg.Scale.Value + delta, 2), 0.5f, 2.5f);
    }

    /// <summary>
    /// Drag state. The start values hold the panel's screen position and the config scale at
    /// mouse-down, so each drag event is measured from the start and not added step by step.
    /// </summary>
    private static Drag _drag = Drag.None;
    private static Vector2 _dragStart;
    private static float _startX, _startY, _startScale;

    /// <summary>Layout edit mode: drag to move, drag the corner handle (or scroll) to resize.</summary>
    private static void HandleLayoutMouse(Event e, Rect r, float s, List<TrackedQuest> cards, List<float> heights)
    {
        var cfg = Plugin.Cfg;
        var mouse = e.mousePosition;
        // The resize handle is the bottom-right square, Handle units wide, converted to screen
        // pixels to match the mouse position.
        var handle = new Rect(r.xMax - Handle * s, r.yMax - Handle * s, Handle * s, Handle * s);

        switch (e.type)
        {
            case EventType.MouseDown when e.button == 0:
                // Red "untrack" buttons first, before the drag-to-move grabs the click.
                {
                    // Card rects come back in unscaled units. Each remove button is scaled back to
                    // screen pixels before the hit test.
                    var rects = CardRects(r.x / s, r.y / s, heights);
                    for (int i = 0; i < cards.Count; i++)
                    {
                        if (cards[i] == Sample) continue;
                        var rm = RemoveButton(rects[i]);
                        var screen = new Rect(rm.x * s, rm.y * s, rm.width * s, rm.height * s);
                        if (screen.Contains(mouse))
                        {
                            Tracker.Untrack(cards[i]);
                            Toast(L.T("Quest untracked", "تم إلغاء تتبع المهمة"));
                            e.Use();
                            return;
                        }
                    }
                }
                // Clicks outside the panel are left unused for other UI. Inside it, the corner
                // handle starts a resize and any other spot starts a move.
                if (!r.Contains(mouse)) break;
                _drag = handle.Contains(mouse) ? Drag.Resize : Drag.Move;
                _dragStart = mouse;
                _startX = r.x;
                _startY = r.y;
                _startScale = cfg.Scale.Value;
                e.Use();
                break;

            case EventType.MouseDrag when _drag != Drag.None:
                {
                    var d = mouse - _dragStart;
                    if (_drag == Drag.Move)
                    {
                        // The new position is stored as a fraction clamped to 0–1. PanelScreenRect
                        // still clamps the panel fully on screen when it draws.
                        cfg.PosX.Value = Mathf.Clamp01((_startX + d.x) / Screen.width);
                        cfg.PosY.Value = Mathf.Clamp01((_startY + d.y) / Screen.height);
                    }
                    else
                    {
                        float basePanelW = PanelWidth * BaseScale * _startScale;
                        // Scale grows with how far the drag runs right, relative to the panel's
                        // width at drag start. At start scale 1 and base scale 1 the width is 400
                        // pixels, so dragging 100 pixels right gives 1 × 500 / 400 = 1.25.
                        cfg.Scale.Value = Mathf.Clamp(_startScale * (basePanelW + d.x) / basePanelW, 0.5f, 2.5f);
                    }
                    e.Use();
                    break;
                }

            case EventType.MouseUp when _drag != Drag.None:
                _drag = Drag.None;
                e.Use();
                break;

            case EventType.ScrollWheel:
                // Scrolling down (positive delta) shrinks by 0.05 and scrolling up grows by 0.05,
                // in smaller steps than the ±0.1 keys.
                Resize(e.delta.y > 0 ? -0.05f : 0.05f);
                e.Use();
                break;
        }
    }

    /// <summary>
    /// Move drags change PosX/PosY and Resize drags change Scale.
    /// </summary>
    private enum Drag { None, Move, Resize }

    /// <summary>
    /// Replaces any toast on screen and shows the new text for 2.5 seconds.
    /// </summary>
    public static void Toast(string text)
    {
        _toast = text;
        _toastUntil = Time.unscaledTime + 2.5f;
    }

    // ------------------------------------------------------------- drawing

    private static void DrawPanel(List<TrackedQuest> cards, List<float> heights, float x, float y, float total)
    {
        var cfg = Plugin.Cfg;
        // In layout mode the background alpha is raised to at least 0.85, so the panel stays
        // visible while editing even if opacity is set low.
        Fill(new Rect(x, y, PanelWidth, total), new Color(0.05f, 0.05f, 0.08f, Mathf.Max(cfg.Opacity.Value, LayoutMode ? 0.85f : 0f)));
        Fill(new Rect(x, y, 4f, total), Gold);

        if (LayoutMode)
        {
            Outline(new Rect(x, y, PanelWidth, total), Gold, 2f);
            // The grip is drawn in panel units at the same corner and size that HandleLayoutMouse
            // hit-tests in screen pixels.
            var handle = new Rect(x + PanelWidth - Handle, y + total - Handle, Handle, Handle);
            Fill(handle, Gold);
            Fill(new Rect(handle.x + 5, handle.yMax - 8, 12, 3), Color.black);
            Fill(new Rect(handle.xMax - 8, handle.y + 5, 3, 12), Color.black);
        }

        var rects = CardRects(x, y, heights);
        for (int i = 0; i < cards.Count; i++)
        {
            var q = cards[i];
            // Hidden quests appear only in layout mode, and a faint white wash sets them apart.
            if (LayoutMode && Tracker.IsHidden(q))
                Fill(rects[i], new Color(1f, 1f, 1f, 0.06f));

            DrawCard(q, rects[i]);

            // The sample card gets no remove button, matching the click test that skips it.
            if (LayoutMode && q != Sample)
            {
                var rm = RemoveButton(rects[i]);
                Fill(rm, Red);
                Fill(new Rect(rm.x + 5, rm.center.y - 1.5f, rm.width - 10, 3), Color.white);
            }
        }
    }

    // Card height measures the description at the width it will actually be
    // drawn in: TitleRow, then the description, then BarRow (progress bar) if
    // shown — then StatusRow last.
    private static float CardHeight(TrackedQuest q, float w)
    {
        // Every card has a title row and a status row. Only the description height and the
        // optional bar row make cards differ in height.
        float h = TitleRow;
        // 4 is subtracted so the description is measured at the 372-unit width that DrawCard lays
        // it out in.
        h += Hud.TextHeight(q.Description, _desc, w - 4f);
        if (ShowsBar(q)) h += BarRow;
        h += StatusRow;
        return h;
    }

    /// <summary>
    /// Cards with a count or an active timer (a fraction of zero or more) get a progress bar, and a
    /// negative timer fraction means no timer.
    /// </summary>
    private static bool ShowsBar(TrackedQuest q) => q.HasCount || q.TimerFraction >= 0f;

    private static void DrawCard(TrackedQuest q, Rect r)
    {
        if (Time.unscaledTime < q.FlashUntil)
        {
            // Alpha pulses between 0 and 0.5 at 10 radians per second, a cycle of about 0.63
            // seconds, until FlashUntil passes.
            float pulse = 0.25f + 0.25f * Mathf.Sin(Time.unscaledTime * 10f);
            Fill(new Rect(r.x - 6f, r.y - 5f, r.width + Pad, r.height + 10f), new Color(Green.r, Green.g, Green.b, pulse));
        }

        var status = StatusColor(q);
        float cy = r.y;
        bool showTimer = !string.IsNullOrEmpty(q.TimerText);
        // Fixed widths are reserved at the title's right for the timer text, and in layout mode
        // for the 22-unit remove button, so the title does not run under them.
        float timerWidth = showTimer ? 70f : 0f;
        float layoutReserve = LayoutMode && q != Sample ? 28f : 0f;

        // Colored status dot
        Fill(new Rect(r.x, cy + 8f, 10f, 10f), status);

        // Title
        Label(new Rect(r.x + BarRow, cy, r.width - BarRow - timerWidth - layoutReserve, TitleRow), q.Title, _title, Gold);
        if (showTimer)
            Label(new Rect(r.xMax - layoutReserve - timerWidth, cy, timerWidth, TitleRow), q.TimerText, _timer, status);
        cy += TitleRow;

        // Description
        float dh = Hud.TextHeight(q.Description, _desc, r.width);
        Label(new Rect(r.x, cy, r.width, dh), q.Description, _desc, Color.white);
        cy += dh;

        // Progress bar — for timer rows the bar tracks the time left instead.
        if (ShowsBar(q))
        {
            // A running timer takes over the bar, showing time left instead of count progress.
            float frac = q.TimerFraction >= 0f ? q.TimerFraction : q.Progress;
            var bar = new Rect(r.x, cy + 4f, r.width, 8f);
            Fill(bar, new Color(1f, 1f, 1f, 0.15f));
            // The fraction is clamped to 0–1 so the fill never runs past the bar or goes negative.
            Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(frac), bar.height), status);
            cy += BarRow;
        }

        // Status line. Counts are only shown when no timer has taken over the bar.
        string left = q.Status switch
        {
            QuestStatus.Success or QuestStatus.Complete => L.T("DONE  ", "تم  "),
            QuestStatus.Failed => "",
            _ => q.HasCount && q.TimerFraction < 0f ? $"{q.Current:N0} / {q.Target:N0}   " : "",
        };
        // For a counted quest with 11,162 of 15,000 and no timer, the line begins "11,162 /
        // 15,000" and then the status text.
        Label(new Rect(r.x, cy, r.width, StatusRow), left + q.StatusText, _status, status);
    }

    private static Color StatusColor(TrackedQuest q) => q.Status switch
    {
        QuestStatus.Success or QuestStatus.Complete => Green,
        QuestStatus.Failed => Red,
        QuestStatus.Hurry => q.TimerFraction < 0.10f ? Red : Yellow,
        QuestStatus.OnTrack => Green,
        QuestStatus.Idle or QuestStatus.NotThisStage => Grey,
        _ => Blue,
    };

    private static void DrawLayoutHelp(float sw)
    {
        string text = L.T(
            "MOVE / RESIZE TRACKER   ·   Drag the panel to move it   ·   Scroll or drag the corner to resize   ·   Red button: untrack   ·   [R] reset   ·   [Esc] done",
            "تحريك وتغيير حجم المتتبع   ·   اسحب اللوحة لتحريكها   ·   استخدم العجلة أو اسحب الزاوية لتغيير الحجم   ·   الزر الأحمر: إلغاء التتبع   ·   [R] إعادة ضبط   ·   [Esc] تم");
        var size = Measure(text, _hint);
        // The banner is centred horizontally at the top of overlay space, with 14 units of padding
        // on each side.
        var rect = new Rect((sw - size.x) / 2f - 14f, 20f, size.x + 28f, size.y + 14f);
        Fill(rect, new Color(0, 0, 0, 0.9f));
        Outline(rect, Gold, 2f);
        Label(new Rect(rect.x + 14, rect.y + 7, size.x, size.y), text, _hint, Gold);
    }

    private static void DrawPanelTag(Rect panelScreen, float b, float sh)
    {
        string text = L.T(
            $"Press [{Plugin.Cfg.LayoutKey.Value}] to move / resize / remove",
            $"اضغط [{Plugin.Cfg.LayoutKey.Value}] للتحريك / تغيير الحجم / الإزالة");
        var size = Measure(text, _tag);
        var tag = new Vector2(size.x + 14f, size.y + 6f);

        float gx = panelScreen.x / b;
        // The tag goes just above the panel. If that would run off the top, it goes just below
        // instead, then it is clamped so it does not run off the bottom.
        float gy = panelScreen.y / b - tag.y - 2f;
        if (gy < 0f) gy = panelScreen.yMax / b + 2f;
        gy = Mathf.Min(gy, sh - tag.y);

        var rect = new Rect(gx, gy, tag.x, tag.y);
        Fill(rect, new Color(0, 0, 0, 0.85f));
        Fill(new Rect(rect.x, rect.y, 3f, rect.height), Gold);
        Label(new Rect(rect.x + 8, rect.y + 3, size.x, size.y), text, _tag, Gold);
    }

    private static void DrawHoverHint(Vector2 mouse)
    {
        bool pinned = Tracker.IsPinned(Tracker.HoveredId);
        string action = pinned ? L.T("Untrack quest", "إلغاء تتبع المهمة") : L.T("Track quest", "تتبع المهمة");
        // The double-click option is mentioned only for clickable hover targets when ClickToTrack
        // is on. The pin key is always listed.
        string hint = (Tracker.HoveredKind == HoverKind.Clickable && Plugin.Cfg.ClickToTrack.Value
            ? L.T($"[Double-click] or [{Plugin.Cfg.PinKey.Value}]", $"[نقرتان] أو [{Plugin.Cfg.PinKey.Value}]")
            : $"[{Plugin.Cfg.PinKey.Value}]") + " " + action;

        var size = Measure(hint, _hint);
        // The hint is offset 20 units down and right of the cursor so it does not sit under the
        // pointer.
        var rect = new Rect(mouse.x + 20f, mouse.y + 20f, size.x + 18f, size.y + 10f);
        Fill(rect, new Color(0, 0, 0, 0.88f));
        Outline(rect, pinned ? Grey : Gold, 1f);
        Label(new Rect(rect.x + 9, rect.y + 5, size.x, size.y), hint, _hint, pinned ? Grey : Gold);
    }

    private static void DrawToast(float sw)
    {
        var size = Measure(_toast, _hint);
        var rect = new Rect((sw - size.x) / 2f - 14f, 80f, size.x + 28f, size.y + 14f);
        Fill(rect, new Color(0, 0, 0, 0.88f));
        Label(new Rect(rect.x + 14, rect.y + 7, size.x, size.y), _toast, _hint, Gold);
    }

    // ------------------------------------------------------------ helpers

    internal static void Fill(Rect r, Color c)
    {
        // Tints the 1×1 white texture with GUI.color, then restores the previous color so later
        // GUI calls are not tinted.
        var prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = prev;
    }

    internal static void Outline(Rect r, Color c, float t)
    {
        // Four strips of thickness t drawn inside the rect's edges, so the outline does not grow
        // the rect.
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    internal static bool Btn(Rect r, string text, GUIStyle style)
        => GUI.Button(r, new GUIContent(Rtl.Visual(text ?? "", style)), style);

    internal static void Label(Rect r, string text, GUIStyle style, Color c)
    {
        text ??= "";
        // Arabic text is run through Rtl.Visual at the label width and drawn with a right-aligned
        // copy of the style. Other text is drawn unchanged.
        if (Rtl.HasArabic(text))
        {
            text = Rtl.Visual(text, style, r.width);
            style = RightAligned(style);
        }
        // contentColor tints only the text, and it is restored afterwards for the next draw call.
        var prev = GUI.contentColor;
        GUI.contentColor = c;
        GUI.Label(r, text, style);
        GUI.contentColor = prev;
    }

    internal static Vector2 Measure(string text, GUIStyle style)
        => style.CalcSize(new GUIContent(Rtl.Visual(text ?? "", style)));

    /// <summary>
    /// Height needed to draw <paramref name="text"/> at <paramref name="width"/>, respecting
    /// that Arabic text is laid out re-wrapped by <see cref="Rtl.Visual"/> and then
    /// right-aligned for drawing (different line breaks/widths vs. a left-aligned Latin
    /// layout of the same string).
    /// </summary>
    internal static float TextHeight(string text, GUIStyle style, float width)
    {
        text ??= "";
        if (!Rtl.HasArabic(text))
            return style.CalcHeight(new GUIContent(text), width);
        // The right-aligned style has word wrap off, so the height comes from the line breaks that
        // Rtl.Visual put into the text.
        return RightAligned(style).CalcHeight(new GUIContent(Rtl.Visual(text, style, width)), width);
    }

    // IL2CPP may hand out a new managed GUIStyle wrapper for the same native style,
    // so the cache is keyed on the underlying native pointer instead of the wrapper.
    private static readonly Dictionary<nint, GUIStyle> RightStyles = new();

    private static GUIStyle RightAligned(GUIStyle s)
    {
        if (RightStyles.TryGetValue(s.Pointer, out var cached)) return cached;
        // Wrapping is off so lines break only where the converted text already has breaks. Left
        // anchors map to their right counterparts and any other anchor is kept.
        var r = new GUIStyle(s) { wordWrap = false };
        r.alignment = s.alignment switch
        {
            TextAnchor.UpperLeft => TextAnchor.UpperRight,
            TextAnchor.MiddleLeft => TextAnchor.MiddleRight,
            TextAnchor.LowerLeft => TextAnchor.LowerRight,
            _ => s.alignment,
        };
        RightStyles[s.Pointer] = r;
        return r;
    }

    /// <summary>
    /// Style and color accessors for other UI code in the assembly. The styles are null until the
    /// first Draw has run EnsureStyles.
    /// </summary>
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

    private static void EnsureStyles()
    {
        // Rebuilds everything when the styles were never made or the white texture reference is
        // missing, since Fill needs it.
        if (_stylesReady && _white is not null) return;

        _white = new Texture2D(1, 1);
        _white.SetPixel(0, 0, Color.white);
        _white.Apply();
        // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset cleanup,
        // so it lives for the whole session.
        _white.hideFlags = HideFlags.HideAndDontSave;

        _title = Make(GUI.skin.label, 19, FontStyle.Bold);
        _desc = Make(GUI.skin.label, 15, FontStyle.Normal, wrap: true);
        _status = Make(GUI.skin.label, 15, FontStyle.Bold);
        _timer = Make(GUI.skin.label, 19, FontStyle.Bold);
        // Timer text is right-aligned so it hugs the right edge of its reserved 70-unit slot.
        _timer.alignment = TextAnchor.MiddleRight;
        _hint = Make(GUI.skin.label, 15, FontStyle.Bold);
        _tag = Make(GUI.skin.label, 12, FontStyle.Bold);
        _header = Make(GUI.skin.label, 20, FontStyle.Bold);
        _rowTitle = Make(GUI.skin.label, 16, FontStyle.Bold);
        _rowDesc = Make(GUI.skin.label, 13, FontStyle.Normal, wrap: true);
        _button = Make(GUI.skin.button, 14, FontStyle.Bold);
        _tab = Make(GUI.skin.button, 13, FontStyle.Normal);
        _tabOn = Make(GUI.skin.button, 13, FontStyle.Bold);
        // The selected tab differs from the normal one only in bold text and gold color.
        _tabOn.normal.textColor = Gold;
        _field = Make(GUI.skin.textField, 15, FontStyle.Normal);

        _stylesReady = true;
    }

    private static GUIStyle Make(GUIStyle baseStyle, int size, FontStyle style, bool wrap = false)
    {
        // Copies the skin's base style so the global skin is never changed, and turns on rich text
        // for tags such as color markup.
        var s = new GUIStyle(baseStyle)
        {
            fontSize = size,
            fontStyle = style,
            wordWrap = wrap,
            richText = true,
        };
        // Text defaults to white so Label's contentColor tint gives the intended color.
        s.normal.textColor = Color.white;
        return s;
    }
}
