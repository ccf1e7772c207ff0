using Assets.Scripts.Managers;

namespace QuestTracker;

/// <summary>
/// The half of the tracker that reads the run from the game.
/// </summary>
internal static partial class Tracker
{
    /// <summary>
    /// A run is under way while the game has a player and a run config. A new run config means a
    /// new run, and a new stage counter value a new stage.
    /// </summary>
    private static void PollGame()
    {
        var gm = GameManager.Instance;
        var run = MapController.runConfig;
        InRun = gm != null && gm.player != null && run != null;
        if (!InRun)
        {
            // The next run is new even if the game hands back the same config object.
            _runPtr = 0;
            _stage = -1;
            return;
        }

        if (run.Pointer != _runPtr)
        {
            _runPtr = run.Pointer;
            _stage = -1;
            OnRunStarted();
        }
        if (MapController.stageIndex != _stage)
        {
            _stage = MapController.stageIndex;
            OnStageStarted();
        }

        var enemies = EnemyManager.Instance;
        if (enemies == null)
            return;
        // Both handlers keep the first time they were called on a stage, so calling them on every
        // poll is harmless.
        if (enemies.stageBossIsDead)
            OnBossDefeated();
        else if (enemies.stageBosses != null && enemies.stageBosses.Count > 0)
            OnBossSpawned();
    }
}
