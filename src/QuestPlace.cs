using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Managers;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuestTracker;

// Where a quest has to be done, worked out from its own text and from what
// it targets.
internal class QuestPlace
{
    public EMap Map;
    public int  Tier;
    public int  Stage;

    // Set when the stage is the earliest one the target appears on, not an
    // exact one.
    public bool StageFrom;

    /// <summary>
    /// EMap.NONE and a zero tier or stage mean unknown.
    /// </summary>
    public bool Any => Map != EMap.NONE || Tier > 0 || Stage > 0;

    public string Describe()
    {
        var parts = new List<string>();

        if (Map != EMap.NONE)
            parts.Add(QuestPlaces.MapName(Map));
        if (Tier > 0)
            parts.Add(L.T($"Tier {Tier}", $"المستوى {Tier}"));
        if (Stage > 0)
            parts.Add(StageFrom
                ? L.T($"from stage {Stage}", $"من المرحلة {Stage}")
                : L.T($"stage {Stage}", $"المرحلة {Stage}"));

        return string.Join("  ·  ", parts);
    }
}

// Turns a quest into a place, and decides when the current run cannot
// possibly complete it.
internal static class QuestPlaces
{
    // The Arabic names are matched without word boundaries.
    private static readonly (Regex rx, EMap map)[] MapWords =
    {
        (new Regex(@"\bforest\b|الغابة",    RegexOptions.IgnoreCase | RegexOptions.Compiled), EMap.Forest),
        (new Regex(@"\bdesert\b|الصحراء",   RegexOptions.IgnoreCase | RegexOptions.Compiled), EMap.Desert),
        (new Regex(@"\bgraveyard\b|المقبرة", RegexOptions.IgnoreCase | RegexOptions.Compiled), EMap.Graveyard),
    };

    /// <summary>
    /// Group 1 holds the English digit and group 2 the Arabic one. Only 1 to 3 match, and a
    /// following digit rejects the match, so "tier 12" gives no tier and int.Parse below cannot
    /// throw.
    /// </summary>
    private static readonly Regex TierRx = new(
        @"\btier\s*([1-3])\b|(?:الغابة|الصحراء|المقبرة|جولة|في)\s+المستوى\s*([1-3])(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StageRx = new(
        @"\bstage\s*([1-3])\b|المرحلة\s*([1-3])(?!\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The name a map is shown under.</summary>
    public static string MapName(EMap map) => map switch
    {
        EMap.Forest    => L.T("Forest",    "الغابة"),
        EMap.Desert    => L.T("Desert",    "الصحراء"),
        EMap.Graveyard => L.T("Graveyard", "المقبرة"),
        _              => map.ToString(),
    };

    /// <summary>
    /// Returns null when the guide names an enemy but the enemy table is not loaded yet.
    /// </summary>
    public static QuestPlace For(TrackedQuest q)
    {
        var p = new QuestPlace();
        var text = q.Description ?? "";

        // One map named in the description is the quest being explicit about
        // where it wants to go; two mean nothing was said.
        var named = EMap.NONE;
        var count = 0;
        foreach (var (rx, map) in MapWords)
            if (rx.IsMatch(text)) { named = map; count++; }

        // When no map or several maps are named, the fallbacks below decide.
        if (count == 1)
            p.Map = named;

        var tier = TierRx.Match(text);
        if (tier.Success)
            p.Tier = int.Parse(tier.Groups[1].Success ? tier.Groups[1].Value : tier.Groups[2].Value);

        var stage = StageRx.Match(text);
        if (stage.Success)
            p.Stage = int.Parse(stage.Groups[1].Success ? stage.Groups[1].Value : stage.Groups[2].Value);

        // Otherwise fall back on what the quest is after: its guide target's
        // map, and the map and earliest stage its enemy spawns on.
        var guide = GuideTargets.For(q);
        if (p.Map == EMap.NONE && guide != null)
            p.Map = guide.Map;

        // Only the first kind counts, so Kinds must not be empty.
        var enemy = guide != null ? GuideTargets.EnemyFor(guide.Kinds[0]) : null;
        if (enemy is { } e)
        {
            var data = DataManager.Instance;
            if (data == null || data.enemyData == null)
                return null;

            try
            {
                if (data.enemyData.ContainsKey(e))
                {
                    var info = data.enemyData[e];

                    // As a bit set, x & (x - 1) is zero only for a single map. For x = 4, 4 & 3 =
                    // 0 and the map is taken; for x = 6, 6 & 5 = 4 and it stays unknown.
                    if (p.Map == EMap.NONE && info.maps != EMap.NONE && ((int)info.maps & (int)info.maps - 1) == 0)
                        p.Map = info.maps;

                    // A minStage of 0 adds nothing; a minStage of 2 gives "from stage 3".
                    if (p.Stage == 0 && info.minStage > 0)
                    {
                        // This table counts stages from zero.
                        p.Stage = info.minStage + 1;
                        p.StageFrom = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only what the enemy would add is lost; the rest is still returned.
                Plugin.Logger.LogDebug($"Could not read enemy spawn data: {ex.Message}");
            }
        }

        return p;
    }

    /// <summary>The map of the current run (EMap.NONE when there is none).</summary>
    public static EMap CurrentMap()
    {
        try
        {
            return MapController.currentMap != null
                ? MapController.currentMap.eMap
                : EMap.NONE;
        }
        catch
        {
            return EMap.NONE;
        }
    }

    /// <summary>Which tier the run has chosen, counted from 1.</summary>
    public static int CurrentTier()
    {
        try
        {
            // 0 means there is no run config, which Mismatch treats as unknown.
            return MapController.runConfig != null
                ? MapController.runConfig.mapTierIndex + 1
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The place the quest needs when the current run is on another map or
    /// tier; null when there is no such thing to say.
    /// </summary>
    public static string Mismatch(QuestPlace p)
    {
        if (p == null || !p.Any) return null;

        var map = CurrentMap();
        var tier = CurrentTier();

        // A side that is unknown, in the quest or in the run, never counts as wrong.
        var wrongMap  = p.Map  != EMap.NONE && map  != EMap.NONE && p.Map  != map;
        var wrongTier = p.Tier > 0          && tier > 0          && p.Tier != tier;

        if (!wrongMap && !wrongTier) return null;

        // The stage is left out of both the check and the text.
        return new QuestPlace { Map = p.Map, Tier = p.Tier }.Describe();
    }
}
