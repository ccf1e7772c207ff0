using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuestTracker;

/// <summary>
/// Finds the UI under the cursor that is a quest tile, a quick quest container, a locked skin or a
/// locked unlock card, and hands its achievement to the tracker. Only containers and cards can be
/// clicked to track their achievement.
/// </summary>
internal static class UiHoverScanner
{
    private static bool _hovering;
    private static MyAchievement _clickable;
    private static Il2CppSystem.Collections.Generic.List<RaycastResult> _results;
    private static PointerEventData _pointer;
    private static EventSystem _pointerOwner;
    private const float DoubleClickSeconds = 0.4f;
    private static MyAchievement _lastClick;
    private static float _lastClickTime;

    /// <summary>
    /// Called for every IMGUI event: finds the quest under the mouse in the game's UI, and tracks a
    /// clickable one that is clicked twice within DoubleClickSeconds.
    /// </summary>
    public static void Scan(Event e)
    {
        var system = EventSystem.current;
        if (system == null)
        {
            Clear();
            return;
        }

        // Pointer data belongs to one event system, so a new one (after a scene change) gets its own.
        if (_pointer == null || _pointerOwner != system)
        {
            _pointer = new PointerEventData(system);
            _pointerOwner = system;
        }
        _results ??= new Il2CppSystem.Collections.Generic.List<RaycastResult>();

        // IMGUI counts y down from the top of the screen, the UI up from the bottom.
        _pointer.position = new Vector2(e.mousePosition.x, Screen.height - e.mousePosition.y);
        _results.Clear();
        system.RaycastAll(_pointer, _results);

        var taken = false;
        for (var i = 0; i < _results.Count && !taken; i++)
            taken = _results[i].gameObject != null && TryHover(_results[i].gameObject);
        if (!taken)
            Clear();

        if (e.type != EventType.MouseDown || e.button != 0 || _clickable == null)
            return;
        if (_clickable == _lastClick && Time.unscaledTime - _lastClickTime <= DoubleClickSeconds)
        {
            // A third click starts a new pair instead of toggling the quest back.
            _lastClick = null;
            Tracker.ClickTrack(_clickable);
        }
        else
        {
            _lastClick = _clickable;
            _lastClickTime = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a tile inside a container reports
    /// as the tile and stays non-clickable.
    /// </summary>
    private static bool TryHover(GameObject go)
    {
        // Prefer the tile object over the containers around it.
        var tile = go.GetComponentInParent<MyButtonQuest>();
        if (tile != null && tile.achievement != null) { Set(tile.achievement, HoverKind.KeyOnly, false); return true; }

        var quick = go.GetComponentInParent<QuickQuestContainer>();
        if (quick != null && quick.currentAchievement != null) { Set(quick.currentAchievement, HoverKind.Clickable, true); return true; }

        // A look that is already unlocked has nothing left to track.
        var skin = go.GetComponentInParent<SkinContainer>();
        if (skin != null)
        {
            // A skin container that matches but is unlocked or empty ends the scan here, so no
            // card lookup runs for it.
            if (skin.skin == null || !skin.IsLocked()) return false;
            var req = skin.skin.GetUnlockRequirement();
            if (req == null) return false;
            Set(req, HoverKind.Clickable, true);
            return true;
        }

        var cardButton = go.GetComponentInParent<MyButtonUnlock>();
        var card = cardButton != null ? cardButton.unlockContainer : null;
        if (card != null && !card.isUnlocked && card.unlockable != null)
        {
            var req = card.unlockable.GetUnlockRequirement();
            if (req == null) return false;
            Set(req, HoverKind.Clickable, true);
            return true;
        }

        return false;
    }

    private static void Set(MyAchievement a, HoverKind kind, bool clickable)
    {
        Tracker.SetHovered(a, kind);
        _hovering = true;
        // The clickable target is kept only when the config allows click-to-track; otherwise
        // clicks on containers and cards do nothing.
        _clickable = clickable && Plugin.Cfg.ClickToTrack.Value ? a : null;
    }

    private static void Clear()
    {
        _clickable = null;
        // Clearing only notifies the tracker when something was hovered, so calling this every
        // frame with nothing under the cursor costs nothing.
        if (!_hovering) return;
        _hovering = false;
        Tracker.ClearHovered();
    }
}
