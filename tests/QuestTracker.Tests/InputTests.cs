/*
 * Opens the quest list with F7 and layout mode with F8, then checks how the game's input is held
 * back. Rewired players that were playing are paused, the event system is disabled and the cursor
 * is freed. Closing restores only what was paused, and InputBlocker.Blocking reports whether
 * blocking is still on.
 */
using Assets.Scripts._Data.MapsAndStages;
using QuestTracker.Example;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>The game gets no input while the quest list or layout mode is open.</summary>
public class InputTests
{
    [Fact]
    public void OpenWindow_PausesPlayingPlayersAndTheEventSystem_AndClosingRestoresExactlyThose()
    {
        Game.Start();
        var playing = ReInput.players.GetPlayer(ReInput.players.playerCount - 1);
        // A player already stopped before the window opens, to prove that closing does not start
        // it.
        var stopped = new Player { isPlaying = false };
        ReInput.players.Add(stopped);
        var ui = EventSystem.current;

        Host.Key(KeyCode.F7);
        Assert.False(playing.isPlaying);
        Assert.False(ui.enabled);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        Host.Key(KeyCode.Escape);
        Assert.True(playing.isPlaying);
        // Still stopped: only the players paused on opening are resumed.
        Assert.False(stopped.isPlaying);
        Assert.True(ui.enabled);
    }

    [Fact]
    public void InARun_TheCursorIsFreedWhileLayoutModeIsOpen_AndLockedAgainAfter()
    {
        Game.Start();
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        Host.Key(KeyCode.F8);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        Host.Key(KeyCode.F8);
        // In a run, closing layout mode locks and hides the cursor again.
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Assert.False(InputBlocker.Blocking);
    }

    [Fact]
    public void TheClickThatClosesAWindow_KeepsInputBlockedUntilTheButtonIsLetGo()
    {
        Game.Start();
        Host.Key(KeyCode.F7);
        var x = Game.Find("X");
        Host.Mouse(x.center.x, x.center.y);
        // A mouse-down on the X closes the window at once but keeps blocking, so the game does not
        // receive the same click.
        Host.Frame(new Event { type = EventType.MouseDown });
        Assert.False(Picker.Open);
        Assert.True(InputBlocker.Blocking);

        // Blocking ends only on the matching mouse-up.
        Host.Frame(new Event { type = EventType.MouseUp });
        Assert.False(InputBlocker.Blocking);
    }
}
