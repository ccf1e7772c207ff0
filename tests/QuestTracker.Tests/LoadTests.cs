/*
 * Starts the plug-in with a hand-written config that holds out-of-range and unknown values.
 * Loading writes every setting's key back, clamps Size, raises MaxTrackedQuests to at least 1,
 * falls back to Auto for an unknown language and reads the tracked ids in their listed order.
 */
using System.IO;
using System.Linq;
using QuestTracker.Example;
using Xunit;

namespace QuestTracker.Tests;

public class LoadTests
{
    [Fact]
    public void Load_WritesEverySetting_ReadsTrackedQuests_AndClampsOutOfRangeValues()
    {
        Game.Start("[Panel]\nSize = 9\nLanguage = Klingon\n\n[Tracking]\nMaxTrackedQuests = 0\nTrackedQuests = a_ogre, a_flawless\n");

        var file = File.ReadAllText(Game.ConfigPath);
        foreach (var key in new[]
                 {
                     "TrackHoveredQuest", "OpenQuestList", "ToggleTracker", "MoveResizeTracker", "ExportQuestList", "ToggleQuestGuide",
                     "PositionX", "PositionY", "Size", "BackgroundOpacity", "Visible", "ShowInMenus", "ClickToTrack",
                     "HideFailedAfterSeconds", "HideCompletedAfterSeconds", "MinimapArrows", "Language", "CheckForUpdates",
                     "MaxTrackedQuests", "TrackedQuests", "TimerOverrides",
                 })
            Assert.Contains("\n" + key + " = ", file);
        // Size 9 is clamped to the top of the range, 2.5, and the clamped value is written back to
        // the file.
        Assert.Contains("Size = 2.5", file);
        Assert.Equal(2.5f, Plugin.Cfg.Scale.Value);
        // MaxTrackedQuests 0 is raised to 1.
        Assert.Equal(1, Plugin.Cfg.MaxPinned.Value);
        Assert.Equal("Auto", Plugin.Cfg.Language.Value);

        // Both listed quests stay pinned at load, even though the limit is now 1.
        Assert.Equal(new[] { "a_ogre", "a_flawless" }, Tracker.Pinned.Select(p => p.Id));
        Assert.Contains("[Info] Quest Tracker 1.2.0 loaded. Hover a quest and press T to track it, or press F7 to open the quest list.", Game.LogText);

        // The pins bind to the game's quests on the first tick.
        Host.Wait(0.3f);
        Assert.Equal("Goblin Slayer", Tracker.Pinned[0].Title);
    }
}
