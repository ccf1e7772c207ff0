using System;
using System.Collections.Generic;
using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Camera;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Stats;
using Assets.Scripts.Inventory__Items__Pickups.Weapons;
using Assets.Scripts.Managers;
using Assets.Scripts.Menu.Shop;
using Assets.Scripts.Saves;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using EEnemy = Actors.Enemies.EEnemy;

namespace QuestTracker.Example;

/// <summary>
/// Plays the game: a few quests of different kinds, the menus' quest tiles, and a run with a
/// player, a camera, things to find and enemies to fight.
/// </summary>
public static class World
{
    public static readonly Dictionary<string, MyAchievement> Quests = new();
    private static MyPlayer _player;
    private static Enemy _boss;
    private static EventSystem _menuUi, _runUi;

    /// <summary>The menu's UI tiles, by their IMGUI rect (pixels from the top left).</summary>
    public static readonly Rect QuestTile = new(100, 100, 300, 60);
    public static readonly Rect QuickQuest = new(100, 200, 300, 60);
    public static readonly Rect LockedSkin = new(100, 300, 120, 120);
    public static readonly Rect LockedCard = new(100, 450, 120, 120);

    public static void Build()
    {
        Quests.Clear();
        Quest("a_ogre", "Goblin Slayer", "Kill 500 goblins", EAchievementType.Characters, 500, 120);
        Quest("a_stageRush", "Stage Rush", "Finish a stage in under 2 minutes", EAchievementType.Challenges);
        Quest("a_bossBuster", "Boss Buster", "Kill a stage boss in under 45 seconds", EAchievementType.Challenges).targetValueFloat = 45f;
        Quest("a_flawless", "Flawless", "Kill a boss without taking any damage", EAchievementType.Challenges);
        Quest("a_earlyLoot", "Early Loot", "Open 5 chests on the first stage", EAchievementType.Items, 5, 1);
        Quest("a_boneCollector", "Bone Collector", "Kill 1,000 enemies as Calcium", EAchievementType.Characters, 1000, 250);
        Quest("a_level10", "Level Up", "Reach level 10 in one run", EAchievementType.General).completed = true;
        Quest("a_boombox", "Party Time", "Turn on the boomboxes in the Forest", EAchievementType.Skins);

        var data = DataManager.Instance = new DataManager();
        foreach (var c in new[] { ECharacter.Fox, ECharacter.Calcium, ECharacter.Ninja })
            data.characterData[c] = new CharacterData { name = c.ToString() };
        data.enemyData[EEnemy.Goblin] = new EnemyData { enemyName = EEnemy.Goblin, maps = EMap.Forest | EMap.Desert };
        EnemyManager.Instance = new EnemyManager();
        GameManager.Instance = new GameManager();

        // The menus: a quest tile, the main menu's quick quest, a locked skin and a locked card.
        // A run's scene has an event system of its own, with none of them.
        var ui = _menuUi = new GameObject("EventSystem").AddComponent<EventSystem>();
        _runUi = new GameObject("EventSystem").AddComponent<EventSystem>();
        Tile(ui, QuestTile).AddComponent<MyButtonQuest>().achievement = Quests["a_ogre"];
        Tile(ui, QuickQuest).AddComponent<QuickQuestContainer>().currentAchievement = Quests["a_stageRush"];
        var skin = Tile(ui, LockedSkin).AddComponent<SkinContainer>();
        skin.locked = true;
        skin.skin = new SkinData { requirement = Quests["a_boombox"] };
        Tile(ui, LockedCard).AddComponent<MyButtonUnlock>().unlockContainer =
            new UnlockContainer { unlockable = new Unlockable { requirement = Quests["a_flawless"] } };

        ReInput.isReady = true;
        ReInput.players.Add(new Player());

        // The run's world: the player, the camera behind it, the minimap, things to find.
        _player = new GameObject("Player").AddComponent<MyPlayer>();
        _player.minimapCamera = new GameObject("MinimapCamera").AddComponent<Camera>();
        _player.minimapCamera.orthographic = true;
        _player.minimapCamera.orthographicSize = 30f;
        _player.minimapCameraScript = _player.minimapCamera.gameObject.AddComponent<MinimapCamera>();
        var cam = Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 12f, -12f);
        cam.transform.forward = new Vector3(0f, -0.7f, 0.7f);
        At(new GameObject("Boombox").AddComponent<InteractableBoombox>(), 15f, 25f);
        At(new GameObject("Boombox").AddComponent<InteractableBoombox>(), -150f, 200f);
        for (var i = 0; i < 3; i++)
            Enemy(EEnemy.Goblin, -20f - 10f * i, 10f, EEnemyFlag.None);
        // The game starts in the menus.
        Menu();
    }

    /// <summary>A quest of the game's, kept in Quests by its id.</summary>
    public static MyAchievement Quest(string id, string name, string requirement, EAchievementType type = EAchievementType.General, int target = 0, int current = 0)
    {
        return Quests[id] = new MyAchievement
        {
            internalName = id, displayName = name, unlockRequirement = requirement,
            achievementType = type, targetValue = target, currentValue = current,
        };
    }

    private static GameObject Tile(EventSystem ui, Rect r)
    {
        var go = new GameObject("Tile");
        // The UI counts y up from the bottom of the screen.
        ui.Register(go, new Rect(r.x, Screen.height - r.yMax, r.width, r.height));
        return go;
    }

    private static void At(Component c, float x, float z) => c.transform.position = new Vector3(x, 0f, z);

    private static Enemy Enemy(EEnemy kind, float x, float z, EEnemyFlag flag)
    {
        var e = new GameObject(kind.ToString()).AddComponent<Enemy>();
        e.hp = 100f;
        e.enemyData = new EnemyData { enemyName = kind };
        e.enemyFlag = flag;
        At(e, x, z);
        EnemyManager.Instance.enemies[EnemyManager.Instance.enemies.Count] = e;
        return e;
    }

    /// <summary>A run starts on the map: the player spawns on stage 1 and the cursor is locked.</summary>
    public static void Run(EMap map)
    {
        MapController.runConfig = new RunConfig();
        MapController.currentMap = new MapData { eMap = map };
        MapController.stageIndex = 0;
        GameManager.Instance.player = MyPlayer.Instance = _player;
        EventSystem.current = _runUi;
        _player.character = CharacterMenu.selectedCharacter;
        AchievementTracker.hasTakenDamageThisRun = false;
        ClearBoss();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public static void Stage()
    {
        MapController.stageIndex++;
        ClearBoss();
    }

    public static void Boss()
    {
        _boss = Enemy(EEnemy.FinalBoss, 10f, 25f, EEnemyFlag.StageBoss);
        EnemyManager.Instance.stageBosses.Add(_boss);
    }

    public static void BossKill()
    {
        if (_boss == null) return;
        _boss.hp = 0f;
        EnemyManager.Instance.stageBossIsDead = true;
    }

    public static void Hit() => AchievementTracker.hasTakenDamageThisRun = true;

    /// <summary>Back to the menus: no player, no run, a free cursor.</summary>
    public static void Menu()
    {
        GameManager.Instance.player = MyPlayer.Instance = null;
        MapController.runConfig = null;
        MapController.currentMap = null;
        EventSystem.current = _menuUi;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>What the game shows beside the plug-in's GUI: the cursor, its input, the minimap's arrows and the pages opened.</summary>
    public static void Describe()
    {
        var playing = ReInput.players.GetPlayer(0).isPlaying && EventSystem.current != null;
        Console.WriteLine($"  cursor {(Cursor.visible ? "shown" : "hidden")}, {Cursor.lockState}; game input {(playing ? "on" : "blocked")}");
        foreach (var arrow in _player.minimapCameraScript.arrowDict.Keys)
            Console.WriteLine($"  minimap arrow to the {arrow.gameObject.name} at {arrow.position.x:0}, {arrow.position.z:0}");
        foreach (var url in Application.OpenedUrls)
            Console.WriteLine($"  opened {url}");
    }

    private static void ClearBoss()
    {
        EnemyManager.Instance.stageBosses.Clear();
        EnemyManager.Instance.stageBossIsDead = false;
        _boss = null;
    }
}
