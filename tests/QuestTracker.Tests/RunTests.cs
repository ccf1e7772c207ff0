/*
 * Plays simulated runs with tracked quests and checks the status, timer and progress texts the
 * tracker derives. World.Run, Stage, Boss, BossKill and Hit move the run on, and Host.Wait
 * advances time so the timers tick. Each tracked quest exposes Status, StatusText, TimerText,
 * Anchor and LimitSeconds. A timer comes from the requirement text or from TimerOverrides, and it
 * is anchored to the stage, to the boss fight, or shown as information only.
 */
using System.Linq;
using Assets.Scripts._Data.MapsAndStages;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>What a tracked quest shows as a run goes.</summary>
public class RunTests
{
    [Fact]
    public void CountedQuest_ShowsWhatIsLeftAndWhatThisRunAdded()
    {
        Game.Start();
        Game.Track("a_ogre");
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        // Progress was 120 when the run began, so 150 gives 350 left and +30 this run.
        World.Quests["a_ogre"].currentValue = 150;
        Host.Wait(0.5f);

        Assert.True(Tracker.InRun);
        Assert.True(Game.Shows("150 / 500   350 left  ·  +30 this run"));
    }

    [Fact]
    public void StageClock_GoesOnTrack_ThenHurry_ThenFailed_AndANewStageStartsIt_Again()
    {
        Game.Start();
        var q = Game.Track("a_stageRush");
        World.Run(EMap.Forest);
        // After 30 s the clock reads 1:3x, so it counts down from two minutes. At 100 s, with 20 s
        // left, it turns to Hurry, and past 120 s it fails.
        Host.Wait(30f);
        Assert.True(Game.Shows("On track · Stage clock"));
        Assert.StartsWith("1:3", q.TimerText);
        Assert.True(Game.Shows(q.TimerText));

        Host.Wait(70f);
        Assert.Equal(QuestStatus.Hurry, q.Status);
        Assert.True(Game.Shows("HURRY! Stage clock"));

        Host.Wait(25f);
        Assert.True(Game.Shows("FAILED: time's up"));

        // A new stage restarts the clock, and StageIndex becomes 2.
        World.Stage();
        Host.Wait(1f);
        Assert.Equal(2, Tracker.StageIndex);
        Assert.True(Game.Shows("On track · Stage clock"));
    }

    [Fact]
    public void BossClock_WaitsForTheBoss_AndSucceedsWhenHeDiesInTime()
    {
        Game.Start();
        var q = Game.Track("a_bossBuster");
        World.Run(EMap.Forest);
        Host.Wait(20f);
        // Before the boss appears, the 45 s limit is only announced.
        Assert.True(Game.Shows("Waiting for the boss. You'll have 0:45"));

        World.Boss();
        Host.Wait(10f);
        Assert.True(Game.Shows("On track · Boss fight"));
        World.BossKill();
        Host.Wait(1f);
        Assert.Equal(QuestStatus.Success, q.Status);
        Assert.True(Game.Shows("DONE  Done! It unlocks when the game saves your progress"));
    }

    [Fact]
    public void BossClock_FailsWhenTheBossTakesTooLong()
    {
        Game.Start();
        var q = Game.Track("a_bossBuster");
        World.Run(EMap.Forest);
        World.Boss();
        // After 50 s of boss fight the 45 s limit is over; a later kill keeps the failure and
        // reports the time taken.
        Host.Wait(50f);
        Assert.True(Game.Shows("FAILED: too slow. Next boss!"));
        World.BossKill();
        Host.Wait(0.5f);
        Assert.Equal(QuestStatus.Failed, q.Status);
        Assert.StartsWith("FAILED: boss took 0:5", q.StatusText);
    }

    [Fact]
    public void StageTimedBossQuest_StaysFailed_WhenTheBossDiesFastAfterTheStageClockRanOut()
    {
        Game.Start();
        World.Quest("a_slowStage", "Slow Stage", "Kill a boss in under 2 minutes");
        var q = Game.Track("a_slowStage");
        World.Run(EMap.Forest);
        // 121 s is past the two-minute limit from the requirement, which is anchored to the stage,
        // so the quick boss kill afterwards cannot turn it into a success.
        Host.Wait(121f);
        World.Boss();
        Host.Wait(2f);
        World.BossKill();
        Host.Wait(1f);
        Assert.Equal(QuestStatus.Failed, q.Status);
        Assert.False(q.SucceededThisRun);
        Assert.True(Game.Shows("FAILED: time's up"));
    }

    [Fact]
    public void NoDamage_WrongCharacter_AndFirstStageOnly_StopAQuest()
    {
        Game.Start();
        // Fox is picked, so the Calcium-only quest won't count, while the first-stage quest shows
        // its count on stage 1.
        CharacterMenu.selectedCharacter = ECharacter.Fox;
        Game.Track("a_flawless");
        Game.Track("a_boneCollector");
        Game.Track("a_earlyLoot");
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        Assert.True(Game.Shows("No damage taken so far"));
        Assert.True(Game.Shows("Needs Calcium: won't count this run"));
        Assert.True(Game.Shows("1 / 5   4 left"));

        World.Hit();
        // The hit fails the no-damage quest, and leaving the first stage stops the first-stage
        // quest.
        World.Stage();
        Host.Wait(0.5f);
        Assert.True(Game.Shows("FAILED: you took damage this run"));
        Assert.True(Game.Shows("Only counts on the first stage"));
    }

    [Fact]
    public void RightCharacter_CountsAsUsual()
    {
        Game.Start();
        CharacterMenu.selectedCharacter = ECharacter.Calcium;
        Game.Track("a_boneCollector");
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        // Counts above 999 are drawn with a thousands separator.
        Assert.True(Game.Shows("250 / 1,000   750 left"));
    }

    [Fact]
    public void CompletedQuest_TurnsComplete_Flashes_AndLeavesThePanelAfterHideCompletedAfter()
    {
        Game.Start();
        var q = Game.Track("a_ogre");
        World.Run(EMap.Forest);
        Host.Wait(0.5f);
        World.Quests["a_ogre"].completed = true;
        Host.Wait(0.5f);

        Assert.Equal(QuestStatus.Complete, q.Status);
        Assert.True(Game.Shows("DONE  COMPLETE!"));
        // Completing during the run starts a flash, drawn as a green overlay with alpha below 0.6.
        Assert.True(q.FlashUntil > Time.unscaledTime);
        Assert.Contains(GUI.Drawn, d => d.Text == null && d.Color.g == 0.95f && d.Color.a < 0.6f);

        // After the completed-hide delay the card leaves the panel, but the quest stays tracked.
        Host.Wait(9f);
        Assert.False(Game.Shows("Goblin Slayer"));
        Assert.True(Tracker.IsPinned("a_ogre"));
    }

    [Fact]
    public void AQuestCompleteWhenTracked_SaysSo_AndDoesNotFlash()
    {
        Game.Start();
        var q = Game.Track("a_level10");
        Host.Wait(0.5f);
        // A quest already complete when tracked gets its own text and no flash.
        Assert.Equal("Already completed", q.StatusText);
        Assert.True(q.FlashUntil < Time.unscaledTime);
    }

    [Fact]
    public void TimerOverrides_ForceATimer()
    {
        Game.Start();
        // Override keys match the quest id without regard to case, and entries for other ids do
        // not apply.
        Plugin.Cfg.TimerOverrides.Value = "other=boss:10, A_OGRE=stage:60";
        var q = Game.Track("a_ogre");
        Assert.Equal((TimerAnchor.Stage, 60f), (q.Anchor, q.LimitSeconds));

        World.Run(EMap.Forest);
        Host.Wait(20f);
        // 20 s into the 60 s stage clock, 0:4x remains.
        Assert.StartsWith("0:4", q.TimerText);
        Assert.True(Game.Shows("On track · Stage clock"));
    }

    [Theory]
    [InlineData("Survive for 10 minutes", "None", 0f)]
    [InlineData("Finish a stage in under 2 minutes", "Stage", 120f)]
    [InlineData("Clear a stage in under 1,5 minutes", "Stage", 90f)]
    [InlineData("Kill a boss within 30 seconds", "Boss", 30f)]
    [InlineData("Kill a boss in under 3 minutes", "Stage", 180f)]
    [InlineData("Kill a miniboss in under 20 seconds", "Info", 20f)]
    [InlineData("اقتل الزعيم في أقل من 40 ثانية", "Boss", 40f)]
    public void Descriptions_GiveTheTimerTheirWordsAsk(string requirement, string anchor, float seconds)
    {
        Game.Start();
        World.Quest("a_rule", "a_rule", requirement);
        var q = Game.Track("a_rule");
        Assert.Equal((anchor, seconds), (q.Anchor.ToString(), q.LimitSeconds));
    }

    [Fact]
    public void MinibossLimit_IsShownAsInformationOnly()
    {
        Game.Start();
        World.Quest("a_elite", "a_elite", "Kill an elite in under 20 seconds");
        Game.Track("a_elite");
        World.Run(EMap.Forest);
        Host.Wait(30f);
        // The information-only limit shows as text even after 30 s, past its 20 s.
        Assert.True(Game.Shows("Time limit: 0:20"));
    }
}
