/*
 * Works out where the player should go for each pinned, unfinished quest and shows it as screen
 * arrows, "find" prompts, optional minimap arrows and a timed stage hint. Tick runs Scan at most
 * every half second. For each quest, Scan asks GuideTargets for a rule and tries its kinds in
 * order through Nearest, which picks the closest matching object or enemy that is in the player's
 * crypt area and has been seen. Results go into the shared Targets list, and SyncMinimap mirrors
 * that list onto the game's minimap. Draw runs during GUI repaint and only reads Targets and the
 * hint. Scan captures the camera, player position and minimap range for the visibility checks, and
 * the search helpers use the _sawHidden flag to report that a match exists but has not been seen
 * yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Managers;
using Il2CppInterop.Runtime;
using UnityEngine;
using EEnemy = Actors.Enemies.EEnemy;

namespace QuestTracker
{
    /// <summary>
    /// Tick fills Targets and the hint, and Draw only reads them, so nothing shows until a Tick has
    /// scanned.
    /// </summary>
    internal static class Guide
    {
        /// <summary>
        /// Colours go to quests in pinned order and cycle. A fourth guided quest gets index 3 % 3 =
        /// 0 and shares the first colour.
        /// </summary>
        private static readonly Color[] QuestColors =
        {
            new Color(1f, 0.82f, 0.25f),
            new Color(0.45f, 0.85f, 1f),
            new Color(1f, 0.5f, 0.85f)
        };

        /// <summary>
        /// Rebuilt from scratch on every scan, with at most one entry per quest. A Transform is set
        /// for arrow targets; Find is set for targets that exist but have not been seen.
        /// </summary>
        private static readonly List<GuideTarget> Targets = new List<GuideTarget>();
        /// <summary>
        /// Stage index the current hint was built for. -1 forces a rebuild on the next scan after
        /// the guide was hidden or the run ended.
        /// </summary>
        private static int _hintStage = -1;
        /// <summary>
        /// Hint lines joined with newlines, or null when there is nothing to say for this stage.
        /// </summary>
        private static string _mapHint;
        /// <summary>
        /// -1 means the ten-second display window has not started. Draw starts it on the first
        /// frame it actually draws, so a hint is not used up while the guide cannot be drawn.
        /// </summary>
        private static float _mapHintUntil;
        /// <summary>
        /// Native pointers of the transforms we gave minimap arrows. Only these get removed, so
        /// arrows the game adds itself are left alone.
        /// </summary>
        private static readonly HashSet<nint> OurMinimapArrows = new HashSet<nint>();
        // The transform behind each of our arrows, stored right after we add it, rather than do
        // the throw-prone 'is Transform' cast of an Il2Cpp dictionary key
        private static readonly Dictionary<nint, Transform> MinimapTransforms = new Dictionary<nint, Transform>();

        // Things we have seen on this stage.
        // They stay found when something solid comes between them and us.
        private static readonly HashSet<nint> Discovered = new HashSet<nint>();
        /// <summary>
        /// Stage index that Discovered belongs to. -1 means none, so the next scan starts with an
        /// empty set.
        /// </summary>
        private static int _discoveredStage = -1;

        // The bounds of each crypt's pieces, and which crypt they belong to.
        // A target outside the player's crypt is out of reach.
        private static readonly List<(Bounds, int)> Areas = new List<(Bounds, int)>();
        /// <summary>
        /// Native pointers of the crypt controllers Areas was built from. Comparing against them
        /// lets RefreshAreas skip rebuilding when nothing changed.
        /// </summary>
        private static readonly HashSet<nint> AreaSources = new HashSet<nint>();
        /// <summary>
        /// Index of the crypt area holding the player at the last scan, or -1 when outside every
        /// area. With -1, only targets that are also outside all areas count as in reach.
        /// </summary>
        private static int _playerArea = -1;

        /// <summary>
        /// Unscaled time of the next allowed scan, so scanning goes on while the game is paused by
        /// time scale.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Shared by every LogOnce call, so only the first failure of any kind reaches the log.
        /// </summary>
        private static bool _loggedError;
        /// <summary>
        /// Once set, SyncMinimap does nothing for the rest of the session. Nothing here clears it.
        /// </summary>
        private static bool _minimapBroken;
        /// <summary>
        /// Arrow sprite built on first use by EnsureArrow.
        /// </summary>
        private static Texture2D _arrow;
        /// <summary>
        /// Set by IsDiscovered when a candidate matched and was in reach but has not been seen.
        /// Every search resets it first and reads it afterwards to tell "none exist" from "exist
        /// but unseen".
        /// </summary>
        private static bool _sawHidden;
        /// <summary>
        /// Camera, player position and minimap range captured by Scan so SeenNow does not fetch
        /// them for every candidate.
        /// </summary>
        private static Camera _cam;
        private static Vector3 _player;
        /// <summary>
        /// 0 turns off the "on the minimap" visibility test.
        /// </summary>
        private static float _minimapRange;
        /// <summary>
        /// When true, InReach accepts every position. It is only set around the second search in
        /// Scan.
        /// </summary>
        private static bool _ignoreAreas;

        public static bool Visible => Plugin.Cfg.ShowGuide.Value;

        /// <summary>
        /// Runs the scan and the minimap sync, each at most twice a second.
        /// </summary>
        public static void Tick()
        {
            // When the run ends or the guide is turned off, targets, our minimap arrows and the
            // hint stage are all dropped. That way re-enabling the guide starts fresh.
            if (!Tracker.InRun || !Visible)
            {
                Targets.Clear();
                ClearMinimap();
                _hintStage = -1;
                // A new run starts again at stage 1, so the seen set of the last run is dropped.
                if (!Tracker.InRun)
                    _discoveredStage = -1;
                return;
            }
            if (Time.unscaledTime < _nextScan)
                return;
            _nextScan = Time.unscaledTime + 0.5f;

            // Scan and sync have separate guards. After a failed scan, Targets is empty and the
            // sync still runs, so it removes arrows for targets that are no longer known.
            try
            {
                Scan();
            }
            catch (Exception e)
            {
                Targets.Clear();
                LogOnce("Could not find quest targets", e);
            }

            try
            {
                SyncMinimap();
            }
            catch (Exception e)
            {
                // A single sync failure turns minimap marking off for good, which avoids an
                // exception every half second.
                _minimapBroken = true;
                LogOnce("Could not mark the minimap", e);
            }
        }

        /// <summary>
        /// The order matters here. Areas and the player's area must be known, and _cam, _player and
        /// _minimapRange set, before any search runs, because InReach and SeenNow read them.
        /// </summary>
        private static void Scan()
        {
            Targets.Clear();
            Vector3 player = PlayerPosition();
            var hints = new List<string>();

            RefreshAreas();
            _playerArea = AreaOf(player);
            _cam = Camera.main;
            _player = player;
            _minimapRange = MinimapRange();

            int stage = Tracker.StageIndex;
            // Seen targets are remembered by native pointer, so the set is emptied whenever the
            // stage index changes or a run ends.
            if (stage != _discoveredStage)
            {
                Discovered.Clear();
                _discoveredStage = stage;
            }

            int colorIndex = 0;
            foreach (TrackedQuest quest in Tracker.Pinned)
            {
                // Quests with no achievement data or hidden by the tracker get neither a target
                // nor a hint.
                if (quest.Ach == null || Tracker.IsHidden(quest))
                    continue;
                if (quest.Status is QuestStatus.Complete or QuestStatus.Success)
                    continue;

                // A non-null result names the place the quest belongs to. This check comes before
                // the Failed/NotThisStage skip, so such quests still get the "play on" hint.
                string place = QuestPlaces.Mismatch(quest.Place);
                if (place != null)
                {
                    hints.Add(L.T(quest.Title + ": play on " + place, quest.Title + ": العب في " + place));
                    continue;
                }
                if (quest.Status is QuestStatus.Failed or QuestStatus.NotThisStage)
                    continue;

                // Quests with no guide rule get nothing, and they do not use up a colour.
                GuideRule rule = GuideTargets.For(quest);
                if (rule == null)
                    continue;

                // The colour is taken before the stage check below, so a quest that is held back
                // still uses its slot in the cycle.
                Color color = QuestColors[colorIndex++ % QuestColors.Length];

                // Quests that only start from a given stage get a hint instead of a target. For
                // example, with Stage 3 and StageIndex 1, the hint reads "shows up from stage 3".
                if (quest.Place != null && quest.Place.StageFrom && Tracker.StageIndex < quest.Place.Stage)
                {
                    hints.Add(L.T($"{quest.Title}: shows up from stage {quest.Place.Stage}", $"{quest.Title}: يظهر من المرحلة {quest.Place.Stage}"));
                    continue;
                }

                // The first search only counts targets in the same crypt area as the player, or
                // outside all areas when the player is outside.
                var target = FirstTarget(rule, player);
                // The retry only happens when the player is inside a crypt and nothing matched
                // there, seen or unseen. The second search ignores areas. If something exists
                // outside, the quest points to the nearest unused exit in the player's crypt
                // instead. If no exit has been seen, the quest gets a find prompt for the exit. If
                // there is no exit at all, the quest gets no entry.
                if (target.Transform == null && !target.Hidden && _playerArea >= 0)
                {
                    // Nothing in this crypt: if the target is outside, point at the way out
                    _ignoreAreas = true;
                    var outside = FirstTarget(rule, player);
                    _ignoreAreas = false;
                    if (outside.Transform != null || outside.Hidden)
                    {
                        _sawHidden = false;
                        var exit = Closest<InteractableCryptLeave>(player, c => !c.hasInteracted, L.T("Leave the crypt", "اخرج من السرداب"));
                        if (exit.Transform != null)
                            target = (exit.Transform, exit.Label, exit.Height, false);
                        else if (_sawHidden)
                            target = (null, L.T("Crypt exit", "مخرج السرداب"), 0f, true);
                    }
                }

                // A seen target becomes an arrow. An unseen one becomes a find prompt with no
                // Transform, which Draw lists as text and SyncMinimap skips.
                if (target.Transform != null)
                {
                    Targets.Add(new GuideTarget
                    {
                        Quest = quest,
                        Transform = target.Transform,
                        Label = target.Label,
                        Color = color,
                        Height = target.Height
                    });
                }
                else if (target.Hidden)
                {
                    Targets.Add(new GuideTarget
                    {
                        Quest = quest,
                        Label = L.T("Find the " + target.Label, "ابحث عن " + target.Label),
                        Color = color,
                        Find = true
                    });
                }
            }

            // The hint is rebuilt only when the stage index changes, so hints gathered on later
            // scans of the same stage are dropped. Resetting _mapHintUntil to -1 restarts the
            // ten-second display.
            if (Tracker.StageIndex != _hintStage)
            {
                _hintStage = Tracker.StageIndex;
                _mapHint = hints.Count > 0 ? string.Join("\n", hints) : null;
                _mapHintUntil = -1f;
            }
        }

        /// <summary>
        /// Tries the rule's kinds in priority order, and the first kind with a seen match wins. If
        /// a kind has matches that are in reach but none seen, the search stops there and reports
        /// Hidden with that kind's label. It does not fall through to lower kinds. If no kind has
        /// any candidate, it returns default: no transform and Hidden false.
        /// </summary>
        private static (Transform Transform, string Label, float Height, bool Hidden) FirstTarget(GuideRule rule, Vector3 player)
        {
            foreach (TargetKind kind in rule.Kinds)
            {
                _sawHidden = false;
                var found = Nearest(kind, player);
                if (found.Transform != null)
                    return (found.Transform, found.Label, found.Height, false);
                if (_sawHidden)
                    return (null, found.Label, 0f, true);
            }
            return default;
        }

        /// <summary>
        /// Half the height the orthographic minimap shows, shrunk by 5% so an object must be well
        /// inside the view to count. For example, orthographicSize 40 gives 38 units. A perspective
        /// camera, a missing player or an error gives 0.
        /// </summary>
        private static float MinimapRange()
        {
            try
            {
                MyPlayer player = MyPlayer.Instance;
                Camera minimap = player != null ? player.minimapCamera : null;
                if (minimap != null && minimap.orthographic)
                    return minimap.orthographicSize * 0.95f;
            }
            catch
            {
            }
            return 0f;
        }

        /// <summary>
        /// Once seen, a transform stays discovered until the stage changes, even if a wall later
        /// hides it. A miss raises _sawHidden for the caller.
        /// </summary>
        private static bool IsDiscovered(Transform t)
        {
            if (Discovered.Contains(t.Pointer))
                return true;
            if (!SeenNow(t))
            {
                _sawHidden = true;
                return false;
            }
            Discovered.Add(t.Pointer);
            return true;
        }

        /// <summary>
        /// Cheap tests run first. Anything within 18 units counts as seen, and so does anything
        /// within the minimap range on the flat plane. Anything past 75 units, or with no camera,
        /// does not count. Otherwise the point one unit above the target must be in the camera view
        /// and not blocked.
        /// </summary>
        private static bool SeenNow(Transform t)
        {
            Vector3 position = t.position;
            float distance = Vector3.Distance(_player, position);
            if (distance < 18f)
                return true;

            Vector3 flat = position - _player;
            flat.y = 0f;
            if (_minimapRange > 0f && flat.magnitude <= _minimapRange)
                return true;

            if (distance > 75f || _cam == null)
                return false;

            Vector3 point = position + Vector3.up;
            Vector3 view = _cam.WorldToViewportPoint(point);
            // A z of 0 or less means the point is behind the camera. x and y outside 0..1 mean it
            // is off screen.
            if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f)
                return false;

            Vector3 origin = _cam.transform.position;
            Vector3 ray = point - origin;
            float length = ray.magnitude;
            // The ray stops 1.5 units short of the point so the target's own body near that point
            // does not count as a blocker. It tests all layers and ignores triggers. No hit means
            // a clear line of sight.
            if (!Physics.Raycast(origin, ray / length, out RaycastHit hit, length - 1.5f, -1, QueryTriggerInteraction.Ignore))
                return true;

            // A hit on the target or on anything under its root object still counts as seeing it.
            // For example, a ray that strikes the target's base mesh instead of its own transform
            // passes.
            Transform root = t.root;
            return hit.transform != null && (hit.transform == t || hit.transform.IsChildOf(root));
        }

        /// <summary>
        /// Builds the list of crypt boxes from every RsgController in the scene. The list is only
        /// rebuilt when the set of controllers differs from last time or the list is empty.
        /// </summary>
        private static void RefreshAreas()
        {
            var controllers = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<RsgController>());
            var found = new HashSet<nint>();
            foreach (UnityEngine.Object o in controllers)
                found.Add(o.Pointer);
            if (found.SetEquals(AreaSources) && Areas.Count > 0)
                return;

            Areas.Clear();
            AreaSources.Clear();
            // Area numbers follow the order of the controllers that cast correctly. All boxes of
            // one controller share its number.
            int area = 0;
            foreach (UnityEngine.Object o in controllers)
            {
                RsgController controller = o.TryCast<RsgController>();
                if (controller == null)
                    continue;

                // The controller is recorded, and its number is still used, even if reading its
                // shape fails below. This keeps later controllers' numbers in the same order.
                AreaSources.Add(o.Pointer);
                try
                {
                    if (controller.allPieces != null)
                    {
                        foreach (RsgPiece piece in controller.allPieces)
                        {
                            if (piece != null)
                                AddArea(piece.GetBounds(), area);
                        }
                    }
                    // Start and end rooms are measured from their renderers. For the end room, its
                    // parent is measured when present so the whole room is covered.
                    if (controller.rsgStart != null)
                        AddRendererArea(controller.rsgStart.gameObject, area);
                    if (controller.rsgEnd != null)
                    {
                        Transform parent = controller.rsgEnd.transform.parent;
                        AddRendererArea(parent != null ? parent.gameObject : controller.rsgEnd.gameObject, area);
                    }
                }
                catch (Exception e)
                {
                    LogOnce("Could not read a crypt's shape", e);
                }
                area++;
            }
        }

        /// <summary>
        /// Joins the bounds of all renderers under root into one box. The box is dropped when its
        /// diagonal reaches 300 units, so one oversized object cannot claim a huge part of the map.
        /// A box of 200×20×200 has a diagonal of about 283 and is kept.
        /// </summary>
        private static void AddRendererArea(GameObject root, int area)
        {
            bool any = false;
            Bounds bounds = default;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (!any)
                {
                    bounds = renderer.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            if (any && bounds.size.magnitude < 300f)
                AddArea(bounds, area);
        }

        private static void AddArea(Bounds b, int area)
        {
            // Bounds.Expand grows the size by 4, which adds 2 units on each side. This catches
            // points just off a piece's edge.
            b.Expand(4f);
            Areas.Add((b, area));
        }

        /// <summary>
        /// Returns the first box that contains the point, so where boxes from different crypts
        /// overlap, the earlier crypt wins. Returns -1 outside every box.
        /// </summary>
        private static int AreaOf(Vector3 p)
        {
            foreach (var (bounds, area) in Areas)
            {
                if (bounds.Contains(p))
                    return area;
            }
            return -1;
        }

        private static bool InReach(Vector3 p)
        {
            return _ignoreAreas || AreaOf(p) == _playerArea;
        }

        /// <summary>
        /// Falls back to the main camera's position, then to the world origin, when the player
        /// cannot be read.
        /// </summary>
        private static Vector3 PlayerPosition()
        {
            try
            {
                MyPlayer player = MyPlayer.Instance;
                if (player != null)
                    return player.transform.position;
            }
            catch
            {
            }
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Maps each target kind to a search with its own "still to do" filter and label. The
        /// caller must reset _sawHidden first, because the searches only ever set it. Kinds not
        /// listed return default, with no transform and no label.
        /// </summary>
        private static (Transform Transform, string Label, float Height) Nearest(TargetKind kind, Vector3 from)
        {
            switch (kind)
            {
                case TargetKind.Boombox:
                    return Closest<InteractableBoombox>(from, b => !b.done, L.T("Boombox", "مكبر الصوت"));
                case TargetKind.MonkeCage:
                    return Closest<InteractableCage>(from, c => !c.done, L.T("Monke's cage", "قفص مونكي"));
                case TargetKind.Bush:
                    return Closest<InteractableCharacterFight>(from, f => !f.done && IsEnemy(f.enemyData, EEnemy.Bush), L.T("Bush", "الشجيرة"));
                case TargetKind.Bandit:
                    return Closest<InteractableCharacterFight>(from, f => !f.done && IsEnemy(f.enemyData, EEnemy.Bandit), L.T("Bandit", "اللص"));
                case TargetKind.Bananarang:
                    return Closest<InteractableBananarang>(from, b => !b.done, L.T("Hidden banana", "الموزة المخفية"));
                case TargetKind.Gift:
                    return Closest<InteractableGift>(from, g => !g.done, L.T("Hidden gift", "الهدية المخفية"));
                case TargetKind.FrogEgg:
                    return Closest<InteractableEgg>(from, e => !e.done, L.T("Frog egg", "بيضة الضفادع"));
                case TargetKind.QuestUnlock:
                    return Closest<InteractableUnlock>(from, u => !u.done, L.T("Hidden item", "غرض مخفي"));
                case TargetKind.SkeletonStatue:
                    return Closest<InteractableSkeletonKingStatue>(from, s => !s.done, L.T("Undead statue", "تمثال الموتى الأحياء"));
                case TargetKind.DesertGrave:
                    return Closest<InteractableDesertGrave>(from, g => !g.done, L.T("Grave", "قبر"));
                case TargetKind.Coffin:
                    return Closest<InteractableCoffin>(from, c => !c.interacted, L.T("Coffin", "تابوت"));
                case TargetKind.Crypt:
                    return Closest<InteractableCrypt>(from, c => !c.isDone, L.T("Crypt", "السرداب"));
                case TargetKind.CryptExit:
                    return Closest<InteractableCryptLeave>(from, c => !c.hasInteracted, L.T("Crypt exit", "مخرج السرداب"));
                // Crypt loot is the nearer of the closest unbroken crypt pot and the closest
                // unopened crypt chest.
                case TargetKind.CryptLoot:
                {
                    var pot = Closest<InteractablePot>(from, p => p.isInCrypt && !p.broken, L.T("Crypt pot", "جرة السرداب"));
                    var chest = Closest<InteractableChest>(from, c => c.isInCrypt && !c.opening, L.T("Crypt chest", "صندوق السرداب"));
                    return Nearer(from, pot, chest);
                }
                case TargetKind.ChargeShrine:
                    return Closest<ChargeShrine>(from, s => !s.completed && !s.rewardGiven, L.T("Charge shrine", "مزار الشحن"));
                case TargetKind.MagnetShrine:
                    return Closest<InteractableShrineMagnet>(from, s => !s.done, L.T("Magnet shrine", "مزار الشفط"));
                case TargetKind.CursedShrine:
                    return Closest<InteractableShrineCursed>(from, s => !s.done, L.T("Boss curse shrine", "مزار لعنة الزعيم"));
                case TargetKind.Microwave:
                    return Closest<InteractableMicrowave>(from, m => m.usesLeft > 0, L.T("Microwave", "الميكروويف"));
                case TargetKind.ShadyCommon:
                    return Shady(from, EItemRarity.Common);
                case TargetKind.ShadyRare:
                    return Shady(from, EItemRarity.Rare);
                case TargetKind.ShadyEpic:
                    return Shady(from, EItemRarity.Epic);
                case TargetKind.ShadyLegendary:
                    return Shady(from, EItemRarity.Legendary);
                case TargetKind.Chest:
                    return Closest<InteractableChest>(from, c => !c.opening && !c.isInCrypt, L.T("Chest", "صندوق"));
                case TargetKind.Pot:
                    return Closest<InteractablePot>(from, p => !p.broken, L.T("Pot", "جرة"));
                case TargetKind.Tumbleweed:
                    return Closest<InteractableTumbleWeed>(from, t => !t.broken, L.T("Tumbleweed", "شجيرة متدحرجة"));
                case TargetKind.Boss:
                    return Boss(from);
                case TargetKind.Miniboss:
                    return ClosestEnemy(from, e => IsMiniboss(e), L.T("Miniboss", "زعيم مصغر"));
                case TargetKind.Frogs:
                    // Enemy-family kinds pass the kind itself to GuideTargets.Matches to test the
                    // enemy's name.
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Frog", "ضفدع"));
                case TargetKind.Scorpion:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Scorpion miniboss", "العقربوسي"));
                case TargetKind.Skeletons:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Skeleton", "هيكل عظمي"));
                case TargetKind.Goblins:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Goblin", "عفريت"));
                case TargetKind.Spectres:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Spectre", "طيف"));
                case TargetKind.Cactus:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Cactus", "صبار"));
                case TargetKind.SpookySteve:
                    return ClosestEnemy(from, e => GuideTargets.Matches(e.enemyData.enemyName, kind), L.T("Spooky Steve", "ستيف المخيف"));
                case TargetKind.Pumpkin:
                    // Pumpkins are pots picked out by name. See IsPumpkin.
                    return Closest<InteractablePot>(from, p => !p.broken && IsPumpkin(p), L.T("Pumpkin", "يقطينة"));
                default:
                    return default;
            }
        }

        /// <summary>
        /// Looks for an unused Shady Guy of one rarity, so each rarity kind only finds its own.
        /// </summary>
        private static (Transform Transform, string Label, float Height) Shady(Vector3 from, EItemRarity rarity)
        {
            return Closest<InteractableShadyGuy>(from, s => !s.done && s.rarity == rarity, L.T("Shady Guy", "الرجل المريب"));
        }

        /// <summary>
        /// Works down a ladder of choices. First come live stage bosses from the manager, and if
        /// one exists but is unseen, the result is a hidden "Boss". Next is any enemy flagged as a
        /// stage or final boss, then an unused portal, and last a boss spawner. The spawner is
        /// skipped when the manager says the stage boss is dead. Boss arrows sit higher, at 4, than
        /// other targets.
        /// </summary>
        private static (Transform Transform, string Label, float Height) Boss(Vector3 from)
        {
            EnemyManager manager = EnemyManager.Instance;
            string label = L.T("Boss", "الزعيم");
            _sawHidden = false;

            if (manager != null && manager.stageBosses != null)
            {
                Transform best = null;
                float bestDistance = float.MaxValue;
                foreach (Enemy boss in manager.stageBosses)
                {
                    if (boss == null || boss.hp <= 0f)
                        continue;
                    Transform t = boss.transform;
                    if (!InReach(t.position) || !IsDiscovered(t))
                        continue;
                    float distance = (t.position - from).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = t;
                    }
                }
                if (best != null)
                    return (best, label, 4f);
            }
            if (_sawHidden)
                return (null, label, 0f);

            // This fallback covers bosses that are tracked as ordinary enemies rather than in
            // stageBosses.
            var bossEnemy = ClosestEnemy(from,
                e => (e.enemyFlag & (EEnemyFlag.StageBoss | EEnemyFlag.FinalBoss)) != 0 || e.enemyData.enemyName == EEnemy.FinalBoss,
                label);
            if (bossEnemy.Transform != null || _sawHidden)
                return bossEnemy;

            var portal = Nearer(from,
                Closest<InteractablePortal>(from, p => !p.done, L.T("Portal", "البوابة")),
                Closest<InteractablePortalFinal>(from, p => !p.done, L.T("Portal", "البوابة")));
            // An unseen portal stops the ladder so the result is a portal find prompt, not a
            // spawner arrow.
            if (portal.Transform != null || _sawHidden)
            {
                if (portal.Transform == null)
                    return (null, L.T("Portal", "البوابة"), 0f);
                return portal;
            }

            if (manager != null && manager.stageBossIsDead)
                return default;

            // Plain boss spawners are taken whatever their state, while the final-boss spawner
            // must not be done. The null result below only becomes a find prompt when a spawner
            // was seen to exist. Otherwise FirstTarget moves on.
            var spawner = Nearer(from,
                Closest<InteractableBossSpawner>(from, _ => true, L.T("Boss Portal", "بوابة الزعيم")),
                Closest<InteractableBossSpawnerFinal>(from, s => !s.done, L.T("Final boss portal", "بوابة الزعيم الأخير")));
            if (spawner.Transform == null)
                return (null, L.T("Boss Portal", "بوابة الزعيم"), 0f);
            return spawner;
        }

        private static bool IsPumpkin(InteractablePot p)
        {
            // A pot counts when its debug name equals the graveyard debug name, if that is set, or
            // when its object name contains "pumpkin" in any case.
            string graveyardName = InteractablePot.debugGraveyardName;
            if (!string.IsNullOrEmpty(graveyardName) && p.GetDebugName() == graveyardName)
                return true;
            return p.gameObject.name.IndexOf("pumpkin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns false instead of throwing when the enemy data cannot be read.
        /// </summary>
        private static bool IsEnemy(EnemyData data, EEnemy which)
        {
            try
            {
                return data != null && data.enemyName == which;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Summoned enemies and bosses are ruled out first, so a summoned elite is not a miniboss.
        /// After that, the miniboss or elite flags count, and so does one of the four named
        /// miniboss types.
        /// </summary>
        private static bool IsMiniboss(Enemy e)
        {
            EEnemyFlag flag = e.enemyFlag;
            if ((flag & (EEnemyFlag.Summoned | EEnemyFlag.StageBoss | EEnemyFlag.FinalBoss)) != 0)
                return false;
            if ((flag & (EEnemyFlag.Miniboss | EEnemyFlag.Elite)) != 0)
                return true;
            return e.enemyData.enemyName is EEnemy.ForestMiniboss or EEnemy.DesertMiniboss or EEnemy.CryptMiniboss or EEnemy.GraveyardMiniboss;
        }

        /// <summary>
        /// Scans every live object of type T through its Il2Cpp type and casts each one. A filter
        /// that throws skips that object. The reach test comes before the seen test, so objects in
        /// another crypt neither count as hidden nor get marked discovered. Squared distance keeps
        /// the same order as distance without a square root. The label comes back even when nothing
        /// matched.
        /// </summary>
        private static (Transform Transform, string Label, float Height) Closest<T>(Vector3 from, Func<T, bool> wanted, string label) where T : Component
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>()))
            {
                T item = o.TryCast<T>();
                if (item == null)
                    continue;
                try
                {
                    if (!wanted(item))
                        continue;
                }
                catch
                {
                    continue;
                }
                Transform t = item.transform;
                if (!InReach(t.position) || !IsDiscovered(t))
                    continue;
                float distance = (t.position - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = t;
                }
            }
            return (best, label, 2.5f);
        }

        /// <summary>
        /// Searches the enemy manager's enemies, skipping dead ones and those without data, because
        /// the filters read enemyData. With no manager, it returns default with a null label.
        /// </summary>
        private static (Transform Transform, string Label, float Height) ClosestEnemy(Vector3 from, Func<Enemy, bool> wanted, string label)
        {
            EnemyManager manager = EnemyManager.Instance;
            if (manager == null || manager.enemies == null)
                return default;

            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (var pair in manager.enemies)
            {
                Enemy enemy = pair.Value;
                if (enemy == null || enemy.hp <= 0f || enemy.enemyData == null)
                    continue;
                try
                {
                    if (!wanted(enemy))
                        continue;
                }
                catch
                {
                    continue;
                }
                Transform t = enemy.transform;
                if (!InReach(t.position) || !IsDiscovered(t))
                    continue;
                float distance = (t.position - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = t;
                }
            }
            return (best, label, 3f);
        }

        /// <summary>
        /// On equal distance the first entry wins. When one side is missing, the other comes back
        /// unchanged, even if it is missing too.
        /// </summary>
        private static (Transform Transform, string Label, float Height) Nearer(Vector3 from, (Transform Transform, string Label, float Height) a, (Transform Transform, string Label, float Height) b)
        {
            if (a.Transform == null)
                return b;
            if (b.Transform == null)
                return a;
            return (a.Transform.position - from).sqrMagnitude <= (b.Transform.position - from).sqrMagnitude ? a : b;
        }

        /// <summary>
        /// Brings the game's minimap arrows in line with Targets. It removes our arrows whose
        /// targets are gone, then adds arrows for new targets.
        /// </summary>
        private static void SyncMinimap()
        {
            if (_minimapBroken)
                return;
            if (!Plugin.Cfg.GuideMinimap.Value)
            {
                ClearMinimap();
                return;
            }

            Assets.Scripts.Camera.MinimapCamera minimap = MinimapScript();
            // With no minimap script, for example with no player, there is nothing to remove
            // arrows from, so only the bookkeeping is dropped.
            if (minimap == null)
            {
                OurMinimapArrows.Clear();
                MinimapTransforms.Clear();
                return;
            }

            // Keyed by native pointer. When two quests point at the same transform, the first
            // quest's colour is used.
            Dictionary<nint, GuideTarget> wanted = Targets
                .Where(t => t.Transform != null)
                .GroupBy(t => t.Transform.Pointer)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (nint pointer in OurMinimapArrows.ToList())
            {
                if (wanted.ContainsKey(pointer))
                    continue;
                // The arrow is only removed if the minimap still has one for that transform. The
                // bookkeeping is dropped either way.
                if (MinimapTransforms.TryGetValue(pointer, out Transform t) && t != null && minimap.arrowDict.ContainsKey(t))
                    minimap.RemoveArrow(t);
                OurMinimapArrows.Remove(pointer);
                MinimapTransforms.Remove(pointer);
            }

            foreach (var (pointer, target) in wanted)
            {
                // Transforms the game already marks keep the game's own arrow and are not claimed
                // as ours. That way a later removal never takes away the game's marker.
                if (OurMinimapArrows.Contains(pointer) || minimap.arrowDict.ContainsKey(target.Transform))
                    continue;
                minimap.AddArrow(target.Transform, target.Color);
                OurMinimapArrows.Add(pointer);
                MinimapTransforms[pointer] = target.Transform;
            }
        }

        /// <summary>
        /// Removes every arrow we added. The bookkeeping is emptied even when removal fails, so a
        /// later clear does not try again.
        /// </summary>
        private static void ClearMinimap()
        {
            if (OurMinimapArrows.Count == 0)
                return;
            try
            {
                Assets.Scripts.Camera.MinimapCamera minimap = MinimapScript();
                if (minimap != null)
                {
                    foreach (Transform t in MinimapTransforms.Values)
                    {
                        if (t != null && minimap.arrowDict.ContainsKey(t))
                            minimap.RemoveArrow(t);
                    }
                }
            }
            catch (Exception e)
            {
                LogOnce("Could not clear the minimap", e);
            }
            OurMinimapArrows.Clear();
            MinimapTransforms.Clear();
        }

        private static Assets.Scripts.Camera.MinimapCamera MinimapScript()
        {
            MyPlayer player = MyPlayer.Instance;
            return player != null ? player.minimapCameraScript : null;
        }

        /// <summary>
        /// Draws in the GUI pass around the player's screen position. It draws nothing while time
        /// is stopped, while the picker, key binder or layout mode is open, or while the cursor is
        /// shown. Limiting it to Repaint events means it draws once per frame.
        /// </summary>
        public static void Draw()
        {
            if (!Visible || !Tracker.InRun || Time.timeScale <= 0f || Picker.Open || KeyBinder.Open || Hud.LayoutMode)
                return;
            if (Cursor.visible)
                return;
            if (Event.current.type != EventType.Repaint)
                return;

            Camera cam = Camera.main;
            if (cam == null)
                return;

            EnsureArrow();
            float scale = Hud.BaseScale * Mathf.Clamp(Plugin.Cfg.GuideScale.Value, 0.5f, 2.5f);
            Vector3 player = PlayerPosition();
            // The point one unit above the player marks the centre. A negative z means it is
            // behind the camera. The y is flipped because GUI coordinates grow downward.
            Vector3 screen = cam.WorldToScreenPoint(player + Vector3.up);
            if (screen.z < 0f)
                return;
            Vector2 center = new Vector2(screen.x, Screen.height - screen.y);

            Vector3 forward = cam.transform.forward;
            forward.y = 0f;
            // A camera looking straight down has almost no flat forward, so its up vector gives
            // the facing instead.
            if (forward.sqrMagnitude < 0.0001f)
                forward = cam.transform.up;
            forward.y = 0f;
            forward.Normalize();
            // Forward turned 90° clockwise on the ground plane. Forward (0,0,1) gives right
            // (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);

            Matrix4x4 matrix = GUI.matrix;
            int arrows = 0;
            int finds = 0;
            foreach (GuideTarget target in Targets)
            {
                if (target.Find)
                {
                    // Find prompts stack below the centre, at 70 plus 26 per earlier prompt, times
                    // scale.
                    DrawText(center + new Vector2(0f, (70f + finds++ * 26f) * scale), "?  " + target.Label, target.Color, scale);
                    continue;
                }

                Vector3 position;
                try
                {
                    if (target.Transform == null)
                        continue;
                    position = target.Transform.position;
                }
                catch
                {
                    continue;
                }

                Vector3 offset = position - player;
                offset.y = 0f;
                // Targets within 6 flat units get no arrow, since the player is already there.
                if (offset.magnitude < 6f)
                    continue;

                // Screen y is the negative of the forward part because screen y grows downward. A
                // target straight ahead gives (0,-1), an arrow above the centre.
                Vector2 direction = new Vector2(Vector3.Dot(offset, right), -Vector3.Dot(offset, forward)).normalized;
                // Each arrow sits on a wider ring: 120, 154, 188 and so on, times scale, so arrows
                // pointing the same way do not overlap.
                float radius = (120f + arrows * 34f) * scale;
                arrows++;
                Vector2 pos = center + direction * radius;
                // The arrow texture's tip points along +x, so rotating it by the direction's angle
                // aims it at the target.
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                // Size pulses by ±8%. The arrow count shifts the phase so the arrows do not pulse
                // in step.
                float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 4f + arrows);
                DrawArrow(pos, angle, 30f * scale * pulse, target.Color);
                DrawText(pos + direction * 30f * scale, target.Label, target.Color, scale);
            }
            GUI.matrix = matrix;

            if (_mapHint != null)
            {
                // The ten-second window starts on the first frame the hint is actually drawn.
                if (_mapHintUntil < 0f)
                    _mapHintUntil = Time.unscaledTime + 10f;
                if (Time.unscaledTime < _mapHintUntil)
                    DrawMapHint(scale);
            }
        }

        /// <summary>
        /// Rotates about the pivot by moving the pivot to the origin, rotating and moving back. GUI
        /// colour and matrix are restored afterwards.
        /// </summary>
        private static void DrawArrow(Vector2 pivot, float angle, float size, Color color)
        {
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(pivot.x - size / 2f, pivot.y - size / 2f, size, size), _arrow);
            GUI.color = old;
            GUI.matrix = matrix;
        }

        private static void DrawText(Vector2 anchor, string text, Color color, float s)
        {
            Matrix4x4 matrix = GUI.matrix;
            // Under the scale matrix, every screen position is divided by s. Clamping keeps the
            // label 4 scaled units inside the screen edges.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            Vector2 at = anchor / s;
            GUIStyle style = Hud.TagStyle;
            Vector2 size = Hud.Measure(text, style);
            Rect rect = new Rect(at.x - size.x / 2f, at.y - size.y / 2f, size.x, size.y);
            rect.x = Mathf.Clamp(rect.x, 4f, Screen.width / s - size.x - 4f);
            rect.y = Mathf.Clamp(rect.y, 4f, Screen.height / s - size.y - 4f);
            Hud.Fill(new Rect(rect.x - 4f, rect.y - 1f, rect.width + 8f, rect.height + 2f), new Color(0f, 0f, 0f, 0.5f));
            Hud.Label(rect, text, style, color);
            GUI.matrix = matrix;
        }

        private static void DrawMapHint(float s)
        {
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // Lines are centred across the scaled screen width, starting 130 units down with 12
            // units between them.
            float width = Screen.width / s;
            GUIStyle style = Hud.HintStyle;
            float y = 130f;
            foreach (string line in _mapHint.Split('\n'))
            {
                Vector2 size = Hud.Measure(line, style);
                Rect rect = new Rect((width - size.x) / 2f, y, size.x, size.y);
                Hud.Fill(new Rect(rect.x - 10f, rect.y - 4f, rect.width + 20f, rect.height + 8f), new Color(0f, 0f, 0f, 0.75f));
                Hud.Label(rect, line, style, Hud.GoldColor);
                y += size.y + 12f;
            }
            GUI.matrix = matrix;
        }

        /// <summary>
        /// Builds the 64×64 arrow sprite once. HideAndDontSave keeps it out of the hierarchy and
        /// stops scene unloads from destroying it.
        /// </summary>
        private static void EnsureArrow()
        {
            if (_arrow != null)
                return;

            // A notched arrowhead: the tip at the right middle, two back corners, and a notch at
            // (22,32).
            Vector2[] shape =
            {
                new Vector2(60f, 32f),
                new Vector2(8f, 58f),
                new Vector2(22f, 32f),
                new Vector2(8f, 6f)
            };
            _arrow = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear
            };

            Color outline = new Color(0.08f, 0.08f, 0.1f, 1f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    Color pixel = new Color(0f, 0f, 0f, 0f);
                    if (Inside(shape, p))
                    {
                        float edge = float.MaxValue;
                        for (int i = 0; i < shape.Length; i++)
                            edge = Mathf.Min(edge, SegmentDistance(p, shape[i], shape[(i + 1) % shape.Length]));
                        // Each pixel is tested at its centre. Inside pixels within 3.5 pixels of
                        // an edge become the dark outline, and the rest are white so GUI.color can
                        // tint the fill.
                        pixel = edge < 3.5f ? outline : Color.white;
                    }
                    _arrow.SetPixel(x, y, pixel);
                }
            }
            _arrow.Apply();
        }

        /// <summary>
        /// Even-odd crossing test: each polygon edge crossed by a ray going right from p flips the
        /// result.
        /// </summary>
        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The division is only reached when the edge's two ends lie on opposite sides of
                // p.y, so their y values differ.
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Projects p onto segment ab and clamps the projection to the segment, giving the distance
        /// to the nearest point on it.
        /// </summary>
        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Only the first failure of any kind is logged, and later ones are silently dropped.
        /// </summary>
        private static void LogOnce(string what, Exception e)
        {
            if (_loggedError)
                return;
            _loggedError = true;
            Plugin.Logger.LogWarning($"Quest guide: {what}: {e.Message} (further errors hidden)");
        }
    }
}
