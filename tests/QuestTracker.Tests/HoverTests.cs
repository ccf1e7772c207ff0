/*
 * Moves the simulated mouse over quest tiles, skin slots and card slots and checks the hover hint,
 * tracking by the pin key T or a double click, and what the tracker stores. Tracker.HoveredId
 * holds the quest under the cursor, and both the pin key and the double click act on it, so moving
 * off a tile leaves them without effect.
 */
using System.IO;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>Hover a quest in the game's menus, track it with the pin key or a double click.</summary>
public class HoverTests
{
    /// <summary>
    /// Two clicks at the rectangle's centre with no wait between them, well inside the 0.4 s
    /// double-click window.
    /// </summary>
    private static void DoubleClick(Rect r)
    {
        Host.Click(r.center.x, r.center.y);
        Host.Click(r.center.x, r.center.y);
    }

    [Fact]
    public void HoveredQuestTile_PinKeyTracksAndUntracks_AndMovingOffClearsIt()
    {
        Game.Start();
        Host.Mouse(150f, 130f);
        var hint = Game.Find("[T] Track quest");
        // The hint is drawn offset from the cursor. At mouse (150, 130) its rectangle starts at
        // (179, 155), which becomes (170, 150) after taking off 9 and 5, that is 20 pixels right
        // of and below the cursor.
        Assert.Equal((170f, 150f), (hint.x - 9f, hint.y - 5f));

        Host.Key(KeyCode.T);
        Assert.True(Tracker.IsPinned("a_ogre"));
        Assert.True(Game.Draws("Quest tracked!"));
        // Tracking is saved to the config file at once, as a TrackedQuests line.
        Assert.Contains("TrackedQuests = a_ogre\n", File.ReadAllText(Game.ConfigPath));
        Assert.True(Game.Draws("[T] Untrack quest"));

        Host.Key(KeyCode.T);
        Assert.False(Tracker.IsPinned("a_ogre"));
        Assert.True(Game.Draws("Quest untracked"));

        Host.Mouse(900f, 900f);
        Assert.Null(Tracker.HoveredId);
        // With nothing hovered the pin key does nothing, so the list stays empty.
        Host.Key(KeyCode.T);
        Assert.Empty(Tracker.Pinned);
    }

    [Fact]
    public void DoubleClick_TracksALockedSkinsOrCardsQuest_UnlessClickToTrackIsOff()
    {
        Game.Start();
        Host.Mouse(World.LockedSkin.center.x, World.LockedSkin.center.y);
        Assert.True(Game.Draws("[Double-click] or [T] Track quest"));
        DoubleClick(World.LockedSkin);
        Assert.True(Tracker.IsPinned("a_boombox"));

        DoubleClick(World.LockedCard);
        Assert.True(Tracker.IsPinned("a_flawless"));

        // Two clicks further apart than 0.4 s are no double click.
        Host.Click(World.QuickQuest.center.x, World.QuickQuest.center.y);
        Host.Wait(0.5f);
        Host.Click(World.QuickQuest.center.x, World.QuickQuest.center.y);
        Assert.False(Tracker.IsPinned("a_stageRush"));

        // With ClickToTrack off, a double click no longer tracks and the hint loses its
        // double-click part.
        Plugin.Cfg.ClickToTrack.Value = false;
        DoubleClick(World.QuickQuest);
        Assert.False(Tracker.IsPinned("a_stageRush"));
        Assert.True(Game.Draws("[T] Track quest"));
    }

    [Fact]
    public void UnlockedSkin_IsNotHoverable()
    {
        Game.Start();
        // Unlocking every skin container makes the slot unhoverable, so neither hovering nor a
        // double click tracks anything.
        foreach (var o in Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<SkinContainer>()))
            o.TryCast<SkinContainer>().locked = false;
        Host.Mouse(World.LockedSkin.center.x, World.LockedSkin.center.y);
        Assert.Null(Tracker.HoveredId);
        DoubleClick(World.LockedSkin);
        Assert.Empty(Tracker.Pinned);
    }
}
