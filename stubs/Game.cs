// Stand-in for the game's own types: plain classes with the fields the plug-in reads, which the
// host fills in as the game would. Behaviour is only what the names say (a quest's progress is its
// current value over its target, and so on).
using System.Collections.Generic;
using UnityEngine;
using EEnemy = Actors.Enemies.EEnemy;
using EMap = Assets.Scripts._Data.MapsAndStages.EMap;

public enum ECharacter { Fox, Calcium, Ninja }

public class GameManager
{
    public static GameManager Instance { get; set; }

    public Assets.Scripts.Actors.Player.MyPlayer player;
}

public class CharacterMenu
{
    public static ECharacter selectedCharacter;
}

public class DataManager
{
    public static DataManager Instance { get; set; }

    public Il2CppSystem.Collections.Generic.Dictionary<EEnemy, Assets.Scripts.Actors.Enemies.EnemyData> enemyData = new();
    public Il2CppSystem.Collections.Generic.Dictionary<ECharacter, Assets.Scripts.Inventory__Items__Pickups.Stats.CharacterData> characterData = new();
}

public class SkinContainer : MonoBehaviour
{
    public Assets.Scripts.Menu.Shop.SkinData skin;
    public bool locked;

    public bool IsLocked() => locked;
}

namespace Actors.Enemies
{
    // Order matters to the plug-in: skeletons up to UnholyReindeer, goblins from Goblin to GreedyGoblin.
    public enum EEnemy
    {
        UnholyReindeer,
        Goblin,
        GreedyGoblin,
        TwistedFrog,
        SwampFrog,
        Bush,
        Bandit,
        Scorpion,
        Cactus,
        Spectres,
        SpookySteve,
        UndeadLord,
        BigBob,
        ForestMiniboss,
        DesertMiniboss,
        CryptMiniboss,
        GraveyardMiniboss,
        FinalBoss,
    }
}

namespace Assets.Scripts._Data.MapsAndStages
{
    [System.Flags]
    public enum EMap { NONE = 0, Forest = 1, Desert = 2, Graveyard = 4 }

    public class MapData : Il2CppSystem.Object
    {
        public EMap eMap;
    }

    public class RunConfig : Il2CppSystem.Object
    {
        public int mapTierIndex;
    }
}

namespace Assets.Scripts.Managers
{
    using Assets.Scripts._Data.MapsAndStages;
    using Assets.Scripts.Actors.Enemies;

    public class MapController
    {
        public static MapData currentMap;
        public static RunConfig runConfig;
        /// <summary>The stage of the run, counted from 0.</summary>
        public static int stageIndex;
    }

    public class EnemyManager
    {
        public static EnemyManager Instance { get; set; }

        public Il2CppSystem.Collections.Generic.List<Enemy> stageBosses = new();
        public Il2CppSystem.Collections.Generic.Dictionary<int, Enemy> enemies = new();
        public bool stageBossIsDead;
    }

    public class RsgPiece
    {
        public Bounds bounds;

        public Bounds GetBounds() => bounds;
    }

    /// <summary>A crypt: its pieces and its entrance and exit.</summary>
    public class RsgController : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<RsgPiece> allPieces = new();
        public Transform rsgStart;
        public Transform rsgEnd;
    }
}

namespace Assets.Scripts.Actors.Enemies
{
    [System.Flags]
    public enum EEnemyFlag { None = 0, StageBoss = 1, FinalBoss = 2, Summoned = 4, Miniboss = 8, Elite = 16 }

    public class EnemyData
    {
        public EEnemy enemyName;
        public EMap maps;
        /// <summary>The first stage it spawns on, counted from 0.</summary>
        public int minStage;
    }

    public class Enemy : MonoBehaviour
    {
        public float hp;
        public EnemyData enemyData;
        public EEnemyFlag enemyFlag;
    }
}

namespace Assets.Scripts.Actors.Player
{
    public class MyPlayer : MonoBehaviour
    {
        public static MyPlayer Instance { get; set; }

        public ECharacter character;
        public UnityEngine.Camera minimapCamera;
        public Assets.Scripts.Camera.MinimapCamera minimapCameraScript;
    }
}

namespace Assets.Scripts.Camera
{
    public class MinimapCamera : MonoBehaviour
    {
        /// <summary>The arrows on the minimap's edge, by the transform each points at.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<Transform, Color> arrowDict = new();

        public void AddArrow(Transform target, Color color) => arrowDict[target] = color;
        public void RemoveArrow(Transform target) => arrowDict.Remove(target);
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Items
{
    public enum EItemRarity { Common, Rare, Epic, Legendary }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Stats
{
    public class CharacterData
    {
        public string name;

        public string GetName() => name;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Chests
{
    public class InteractableChest : MonoBehaviour { public bool isInCrypt, opening; }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Interactables
{
    using Assets.Scripts.Inventory__Items__Pickups.Items;

    public class InteractableBoombox : MonoBehaviour { public bool done; }
    public class InteractableCage : MonoBehaviour { public bool done; }
    public class InteractableCharacterFight : MonoBehaviour { public bool done; public Assets.Scripts.Actors.Enemies.EnemyData enemyData; }
    public class InteractableBananarang : MonoBehaviour { public bool done; }
    public class InteractableGift : MonoBehaviour { public bool done; }
    public class InteractableEgg : MonoBehaviour { public bool done; }
    public class InteractableUnlock : MonoBehaviour { public bool done; }
    public class InteractableSkeletonKingStatue : MonoBehaviour { public bool done; }
    public class InteractableDesertGrave : MonoBehaviour { public bool done; }
    public class InteractableCoffin : MonoBehaviour { public bool interacted; }
    public class InteractableCrypt : MonoBehaviour { public bool isDone; }
    public class InteractableCryptLeave : MonoBehaviour { public bool hasInteracted; }
    public class ChargeShrine : MonoBehaviour { public bool completed, rewardGiven; }
    public class InteractableShrineMagnet : MonoBehaviour { public bool done; }
    public class InteractableShrineCursed : MonoBehaviour { public bool done; }
    public class InteractableMicrowave : MonoBehaviour { public int usesLeft; }
    public class InteractableShadyGuy : MonoBehaviour { public bool done; public EItemRarity rarity; }
    public class InteractableTumbleWeed : MonoBehaviour { public bool broken; }
    public class InteractablePortal : MonoBehaviour { public bool done; }
    public class InteractablePortalFinal : MonoBehaviour { public bool done; }
    public class InteractableBossSpawner : MonoBehaviour { }
    public class InteractableBossSpawnerFinal : MonoBehaviour { public bool done; }

    public class InteractablePot : MonoBehaviour
    {
        public static string debugGraveyardName;
        public bool isInCrypt, broken;

        public string GetDebugName() => gameObject.name;
    }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Weapons
{
    /// <summary>An unlock card's button in the unlock menu.</summary>
    public class MyButtonUnlock : UnityEngine.UI.Selectable
    {
        public Assets.Scripts.Saves.UnlockContainer unlockContainer;
    }
}

namespace Assets.Scripts.Saves
{
    using Assets.Scripts.Saves___Serialization.Progression.Achievements;

    public class UnlockContainer
    {
        public bool isUnlocked;
        public Unlockable unlockable;
    }

    /// <summary>Something a quest unlocks (a weapon, an item, a skin).</summary>
    public class Unlockable
    {
        public MyAchievement requirement;

        public MyAchievement GetUnlockRequirement() => requirement;
    }
}

namespace Assets.Scripts.Menu.Shop
{
    public class SkinData : Assets.Scripts.Saves.Unlockable
    {
    }
}

namespace Assets.Scripts.Saves___Serialization.Progression.Achievements
{
    public enum EAchievementType { General, Characters, Weapons, Challenges, Items, Tomes, Skins, Hats }

    /// <summary>A quest; an asset, so only FindObjectsOfTypeAll sees it.</summary>
    public class MyAchievement : UnityEngine.Object
    {
        public bool isEnabled = true;
        public string internalName;
        public int targetValue;
        public float targetValueFloat;
        public EAchievementType achievementType;
        public int difficulty;

        public string displayName = "";
        public string unlockRequirement = "";
        public string unlockDescription = "";
        public int currentValue;
        public bool completed;
        public bool hiddenInMenus;

        public virtual string GetDisplayName() => displayName;
        public string GetUnlockRequirement() => unlockRequirement;
        public string GetUnlockDescription() => unlockDescription;
        public bool IsUsingTargetValue() => targetValue > 0;
        public int GetCurrentValue() => currentValue;
        public float GetProgress() => completed ? 1f : IsUsingTargetValue() ? (float)currentValue / targetValue : 0f;
        public bool IsCompleted() => completed;
        public bool IsHiddenInMenus() => hiddenInMenus;
    }

    public static class AchievementTracker
    {
        /// <summary>The id of the quest the game times against the boss fight.</summary>
        public static string a_bossBuster = "a_bossBuster";
        public static bool hasTakenDamageThisRun;
    }

    /// <summary>A quest tile on the quest board.</summary>
    public class MyButtonQuest : UnityEngine.UI.Selectable
    {
        public MyAchievement achievement;
    }

    /// <summary>The main menu's box showing one quest.</summary>
    public class QuickQuestContainer : MonoBehaviour
    {
        public MyAchievement currentAchievement;
    }
}
