/*
 * Exposes the mod's settings as BepInEx config entries bound on one ConfigFile. The constructor
 * binds each entry to a section, key, default and description, and some entries also get an
 * allowed range or list of values. The readonly fields hold the live entries, which other code
 * reads and sets through their Value. Automatic saving is turned off once every entry is bound, so
 * changed values stay in memory until Save is called.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// All the mod's settings: what the keys are, where the panel sits, which quests
/// you track and how the timers behave.
/// </summary>
internal class Settings
{
    /// <summary>
    /// Key bindings carry only a description string and no acceptable-value constraint, so any
    /// KeyCode stored in the file is kept.
    /// </summary>
    public readonly ConfigEntry<KeyCode> PinKey;
    public readonly ConfigEntry<KeyCode> PickerKey;
    public readonly ConfigEntry<KeyCode> HudKey;
    public readonly ConfigEntry<KeyCode> LayoutKey;
    public readonly ConfigEntry<KeyCode> DumpKey;
    public readonly ConfigEntry<KeyCode> GuideKey;
    /// <summary>
    /// A share of screen width, per its description: the default 0.012 on a 1920-pixel-wide screen
    /// puts the left edge about 23 pixels in.
    /// </summary>
    public readonly ConfigEntry<float> PosX;
    public readonly ConfigEntry<float> PosY;
    public readonly ConfigEntry<float> Scale;
    public readonly ConfigEntry<float> Opacity;
    public readonly ConfigEntry<bool> ShowHud;
    public readonly ConfigEntry<bool> ShowInMenus;
    public readonly ConfigEntry<bool> ClickToTrack;
    /// <summary>
    /// Seconds before a failed quest leaves the panel, from 0 to 120, where 0 means never hide;
    /// HideCompletedAfter works the same way for completed quests.
    /// </summary>
    public readonly ConfigEntry<float> HideFailedAfter;
    public readonly ConfigEntry<float> HideCompletedAfter;
    public readonly ConfigEntry<bool> ShowGuide;
    public readonly ConfigEntry<bool> GuideMinimap;
    public readonly ConfigEntry<float> GuideScale;
    public readonly ConfigEntry<string> Language;
    public readonly ConfigEntry<bool> CheckForUpdates;
    /// <summary>
    /// Bound with a range of 1 to 6 and a default of 3.
    /// </summary>
    public readonly ConfigEntry<int> MaxPinned;
    /// <summary>
    /// A single string that holds the tracked quests' internal names.
    /// </summary>
    public readonly ConfigEntry<string> Pinned;
    /// <summary>
    /// Per its description, each entry has the form questName=anchor:seconds and entries are
    /// separated by commas, so otherQuest=stage:360 asks for a 360-second timer that starts with
    /// the stage.
    /// </summary>
    public readonly ConfigEntry<string> TimerOverrides;
    /// <summary>
    /// Kept so that Save can write this same file later.
    /// </summary>
    private readonly ConfigFile _file;

    /// <summary>Default panel position and size.</summary>
    public const float DefaultPosX = 0.012f;
    /// <summary>
    /// Public constants, so code outside the constructor can use the same values as the PositionX,
    /// PositionY and Size defaults.
    /// </summary>
    public const float DefaultPosY = 0.36f;
    public const float DefaultScale = 1f;

    /// <summary>
    /// Writes every bound entry's current value to disk. This call is needed because
    /// SaveOnConfigSet is off: changes to Pinned, PosX or any other entry are lost on exit without
    /// it.
    /// </summary>
    public void Save() => _file.Save();

    public Settings(ConfigFile cfg)
    {
        // Stored before any binding so that Save always has a file to write to.
        _file = cfg;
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
        GuideKey = cfg.Bind("Keys", "ToggleQuestGuide", KeyCode.F10,
            "Shows or hides the quest guide (the arrow around your character that shows which way to go for a tracked quest).");
        // This entry uses the DefaultPosX constant rather than a literal, so the default and the
        // constant stay the same.
        PosX = cfg.Bind("Panel", "PositionX", DefaultPosX,
            new ConfigDescription("Left edge of the panel, as a share of screen width (0 = left, 1 = right). " +
                "Easier: press F8 in game and drag it.", new AcceptableValueRange<float>(0f, 1f)));
        PosY = cfg.Bind("Panel", "PositionY", DefaultPosY,
            new ConfigDescription("Top edge of the panel, as a share of screen height (0 = top, 1 = bottom).", new AcceptableValueRange<float>(0f, 1f)));
        // Allowed sizes run from 0.5 to 2.5, with 1 as the default.
        Scale = cfg.Bind("Panel", "Size", DefaultScale,
            new ConfigDescription("Size of the panel (1 = default). It also scales with your screen resolution.",
                new AcceptableValueRange<float>(0.5f, 2.5f)));
        Opacity = cfg.Bind("Panel", "BackgroundOpacity", 0.8f,
            new ConfigDescription("How dark the panel background is.", new AcceptableValueRange<float>(0f, 1f)));
        ShowHud = cfg.Bind("Panel", "Visible", true, "Whether the tracker panel is shown (also toggled in game with the ToggleTracker key).");
        ShowInMenus = cfg.Bind("Panel", "ShowInMenus", true, "Also show tracked quests while in the main menu.");
        ClickToTrack = cfg.Bind("Panel", "ClickToTrack", true,
            "Double-clicking a main-menu quest, a locked skin or a locked unlock also tracks it.");
        HideFailedAfter = cfg.Bind("Panel", "HideFailedAfterSeconds", 8f,
            new ConfigDescription("A failed quest disappears from the panel after this many seconds (it stays tracked and comes back on the next stage or run). 0 = never hide.", new AcceptableValueRange<float>(0f, 120f)));
        HideCompletedAfter = cfg.Bind("Panel", "HideCompletedAfterSeconds", 8f,
            new ConfigDescription("A completed quest disappears from the panel after this many seconds (remove it for good in F8 layout mode). 0 = never hide.", new AcceptableValueRange<float>(0f, 120f)));
        ShowGuide = cfg.Bind("Guide", "Visible", true,
            "During a run, show an arrow around your character pointing the way to tracked quests that need a place (shrine, crypt, hidden item, enemy type). " +
            "It shows only the direction, never the exact spot. Also toggled in game with the ToggleQuestGuide key.");
        GuideMinimap = cfg.Bind("Guide", "MinimapArrows", false,
            "Also put an arrow on the edge of the game's minimap pointing toward the quest target.");
        GuideScale = cfg.Bind("Guide", "Size", 1f,
            new ConfigDescription("Size of the guide arrows and labels (1 = default).", new AcceptableValueRange<float>(0.5f, 2.5f)));
        // Only Auto, English or Arabic are allowed, with Auto as the default.
        Language = cfg.Bind("Panel", "Language", "Auto",
            new ConfigDescription("Language of the tracker's own labels. Auto = Arabic when the game is set to Arabic (Megabonk Arabic mod).",
                new AcceptableValueList<string>("Auto", "English", "Arabic")));
        CheckForUpdates = cfg.Bind("General", "CheckForUpdates", true,
            "Once per launch, ask Nexus if a newer Quest Tracker is out and show a small notice in the menus. Nothing is downloaded.");
        // An int entry, unlike the float ranges above.
        MaxPinned = cfg.Bind("Tracking", "MaxTrackedQuests", 3,
            new ConfigDescription("How many quests you can track at once.", new AcceptableValueRange<int>(1, 6)));
        Pinned = cfg.Bind("Tracking", "TrackedQuests", "",
            "Internal names of the quests you are tracking (managed by the mod, no need to edit).");
        TimerOverrides = cfg.Bind("Tracking", "TimerOverrides", "",
            "Advanced: force a timer for a quest. Format: questName=boss:30, otherQuest=stage:360 " +
            "(boss = timer starts when the boss spawns, stage = timer starts when the stage starts, values in seconds).");

        // Write the file once; SaveOnConfigSet off so our setters never force file writes.
        cfg.SaveOnConfigSet = false;
        // This first save writes every bound key to the file, including keys that were missing,
        // with their defaults and descriptions. Because it runs after SaveOnConfigSet is set to
        // false, it is the only write the constructor makes.
        cfg.Save();
    }
}
