/*
 * Maps a tracked quest to a GuideRule naming the map and the kinds of target the player must
 * reach, with optional English and Arabic how-to text. For resolves a quest in three stages: the
 * case-insensitive ById table, then prefixes and suffixes of the quest id, then keywords in the
 * quest description through FromText. It returns null when none of them applies. EnemyFor and
 * Matches work on target kinds only: EnemyFor gives the single enemy tied to a kind, and Matches
 * decides whether an enemy counts toward a kind's family. Rules from the table are shared static
 * instances, while pattern and text rules are built anew on each call.
 */
using System;
using System.Collections.Generic;
using Actors.Enemies;
using Assets.Scripts._Data.MapsAndStages;

namespace QuestTracker;

/// <summary>What the player has to go to or do on a map for a quest.</summary>
internal class GuideRule
{
    /// <summary>
    /// Target kinds for the quest, in the order given to the constructor; a rule may carry one or
    /// several, for example Frogs plus FrogEgg.
    /// </summary>
    public TargetKind[] Kinds;
    /// <summary>
    /// Map the targets are on; EMap.NONE is used for rules that are not tied to one map.
    /// </summary>
    public EMap Map;
    /// <summary>
    /// Both texts start null and are set only through How; a rule built without How has no how-to
    /// text.
    /// </summary>
    string _howEn, _howAr;

    /// <summary>
    /// The params array is stored as is, so a rule built with no kinds has an empty Kinds array
    /// rather than null.
    /// </summary>
    public GuideRule(EMap map, params TargetKind[] kinds) { Map = map; Kinds = kinds; }

    /// <summary>
    /// Returns the same instance so the call can be chained straight onto the constructor inside
    /// the table initializer.
    /// </summary>
    public GuideRule How(string en, string ar) { _howEn = en; _howAr = ar; return this; }
    /// <summary>
    /// Only the English text decides whether there is a hint: when it is null the result is null
    /// even if Arabic text was given; otherwise both texts are passed to L.T.
    /// </summary>
    public string HowTo => _howEn != null ? L.T(_howEn, _howAr) : null;
}

/// <summary>
/// Lookup tables and matching helpers; all state is the static readonly ById table, so no setup
/// call is needed before use.
/// </summary>
internal static class GuideTargets
{
    /// <summary>
    /// Shared hint for every crypt-exit rule built in For, so the skin crypt ids and the
    /// a_graveyard1_crypt ids show the same text.
    /// </summary>
    const string CryptEn = "On the Graveyard, enter the first crypt and reach its exit before the timer runs out.";
    const string CryptAr = "في المقبرة، ادخل السرداب الأول واصل إلى مخرجه قبل انتهاء الوقت.";

    /// <summary>Exact entries. Keys are quest ids; matched case-insensitively.</summary>
    static readonly Dictionary<string, GuideRule> ById =
        new(StringComparer.OrdinalIgnoreCase)
    {
        // ---- Forest ----
        ["a_boombox"] = new GuideRule(EMap.Forest, TargetKind.Boombox)
            .How("Find the 3 boomboxes hidden around the Forest and turn each one on.",
                "ابحث عن مكبرات الصوت الثلاثة المخفية في الغابة وشغّل كل واحد منها."),
        ["a_monke"] = new GuideRule(EMap.Forest, TargetKind.MonkeCage)
            .How("Find Monke's cage somewhere in the Forest and open it to free him.",
                "ابحث عن قفص مونكي في مكان ما في الغابة وافتحه لتحريره."),
        ["a_bush"] = new GuideRule(EMap.Forest, TargetKind.Bush)
            .How("Find the Bush hiding in the Forest, talk to it, then beat it in the fight.",
                "ابحث عن الشجيرة المختبئة في الغابة، تفاعل معها ثم اهزمها في القتال."),

        // ---- Desert ----
        ["a_bandit"] = new GuideRule(EMap.Desert, TargetKind.Bandit)
            .How("Find the Bandit hiding in the Desert, talk to him, then beat him in the fight.",
                "ابحث عن اللص المختبئ في الصحراء، تفاعل معه ثم اهزمه في القتال."),

        ["a_bananarang"] = new GuideRule(EMap.NONE, TargetKind.Bananarang)
            .How("A banana is hidden somewhere on the map. Find it and pick it up.",
                "توجد موزة مخفية في مكان ما على الخريطة. ابحث عنها والتقطها."),
        ["a_santaHat"] = new GuideRule(EMap.Forest, TargetKind.Gift)
            .How("A present is hidden somewhere in the Forest. Find it and open it.",
                "توجد هدية مخفية في مكان ما في الغابة. ابحث عنها وافتحها."),

        // ---- Frog hats (Forest) ----
        ["a_hatFrog1"] = new GuideRule(EMap.Forest, TargetKind.Frogs, TargetKind.FrogEgg)
            .How("On Forest stage 1, break the frog egg, then catch the frogs that hop out.",
                "في المرحلة 1 من الغابة، اكسر بيضة الضفادع ثم امسك الضفادع التي تخرج منها."),
        ["a_hatFrog2"] = new GuideRule(EMap.Forest, TargetKind.Frogs, TargetKind.FrogEgg)
            .How("On Forest stage 2, break the frog egg, then catch the frogs that hop out.",
                "في المرحلة 2 من الغابة، اكسر بيضة الضفادع ثم امسك الضفادع التي تخرج منها."),
        ["a_hatFrog3"] = new GuideRule(EMap.Forest, TargetKind.Frogs, TargetKind.FrogEgg)
            .How("On Forest stage 3, break the frog egg, then catch the frogs that hop out.",
                "في المرحلة 3 من الغابة، اكسر بيضة الضفادع ثم امسك الضفادع التي تخرج منها."),

        // ---- Graveyard quests ----
        ["a_oldMask"] = new GuideRule(EMap.Graveyard, TargetKind.QuestUnlock)
            .How("The mask is hidden somewhere on the Graveyard. Find it and pick it up.",
                "القناع مخفي في مكان ما في المقبرة. ابحث عنه والتقطه."),
        ["a_snek"] = new GuideRule(EMap.Graveyard, TargetKind.QuestUnlock, TargetKind.Crypt)
            .How("Enter the crypt on the Graveyard. The snake is hidden inside.",
                "ادخل السرداب في المقبرة. الأفعى مخفية بداخله."),

        ["a_graveyard"] = new GuideRule(EMap.Desert, TargetKind.DesertGrave, TargetKind.SkeletonStatue)
            .How("As Calcium on Desert Tier 2: disturb the 4 graves and beat their ghosts, then touch the skeleton statue to summon the undead boss and beat it.",
                "بشخصية كالسيوم في الصحراء المستوى 2: أزعج القبور الأربعة واهزم أشباحها، ثم المس تمثال الهيكل العظمي لاستدعاء زعيم الموتى الأحياء واهزمه."),
        ["a_potSteel"] = new GuideRule(EMap.Graveyard, TargetKind.CryptLoot, TargetKind.Crypt)
            .How("Enter the first crypt on the Graveyard and break every pot and open every chest inside.",
                "ادخل السرداب الأول في المقبرة واكسر كل جرة وافتح كل صندوق بداخله."),

        ["a_roberto"] = new GuideRule(EMap.Graveyard, TargetKind.SpookySteve, TargetKind.Coffin, TargetKind.Crypt)
            .How("On the Graveyard, Spooky Steve comes out of the crypt: enter the crypt (guides say open the 4 coffins for crypt keys first, or fail the crypt escape), then kill him.",
                "في المقبرة، يخرج ستيف المخيف من السرداب: ادخل السرداب (تقول الأدلة افتح التوابيت الأربعة أولا لتحصل على مفاتيح السرداب، أو افشل في الهروب من السرداب)، ثم اقتله."),
        ["a_pumpkin"] = new GuideRule(EMap.Graveyard, TargetKind.Pumpkin)
            .How("As Roberto on the Graveyard, break every pumpkin on the map.",
                "بشخصية روبرتو في المقبرة، اكسر كل يقطينة على الخريطة."),

        // ---- Charge Shrines ----
        ["a_suckyMagnet"] = new GuideRule(EMap.NONE, TargetKind.ChargeShrine),
        ["a_chaosTome"] = new GuideRule(EMap.NONE, TargetKind.ChargeShrine),
        ["a_tornado"] = new GuideRule(EMap.Desert, TargetKind.ChargeShrine)
            .How("On the Desert, wait for a sandstorm, then charge a charge shrine while it lasts.",
                "في الصحراء، انتظر العاصفة الرملية ثم اشحن مزار شحن أثناءها."),
        ["a_attractionTome"] = new GuideRule(EMap.NONE, TargetKind.MagnetShrine),

        // ---- Boss-curse quests ----
        ["a_speedBoi"] = new GuideRule(EMap.NONE, TargetKind.CursedShrine, TargetKind.Boss)
            .How("Use at least 2 boss curse shrines, then finish the stage.",
                "استخدم مزاري لعنة الزعيم على الأقل، ثم أكمل المرحلة."),
        ["a_hatHeadset"] = new GuideRule(EMap.Desert, TargetKind.CursedShrine, TargetKind.Boss)
            .How("As Ninja on Desert stage 1, use at least 2 boss curse shrines, then finish the stage.",
                "بشخصية النينجا في المرحلة 1 من الصحراء، استخدم مزاري لعنة الزعيم على الأقل، ثم أكمل المرحلة."),

        // ---- Microwave quests ----
        ["a_hatMicrowave"] = new GuideRule(EMap.NONE, TargetKind.Microwave)
            .How("Keep using microwaves until they blow up.",
                "استمر في استخدام أجهزة الميكروويف حتى تنفجر."),
        ["a_noelle"] = new GuideRule(EMap.NONE, TargetKind.Microwave)
            .How("Put an Ice Crystal in a microwave to copy it, 3 times in a row.",
                "ضع بلورة الجليد في الميكروويف لنسخها 3 مرات متتالية."),
        ["a_poisonGloves"] = new GuideRule(EMap.NONE, TargetKind.Microwave)
            .How("Put a Moldy Cheese in a microwave to copy it, 3 times in a row.",
                "ضع الجبنة المتعفنة في الميكروويف لنسخها 3 مرات متتالية."),

        // ---- Shady Man ----
        ["a_hatShadyBlack"] = new GuideRule(EMap.NONE, TargetKind.ShadyCommon),
        ["a_hatShadyBlue"] = new GuideRule(EMap.NONE, TargetKind.ShadyRare),
        ["a_hatShadyPink"] = new GuideRule(EMap.NONE, TargetKind.ShadyEpic),
        ["a_hatShadyGold"] = new GuideRule(EMap.NONE, TargetKind.ShadyLegendary),

        // ---- Containers ----
        ["a_key"] = new GuideRule(EMap.NONE, TargetKind.Chest),
        ["a_goldenSneakers"] = new GuideRule(EMap.NONE, TargetKind.Pot),
        ["a_xpTome"] = new GuideRule(EMap.NONE, TargetKind.Pot),
        ["a_katana"] = new GuideRule(EMap.Desert, TargetKind.Tumbleweed)
            .How("On Desert stage 1, break rolling tumbleweeds. Each has a small chance to drop it.",
                "في المرحلة 1 من الصحراء، اكسر الشجيرات المتدحرجة. لكل واحدة فرصة صغيرة لإسقاطه."),
        ["a_shotgun"] = new GuideRule(EMap.Desert, TargetKind.Tumbleweed)
            .How("On Desert stage 2, break rolling tumbleweeds. Each has a small chance to drop it.",
                "في المرحلة 2 من الصحراء، اكسر الشجيرات المتدحرجة. لكل واحدة فرصة صغيرة لإسقاطه."),

        // ---- Miniboss-spawned ----
        ["a_poisonFlask"] = new GuideRule(EMap.Desert, TargetKind.Scorpion)
            .How("The Scorpion miniboss spawns on the Desert. Kill it 3 times (across runs).",
                "يظهر الزعيم المصغر العقربوسي في الصحراء. اقتله 3 مرات (عبر عدة جولات)."),
        ["a_tacticalGlasses"] = new GuideRule(EMap.NONE, TargetKind.Miniboss),
        ["a_hatSheriff"] = new GuideRule(EMap.NONE, TargetKind.Miniboss, TargetKind.Boss),

        // ---- Counted kills ----
        ["a_calcium"] = new GuideRule(EMap.NONE, TargetKind.Skeletons),
        ["a_ogre"] = new GuideRule(EMap.NONE, TargetKind.Goblins),
        ["a_dragonsBreath"] = new GuideRule(EMap.Desert, TargetKind.Spectres),
        ["a_cactus"] = new GuideRule(EMap.Desert, TargetKind.Cactus),

        // ---- Graveyard Bob boss fight ----
        ["a_scythe"] = new GuideRule(EMap.Graveyard, TargetKind.Boss, TargetKind.Coffin)
            .How("On the Graveyard, open the 4 coffins and beat each ghost for a crypt key, then fight Big Bob and kill him.",
                "في المقبرة، افتح التوابيت الأربعة واهزم كل شبح لتحصل على مفتاح سرداب، ثم قاتل بوب الكبير واقتله."),
        ["a_bobsLantern"] = new GuideRule(EMap.Graveyard, TargetKind.Boss, TargetKind.Coffin)
            .How("Reach Big Bob on the Graveyard (open the 4 coffins for crypt keys) and land the killing blow with a lamp.",
                "صل إلى بوب الكبير في المقبرة (افتح التوابيت الأربعة لتحصل على مفاتيح السرداب) واجعل الضربة القاضية بمصباح."),
        ["a_hatSunglasses"] = new GuideRule(EMap.Graveyard, TargetKind.Boss, TargetKind.Coffin)
            .How("As Calcium, reach Big Bob on the Graveyard (open the 4 coffins first) and win the fight in under 60 seconds.",
                "بشخصية كالسيوم، صل إلى بوب الكبير في المقبرة (افتح التوابيت الأربعة أولا) واربح القتال في أقل من 60 ثانية."),

        // ---- Bosses ----
        ["a_desert"] = new GuideRule(EMap.Forest, TargetKind.Boss),
        ["a_chadwell"] = new GuideRule(EMap.Forest, TargetKind.Boss),
        ["a_clank"] = new GuideRule(EMap.Forest, TargetKind.Boss),
        ["a_robinette"] = new GuideRule(EMap.Forest, TargetKind.Boss),
        ["a_ninja"] = new GuideRule(EMap.Desert, TargetKind.Boss),
        ["a_vlad"] = new GuideRule(EMap.Desert, TargetKind.Boss),
        ["a_spaceNoodle"] = new GuideRule(EMap.Desert, TargetKind.Boss),

        ["a_skin_megachadKevin"] = new GuideRule(EMap.Forest, TargetKind.Boss),

        ["a_hatMedieval"] = new GuideRule(EMap.Forest, TargetKind.Boss),
        ["a_hatCheese"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_energyCore"] = new GuideRule(EMap.NONE, TargetKind.Boss),

        ["a_bossBuster"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_cursedTome"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_heroSword"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_holyBook"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_gamerGoggles"] = new GuideRule(EMap.NONE, TargetKind.Boss),
        ["a_quinsMask"] = new GuideRule(EMap.NONE, TargetKind.Boss),
    };

    /// <summary>Guide rule for a quest: an exact entry first, then id patterns, then the description text.</summary>
    public static GuideRule For(TrackedQuest q)
    {
        // A quest without an id cannot be matched by table or pattern and returns null here, even
        // if it has a description.
        if (q == null || q.Id == null) return null;
        // An exact entry always wins over the patterns below, even when they disagree. For
        // example, "a_desert" yields the table's Forest boss rule, not the Desert boss rule its
        // prefix would give, and "A_Graveyard" matches the table's Desert entry
        // case-insensitively.
        if (ById.TryGetValue(q.Id, out GuideRule rule)) return rule;

        string id = q.Id;
        // Every id with the a_skin_ prefix is settled inside this block and never reaches the
        // later prefixes or the description text.
        if (id.StartsWith("a_skin_", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "a_skin_fooCrypt" ends with Crypt in any casing and gets a Graveyard
            // crypt-exit rule with the shared crypt hint.
            if (id.EndsWith("Crypt", StringComparison.OrdinalIgnoreCase))
                return new GuideRule(EMap.Graveyard, TargetKind.CryptExit, TargetKind.Crypt).How(CryptEn, CryptAr);
            // Speedrun and FinalBoss skin ids get a boss rule with no map and no hint text.
            if (id.EndsWith("Speedrun", StringComparison.OrdinalIgnoreCase)
                || id.EndsWith("FinalBoss", StringComparison.OrdinalIgnoreCase))
                return new GuideRule(EMap.NONE, TargetKind.Boss);
            // Any other skin id gets no guide at all; its description is deliberately not
            // consulted.
            return null;
        }
        // This prefix must be tested before the plain a_graveyard prefix below, which would
        // otherwise match ids such as "a_graveyard1_crypt2" and give them a boss rule.
        if (id.StartsWith("a_graveyard1_crypt", StringComparison.OrdinalIgnoreCase))
            return new GuideRule(EMap.Graveyard, TargetKind.CryptExit, TargetKind.Crypt).How(CryptEn, CryptAr);
        // Remaining map-prefixed ids, such as "a_forestTier3", become a boss rule on that map with
        // no hint text.
        if (id.StartsWith("a_forest", StringComparison.OrdinalIgnoreCase))
            return new GuideRule(EMap.Forest, TargetKind.Boss);
        if (id.StartsWith("a_desert", StringComparison.OrdinalIgnoreCase))
            return new GuideRule(EMap.Desert, TargetKind.Boss);
        if (id.StartsWith("a_graveyard", StringComparison.OrdinalIgnoreCase))
            return new GuideRule(EMap.Graveyard, TargetKind.Boss);

        // Reached only for non-skin ids that matched neither the table nor a prefix; a null or
        // empty description yields null.
        return FromText(q.Description);
    }

    /// <summary>Last resort: guess the target from words in the quest description.</summary>
    static GuideRule FromText(string text)
    {
        // Guards the lowercasing below; there is nothing to search in an empty description.
        if (string.IsNullOrEmpty(text)) return null;
        // Lowercasing invariantly makes the English keywords match any casing; the Arabic keywords
        // are unaffected because Arabic has no case.
        string t = text.ToLowerInvariant();

        // Local helper over the lowercased text; it returns true as soon as any one keyword occurs
        // as a substring.
        bool Any(params string[] words)
        {
            foreach (string w in words)
                if (t.Contains(w)) return true;
            return false;
        }

        // Checks run in a fixed order and the first hit wins, so a description mentioning both a
        // charge shrine and a crypt gives the charge-shrine rule.
        if (Any("charge shrine", "مزار الشحن"))
            return new GuideRule(EMap.NONE, TargetKind.ChargeShrine);
        // Any mention of a crypt is taken as the crypt-exit task on the Graveyard.
        if (Any("crypt", "السرداب"))
            return new GuideRule(EMap.Graveyard, TargetKind.CryptExit, TargetKind.Crypt);
        if (Any("microwave", "ميكروويف"))
            return new GuideRule(EMap.NONE, TargetKind.Microwave);
        // Must come before the plain boss check, because "miniboss" contains "boss": "Defeat a
        // miniboss" returns Miniboss here instead of Boss.
        if (Any("miniboss", "mini boss", "زعيم مصغر"))
            return new GuideRule(EMap.NONE, TargetKind.Miniboss);
        if (Any("boss", "زعيم"))
            return new GuideRule(EMap.NONE, TargetKind.Boss);
        // A description with none of the keywords gives no guide, and For passes this null back to
        // its caller.
        return null;
    }

    /// <summary>Enemy family a target kind corresponds to (null = not a counter).</summary>
    public static EEnemy? EnemyFor(TargetKind kind)
    {
        // Only the four kinds that name a single enemy are mapped; family kinds such as Frogs,
        // Skeletons and Goblins return null here even though Matches handles them.
        switch (kind)
        {
            case TargetKind.SpookySteve:
                return EEnemy.SpookySteve;
            case TargetKind.Scorpion:
                return EEnemy.Scorpion;
            case TargetKind.Cactus:
                return EEnemy.Cactus;
            case TargetKind.Spectres:
                return EEnemy.Spectres;
            // Null tells the caller the kind has no single enemy behind it.
            default:
                return null;
        }
    }

    /// <summary>Whether an enemy counts toward the family of a target kind.</summary>
    public static bool Matches(EEnemy e, TargetKind kind)
    {
        // Unlike EnemyFor, this accepts several enemies per kind; a kind not listed here never
        // matches any enemy.
        switch (kind)
        {
            case TargetKind.Frogs:
                // The Frogs kind accepts either of the two frog enemies.
                return e == EEnemy.TwistedFrog || e == EEnemy.SwampFrog;
            case TargetKind.Scorpion:
                return e == EEnemy.Scorpion;
            case TargetKind.Skeletons:
                // Relies on the numeric order of EEnemy values: every value at or below
                // UnholyReindeer counts, plus UndeadLord and BigBob wherever they sit. Reordering
                // the enum changes which enemies count.
                return e <= EEnemy.UnholyReindeer || e == EEnemy.UndeadLord || e == EEnemy.BigBob;
            case TargetKind.Goblins:
                // An inclusive range over EEnemy values, so every enemy declared between Goblin
                // and GreedyGoblin counts as a goblin; this also depends on the enum's order.
                return e >= EEnemy.Goblin && e <= EEnemy.GreedyGoblin;
            case TargetKind.Spectres:
                return e == EEnemy.Spectres;
            case TargetKind.Cactus:
                return e == EEnemy.Cactus;
            case TargetKind.SpookySteve:
                return e == EEnemy.SpookySteve;
            default:
                // Kinds with no enemy family, such as Boss or Chest, never match.
                return false;
        }
    }
}
