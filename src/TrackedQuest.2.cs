using Assets.Scripts.Saves___Serialization.Progression.Achievements;

namespace QuestTracker;

// One quest you are tracking. Data comes from the game each frame when possible; the frozen fields
// (Target, RunStartValue, FinishedAt) keep the last good reading once the quest moves to Completed.
class TrackedQuest
{
    public string Id;                          // stable internal name ("UnlockWeaponQuest_50")
    public string Title = "";                  // display name from the game ("Can't Touch This Fog")
    public string Description = "";            // objective from the game
    public MyAchievement Ach;                  // game object when we have one
    public bool HasCount;                      // current/target shown as "12/50" (hidden for unlocks etc.)
    public int Current, Target;
    public float Progress;                     // 0..1 bar value (unused for unlock quests)
    /// <summary>
    /// -1 means no baseline has been recorded yet; it must be set before any per-run difference is
    /// shown.
    /// </summary>
    public int RunStartValue = -1;             // current when the current run started (per-run quests)
    public bool FirstStageOnly;                // "complete during first stage": meter shows only while in stage 1; death pauses it
    public bool NoDamage;                      // "complete without taking damage": meter shows only until you get hurt
    public bool WasCompleteWhenPinned;         // the requirement was already met when you added it (boss still counts)
    public bool FailedThisStage;               // finishes the meter for this stage, counts again from the next stage
    public bool SucceededThisRun;              // finishes the meter for the whole run, counts again from the next run
    public QuestStatus Status;
    public string StatusText = "";             // status chip, e.g. "In progress", "Failed", "Completed"
    public string TimerText = "";              // visible countdown; empty for permanent/untimed quests
    /// <summary>
    /// Any value below 0 hides the timer bar, so only 0..1 is drawn.
    /// </summary>
    public float TimerFraction = -1f;          // 0..1 time left, -1 when the timer is not shown
    public TimerAnchor Anchor;
    public float LimitSeconds;
    /// <summary>
    /// -1 means not finished; it is compared with Time.time against HideFailedAfter or
    /// HideCompletedAfter.
    /// </summary>
    public float FinishedAt = -1f;             // Time.time when it completed/failed (countdown hides after a short time)
    public float FlashUntil;                   // brief highlight on the row
    public ECharacter? RequiredCharacter;      // this quest needs a specific character
    public string RequiredCharacterName;       // display name for the inline tag
    public bool CharacterResolved;
    /// <summary>
    /// FinishedStatus is kept separately from Status, so a quest that the game has already replaced
    /// still shows how it ended.
    /// </summary>
    public QuestStatus FinishedStatus;         // kept after the game moves on to a new quest
}
