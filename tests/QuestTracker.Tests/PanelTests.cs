/*
 * Drives the quest list (F7), the tracker panel, layout mode (F8), hiding (F6) and export (F9)
 * with simulated keys, clicks and drags. It checks what is drawn, the config file and the export
 * file. The list filters by search text, by tab and by the show-completed toggle, and tracking
 * from it obeys MaxTrackedQuests. The panel draws one card per tracked quest with a progress bar,
 * hides finished cards after a set delay and, in layout mode, moves, scales and removes them.
 * Config reads the file fresh each time, so asserts see what has been saved by then.
 */
using System;
using System.IO;
using System.Linq;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>The quest list, the panel, and the F6, F8 and F9 keys.</summary>
public class PanelTests
{
    /// <summary>
    /// A quest whose display name throws, so the export has to write an error row for it and carry
    /// on.
    /// </summary>
    private class BrokenQuest : MyAchievement
    {
        public override string GetDisplayName() => throw new InvalidOperationException("quest data gone");
    }

    private static string Config => File.ReadAllText(Game.ConfigPath);

    [Fact]
    public void QuestList_ListsSearchesFiltersAndTracks()
    {
        Game.Start();
        // Hidden in menus, so the list leaves it out.
        World.Quest("a_secret", "a_secret", "Find the secret").hiddenInMenus = true;
        Host.Key(KeyCode.F7);
        Assert.True(Picker.Open);
        Assert.True(Game.Shows("Goblin Slayer") && Game.Draws("Party Time"));
        Assert.False(Game.Draws("a_secret"));
        // Level Up is completed, and completed quests are hidden by default.
        Assert.False(Game.Draws("Level Up"));

        // The search matches names and requirements; backspace and the x box edit it.
        Game.ClickOn("Click here to search quests...");
        Host.Type("gobz");
        // gobz matches nothing; one backspace leaves gob, which matches Goblin Slayer and not Boss
        // Buster.
        Assert.True(Game.Draws("No quests match \"gobz\""));
        Host.Key(KeyCode.Backspace);
        Assert.True(Game.Shows("Goblin Slayer"));
        Assert.False(Game.Draws("Boss Buster"));
        // The x box clears the search; calcium then finds Bone Collector through its requirement,
        // not its title.
        Game.ClickOn("x");
        Host.Type("calcium");
        Assert.True(Game.Shows("Bone Collector"));
        Assert.False(Game.Shows("Goblin Slayer"));
        Game.ClickOn("x");

        // Tracking one more than MaxTrackedQuests drops the oldest.
        Plugin.Cfg.MaxPinned.Value = 2;
        // Each Track button is picked on the row of its quest title; with a limit of 2 the third
        // one drops Goblin Slayer, the first tracked.
        Game.ClickOn("Track", Game.Find("Goblin Slayer   <size=12>(120 / 500)</size>").y);
        Game.ClickOn("Track", Game.Find("Boss Buster").y);
        Game.ClickOn("Track", Game.Find("Flawless").y);
        Assert.Equal(new[] { "a_bossBuster", "a_flawless" }, Tracker.Pinned.Select(p => p.Id));
        // The header counts tracked quests against the limit.
        Assert.True(Game.Draws("Quest Tracker  ·  2/2 tracked"));

        Game.ClickOn("Tracked");
        // The Tracked tab lists only the two pinned quests, each with an Untrack button.
        Assert.Equal(2, Host.Texts.Count(d => d.Text == "Untrack"));
        Assert.False(Game.Shows("Goblin Slayer"));
        Game.ClickOn("Skins");
        Assert.True(Game.Draws("Party Time"));
        // The Skins tab keeps skin quests such as Party Time and leaves out others.
        Assert.False(Game.Draws("Stage Rush"));
        Game.ClickOn("All");

        // Completed quests show only on request, unless they are tracked.
        Game.ClickOn("[  ]  Show completed");
        Assert.True(Game.Shows("Level Up"));
        Game.ClickOn("[x]  Show completed");
        Assert.False(Game.Shows("Level Up"));
        // A tracked completed quest shows even while the toggle is off.
        Tracker.TogglePin(World.Quests["a_level10"]);
        Host.Frame();
        Assert.True(Game.Shows("Level Up"));

        Host.Key(KeyCode.Escape);
        Assert.False(Picker.Open);
        Host.Key(KeyCode.F7);
        Game.ClickOn("X");
        Assert.False(Picker.Open);
    }

    [Fact]
    public void Panel_ShowsACardPerTrackedQuest_InMenusUnlessShowInMenusIsOff()
    {
        Game.Start();
        Game.Track("a_ogre");
        Host.Wait(0.5f);
        Assert.True(Game.Draws("Goblin Slayer"));
        Assert.True(Game.Draws("Kill 500 goblins"));
        Assert.True(Game.Draws("120 / 500   380 to go"));
        // The bar is filled to the quest's progress, 120 of 500, of the card's 372 width.
        Assert.Contains(GUI.Drawn, d => d.Text == null && Math.Abs(d.Rect.width - 372f * 0.24f) < 0.1f);

        // Hovering the card shows the layout-mode hint.
        Host.Mouse(100f, 420f);
        Assert.True(Game.Draws("Press [F8] to move / resize / remove"));

        // ShowInMenus off hides the panel only outside a run; in a run the card is back.
        Plugin.Cfg.ShowInMenus.Value = false;
        Host.Frame();
        Assert.False(Game.Draws("Goblin Slayer"));
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        Assert.True(Game.Draws("Goblin Slayer"));
    }

    [Fact]
    public void FailedQuest_LeavesThePanelAfterHideFailedAfter_AndZeroKeepsIt()
    {
        Game.Start();
        Game.Track("a_flawless");
        World.Run(EMap.Forest);
        World.Hit();
        // The failed card is still drawn five seconds after the hit and gone after nine, so the
        // default HideFailedAfterSeconds lies between 5 and 9.
        Host.Wait(5f);
        Assert.True(Game.Draws("Flawless"));
        Host.Wait(4f);
        Assert.False(Game.Draws("Flawless"));

        // Zero turns hiding off, so the failed card comes back on the next frame.
        Plugin.Cfg.HideFailedAfter.Value = 0f;
        Host.Frame();
        Assert.True(Game.Draws("Flawless"));
    }

    [Fact]
    public void F6_HidesAndShowsThePanel_AndSavesIt()
    {
        Game.Start();
        Game.Track("a_ogre");
        Host.Key(KeyCode.F6);
        Assert.False(Game.Draws("Goblin Slayer"));
        Assert.True(Game.Draws("Quest tracker hidden"));
        // Visible = false is searched only between [Panel] and the next section header.
        Assert.Contains("Visible = false", Config.Split("[Panel]")[1].Split("[")[0]);

        Host.Key(KeyCode.F6);
        Assert.True(Game.Draws("Goblin Slayer"));
        Assert.Contains("Visible = true", Config.Split("[Panel]")[1].Split("[")[0]);
    }

    [Fact]
    public void F8_MovesResizesResetsAndUntracks_SavingOnLeave()
    {
        Game.Start();
        Game.Track("a_ogre");
        Host.Key(KeyCode.F8);
        Assert.True(Hud.LayoutMode);

        // A drag of (200, 100) pixels moves the stored position, a fraction of the 1920 by 1080
        // screen, from (0.012, 0.36) by 200/1920 and 100/1080.
        Host.Drag(100f, 420f, 300f, 520f);
        Assert.Equal((0.012f * 1920f + 200f) / 1920f, Plugin.Cfg.PosX.Value, 4);
        Assert.Equal((0.36f * 1080f + 100f) / 1080f, Plugin.Cfg.PosY.Value, 4);
        // The file still holds 0.012, because the move is saved only on leaving layout mode.
        Assert.Contains("PositionX = 0.012\n", Config);

        // One scroll step down adds 0.05, giving 1.05; the 25 keypad-plus presses stop at the 2.5
        // ceiling.
        Host.Scroll(-1f);
        Assert.Equal(1.05f, Plugin.Cfg.Scale.Value);
        Host.Key(KeyCode.Plus);
        Host.Key(KeyCode.Minus);
        Host.Key(KeyCode.Minus);
        Assert.Equal(0.95f, Plugin.Cfg.Scale.Value);
        for (var i = 0; i < 25; i++)
            Host.Key(KeyCode.KeypadPlus);
        Assert.Equal(2.5f, Plugin.Cfg.Scale.Value);

        // R resets position and scale to their defaults.
        Host.Key(KeyCode.R);
        Assert.Equal((0.012f, 0.36f, 1f), (Plugin.Cfg.PosX.Value, Plugin.Cfg.PosY.Value, Plugin.Cfg.Scale.Value));

        // The red button sits at the top right of the card.
        Host.Click(400f, 414f);
        Assert.Empty(Tracker.Pinned);
        // With nothing tracked, layout mode shows an example card so the panel can still be
        // placed.
        Assert.True(Game.Draws("Example quest"));

        Host.Drag(100f, 420f, 100f, 320f);
        // Leaving with Escape saves the new position and the now empty tracked list.
        Host.Key(KeyCode.Escape);
        Assert.False(Hud.LayoutMode);
        Assert.Contains($"PositionY = {Plugin.Cfg.PosY.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n", Config);
        Assert.Contains("TrackedQuests = \n", Config);
    }

    [Fact]
    public void F9_ExportsEveryQuest_AndAQuestThatFailsGetsItsErrorRow()
    {
        Game.Start();
        // The quest is only constructed, yet the export still lists it.
        new BrokenQuest { internalName = "a_broken" };
        Host.Key(KeyCode.F9);

        Assert.True(Game.Draws("Quest list saved to QuestTracker_quests.tsv"));
        var rows = File.ReadAllLines(Path.Combine(Game.Root, "BepInEx", "QuestTracker_quests.tsv"));
        Assert.Equal("internalName\ttype\tdifficulty\tname\trequirement\ttargetValue\ttargetValueFloat\tcurrent\tcompleted", rows[0]);
        // One header row, one row per World quest and one for the broken quest.
        Assert.Equal(World.Quests.Count + 2, rows.Length);
        // Columns follow the header: id, type, difficulty, title, requirement, integer and float
        // targets, current value and completed flag.
        Assert.Contains("a_ogre\tCharacters\t0\tGoblin Slayer\tKill 500 goblins\t500\t0\t120\tFalse", rows);
        Assert.Contains("a_broken\terror: quest data gone", rows);
    }
}
