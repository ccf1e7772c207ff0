/*
 * Follows the quests the player has pinned and works out, on each tick, a status, a status line
 * and a countdown for each one. Pins are stored as a comma-separated id list in the plugin config.
 * LoadAll gathers the game's quest objects, and Bind attaches one to each pinned id, reading its
 * text, its counts and the rules that ParseRules draws from the description. The run, stage and
 * boss hooks set the shared clock fields that Update and UpdateTimer read. Tick must be called
 * regularly: it rebinds missing quests, updates each one and stamps when it finished so IsHidden
 * can drop it later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// Keeps track of the quests the player has pinned: when their challenges break, when they complete, and how long is left on the clock.
/// </summary>
internal static partial class Tracker
{
    /// <summary>
    /// Order matters: index 0 is the oldest pin, and TogglePin evicts from the front when the limit
    /// is reached.
    /// </summary>
    public static readonly List<TrackedQuest> Pinned = new();

    /// <summary>
    /// Keyed by internalName. It is replaced whole by LoadAll rather than edited, so a failed scan
    /// leaves an empty map, not a stale one.
    /// </summary>
    private static Dictionary<string, MyAchievement> _all = new();

    /// <summary>
    /// Kept separately from HoveredId so the hotkey can pin the object itself without a lookup.
    /// </summary>
    private static MyAchievement _hovered;
    /// <summary>
    /// These three use -1 to mean "not started" or "not measured" in the current stage;
    /// OnStageStarted puts them back to -1.
    /// </summary>
    private static float _stageStart = -1f;
    private static float _bossStart = -1f;
    private static float _bossKillSeconds = -1f;
    private static bool _bossDefeated;
    /// <summary>
    /// Once set, LogOnce stays silent for the rest of the session, whatever the later error is.
    /// </summary>
    private static bool _loggedError;
    private static nint _runPtr;

    /// <summary>
    /// Group 1 is the number, with either '.' or ',' as the decimal mark, and group 2 is the unit.
    /// The bare "s" and "m" need a word boundary, so "5m" matches but the "m" at the start of "5
    /// more" does not.
    /// </summary>
    private static readonly Regex TimeRx = new(
        @"(\d+(?:[.,]\d+)?)\s*(seconds?|secs?|minutes?|mins?|s\b|m\b|ثانية|ثوان|ثواني|دقيقة|دقائق)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string HoveredId { get; private set; }
    public static HoverKind HoveredKind { get; private set; }
    public static bool InRun { get; private set; }
    public static int StageIndex { get; private set; }

    /// <summary>Every quest in the game that has a name.</summary>
    public static IReadOnlyDictionary<string, MyAchievement> All
    {
        get
        {
            // An empty map also covers a scan that found nothing or failed, so every read retries
            // the scan until quests turn up.
            if (_all.Count == 0)
                LoadAll();
            return _all;
        }
    }

    // ------------------------------------------------------------ quest list

    public static void LoadAll()
    {
        var found = new Dictionary<string, MyAchievement>();
        try
        {
            // FindObjectsOfTypeAll, not FindObjectsOfType: the quest objects are not active scene
            // objects, so FindObjectsOfType never returns them.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<MyAchievement>()))
            {
                // Disabled quests and those without an internalName are skipped. When two objects
                // share a name, the later one in the scan wins.
                var a = o.TryCast<MyAchievement>();
                if (a == null || !a.isEnabled || string.IsNullOrEmpty(a.internalName))
                    continue;
                found[a.internalName] = a;
            }
        }
        catch (Exception ex)
        {
            LogOnce("Could not read the quest list", ex);
        }

        _all = found;

        // Pins loaded from config start unbound. This attaches any whose quest has now appeared,
        // and bound pins keep their existing object.
        foreach (var p in Pinned)
        {
            if (p.Ach == null && _all.TryGetValue(p.Id, out var a))
                Bind(p, a);
        }
    }

    // ------------------------------------------------------------ pinning

    public static void LoadPins()
    {
        Pinned.Clear();
        // Each entry becomes an unbound quest whose title is just its id until LoadAll or Tick
        // binds it. Blank entries and surrounding spaces are dropped.
        foreach (var id in Plugin.Cfg.Pinned.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Pinned.Add(new TrackedQuest { Id = id, Title = id });
    }

    private static void SavePins()
    {
        // The reverse of LoadPins: ids in pin order, comma-joined, then written to disk at once.
        Plugin.Cfg.Pinned.Value = string.Join(",", Pinned.Select(p => p.Id));
        Plugin.Cfg.Save();
    }

    public static bool IsPinned(string id) => Pinned.Any(p => p.Id == id);

    public static void TogglePin(MyAchievement a)
    {
        if (a == null)
            return;

        var id = a.internalName;
        var existing = Pinned.FirstOrDefault(p => p.Id == id);
        if (existing != null)
            Pinned.Remove(existing);
        else
        {
            // Math.Max keeps at least one slot even when the config says 0 or less. Example: limit
            // 3 with pins [A,B,C]; pinning D removes A and leaves [B,C,D].
            while (Pinned.Count >= Math.Max(1, Plugin.Cfg.MaxPinned.Value))
                Pinned.RemoveAt(0);
            var q = new TrackedQuest { Id = id };
            Bind(q, a);
            q.WasCompleteWhenPinned = SafeIsCompleted(a);
            // Pinning mid-run takes the current count as the baseline, so the "+N this run" text
            // only shows progress made after pinning.
            if (InRun)
                q.RunStartValue = q.Current;
            Pinned.Add(q);
        }

        SavePins();
    }

    /// <summary>Hotkey: pin the quest the mouse is hovering over.</summary>
    public static void TogglePinHovered() => TogglePin(_hovered);

    public static void SetHovered(MyAchievement a, HoverKind kind)
    {
        if (a == null)
            return;
        _hovered = a;
        HoveredId = a.internalName;
        HoveredKind = kind;
    }

    public static void ClearHovered(MyAchievement a = null)
    {
        // Called with no argument it clears unconditionally. Called with a quest, it clears only
        // if that quest is still the hovered one, so leaving an old element after entering a new
        // one does not wipe the new hover. HoveredKind is left as it was.
        if (a == null || a.internalName == HoveredId)
        {
            _hovered = null;
            HoveredId = null;
        }
    }

    public static void ClickTrack(MyAchievement a)
    {
        if (a == null || !Plugin.Cfg.ClickToTrack.Value)
            return;

        // Read before the toggle, because afterwards the pin state has flipped and the toast would
        // say the opposite.
        var wasPinned = IsPinned(a.internalName);
        TogglePin(a);
        Hud.Toast(wasPinned ? L.T("Quest untracked", "تم إلغاء تتبع المهمة") : L.T("Quest tracked!", "تم تتبع المهمة!"));
    }

    private static void Bind(TrackedQuest q, MyAchievement a)
    {
        q.Ach = a;
        try
        {
            // The game text is stripped of markup tags. When the requirement is blank, the unlock
            // description is used instead, and ParseRules and ResolveCharacter read whichever was
            // kept.
            q.Title = Clean(a.GetDisplayName());
            var req = Clean(a.GetUnlockRequirement());
            if (string.IsNullOrWhiteSpace(req))
                req = Clean(a.GetUnlockDescription());
            q.Description = req;
        }
        catch (Exception ex)
        {
            LogOnce("Could not read quest text", ex);
        }

        // The rules come from Description, so they must be parsed after the text is read; if
        // reading the text threw, they are parsed from whatever Description already held.
        ParseRules(q);
        q.WasCompleteWhenPinned = SafeIsCompleted(a);
        ReadValues(q);
    }

    // ------------------------------------------------------------ run flow

    public static void OnRunStarted()
    {
        // Set to 0 here so that the first OnStageStarted makes it 1, which is what the
        // FirstStageOnly check in Update expects.
        StageIndex = 0;
        foreach (var p in Pinned)
        {
            p.SucceededThisRun = false;
            // A new run starts from zero, so "this run" is measured from whatever the save holds now.
            p.RunStartValue = -1;
        }
    }

    public static void OnStageStarted()
    {
        StageIndex++;
        // Time.time is scaled game time, so pauses do not eat into the countdown. The finish
        // stamps use unscaledTime instead.
        _stageStart = Time.time;
        _bossStart = -1f;
        _bossDefeated = false;
        _bossKillSeconds = -1f;
        foreach (var p in Pinned)
            p.FailedThisStage = false;
    }

    public static void OnBossSpawned()
    {
        // Only the first boss spawn of a stage starts the fight clock; the guard stops a second
        // spawn from restarting it.
        if (_bossStart < 0f)
            _bossStart = Time.time;
    }

    public static void OnBossDefeated()
    {
        _bossDefeated = true;
        // The kill time is only measured when a spawn was seen, and only once per stage. Example:
        // spawned at 100.0 and defeated at 127.5 gives 27.5 seconds.
        if (_bossKillSeconds < 0f && _bossStart >= 0f)
            _bossKillSeconds = Time.time - _bossStart;
    }

    // ------------------------------------------------------------ the clock

    public static void Tick()
    {
        try
        {
            // If this throws, the run is treated as over for this tick, and Update then shows the
            // idle texts.
            PollGame();
        }
        catch (Exception ex)
        {
            InRun = false;
            LogOnce("Could not read run state", ex);
        }

        // Any unbound pin triggers a full rescan on every tick until its quest is found.
        if (Pinned.Any(p => p.Ach == null))
            LoadAll();

        foreach (var q in Pinned)
        {
            if (q.Ach == null)
            {
                q.Status = QuestStatus.Idle;
                q.StatusText = L.T("Quest not found in this game version", "المهمة غير موجودة في هذه النسخة من اللعبة");
                continue;
            }

            // QuestPlaces.For gives null until the enemy table is loaded, so it is asked again on
            // later ticks.
            try { q.Place ??= QuestPlaces.For(q); Update(q); }
            catch (Exception ex) { LogOnce("Could not update a tracked quest", ex); }

            // This is what decides when a quest stops showing on the HUD.
            var finished = IsFinished(q.Status) ? q.Status == QuestStatus.Failed ? QuestStatus.Failed : QuestStatus.Complete : QuestStatus.Idle;
            // Going back to an unfinished status clears the stamp. Moving between Failed and
            // Complete restarts it, so the new outcome gets its full display time.
            if (finished == QuestStatus.Idle)
                q.FinishedAt = -1f;
            else if (q.FinishedAt < 0f || q.FinishedStatus != finished)
            {
                q.FinishedAt = Time.unscaledTime;
                q.FinishedStatus = finished;
            }
        }
    }

    private static bool IsFinished(QuestStatus s) => s is QuestStatus.Complete or QuestStatus.Success or QuestStatus.Failed;

    /// <summary>
    /// A quest that has been done stays on screen briefly so the player sees it, then leaves once
    /// HideCompletedAfter seconds have passed (0 = keep it until they untrack it).
    /// </summary>
    public static bool IsHidden(TrackedQuest q)
    {
        // Quests that are not finished, or have no stamp yet, are never hidden.
        if (q.FinishedAt < 0f || !IsFinished(q.Status))
            return false;

        var keep = q.FinishedStatus == QuestStatus.Failed
            ? Plugin.Cfg.HideFailedAfter.Value
            : Plugin.Cfg.HideCompletedAfter.Value;
        // Example: HideCompletedAfter 5 with a finish stamped at 100 hides the quest from unscaled
        // time 105.01 onward. A value of 0 or less never hides it.
        return keep > 0f && Time.unscaledTime - q.FinishedAt > keep;
    }

    /// <summary>Take a finished quest off the tracker. The save is left alone.</summary>
    public static void Untrack(TrackedQuest q)
    {
        // Saves only when something was actually removed.
        if (!Pinned.Remove(q))
            return;
        SavePins();
    }

    private static void Update(TrackedQuest q)
    {
        // Kept so Flash can tell whether this pass changed the status.
        var before = q.Status;
        ReadValues(q);

        // A run that is already under way when the player pins the quest starts counting there.
        if (InRun && q.RunStartValue < 0)
            q.RunStartValue = q.Current;

        // Cleared first so that branches which set no timer leave no stale countdown from the
        // previous tick.
        q.TimerText = "";
        q.TimerFraction = -1f;

        // The checks run in priority order: completed in the save, succeeded this run, outside a
        // run, wrong character, wrong stage, damage taken, and then the timer or count. The first
        // check that applies decides the status.
        if (SafeIsCompleted(q.Ach))
        {
            q.Status = QuestStatus.Complete;
            q.StatusText = q.WasCompleteWhenPinned
                ? L.T("Already completed", "مكتملة مسبقا")
                : L.T("COMPLETE!", "اكتملت!");
            Flash(q, before);
            return;
        }

        if (q.SucceededThisRun)
        {
            q.Status = QuestStatus.Success;
            q.StatusText = L.T("Done! It unlocks when the game saves your progress", "تم! ستفتح عندما تحفظ اللعبة تقدمك");
            Flash(q, before);
            return;
        }

        // Retried on each update until the game's character list could be read.
        if (!q.CharacterResolved)
            ResolveCharacter(q);

        if (!InRun)
        {
            q.Status = QuestStatus.Idle;
            // Outside a run, counted quests show the remaining amount, clamped at 0. Example:
            // target 500 and current 320 shows "180 to go".
            var need = q.HasCount
                ? L.T($"{Math.Max(0, q.Target - q.Current):N0} to go", $"متبقي {Math.Max(0, q.Target - q.Current):N0}")
                : L.T("Start a run to track this quest", "ابدأ جولة لتتبع هذه المهمة");
            q.StatusText = q.RequiredCharacter != null
                ? L.T($"Play as {q.RequiredCharacterName}  ·  {need}", $"العب بشخصية {q.RequiredCharacterName}  ·  {need}")
                : need;
            return;
        }

        if (q.RequiredCharacter != null)
        {
            var current = CurrentCharacter();
            // An unknown current character (null) does not fail the quest; only a known, different
            // character does.
            if (current != null && current != q.RequiredCharacter)
            {
                q.Status = QuestStatus.Failed;
                q.StatusText = L.T($"Needs {q.RequiredCharacterName}: won't count this run",
                                   $"تحتاج {q.RequiredCharacterName}: لن تحتسب هذه الجولة");
                return;
            }
        }

        if (q.FirstStageOnly && StageIndex > 1)
        {
            q.Status = QuestStatus.NotThisStage;
            q.StatusText = L.T("Only counts on the first stage", "تحتسب في المرحلة الأولى فقط");
            return;
        }

        if (q.NoDamage && SafeTookDamage())
        {
            q.Status = QuestStatus.Failed;
            q.StatusText = L.T("FAILED: you took damage this run", "فشلت: تلقيت ضررا في هذه الجولة");
            return;
        }

        switch (q.Anchor)
        {
            case TimerAnchor.Stage:
                UpdateTimer(q, _stageStart, L.T("Stage clock", "وقت المرحلة"));
                break;

            case TimerAnchor.Boss:
                // Before the boss appears, and with no kill recorded, the full limit is shown
                // without counting down.
                if (_bossStart < 0f && !_bossDefeated)
                {
                    q.Status = QuestStatus.InProgress;
                    q.TimerText = FormatTime(q.LimitSeconds);
                    q.StatusText = L.T($"Waiting for the boss. You'll have {FormatTime(q.LimitSeconds)}",
                                       $"بانتظار الزعيم. أمامك {FormatTime(q.LimitSeconds)}");
                }
                else
                    UpdateTimer(q, _bossStart, L.T("Boss fight", "قتال الزعيم"));
                break;

            // Info anchors only display the limit and never pass or fail a quest.
            case TimerAnchor.Info:
                q.Status = QuestStatus.InProgress;
                q.TimerText = FormatTime(q.LimitSeconds);
                q.StatusText = L.T($"Time limit: {FormatTime(q.LimitSeconds)}", $"الوقت المحدد: {FormatTime(q.LimitSeconds)}");
                break;

            default:
                q.Status = QuestStatus.InProgress;
                if (q.HasCount)
                {
                    var left = Math.Max(0, q.Target - q.Current);
                    // Only shown once a baseline exists. Example: baseline 320 and current 350
                    // adds "+30 this run".
                    var gained = q.RunStartValue >= 0 ? Math.Max(0, q.Current - q.RunStartValue) : 0;
                    q.StatusText = gained > 0
                        ? L.T($"{left:N0} left  ·  +{gained:N0} this run", $"متبقي {left:N0}  ·  +{gained:N0} في هذه الجولة")
                        : L.T($"{left:N0} left", $"متبقي {left:N0}");
                }
                else
                    q.StatusText = q.NoDamage
                        ? L.T("No damage taken so far", "لم تتلق أي ضرر حتى الآن")
                        : L.T("In progress", "قيد التنفيذ");
                break;
        }
    }

    private static void UpdateTimer(TrackedQuest q, float start, string label)
    {
        // With no clock started, elapsed comes out as 0, so the full limit is shown.
        if (start < 0f)
            start = Time.time; // no timer set off yet, so nothing has been spent

        // Once the boss is dead, the only clock that matters is how long his fight took, unless a
        // stage clock already ran out.
        if (_bossDefeated && _bossKillSeconds >= 0f && (q.Anchor == TimerAnchor.Boss || (MentionsBoss(q) && !q.FailedThisStage)))
        {
            var ok = _bossKillSeconds <= q.LimitSeconds;
            q.TimerText = FormatTime(_bossKillSeconds);
            q.TimerFraction = ok ? 1f : 0f;
            if (ok)
            {
                // This sticks for the run, so Update reports Success on later ticks even after the
                // stage changes.
                q.SucceededThisRun = true;
                q.Status = QuestStatus.Success;
                q.StatusText = L.T($"Boss down in {FormatTime(_bossKillSeconds)}!",
                                   $"سقط الزعيم في {FormatTime(_bossKillSeconds)}!");
            }
            else
            {
                q.FailedThisStage = true;
                q.Status = QuestStatus.Failed;
                q.StatusText = L.T($"FAILED: boss took {FormatTime(_bossKillSeconds)}", $"فشلت: استغرق الزعيم {FormatTime(_bossKillSeconds)}");
            }
            return;
        }

        var elapsed = Time.time - start;
        var left = q.LimitSeconds - elapsed;

        // FailedThisStage keeps the quest failed for the rest of the stage, even if the clock
        // fields are later reset or a boss fight begins, until OnStageStarted clears it.
        if (left <= 0f || q.FailedThisStage)
        {
            q.FailedThisStage = true;
            q.Status = QuestStatus.Failed;
            q.TimerText = "0:00";
            q.TimerFraction = 0f;
            q.StatusText = q.Anchor == TimerAnchor.Boss
                ? L.T("FAILED: too slow. Next boss!", "فشلت: كنت بطيئا. الزعيم القادم!")
                : L.T("FAILED: time's up", "فشلت: انتهى الوقت");
            return;
        }

        // Math.Max avoids dividing by a zero limit. Example: limit 60 with 50 seconds elapsed
        // leaves 10, a fraction of 0.167, which is under 0.25 and so shows Hurry.
        q.TimerFraction = Mathf.Clamp01(left / Math.Max(1f, q.LimitSeconds));
        q.TimerText = FormatTime(left);
        q.Status = q.TimerFraction < 0.25f ? QuestStatus.Hurry : QuestStatus.InProgress;
        q.StatusText = q.Status == QuestStatus.Hurry ? L.T("HURRY! " + label, "أسرع! " + label) : L.T("On track · " + label, "على المسار · " + label);
    }

    private static void Flash(TrackedQuest q, QuestStatus before)
    {
        // Quests already complete when pinned never flash, and the flash lasts 3 seconds of
        // unscaled time.
        if (before != q.Status && !q.WasCompleteWhenPinned)
            q.FlashUntil = Time.unscaledTime + 3f;
    }

    private static void ReadValues(TrackedQuest q)
    {
        var a = q.Ach;
        if (a == null)
            return;

        try
        {
            // A target of 1 is treated as a yes/no quest, and its progress comes from GetProgress
            // instead of a count.
            q.HasCount = a.IsUsingTargetValue() && a.targetValue > 1;
            if (q.HasCount)
            {
                q.Target = a.targetValue;
                // Negative current values are shown as 0.
                q.Current = Math.Max(0, a.GetCurrentValue());
                q.Progress = Mathf.Clamp01(q.Current / (float)Math.Max(1, q.Target));
            }
            else
            {
                var p = a.GetProgress();
                // Values above 1.001 are taken as percentages. Example: 45 becomes 0.45, and 0.6
                // stays 0.6.
                q.Progress = Mathf.Clamp01(p > 1.001f ? p / 100f : p);
            }
        }
        catch (Exception ex)
        {
            LogOnce("Could not read quest progress", ex);
        }
    }

    // ------------------------------------------------------------ understanding the challenge

    private static void ParseRules(TrackedQuest q)
    {
        var text = q.Description ?? "";
        var lower = text.ToLowerInvariant();

        // Matched against lowercase text, while the Arabic phrases are matched as they are.
        q.FirstStageOnly = Regex.IsMatch(lower, @"\b(first stage|stage 1|1st stage|first level|level 1)\b|(^|\s)أول\s|المرحلة الأولى");
        q.NoDamage = Regex.IsMatch(lower, @"without (taking|getting) (any )?(damage|hit)|no damage|taking no damage|دون أن تتلقى أي ضرر|دون تلقي أي ضرر|لا تتلق أي ضرر");

        q.Anchor = TimerAnchor.None;
        q.LimitSeconds = 0f;

        // A config override beats both the named boss challenge and anything read from the
        // description.
        if (TryOverride(q.Id, out var forced, out var forcedSeconds))
        {
            q.Anchor = forced;
            q.LimitSeconds = forcedSeconds;
            return;
        }

        // The challenge the game times with a clock of its own is named exactly.
        var timed = SafeString(() => AchievementTracker.a_bossBuster);
        // The quest with the id held in that field is always boss-timed, and its limit comes from
        // its target, or 30 seconds when it has none.
        if (!string.IsNullOrEmpty(timed) && q.Id == timed)
        {
            q.Anchor = TimerAnchor.Boss;
            q.LimitSeconds = TargetFloat(q.Ach, 30f);
            return;
        }

        var wantsTime = Regex.IsMatch(lower, @"\b(under|within|in less than|or less|before)\b|في أقل من|خلال|قبل");
        var m = TimeRx.Match(text);
        // A limit is only set when the description has both a "within"-style word and a number
        // with a unit. Otherwise the quest stays untimed with a limit of 0.
        if (!wantsTime || !m.Success)
            return;

        // Example: "under 1,5 min" gives n = 1.5 and a unit starting with "m", so the limit is 90
        // seconds.
        var n = float.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        var minutes = m.Groups[2].Value.StartsWith("m", StringComparison.OrdinalIgnoreCase) || m.Groups[2].Value.StartsWith("دق");
        q.LimitSeconds = minutes ? n * 60f : n;

        // Miniboss and elite spawns are not tracked by the boss hooks, so these quests only show
        // their limit.
        if (lower.Contains("miniboss") || lower.Contains("mini boss") || lower.Contains("elite") ||
            lower.Contains("زعيم مصغر") || lower.Contains("النخبة"))
        {
            q.Anchor = TimerAnchor.Info;
            return;
        }
        if (lower.Contains("boss") || lower.Contains("زعيم"))
        {
            // Only limits given in seconds are timed from the boss spawn. A boss quest with a
            // limit in minutes falls through to the stage clock. Example: "kill the boss in under
            // 2 minutes" becomes Stage with 120 seconds.
            if (!minutes)
            {
                q.Anchor = TimerAnchor.Boss;
                return;
            }
        }
        q.Anchor = TimerAnchor.Stage;
    }

    private static bool TryOverride(string id, out TimerAnchor anchor, out float seconds)
    {
        anchor = TimerAnchor.None;
        seconds = 0f;

        // The setting is a comma-separated list of "id=anchor:seconds" entries, such as
        // "SomeQuest=boss:45". The id is matched without regard to case, and any anchor word other
        // than "boss" means Stage.
        foreach (var part in Plugin.Cfg.TimerOverrides.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length != 2 || !kv[0].Equals(id, StringComparison.OrdinalIgnoreCase))
                continue;
            var v = kv[1].Split(':', 2, StringSplitOptions.TrimEntries);
            // Entries whose value has no colon, or whose seconds do not parse, are skipped, and
            // the search goes on to later entries.
            if (v.Length == 2 && float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                anchor = v[0].Equals("boss", StringComparison.OrdinalIgnoreCase) ? TimerAnchor.Boss : TimerAnchor.Stage;
                return true;
            }
        }
        return false;
    }

    // ------------------------------------------------------------ character requirements

    private static List<(string Name, ECharacter Id)> _characterNames;
    private static int _stage = -1;

    /// <summary>
    /// Every character the game has, by display name, read from the character data itself so that
    /// a new character (and a name change between versions) keeps working.
    /// </summary>
    private static List<(string Name, ECharacter Id)> CharacterNames()
    {
        // Only a list built from game data is cached. A list made of enum names alone is rebuilt
        // on the next call.
        if (_characterNames != null)
            return _characterNames;

        var list = new List<(string Name, ECharacter Id)>();
        var fromGame = false;
        try
        {
            var dm = DataManager.Instance;
            if (dm != null && dm.characterData != null)
            {
                foreach (var kv in dm.characterData)
                {
                    var name = kv.Value != null ? Clean(kv.Value.GetName()) : "";
                    if (name.Length == 0)
                        continue;
                    list.Add((name, kv.Key));
                    fromGame = true;
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce("Could not read character names", ex);
        }

        // The character's id is added as well, so a description that uses it still matches.
        foreach (var id in (ECharacter[])Enum.GetValues(typeof(ECharacter)))
            list.Add((id.ToString(), id));

        // Longest names first, so a name that contains a shorter one is tried before it.
        var ordered = list.OrderByDescending(n => n.Name.Length).ToList();
        if (fromGame)
            _characterNames = ordered;
        return ordered;
    }

    /// <summary>Looks for the character named in the description, but only when it is being asked for.</summary>
    private static void ResolveCharacter(TrackedQuest q)
    {
        var text = q.Description ?? "";
        if (text.Length == 0)
            return;

        foreach (var (name, id) in CharacterNames())
        {
            // The name has to come after one of these words to count as a requirement.
            var rx = new Regex(@"(\b(as|with|using|playing)\s+(the\s+)?|بشخصية\s+)" + Regex.Escape(name) + @"(?![\p{L}\p{M}])",
                               RegexOptions.IgnoreCase);
            if (!rx.IsMatch(text))
                continue;

            q.RequiredCharacter = id;
            q.RequiredCharacterName = name;
            break;
        }
        // When only enum names were available, the quest is checked again on a later update, and
        // an earlier match may then be replaced.
        q.CharacterResolved = _characterNames != null; // only remember that we looked when the name list was actually there
    }

    /// <summary>The character in play, or null when we cannot tell (so the quest is not penalised).</summary>
    private static ECharacter? CurrentCharacter()
    {
        try
        {
            var gm = GameManager.Instance;
            if (gm != null && gm.player != null)
                return gm.player.character;
        }
        catch { }

        // Used when no player object exists, for example before the run has spawned one.
        try { return CharacterMenu.selectedCharacter; }
        catch { return null; }
    }

    private static bool MentionsBoss(TrackedQuest q)
        => (q.Description ?? "").IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0
           || (q.Description ?? "").Contains("زعيم");

    private static float TargetFloat(MyAchievement a, float fallback)
    {
        try
        {
            // The float target is preferred, then the integer one, then the fallback when both are
            // 0 or less or cannot be read.
            if (a.targetValueFloat > 0f)
                return a.targetValueFloat;
            if (a.targetValue > 0)
                return a.targetValue;
        }
        catch { }
        return fallback;
    }

    // ------------------------------------------------------------ small helpers

    private static bool SafeIsCompleted(MyAchievement a)
    {
        try { return a != null && a.IsCompleted(); }
        catch { return false; }
    }

    private static bool SafeTookDamage()
    {
        try { return AchievementTracker.hasTakenDamageThisRun; }
        catch { return false; }
    }

    private static string SafeString(Func<string> f)
    {
        try { return f(); }
        catch { return null; }
    }

    /// <summary>
    /// Seconds are rounded up, so the display does not show 0:00 while time remains. Example: 75.2
    /// becomes 76, shown as "1:16". Negative values show "0:00".
    /// </summary>
    public static string FormatTime(float seconds)
    {
        if (seconds < 0f)
            seconds = 0f;
        var total = Mathf.CeilToInt(seconds);
        return $"{total / 60}:{total % 60:00}";
    }

    private static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Removes markup tags lazily, one tag at a time. Example: "<b>Hard</b> mode" becomes "Hard
        // mode".
        return Regex.Replace(s, "<.*?>", "").Trim();
    }

    private static void LogOnce(string what, Exception e)
    {
        if (_loggedError)
            return;
        _loggedError = true;
        Plugin.Logger.LogWarning($"{what}: {e.Message} (further errors hidden)");
    }

    // ------------------------------------------------------------ help files

    /// <summary>Writes every quest and its details to a tsv file for people making their own lists.</summary>
    public static string ExportAll()
    {
        // Rescans first, so the export does not depend on quests already being loaded.
        LoadAll();
        // Tab-separated, one row per enabled, named quest, sorted by type and then by
        // internalName. The current column is 0 for quests without a target value.
        var sb = new StringBuilder("internalName\ttype\tdifficulty\tname\trequirement\ttargetValue\ttargetValueFloat\tcurrent\tcompleted\n");
        foreach (var a in _all.Values.OrderBy(x => x.achievementType).ThenBy(x => x.internalName))
        {
            var rowStart = sb.Length;
            try
            {
                sb.Append(a.internalName).Append('\t')
                  .Append(a.achievementType).Append('\t')
                  .Append(a.difficulty).Append('\t')
                  .Append(Clean(a.GetDisplayName())).Append('\t')
                  .Append(Clean(a.GetUnlockRequirement())).Append('\t')
                  .Append(a.targetValue).Append('\t')
                  .Append(a.targetValueFloat.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(a.IsUsingTargetValue() ? a.GetCurrentValue() : 0).Append('\t')
                  .Append(a.IsCompleted()).Append('\n');
            }
            catch (Exception ex)
            {
                // What the row got before the error is dropped, so the error row stands alone.
                sb.Length = rowStart;
                sb.Append(a.internalName).Append("\terror: ").Append(ex.Message).Append('\n');
            }
        }
        // Written to the BepInEx root folder, overwriting any earlier export. The full path is
        // returned for the caller to show.
        var path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "QuestTracker_quests.tsv");
        System.IO.File.WriteAllText(path, sb.ToString());
        return path;
    }
}
