/*
 * Binds each tracker option to the BepInEx config file in four sections: Keys, Panel, General and
 * Tracking. Each option gets a default, a player-facing description and, for several, an accepted
 * range or list of values. Other code reads and sets the options through the public readonly
 * fields. The constructor switches autosave off and then saves once, so later changes reach disk
 * only through Save. The default position and size are also exposed as constants.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QuestTracker;

internal class Settings
{
    /// <summary>
    /// Position defaults are shares of the screen, as the PositionX and PositionY descriptions say.
    /// For example, 0.012 of a 1920-pixel-wide screen puts the left edge about 23 pixels in, and
    /// 0.36 of 1080 puts the top about 389 pixels down.
    /// </summary>
    public const float DefaultPosX = 0.012f, DefaultPosY = 0.36f, DefaultScale = 1f;

    public readonly ConfigEntry<KeyCode> PinKey, PickerKey, HudKey, LayoutKey, DumpKey;
    public readonly ConfigEntry<float> PosX, PosY, Scale, Opacity;
    public readonly ConfigEntry<bool> ShowHud, ShowInMenus, ClickToTrack;
    public readonly ConfigEntry<float> HideFailedAfter, HideCompletedAfter;
    public readonly ConfigEntry<string> Language;
    public readonly ConfigEntry<bool> CheckForUpdates;
    public readonly ConfigEntry<int> MaxPinned;
    public readonly ConfigEntry<string> Pinned, TimerOverrides;
    /// <summary>
    /// Kept so Save writes the same ConfigFile that every entry was bound to.
    /// </summary>
    readonly ConfigFile _file;

    public void Save() => _file.Save();

    public Settings(ConfigFile cfg)
    {
        _file = cfg;
        // Bind takes the stored value when the section and key already exist in the file, so these
        // defaults apply only to entries that are missing.
        PinKey = cfg.Bind("Keys", "TrackHoveredQuest", KeyCode.T,
            "Hover a quest (Quests menu, main-menu quests, a locked skin or a locked unlock) and press this key to track or untrack it.");
        PickerKey = cfg.Bind("Keys", "OpenQuestList", KeyCode.F7,
            "Opens the quest list so you can pick quests to track from anywhere.");
        HudKey = cfg.Bind("Keys", "ToggleTracker", KeyCode.F6,
            "Shows or hides the tracker panel.");
        LayoutKey = cfg.Bind("Keys", "MoveResizeTracker", KeyCode.F8,
            "Layout mode: drag the panel to move it, scroll or drag its corner to resize. Press again (or Esc) when done.");
        DumpKey = cfg.Bind("Keys", "ExportQuestList", KeyCode.F9,
            "Writes every quest and its progress to BepInEx/QuestTracker_quests.tsv (handy for bug reports).");

        // The acceptable range limits both position values to 0..1, from left or top edge to right
        // or bottom edge.
        PosX = cfg.Bind("Panel", "PositionX", DefaultPosX, new ConfigDescription(
            "Left edge of the panel, as a share of screen width (0 = left, 1 = right). Easier: press F8 in game and drag it.",
            new AcceptableValueRange<float>(0f, 1f)));
        PosY = cfg.Bind("Panel", "PositionY", DefaultPosY, new ConfigDescription(
            "Top edge of the panel, as a share of screen height (0 = top, 1 = bottom).",
            new AcceptableValueRange<float>(0f, 1f)));
        Scale = cfg.Bind("Panel", "Size", DefaultScale, new ConfigDescription(
            "Size of the panel (1 = default). It also scales with your screen resolution.",
            new AcceptableValueRange<float>(0.5f, 2.5f)));
        Opacity = cfg.Bind("Panel", "BackgroundOpacity", 0.8f, new ConfigDescription(
            "How dark the panel background is.", new AcceptableValueRange<float>(0f, 1f)));
        ShowHud = cfg.Bind("Panel", "Visible", true,
            "Whether the tracker panel is shown (also toggled in game with the ToggleTracker key).");
        ShowInMenus = cfg.Bind("Panel", "ShowInMenus", true,
            "Also show tracked quests while in the main menu.");
        ClickToTrack = cfg.Bind("Panel", "ClickToTrack", true,
            "Double-clicking a main-menu quest, a locked skin or a locked unlock also tracks it.");
        // Both hide delays accept 0 to 120 seconds, and 0 switches hiding off.
        HideFailedAfter = cfg.Bind("Panel", "HideFailedAfterSeconds", 8f, new ConfigDescription(
            "A failed quest disappears from the panel after this many seconds (it stays tracked and comes back on the next stage or run). 0 = never hide.",
            new AcceptableValueRange<float>(0f, 120f)));
        HideCompletedAfter = cfg.Bind("Panel", "HideCompletedAfterSeconds", 8f, new ConfigDescription(
            "A completed quest disappears from the panel after this many seconds (remove it for good in F8 layout mode). 0 = never hide.",
            new AcceptableValueRange<float>(0f, 120f)));
        // These values are exactly the strings L.Arabic compares against. Arabic and English force
        // a choice, and anything else, Auto included, falls through to the Arabic mod lookup.
        Language = cfg.Bind("Panel", "Language", "Auto", new ConfigDescription(
            "Language of the tracker's own labels. Auto = Arabic when the game is set to Arabic (Megabonk Arabic mod).",
            new AcceptableValueList<string>("Auto", "English", "Arabic")));
        CheckForUpdates = cfg.Bind("General", "CheckForUpdates", true,
            "Once per launch, ask Nexus if a newer Quest Tracker is out and show a small notice in the menus. Nothing is downloaded.");
        // At least one and at most six quests can be tracked at once.
        MaxPinned = cfg.Bind("Tracking", "MaxTrackedQuests", 3, new ConfigDescription(
            "How many quests you can track at once.", new AcceptableValueRange<int>(1, 6)));
        Pinned = cfg.Bind("Tracking", "TrackedQuests", "",
            "Internal names of the quests you are tracking (managed by the mod, no need to edit).");
        TimerOverrides = cfg.Bind("Tracking", "TimerOverrides", "",
            "Advanced: force a timer for a quest. Format: questName=boss:30, otherQuest=stage:360 " +
            "(boss = timer starts when the boss spawns, stage = timer starts when the stage starts, values in seconds).");
        // autosave off: the file is written here and through Save()
        cfg.SaveOnConfigSet = false;
        // Saving once after all Bind calls writes any newly bound entries, with their
        // descriptions, into the file.
        cfg.Save();
    }
}
