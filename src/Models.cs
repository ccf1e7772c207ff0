namespace QuestTracker;

/// <summary>
/// None is the first member and therefore the default value.
/// </summary>
internal enum TimerAnchor { None, Stage, Boss, Info }

/// <summary>
/// How a hovered quest was reached.
/// KeyOnly comes from hovering a quest tile on the achievement board.
/// Clickable comes from hovering a quick quest container or a locked unlock card.
/// </summary>
internal enum HoverKind { KeyOnly, Clickable }

/// <summary>
/// The order of these members sets their numeric values; adding one in the middle shifts every
/// value after it.
/// </summary>
internal enum QuestStatus
{
    Idle,
    InProgress,
    OnTrack,
    Hurry,
    Failed,
    Success,
    Complete,
    NotThisStage,
}
