using Assets.Scripts.Saves___Serialization.Progression.Achievements;

namespace QuestTracker;

/// <summary>
/// Everything the tracker knows about one quest you are tracking: its game name and progress, its timer, and how it went.
/// </summary>
internal class TrackedQuest
{
    public string Id;                 // internal quest name
    public MyAchievement Ach;         // live achievement object
    public bool HasCount;             // quest has a real number to count (e.g. "3/5")
    public int Current;
    public int Target;
    public float Progress;            // 0..1
    /// <summary>
    /// -1 marks that no start value has been taken yet.
    /// </summary>
    public int RunStartValue = -1;    // progress when you pinned it this run
    public TimerAnchor Anchor;        // None = no timer; Boss = starts when the boss spawns; Stage = starts with the stage
    public float LimitSeconds;
    public bool FirstStageOnly;       // quest only counts on the stage you picked it on
    public bool NoDamage;             // taking a hit fails it
    public bool WasCompleteWhenPinned;
    public bool FailedThisStage;
    public bool SucceededThisRun;
    public QuestStatus Status;
    public string StatusText = "";
    public string TimerText = "";
    public float TimerFraction = -1f; // -1 = no bar
    /// <summary>
    /// -1 is the unset value, as with TimerFraction.
    /// </summary>
    public float FinishedAt = -1f;
    public float FlashUntil;
    public string Title = "";
    public string Description = "";
    // Which character this quest needs, and the game's own name for it.
    public ECharacter? RequiredCharacter;
    public string RequiredCharacterName;
    /// <summary>
    /// Needed because a null RequiredCharacter alone cannot tell "needs no character" apart from
    /// "not looked up yet".
    /// </summary>
    public bool CharacterResolved;
    public int AlertLevel;
    public QuestStatus FinishedStatus;
    /// <summary>Where the quest's target is, once it is found. Null until then.</summary>
    public QuestPlace Place;
}
