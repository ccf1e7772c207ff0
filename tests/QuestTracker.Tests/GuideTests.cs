/*
 * Drives a run through the Game, World and Host helpers and checks what the guide draws. It covers
 * an arrow labelled with the target's name, a text hint for targets not yet seen, on another map
 * or at a later stage, and minimap arrows. Each test starts the plug-in, tracks a quest, enters a
 * map and calls Host.Wait before asserting, so the guide's tick can run first.
 */
using System.Linq;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Il2CppInterop.Runtime;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>The guide's arrows, hints and minimap arrows in a run.</summary>
public class GuideTests
{
    /// <summary>
    /// Finds every boombox in the scene through the Il2Cpp type lookup and sorts them by squared
    /// distance from the origin, so index 0 is the nearest and the last is the farthest; the tests
    /// rely on this order.
    /// </summary>
    private static InteractableBoombox[] Boomboxes() =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<InteractableBoombox>()).Select(o => o.TryCast<InteractableBoombox>())
            .OrderBy(b => b.transform.position.sqrMagnitude).ToArray();

    [Fact]
    public void SeenTarget_GetsAnArrowWithItsLabel_AndAnUnseenOne_AFindHint()
    {
        Game.Start();
        Game.Track("a_boombox");
        World.Run(EMap.Forest);
        Host.Wait(1f);
        // With the near boombox still undone it gets the arrow, and no find hint is shown.
        Assert.True(Game.Draws("Boombox"));
        Assert.False(Game.Shows("?  Find the"));

        // The near one is done; the far one has not been seen.
        Boomboxes()[0].done = true;
        Host.Wait(1f);
        Assert.True(Game.Shows("?  Find the Boombox"));

        // Once the far one is in reach it is seen and stays found.
        MyPlayer.Instance.transform.position = new Vector3(-140f, 0f, 190f);
        Host.Wait(1f);
        // Moving back to the origin puts the far boombox out of reach again, so the next assert
        // proves it stays found rather than being seen anew.
        MyPlayer.Instance.transform.position = Vector3.zero;
        Host.Wait(1f);
        Assert.True(Game.Draws("Boombox"));
    }

    [Fact]
    public void QuestForAnotherMap_SaysWhereToPlay_AndGetsNoArrow()
    {
        Game.Start();
        Game.Track("a_boombox");
        // Party Time is the boombox quest and Forest its map, so on Desert the guide names the map
        // instead of drawing an arrow.
        World.Run(EMap.Desert);
        Host.Wait(1f);
        Assert.True(Game.Shows("Party Time: play on Forest"));
        Assert.False(Game.Draws("Boombox"));
    }

    [Fact]
    public void EnemyTarget_ThatSpawnsLater_SaysFromWhichStage()
    {
        Game.Start();
        // Registers the enemy on Graveyard with minStage 1; the hint names stage 2, one more than
        // that value.
        DataManager.Instance.enemyData[Actors.Enemies.EEnemy.SpookySteve] =
            new Assets.Scripts.Actors.Enemies.EnemyData { enemyName = Actors.Enemies.EEnemy.SpookySteve, maps = EMap.Graveyard, minStage = 1 };
        World.Quest("a_roberto", "a_roberto", "Kill Spooky Steve");
        Game.Track("a_roberto");
        World.Run(EMap.Graveyard);
        Host.Wait(1f);
        Assert.True(Game.Shows("a_roberto: shows up from stage 2"));
    }

    [Fact]
    public void MinimapArrows_AreAddedForTargets_AndRemovedWhenTheQuestIsUntracked()
    {
        Game.Start();
        Plugin.Cfg.GuideMinimap.Value = true;
        Game.Track("a_boombox");
        World.Run(EMap.Forest);
        Host.Wait(1f);
        var arrows = MyPlayer.Instance.minimapCameraScript.arrowDict;
        // Exactly one minimap arrow exists, keyed by the nearest boombox's transform.
        Assert.Equal(new[] { Boomboxes()[0].transform }, arrows.Keys.ToArray());

        // Toggling the pin of a tracked quest untracks it, and its arrows leave the dictionary
        // after the next tick.
        Tracker.TogglePin(World.Quests["a_boombox"]);
        Host.Wait(1f);
        Assert.Empty(arrows);
    }

    [Fact]
    public void F10_HidesTheGuide_AndTheChoiceIsSaved()
    {
        Game.Start();
        Game.Track("a_boombox");
        World.Run(EMap.Forest);
        Host.Key(KeyCode.F10);
        Host.Wait(1f);
        Assert.False(Game.Draws("Boombox"));
        // The choice is written to the config file under a [Guide] section, followed by a blank
        // line and a heading comment.
        Assert.Contains("[Guide]\n\n## During a run", System.IO.File.ReadAllText(Game.ConfigPath));
        // Splitting on the section header checks that Visible = false comes after [Guide] and not
        // in another section.
        Assert.Contains("Visible = false", System.IO.File.ReadAllText(Game.ConfigPath).Split("[Guide]")[1]);

        Host.Key(KeyCode.F10);
        Host.Wait(1f);
        Assert.True(Game.Draws("Boombox"));
    }
}
