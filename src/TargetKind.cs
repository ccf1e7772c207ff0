namespace QuestTracker;

/// <summary>
/// What the guide looks for on the map for a quest.
/// </summary>
internal enum TargetKind
{
    Boombox,
    MonkeCage,
    Bush,
    Bandit,
    Bananarang,
    Gift,
    FrogEgg,
    QuestUnlock,
    SkeletonStatue,
    DesertGrave,
    Coffin,
    Crypt,
    CryptExit,
    CryptLoot,
    ChargeShrine,
    MagnetShrine,
    CursedShrine,
    Microwave,
    ShadyCommon,
    ShadyRare,
    ShadyEpic,
    ShadyLegendary,
    Chest,
    Pot,
    Tumbleweed,
    Boss,
    Miniboss,
    Frogs,
    Scorpion,
    Skeletons,
    Goblins,
    Spectres,
    Cactus,
    SpookySteve,
    Pumpkin,
}
