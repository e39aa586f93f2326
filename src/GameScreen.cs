/*
 * Runs the main play screen: it loads or resets game data, builds the map, spawns the player and
 * map objects, and then runs one game frame per DoUpdate call before drawing it in DoRender. Each
 * update handles screen fades, dialogue, game over and menus first, and returns early while any of
 * them is active. Otherwise it updates every object, resolves collisions between the player,
 * enemies, pickups and projectiles, scrolls the camera, and spawns or removes objects when the map
 * scrolls. All of this shares GameData (health, switches, pickups, minimap) and the GameObjects
 * list. Rendering draws the background tiles, then background objects, then the foreground tile
 * mask, then foreground objects, and finally filters, meters, icons and the optional minimap on
 * top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static renbezo.Constants;

namespace renbezo
{
    class TQGameScreen : TQCustomTouchScreen
    {
        /// <summary>
        /// Map object indices. Spawning and tutorial code compare these against the index stored in
        /// a map tile (GetObjectIndexByTile/ByPixel). The five numbering groups are not in order,
        /// so the first tiellet has index 11 while tiellets 0–3 use 12–15.
        /// </summary>
        public static class ObjectID
        {
            public const int GALDELIO_SPAWN = 0;

            public const int TIELLET0_CAGE = 12;
            public const int TIELLET1_CAGE = 13;
            public const int TIELLET2_CAGE = 14;
            public const int TIELLET3_CAGE = 15;
            public const int TIELLET4_CAGE = 11;

            public const int TIELLET0_OPEN = 28;
            public const int TIELLET1_OPEN = 29;
            public const int TIELLET2_OPEN = 30;
            public const int TIELLET3_OPEN = 31;
            public const int TIELLET4_OPEN = 27;

            public const int AIR_BUBBLE_SPAWNER = 2;

            public const int HEALTH_INCREASE_PICKUP  = 3;
            public const int MILLET_PICKUP = 4;
            public const int BROGGLE_PICKUP = 5;
            public const int ALMOND_PICKUP = 6;

            public const int MILLET_PICKUP_INFINITE = 7;
            public const int BROGGLE_PICKUP_INFINITE = 8;
            public const int ALMOND_PICKUP_INFINITE = 9;

            public const int FEATHER_PICKUP = 10;

            public const int DUCK = 32;
            public const int GREY_RAT = 33;
            public const int BROWN_RAT = 34;
            public const int GOOSE = 35;
            public const int LASERBOT_FORWARD = 36;
            public const int LASERBOT_UP = 37;
            public const int SPIDER_DOWN = 38;
            public const int SPIDER_UP = 39;

            public const int GHOYDRA = 96;

            public const int BOSS_TRIGGER = 127;

            public const int TUTORIAL_GOAL = 128;
            public const int TUTORIAL_1_GALDELIO_START = 129;
            public const int TUTORIAL_2_GALDELIO_START = 130;
            public const int TUTORIAL_3_GALDELIO_START = 131;
            public const int TUTORIAL_HINT_START = 144;
            public const int LAST_TUTORIAL_HINT = 160;

            public const int TUTORIAL_CANCEL_POPUP_7 = 133;
        }

        /// <summary>
        /// The order of steps matters. GameData must be loaded or cleared before the MapManager is
        /// built. Tutorial start positions are searched through that map, and the camera is centred
        /// on the player's map segment before any objects spawn. The minimap colour table has to be
        /// filled before any minimap cell is set. A tutorialIndex of 0 means normal play, and any
        /// positive value selects a tutorial.
        /// </summary>
        public TQGameScreen(bool loadSaveData, int tutorialIndex = 0) : base()
        {
            _TutorialIndex = tutorialIndex;
            _TutorialMode = _TutorialIndex > 0;

            // A save is loaded only when a file exists, loading was requested, and this is not a
            // tutorial. In every other case the data is reset and loadSaveData is forced to false,
            // so the minimap is built from the area around the player rather than redrawn from
            // saved cells.
            if (TQGameData.HasSaveFile && loadSaveData && !_TutorialMode)
                GameData.LoadGame();
            else
            {
                GameData.ClearData();
                loadSaveData = false;

                // A new non-tutorial game queues the intro dialogue for the first update. Tutorial
                // 1 sets the same flag inside SetTutorialPositions.
                if (!_TutorialMode)
                    _ShowIntroMessageOnUpdate = true;
            }

            Map = new MapManager(this);

            if (_TutorialMode)
            {
                SetTutorialPositions();
                // Tutorials raise both maximum and current health by 3 above the values left by
                // ClearData.
                GameData.GaldelioMaxHealth += 3;
                GameData.GaldelioHealth += 3;
            }

            Map.UpdateCenterPositionByID(GameData.GaldelioLocation.MapID);
            GenerateObjects(Map.GetNewObjectSpawns(), true);
            FrameCount = GameData.GameFrameCount;

            PrepareMeters();
            // One pixel per 16×16 tileset tile. PrepareMinimapTilesetBitmap fills each pixel with
            // that tile's area colour.
            _MinimapTilesetBitmap = new(_TilesetBitmap.Width / 16, _TilesetBitmap.Height / 16);
            PrepareMinimapTilesetBitmap();

            // A loaded game redraws every discovered minimap cell. A new game only reveals the
            // cells around the player's start.
            if (loadSaveData)
                RefreshMinimap();
            else
                UpdateMinimap();

            LoadWarpBitmaps();

            if (GameData.Bosses[2])
                Map.BepiscopterUnlock();
        }

        /// <summary>
        /// Scans the whole map in row-major order for the first tile that holds the start marker
        /// for the current tutorial. Each map segment is 16×16 tiles, so tileX % 16 and tileY % 16
        /// give the position inside the segment found by GetMapIDByTile. For an index other than
        /// 1–3, objectID is -1, posFlag starts true, and the scan breaks at once, keeping the
        /// existing location.
        /// </summary>
        void SetTutorialPositions()
        {
            int objectID = _TutorialIndex switch
            {
                1 => ObjectID.TUTORIAL_1_GALDELIO_START,
                2 => ObjectID.TUTORIAL_2_GALDELIO_START,
                3 => ObjectID.TUTORIAL_3_GALDELIO_START,
                _ => -1
            };

            bool posFlag = objectID < 0;

            for (int tileY = 0; tileY < TQMapSegment.MapHeight * 16; tileY++)
            {
                for (int tileX = 0; tileX < TQMapSegment.MapWidth * 16; tileX++)
                {
                    if (!posFlag && Map.GetObjectIndexByTile(new Point(tileX, tileY)) == objectID)
                    {
                        GameData.GaldelioLocation = new()
                        {
                            MapID = Map.GetMapIDByTile(new Point(tileX, tileY)),
                            X = tileX % 16,
                            Y = tileY % 16
                        };

                        posFlag = true;
                    }

                    if (posFlag)
                        break;
                }

                if (posFlag)
                    break;
            }

            if (_TutorialIndex == 1)
                _ShowIntroMessageOnUpdate = true;

            // Tutorial 3 grants the elevator card. It also arms the one-shot hint handled by
            // TriggerTutorialText16, whose flag goes 0 (unused), 1 (armed), 2 (done).
            if (_TutorialIndex == 3)
            {
                _TutorialText16Flag = 1;
                GameData.Powerups[PowerupType.ElevatorCard] = true;
            }
        }

        public void ExitToTitle()
        {
            // Passes the title screen the zero-based tutorial number, or -1 outside tutorials.
            FadeToScreen = new TQTitleScreen(_TutorialMode ? _TutorialIndex - 1 : -1);
        }

        /// <summary>
        /// Re-exposes the base screen's Texts publicly as the TQTexts type.
        /// </summary>
        public new TQTexts Texts => base.Texts;

        /// <summary>
        /// Non-None while a room change or warp is fading out. DoUpdate reloads the room once
        /// FadeLevel reaches 5 and then resets this to None.
        /// </summary>
        GameScreenFadeTarget FadeKind;
        public readonly MapManager Map;
        public TQScreen FadeToScreen;

        public TQGameData GameData = new();
        public readonly Random RNG = new();
        /// <summary>
        /// _DialogueChain is -1 when no dialogue runs. _DialogueMessageIndex is the next message to
        /// show within the chain.
        /// </summary>
        int _DialogueChain = -1, _DialogueMessageIndex;

        enum InflateCorner { TopLeft, TopRight, BottomRight, BottomLeft }

        public const int DIALOGUE_COLOR = 6;

        void BeginDialogueChain(int chainIndex)
        {
            _DialogueChain = chainIndex;
            _DialogueMessageIndex = 0;
        }

        /// <summary>
        /// Each call shows one message, with the text key built as
        /// DIALOGUE_&lt;chain&gt;_&lt;index&gt;, for example DIALOGUE_2_0 then DIALOGUE_2_1. The
        /// first missing key ends the chain and plays a sound. DoUpdate returns right after this
        /// call, so gameplay pauses while a chain is active.
        /// </summary>
        void UpdateDialogue()
        {
            string dialogueID = "DIALOGUE_" + _DialogueChain + "_" + _DialogueMessageIndex;

            string dialogueText;
            if (Texts.TextExists(dialogueID))
                dialogueText = Texts[dialogueID];
            else
            {
                _DialogueChain = -1;
                TQAudio.PlaySound("tielet2");
                return;
            }

            // The first three letters of the text, in any case, pick the speaker portrait shown by
            // the popup. Unrecognised prefixes give no speaker, passed on as -1.
            int? speakerIndex = dialogueText[..3].ToUpperInvariant() switch
            {
                "TAC" => 0,
                "CAK" => 1,
                "BUR" => 2,
                "PAS" => 3,
                "PIE" => 4,
                "PIZ" => 5,
                _ => null
            };

            NewScreen = new TQMessagePopup(this, dialogueText, DIALOGUE_COLOR, 0, speakerIndex ?? -1);

            _DialogueMessageIndex++;
        }

        public bool ChangeActiveGaldelioHealth(int delta, bool ignoreInvulnerability = false, bool knockback = true) => ChangeActiveGaldelioHealth(delta, 0, ignoreInvulnerability, knockback);

        /// <summary>
        /// Returns whether health actually changed, and pickups rely on this to decide if they are
        /// used up. For example, with health 5 of 5, a +2 heal clamps back to 5 and returns false,
        /// so the pickup stays. Healing always applies, but damage is ignored while the player is
        /// invulnerable unless ignoreInvulnerability is set.
        /// </summary>
        public bool ChangeActiveGaldelioHealth(int delta, int knockbackOriginDX, bool ignoreInvulnerability = false, bool knockback = true)
        {
            // Knockback is never applied for healing, whatever the caller passed.
            knockback &= delta <= 0;

            bool healthChanged;
            if (ignoreInvulnerability || PlayerGaldelio.InvulnerabilityTime == 0 || delta > 0)
            {
                // A zero delta counts as a change when invulnerability allows it. It still plays
                // the damage sound and knockback without altering health.
                if (delta == 0)
                    healthChanged = true;
                else
                {
                    int previousHealth = GameData.GaldelioHealth;
                    GameData.GaldelioHealth = Math.Clamp(GameData.GaldelioHealth + delta, 0, GameData.GaldelioMaxHealth);
                    healthChanged = GameData.GaldelioHealth != previousHealth;
                }
            }
            else
                healthChanged = false;

            bool knockbackFlip = false;
            if (delta <= 0 && healthChanged)
            {
                // knockbackOriginDX is the direction the hit travels, and 0 means no direction was
                // given. The knockback is flipped when it differs from the way the player faces.
                if (knockbackOriginDX != 0)
                    knockbackFlip = PlayerGaldelio.DX != knockbackOriginDX;

                if (GameData.GaldelioHealth > 0)
                    TQAudio.PlaySound("damage1");
                else
                    TQAudio.PlaySound("gamover");
            }

            if (knockback && healthChanged)
                PlayerGaldelio.Transition(GaldelioMovementType.TakeDamage, knockbackFlip);

            return healthChanged;
        }

        /// <summary>
        /// Raises the maximum and current health together by one until HEALTH_CAP. It returns false
        /// at the cap, so a max-health pickup is left in place.
        /// </summary>
        public bool IncreaseActiveGaldelioMaxHealth()
        {
            if (GameData.GaldelioMaxHealth >= TQGameData.HEALTH_CAP)
                return false;

            GameData.GaldelioMaxHealth++;
            GameData.GaldelioHealth++;
            return true;
        }

        public bool ActiveGaldelioHealthIsZero => GameData.GaldelioHealth == 0;

        /// <summary>
        /// Always succeeds. The popup text key is POWERUP_INFO_ followed by the enum name in upper
        /// case.
        /// </summary>
        bool GetPowerup(PowerupType kind)
        {
            GameData.Powerups[kind] = true;
            NewScreen = new TQMessagePopup(this, Texts["POWERUP_INFO_" + kind.ToString().ToUpperInvariant()], 37, -1, -1);
            return true;
        }

        void OpenPauseMenu()
        {
            TQAudio.PlaySound(SELECT_OPTION_SOUND);
            // Stores the frame count in GameData before the pause screen opens. The
            // _TouchLockTimer value of 10 is set for the touch input code.
            GameData.GameFrameCount = FrameCount;
            NewScreen = new TQPauseScreen(this, _SpritesheetBitmap);
            _TouchLockTimer = 10;
        }

        void OpenWarpMenu()
        {
            NewScreen = new TQWarpScreen(this, GameData.Warps, MakeWarpTargetBitmap, InvokeWarp);
        }

        /// <summary>
        /// Preloads one bitmap per warp point, keyed by the location's AsString.
        /// MakeWarpTargetBitmap looks bitmaps up by the same key, so a warp target with no matching
        /// map warp point would not be found.
        /// </summary>
        void LoadWarpBitmaps()
        {
            GaldelioLocation location = new();
            foreach (Point warpPoint in Map.WarpLocations)
            {
                location.MapID = Map.GetMapIDByTile(warpPoint);
                location.X = warpPoint.X % 16;
                location.Y = warpPoint.Y % 16;
                _WarpBitmaps.Add(location.AsString, new TQBmp("W" + location.AsString));
            }
        }

        void InvokeWarp(GaldelioLocation destination)
        {
            PlayerGaldelio.Fade(destination);
            TQAudio.PlaySound("warp");
        }

        /// <summary>
        /// Only records the destination. DoUpdate fades out, moves the player, and reloads the room
        /// when FadeLevel reaches 5.
        /// </summary>
        public void ApplyWarp(GaldelioLocation destination)
        {
            FadeKind = GameScreenFadeTarget.Warp;
            _WarpTarget = destination;
        }

        TQBmp MakeWarpTargetBitmap(GaldelioLocation target) => _WarpBitmaps[target.AsString];

        /// <summary>
        /// The indexed options cycle through switches 0–254, bosses 0–31 and powerup bits 0–15. The
        /// powerup entry reads and toggles the raw bit mask directly with XOR, so 1 &lt;&lt; 3
        /// toggles powerup bit 3.
        /// </summary>
        void OpenDebugMenu()
        {
            var options = new List<TQMenuOption>
            {
                new TQMenuOption(Texts["DEBUG_HEAL"], () => ChangeActiveGaldelioHealth(99), () => GameData.GaldelioHealth < GameData.GaldelioMaxHealth, TQMenuOptionAftermath.RedrawParent),
                new TQMenuOption(Texts["DEBUG_HEALTH"], () => IncreaseActiveGaldelioMaxHealth(), () => GameData.GaldelioMaxHealth < TQGameData.HEALTH_CAP, TQMenuOptionAftermath.RedrawParent),
                new TQMenuOption(index => Texts["DEBUG_SWITCH"] + " #" + index + " " + (GameData.Switches[index] ? Texts["DEBUG_STATE_ON"] : Texts["DEBUG_STATE_OFF"]),
                                 index => FlipSwitch(index), 0, 254, TQMenuOptionAftermath.RedrawParent),
                new TQMenuOption(index =>
                {
                    var text = new StringBuilder(Texts["DEBUG_BOSS"] + " ");
                    if (Texts.TextExists("DEBUG_BOSS_" + index.ToString("D2")))
                        text.Append(Texts["DEBUG_BOSS_" + index.ToString("D2")]);
                    else
                        text.Append("#" + index);
                    text.Append(" ");
                    text.Append(GameData.Bosses[index] ? Texts["DEBUG_STATE_DEFEATED"] : Texts["DEBUG_STATE_AVAILABLE"]);
                    return text.ToString();
                }, index => GameData.Bosses[index] = !GameData.Bosses[index], 0, 31, TQMenuOptionAftermath.None),
                new TQMenuOption(index =>
                {
                    var text = new StringBuilder(Texts["DEBUG_POWERUPS"] + " ");
                    if (Texts.TextExists("DEBUG_POWERUP_" + index.ToString("D2")))
                        text.Append(Texts["DEBUG_POWERUP_" + index.ToString("D2")]);
                    else
                        text.Append("#" + index);
                    text.Append(" ");
                    text.Append((GameData.Powerups.Powerups & 1 << index) == 0 ? Texts["DEBUG_STATE_OFF"] : Texts["DEBUG_STATE_ON"]);
                    return text.ToString();
                }, index => GameData.Powerups.Powerups ^= 1 << index, 0, 15, TQMenuOptionAftermath.None),
                new TQMenuOption(Texts["DEBUG_SCREENSHOT"], () =>
                {
                    // Writes the current canvas as a BMP under the next free screenshot name.
                    using var stream = new FileStream(TQGameData.NextScreenshotName, FileMode.Create);
                    Canvas.WriteBmpToStream(stream, null);
                }, TQMenuOptionAftermath.None),
                new TQMenuOption(Texts["DEBUG_SAVE"], () => Save(false), TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["DEBUG_LOAD"], () => NewScreen = new TQGameScreen(true, 0), TQMenuOptionAftermath.Close)
            };

            TQAudio.PlaySound(SELECT_OPTION_SOUND);
            NewScreen = new TQMenuPopup(this, options, null, 0);
        }

        /// <summary>
        /// Number of frames the map key must be held before release hides the map. Shorter taps
        /// keep the map shown, as handled in DoUpdate.
        /// </summary>
        const int MAP_HOLD_FRAMES = 7;

        /// <summary>
        /// Animated map tiles advance once every 5 frames.
        /// </summary>
        const int ANIMATED_TILE_UPDATE_INTERVAL = 5;
        const string BOSS_MUSIC_NAME = "mrguy";

        /// <summary>
        /// Each meter is 84 × 9 pixels: a 2-pixel cap on each side plus ten 8-pixel segments, so it
        /// shows up to 10 points.
        /// </summary>
        public readonly TQBmp _MeterBlank = new(84, 9), _MeterDamaged = new(84, 9), _HealthMeter = new(84, 9), _BreathMeter = new(84, 9), _BossHealthMeter = new(84, 9);

        bool _SwitchingGaldelio;
        bool _ShowIntroMessageOnUpdate;
        int _TutorialText16Flag;
        readonly int _TutorialIndex;
        readonly bool _TutorialMode;

        readonly TQBmp _TilesetBitmap = new("tileset"), _TilesetMaskBitmap = new("tilemsk"), _SpritesheetBitmap = new("sprites"),
                       _MinimapTilesetBitmap;

        readonly Dictionary<string, TQBmp> _WarpBitmaps = new();
        GaldelioLocation _WarpTarget = new();

        /// <summary>
        /// Besides dividing the camera distance into per-frame steps, this 16 is also used as the
        /// tile size in VisibleTiles.
        /// </summary>
        const double SCROLL_SPEED_STAGE_PIXELS = 16d;
        const double SCROLL_TOLERANCE = 24d;
        const int SCROLL_MAX_DISTANCE = 80;
        const int IDEAL_OFFSET_X = 24;
        const int IDEAL_OFFSET_Y = -16;
        /// <summary>
        /// Suspension uses hysteresis. Objects suspend beyond 480 px horizontally or 272 px
        /// vertically from the view centre, and resume only inside 400 px or 208 px. This keeps
        /// objects near the edge from switching state every frame.
        /// </summary>
        const int SUSPEND_TILE_DISTANCE_HORIZONTAL = 30;
        const int SUSPEND_TILE_DISTANCE_VERTICAL = 17;
        const int SUSPEND_PIXEL_DISTANCE_HORIZONTAL = SUSPEND_TILE_DISTANCE_HORIZONTAL * 16;
        const int SUSPEND_PIXEL_DISTANCE_VERTICAL = SUSPEND_TILE_DISTANCE_VERTICAL * 16;
        const int RESUME_TILE_DISTANCE_HORIZONTAL = SUSPEND_TILE_DISTANCE_HORIZONTAL - 5;
        const int RESUME_TILE_DISTANCE_VERTICAL = SUSPEND_TILE_DISTANCE_VERTICAL - 4;
        const int RESUME_PIXEL_DISTANCE_HORIZONTAL = RESUME_TILE_DISTANCE_HORIZONTAL * 16;
        const int RESUME_PIXEL_DISTANCE_VERTICAL = RESUME_TILE_DISTANCE_VERTICAL * 16;

        GaldelioObject _PlayerGaldelio;
        public BaseGameEnemy Boss;

        /// <summary>
        /// Starts true so the camera moves on the first frame even when it is within
        /// SCROLL_TOLERANCE.
        /// </summary>
        bool _ScrolledLastFrame = true;
        int _GameOverEffectIteration, _NukeEffectIteration, _ShowMapIteration;

        DisplayIcon _IconKind;
        int _IconTimer;
        bool _IconFreeze;

        const int HEALTH_METER_X = 4;
        const int HEALTH_METER_Y = 4;
        const int BREATH_METER_X = 4;
        const int BREATH_METER_Y = 15;

        const int BOSS_METER_X = 231;
        const int BOSS_METER_Y = 4;

        /// <summary>
        /// The feather counter slides up from below the screen to FEATHER_COUNTER_TARGET_Y while
        /// the visible period counts down, then slides back down.
        /// </summary>
        int _FeatherCounterY = SCREEN_HEIGHT, _FeatherCounterVisiblePeriod;
        const int FEATHER_COUNTER_VISIBLE_DURATION = 120;

        const int ICON_VISIBLE_DURATION = 100;

        /// <summary>
        /// The four double-underscore lists are rebuilt from GameObjects every frame by
        /// RegenerateObjectLists. __TransitionList holds newly spawned objects while HandleObjects
        /// updates them.
        /// </summary>
        readonly List<BaseGameObject>
            __EnemyObjects = new List<BaseGameObject>(),
            __PickupObjects = new List<BaseGameObject>(),
            __BubbleObjects = new List<BaseGameObject>(),
            __ProjectileObjects = new List<BaseGameObject>(),

            GameObjects = new(),
            __TransitionList = new();

        /// <summary>
        /// Identifiers of objects already present, used by GenerateObjects to avoid spawning a map
        /// object twice.
        /// </summary>
        readonly List<int> __ActiveObjectIDs = new List<int>();

        /// <summary>
        /// Objects created during an update are queued here. HandleObjects updates them in the same
        /// frame and then merges them into GameObjects.
        /// </summary>
        public readonly List<BaseGameObject> NewObjects = new();

        BaseGameObject _GaldelioGhost;

        /// <summary>
        /// An object can land in more than one list, since enemy status is a property while the
        /// others are type checks. These lists reflect GameObjects as they stood when interactions
        /// began in the frame.
        /// </summary>
        void RegenerateObjectLists()
        {
            __EnemyObjects.Clear();
            __PickupObjects.Clear();
            __BubbleObjects.Clear();
            __ProjectileObjects.Clear();

            for (int i = 0; i < GameObjects.Count; i++)
            {
                var gameObject = GameObjects[i];

                if (gameObject.IsEnemy)
                    __EnemyObjects.Add(gameObject);

                if (gameObject is PickupObject)
                    __PickupObjects.Add(gameObject);

                if (gameObject is AirBubbleObject)
                    __BubbleObjects.Add(gameObject);

                if (gameObject is ProjectileObject)
                    __ProjectileObjects.Add(gameObject);
            }
        }

        /// <summary>
        /// Runs after all objects have updated. The order matters: player hits and pickups come
        /// before friendly projectiles hit enemies, and custom enemy checks and tile destruction
        /// come after.
        /// </summary>
        void HandleObjectInteractions()
        {
            RegenerateObjectLists();

            HandleEnemySighting();
            HandleGaldelioEnemyInteractions();
            HandleGaldelioPickupInteractions();
            HandleGaldelioProjectileInteractions();
            HandleEnemyProjectileInteractions();
            HandleSpecialInteractions();
            HandleDestroyableBlocks();

            if (_TutorialMode)
                HandleTutorialInteractions();
        }

        public bool CheckCollision(BaseGameObject objA, BaseGameObject objB) => objA.CollisionRect.Intersects(objB.CollisionRect);

        int _TouchLockTimer;
        readonly List<bool> _TouchHitJump = new();
        readonly List<GameKey> __PressedKeys = new();

        /// <summary>
        /// Marks an enemy as sighted the first time it is within the screen. The bestiary icon
        /// shows only when AddToBestiary reports a new entry. Tutorials skip sightings entirely.
        /// </summary>
        void HandleEnemySighting()
        {
            if (_TutorialMode)
                return;

            for (int i = 0; i < __EnemyObjects.Count; i++)
            {
                BaseGameEnemy enemy = (BaseGameEnemy)__EnemyObjects[i];
                if (!enemy.Sighted && enemy.IsWithinScreen)
                {
                    enemy.Sighted = true;

                    if (GameData.AddToBestiary(enemy.BestiaryID))
                        SetIcon(DisplayIcon.Bestiary);
                }
            }
        }

        void HandleGaldelioEnemyInteractions()
        {
            if (PlayerGaldelio.IsInElevator || PlayerGaldelio.IsFading)
                return;

            for (int i = 0; i < __EnemyObjects.Count; i++)
            {
                BaseGameEnemy enemy = (BaseGameEnemy)__EnemyObjects[i];
                // Removed, invulnerable and suspended enemies neither take nor deal contact damage
                // this frame.
                if (enemy.Remove || enemy.IsInvulnerable || enemy.Suspended)
                    continue;

                if (!enemy.HandleOwnCollisionChecks)
                {
                    // A bite that reaches a damageable enemy takes priority, so the player takes
                    // no contact damage from that enemy on the same frame. A negative
                    // ContactDamage turns contact damage off.
                    if (PlayerGaldelio.IsBiting && !enemy.Invincible && PlayerGaldelio.BiteRect.Intersects(enemy.CollisionRect))
                        enemy.Damage(PlayerGaldelio.BiteDamage, PlayerGaldelio.GetDXRelativeTo(enemy), true);
                    else if (CheckCollision(PlayerGaldelio, enemy) && enemy.ContactDamage >= 0)
                        ChangeActiveGaldelioHealth(-enemy.ContactDamage, enemy.GetDXRelativeTo(PlayerGaldelio), false);

                    // Called for every enemy that does not run its own collision checks, whether
                    // or not a hit happened above.
                    enemy.HandleSpecialGaldelioDamage();
                }
            }
        }

        void HandleGaldelioPickupInteractions()
        {
            for (int i = 0; i < __PickupObjects.Count; i++)
            {
                PickupObject pickup = (PickupObject)__PickupObjects[i];
                if (pickup.Removing || !CheckCollision(PlayerGaldelio, pickup))
                    continue;

                // Each heal returns false at full health, so that pickup stays on the map.
                // Collected pickups marked TrackCollected are recorded so GenerateObjects does not
                // spawn them again.
                bool handleCollected = pickup.Kind switch
                {
                    PickupType.MaxHealth => IncreaseActiveGaldelioMaxHealth(),
                    PickupType.Millet => ChangeActiveGaldelioHealth(2),
                    PickupType.Broggle => ChangeActiveGaldelioHealth(3),
                    PickupType.Almond => ChangeActiveGaldelioHealth(1),
                    PickupType.Feather => CollectFeather(),
                    PickupType.Powerup => GetPowerup(pickup.Powerup),
                    _ => throw new ArgumentException()
                };

                if (handleCollected)
                {
                    if (pickup.TrackCollected)
                        GameData.CollectedPickupIDs.Add(pickup.Identifier);

                    pickup.BeginRemove();
                }
            }

            for (int i = 0; i < __BubbleObjects.Count; i++)
            {
                AirBubbleObject abo = (AirBubbleObject)__BubbleObjects[i];
                // Only big bubbles that are not already popping refill breath, and they refill it
                // to full capacity.
                if (abo.IsBigBubble && !abo.Popping && CheckCollision(PlayerGaldelio, abo))
                {
                    abo.Pop();
                    PlayerGaldelio.CurrentBreath = GaldelioObject.GALDELIO_BREATH_CAPACITY;
                    TQAudio.PlaySound("air3");
                }
            }
        }

        void HandleGaldelioProjectileInteractions()
        {
            if (PlayerGaldelio.IsInElevator || PlayerGaldelio.IsFading)
                return;

            for (int i = 0; i < __ProjectileObjects.Count; i++)
            {
                ProjectileObject projectile = (ProjectileObject)__ProjectileObjects[i];
                // Only hostile projectiles hurt the player. The projectile is used up on contact,
                // and the knockback direction is the reverse of the projectile's DX.
                if (!projectile.IsFriendlyProjectile && CheckCollision(PlayerGaldelio, projectile) && !projectile.Remove)
                {
                    projectile.Remove = true;
                    ChangeActiveGaldelioHealth(-projectile.Damage, -projectile.DX, false, true);
                }
            }
        }

        /// <summary>
        /// A friendly projectile is removed on the first enemy it touches, and the Remove check
        /// keeps it from hitting a second enemy in the same pass. An invincible enemy still absorbs
        /// the shot without damage.
        /// </summary>
        void HandleEnemyProjectileInteractions()
        {
            for (int p = 0; p < __ProjectileObjects.Count; p++)
            {
                ProjectileObject projectile = (ProjectileObject)__ProjectileObjects[p];

                for (int e = 0; e < __EnemyObjects.Count; e++)
                {
                    BaseGameEnemy enemy = (BaseGameEnemy)__EnemyObjects[e];
                    if (projectile.IsFriendlyProjectile && !projectile.Remove && !enemy.HandleOwnCollisionChecks && CheckCollision(enemy, projectile))
                    {
                        projectile.Remove = true;

                        if (!enemy.Invincible)
                            enemy.Damage(projectile.Damage, -projectile.DX, true);
                    }
                }
            }
        }

        void HandleSpecialInteractions()
        {
            for (int i = 0; i < __EnemyObjects.Count; i++)
            {
                BaseGameEnemy enemy = (BaseGameEnemy)__EnemyObjects[i];

                if (enemy.HandleOwnCollisionChecks)
                    enemy.HandleCustomCollisionChecks(GameObjects);
            }
        }

        void HandleDestroyableBlocks()
        {
            // With the StrongBite powerup, every destructible tile under the bite rectangle is
            // destroyed. Right - 1 and Bottom - 1 are used because Rectangle edges are exclusive,
            // so a 16-pixel-wide rect starting at x 32 covers only tile column 2.
            if (PlayerGaldelio.IsBiting && GameData.Powerups[PowerupType.StrongBite])
            {
                Rectangle biteRect = PlayerGaldelio.BiteRect;
                Point tl = Map.PixelToTile(new(biteRect.Left, biteRect.Top)), br = Map.PixelToTile(new(biteRect.Right - 1, biteRect.Bottom - 1));
                for (int tY = tl.Y; tY <= br.Y; tY++)
                {
                    for (int tX = tl.X; tX <= br.X; tX++)
                    {
                        if (Map.GetTilePropertyByTile(new(tX, tY)) == TileProperty.Destructible)
                            DestroyTile(new(tX, tY));
                    }
                }
            }

            for (int i = 0; i < __ProjectileObjects.Count; i++)
            {
                ProjectileObject projectile = (ProjectileObject)__ProjectileObjects[i];
                if (!projectile.IsFriendlyProjectile)
                    continue;

                // The XOR binds after >=, so this reads Flipped XOR (X % 16 >= 8). The stomp then
                // breaks the destructible tile one pixel below it only while it is in the half of
                // its tile that matches its facing. SafeWhileAtX records the column just
                // destroyed.
                if (projectile.Kind == ProjectileType.Stomp && (projectile.Flipped ^ projectile.X % 16 >= 8) && Map.GetTilePropertyByPixel(new(projectile.X, projectile.Y + 1)) == TileProperty.Destructible)
                {
                    Point tileEntry = Map.PixelToTile(new(projectile.X, projectile.Y + 1));
                    projectile.SafeWhileAtX = tileEntry.X;
                    DestroyTile(tileEntry);
                }

                // Strong sound breaks every resonant tile it overlaps and is removed once at least
                // one is hit.
                if (projectile.Kind == ProjectileType.StrongSound)
                {
                    Rectangle r = projectile.CollisionRect;
                    Point
                        tl = Map.PixelToTile(new(r.Left, r.Top)),
                        br = Map.PixelToTile(new(r.Right - 1, r.Bottom - 1));

                    for (int tY = tl.Y; tY <= br.Y; tY++)
                    {
                        for (int tX = tl.X; tX <= br.X; tX++)
                        {
                            if (Map.GetTilePropertyByTile(new(tX, tY)) == TileProperty.Resonant)
                            {
                                DestroyTile(new(tX, tY));
                                projectile.Remove = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the tile's location ID in the destroyed list: it is added if absent and removed
        /// if already present.
        /// </summary>
        void DestroyTile(Point tilePoint)
        {
            int tileId = Map.GetTileLocationIDByTile(tilePoint);
            if (GameData.DestroyedTileIDs.IndexOf(tileId) < 0)
                GameData.DestroyedTileIDs.Add(tileId);
            else
                GameData.DestroyedTileIDs.Remove(tileId);

            Map.DestroyTile(tilePoint);
            CreateParticles(tilePoint);

            TQAudio.PlaySound("destroy");
        }

        void CreateParticles(Point tilePoint)
        {
            // 16 particles spawn at the centre of the tile, 8 pixels in from its top-left corner.
            Point pointA = new(tilePoint.X * 16 + 8, tilePoint.Y * 16 + 8);
            for (int i = 0; i < 16; i++)
                GameObjects.Add(new ParticleObject(this, pointA));
        }

        public void HandleTielletRescue(int tielletIndex)
        {
            GameData.Tiellets[tielletIndex] = true;
            // Dialogue chain 0 is the intro, so tiellet n opens chain n + 1.
            BeginDialogueChain(tielletIndex + 1);
            TQAudio.PlaySound("tielet1");
        }

        public void HandleTutorialInteractions()
        {
            GaldelioObject galdelio = PlayerGaldelio;

            // Reaching any flag ends the tutorial. It shows the completion popup and fades to the
            // title screen with the zero-based tutorial number.
            foreach (var goal in GameObjects.Where(obj => obj is FlagObject))
            {
                if (CheckCollision(goal, galdelio))
                {
                    TQAudio.PlaySound("powerup");
                    NewScreen = new TQMessagePopup(this, Texts["TUTORIAL_COMPLETE"], 37, -1, -1);
                    FadeToScreen = new TQTitleScreen(_TutorialIndex - 1);
                    return;
                }
            }

            int tileIndex = Map.GetObjectIndexByPixel(new(galdelio.X, galdelio.Y));

            // Object indices 144–160 map to hint popups 0–16. Each hint sets the switch with its
            // own object index, so it is shown only once.
            if (tileIndex >= ObjectID.TUTORIAL_HINT_START && tileIndex <= ObjectID.LAST_TUTORIAL_HINT && !GameData.Switches[tileIndex])
                ShowTutorialPopup(tileIndex - ObjectID.TUTORIAL_HINT_START);

            if (tileIndex == ObjectID.TUTORIAL_CANCEL_POPUP_7)
                GameData.Switches[ObjectID.LAST_TUTORIAL_HINT - 9] = true;
        }

        private void ShowTutorialPopup(int textIndex)
        {
            string index = textIndex.ToString();
            // On touch devices a _TOUCH variant of the text is used when one exists.
            NewScreen = new TQMessagePopup(this, TQInput.HasTouchSupport && Texts.TextExists("TUTORIAL_POPUP_" + index + "_TOUCH") ? Texts["TUTORIAL_POPUP_" + index + "_TOUCH"] : Texts["TUTORIAL_POPUP_" + index], 37, -1, -1);
            GameData.Switches[ObjectID.TUTORIAL_HINT_START + textIndex] = true;
        }

        /// <summary>
        /// Counts objects with this identifier. When ignoreObject itself has the identifier, it is
        /// excluded by requiring more than one match. An ignoreObject with a different identifier
        /// is disregarded.
        /// </summary>
        public bool ObjectWithIdentifierExists(int identifier, BaseGameObject ignoreObject = null)
        {
            var gameObjects = GameObjects.Where(obj => obj.Identifier == identifier);
            if (ignoreObject != null && ignoreObject.Identifier != identifier)
                ignoreObject = null;

            return gameObjects.Count() > (ignoreObject == null ? 0 : 1);
        }

        /// <summary>
        /// With eraseExisting, every object, including the player and the boss reference, is
        /// discarded before spawning, as on a room load. Without it, the map first removes spawns
        /// near the current view, and objects whose identifier is already active are skipped.
        /// </summary>
        void GenerateObjects(List<MapObject> objects, bool eraseExisting)
        {
            // The BREATH_METER_Y value of 15 is reused as the vertical pixel offset from a tile's
            // top to where most objects are placed. Pickups use 8 instead.
            const int TOTAL_ADDITIONAL_Y_OFFSET = BREATH_METER_Y;

            if (eraseExisting)
            {
                GameObjects.Clear();

                _PlayerGaldelio = null;
                Boss = null;
            }
            else
                Map.RemoveCloseObjectsFromSpawn(objects);

            __ActiveObjectIDs.Clear();

            for (int i = 0; i < GameObjects.Count; i++)
            {
                int objectID = GameObjects[i].Identifier;
                // Objects with identifier 0 are never recorded, so they never block a spawn.
                if (objectID == 0)
                    continue;
                __ActiveObjectIDs.Add(objectID);
            }

            if (_PlayerGaldelio == null)
            {
                // The player is only recreated when missing. The view centre is set directly to
                // the ideal camera offset so the first frame does not scroll in from elsewhere.
                Point? pos = Map.GaldelioLocationToPixelCoordinates(GameData.GaldelioLocation, true);
                if (pos.HasValue)
                {
                    _PlayerGaldelio = new(this)
                    {
                        X = pos.Value.X + 8,
                        Y = pos.Value.Y + TOTAL_ADDITIONAL_Y_OFFSET,
                        Flipped = RNG.Next(2) == 1
                    };

                    ViewCenterX = PlayerGaldelio.X + (PlayerGaldelio.Flipped ? -IDEAL_OFFSET_X : IDEAL_OFFSET_X);
                    ViewCenterY = PlayerGaldelio.Y + IDEAL_OFFSET_Y;
                    Map.UpdateCenterPosition(new(ViewCenterX, ViewCenterY));

                    GameObjects.Add(PlayerGaldelio);
                }
            }

            for (int i = 0; i < objects.Count; i++)
            {
                MapObject objectData = objects[i];
                int ID = objectData.ID;

                if (ObjectAlreadyExists(ID))
                    continue;

                switch (objectData.ObjectIndex)
                {
                    case ObjectID.TUTORIAL_GOAL:
                        GameObjects.Add(new FlagObject(this, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET });
                        break;

                    case ObjectID.TIELLET1_OPEN:
                        // The tiellet index is the object index minus TIELLET0_OPEN, for example
                        // 29 − 28 = 1. It is not spawned once that tiellet is rescued.
                        int trueIndex = objectData.ObjectIndex - ObjectID.TIELLET0_OPEN;
                        if (GameData.Tiellets[trueIndex])
                            break;
                        GameObjects.Add(new TielletObject(this, ID, trueIndex, false) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET });
                        break;

                    case ObjectID.AIR_BUBBLE_SPAWNER:
                        // Inserted at the front, so it is drawn before, and behind, everything
                        // already in the list.
                        GameObjects.Insert(0, new AirBubbleSpawnerObject(this, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET });
                        break;

                    case ObjectID.HEALTH_INCREASE_PICKUP:
                    case ObjectID.MILLET_PICKUP:
                    case ObjectID.BROGGLE_PICKUP:
                    case ObjectID.ALMOND_PICKUP:
                    case ObjectID.MILLET_PICKUP_INFINITE:
                    case ObjectID.BROGGLE_PICKUP_INFINITE:
                    case ObjectID.ALMOND_PICKUP_INFINITE:
                    case ObjectID.FEATHER_PICKUP:
                        PickupType kind = objectData.ObjectIndex switch
                        {
                            ObjectID.HEALTH_INCREASE_PICKUP => PickupType.MaxHealth,
                            ObjectID.MILLET_PICKUP => PickupType.Millet,
                            ObjectID.BROGGLE_PICKUP => PickupType.Broggle,
                            ObjectID.ALMOND_PICKUP => PickupType.Almond,
                            ObjectID.MILLET_PICKUP_INFINITE => PickupType.Millet,
                            ObjectID.BROGGLE_PICKUP_INFINITE => PickupType.Broggle,
                            ObjectID.ALMOND_PICKUP_INFINITE => PickupType.Almond,
                            ObjectID.FEATHER_PICKUP => PickupType.Feather,
                            _ => throw new ArgumentException()
                        };

                        // Pickups marked infinite are not tracked and respawn every time. All
                        // others are skipped once their ID is in CollectedPickupIDs.
                        bool trackCollected = objectData.ObjectIndex switch
                        {
                            ObjectID.MILLET_PICKUP_INFINITE => false,
                            ObjectID.BROGGLE_PICKUP_INFINITE => false,
                            ObjectID.ALMOND_PICKUP_INFINITE => false,
                            _ => true
                        };

                        if (trackCollected && GameData.CollectedPickupIDs.IndexOf(ID) >= 0)
                            break;

                        GameObjects.Add(new PickupObject(this, kind, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + 8, TrackCollected = trackCollected });
                        break;

                    case ObjectID.DUCK: case ObjectID.GOOSE:
                        WaterfowlKind waterfowlKind = objectData.ObjectIndex == ObjectID.DUCK ? WaterfowlKind.Mallard : WaterfowlKind.Goose;
                        GameObjects.Add(new WaterfowlObject(this, waterfowlKind, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET, Flipped = RNG.Next(2) == 0 });
                        break;

                    case ObjectID.GREY_RAT: case ObjectID.BROWN_RAT:
                        RodentType type = objectData.ObjectIndex switch
                        {
                            ObjectID.GREY_RAT => RodentType.GreyRat,
                            ObjectID.BROWN_RAT => RodentType.BrownRat,
                            _ => throw new ArgumentException()
                        };
                        GameObjects.Add(new RodentObject(this, type, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET, Flipped = RNG.Next(2) == 0 });
                        break;

                    case ObjectID.LASERBOT_FORWARD: case ObjectID.LASERBOT_UP:
                        GameObjects.Add(new LaserbotObject(this, ID, objectData.ObjectIndex == ObjectID.LASERBOT_UP) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET, Flipped = RNG.Next(2) == 0 });
                        break;

                    case ObjectID.SPIDER_DOWN: case ObjectID.SPIDER_UP:
                        bool isCeiling = objectData.ObjectIndex == ObjectID.SPIDER_UP, isLarge = false;
                        GameObjects.Add(new SpiderObject(this, isCeiling, isLarge, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET, Flipped = RNG.Next(2) == 0 });
                        break;

                    case ObjectID.GHOYDRA:
                        // Until boss 0 is defeated the boss spawns here. Afterwards, if the player
                        // lacks HighJump, a HighJump powerup pickup appears 112 pixels higher
                        // instead.
                        if (!GameData.Bosses[0])
                            GameObjects.Add(new GhoydraObject(this, new Point(objectData.PixelLocation.X + 8, objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET), ID) { Flipped = RNG.Next(2) == 0});
                        else if (!GameData.Powerups[PowerupType.HighJump])
                            GameObjects.Add(new PickupObject(this, PickupType.Powerup, PowerupType.HighJump, ID) { X = objectData.PixelLocation.X + 8, Y = objectData.PixelLocation.Y + TOTAL_ADDITIONAL_Y_OFFSET - 112 });
                        break;
                }

            }
        }

        bool ObjectAlreadyExists(int ID) => __ActiveObjectIDs.IndexOf(ID) >= 0;

        /// <summary>
        /// Boss music plays whenever a boss reference exists. Otherwise the map supplies the music
        /// for the current position.
        /// </summary>
        string MusicOverride
        {
            get
            {
                if (Boss != null)
                    return BOSS_MUSIC_NAME;

                return null;
            }
        }

        /// <summary>
        /// Shows hint 16 at most once, and only after tutorial 3 has armed it. With skipText set,
        /// the hint is marked done without showing it.
        /// </summary>
        public void TriggerTutorialText16(bool skipText)
        {
            if (_TutorialText16Flag != 1)
                return;

            if (!skipText)
                ShowTutorialPopup(16);

            _TutorialText16Flag = 2;
        }

        /// <summary>
        /// Each return ends the frame, so the early branches act as modes in priority order: fade
        /// to another screen, dialogue, the demo end, game over, debug menu, pause, room fade-out,
        /// then fade-in. Only when none applies does gameplay run.
        /// </summary>
        protected override void DoUpdate()
        {
            UpdateRenderDetails();

            if (FadeToScreen != null)
            {
                UpdateFadeOut();
                return;
            }

            // kill galdelio if she manages to get outside the game area
            if (PlayerGaldelio.X < 6608 || PlayerGaldelio.Y > 5760)
            {
                // Leaving the play area shows a popup and applies IDEAL_OFFSET_Y (−16) as damage
                // while ignoring invulnerability. That zeroes health whenever it is 16 or less,
                // and game over follows on a later frame.
                if (!ActiveGaldelioHealthIsZero && !_TutorialMode)
                {
                    NewScreen = new TQMessagePopup(this, Texts["OUT_OF_BOUNDS"], 37, -1, -1);
                    ChangeActiveGaldelioHealth(IDEAL_OFFSET_Y, true);
                }
            }

            if (_DialogueChain >= 0)
            {
                UpdateDialogue();
                return;
            }

            // Once tiellet 1 is rescued, the same −16 health change is applied after the demo-over
            // popup.
            if (GameData.Tiellets[1] && !ActiveGaldelioHealthIsZero)
            {
                NewScreen = new TQMessagePopup(this, Texts["DEMO_OVER"], 37, -1, -1);
                ChangeActiveGaldelioHealth(IDEAL_OFFSET_Y, true);
                return;
            }

            if (_ShowIntroMessageOnUpdate)
            {
                if (_TutorialMode)
                    ShowTutorialPopup(0);
                else
                    BeginDialogueChain(0);

                _ShowIntroMessageOnUpdate = false;
            }

            // Once health is zero, only the game-over effect runs each frame.
            if (ActiveGaldelioHealthIsZero)
            {
                UpdateGameOverEffect();
                return;
            }

            if (TQInput.State[GameKey.Debug] == GameKeyState.Press)
            {
                OpenDebugMenu();
                return;
            }

            if (TQInput.State[GameKey.Pause] == GameKeyState.Press)
            {
                OpenPauseMenu();
                return;
            }

            // handle fade out and in between room transitions
            if (FadeKind != GameScreenFadeTarget.None)
            {
                // Raises FadeLevel by one on every odd frame, so reaching 5 takes about ten
                // frames. At that point the destination is applied, the room is rebuilt from
                // scratch, and a warp fades the player back in. A plain room change autosaves if
                // the player stands on a perch tile.
                FadeLevel += (int)(FrameCount % 2);
                if (FadeLevel == 5)
                {
                    if (FadeKind == GameScreenFadeTarget.Warp)
                    {
                        GameData.GaldelioLocation.MapID = _WarpTarget.MapID;
                        GameData.GaldelioLocation.X = _WarpTarget.X;
                        GameData.GaldelioLocation.Y = _WarpTarget.Y;
                    }

                    Map.UpdateCenterPositionByID(GameData.GaldelioLocation.MapID);
                    GenerateObjects(Map.GetNewObjectSpawns(), true);

                    if (FadeKind == GameScreenFadeTarget.Warp)
                        PlayerGaldelio.Fade(null);
                    else if (Map.GetTilePropertyByPixel(new(PlayerGaldelio.X, PlayerGaldelio.Y + 1)) == TileProperty.Perch)
                        Save(false);

                    FadeKind = GameScreenFadeTarget.None;
                    _IconFreeze = false;
                }

                return;
            }

            if (FadeLevel > 0)
            {
                // The fade back in also steps on every odd frame, and gameplay waits until it
                // reaches 0.
                FadeLevel -= (int)(FrameCount % 2);
                return;
            }

            // Holding the map key counts frames and shows the map. Release after 7 or more frames
            // hides it. A shorter tap sets the count to 6, which keeps the map shown without
            // counting further. The next press then passes 7, so its release hides it.
            if (TQInput.IsButtonDown(GameKey.Map))
                _ShowMapIteration++;
            else if (_ShowMapIteration >= MAP_HOLD_FRAMES)
                _ShowMapIteration = 0;
            else if (_ShowMapIteration > 0 && _ShowMapIteration < MAP_HOLD_FRAMES - 1)
                _ShowMapIteration = MAP_HOLD_FRAMES - 1;

            HandleObjects();
            HandleObjectInteractions();

            if (FrameCount % ANIMATED_TILE_UPDATE_INTERVAL == 0)
                Map.UpdateAnimatedTiles();
            UpdateScreenPosition();

            // Only when the map reports a scroll are out-of-range objects removed and newly
            // reachable spawns added.
            bool scrolled = Map.UpdateCenterPosition(new(ViewCenterX, ViewCenterY));
            if (scrolled)
            {
                Map.UpdateObjectRemovals(GameObjects);
                GenerateObjects(Map.GetNewObjectSpawns(), false);
            }

            // The music name "*" means leave the current music unchanged.
            if ((MusicOverride ?? Map.CurrentPositionMusic) != "*")
                TQAudio.PlayMusic(MusicOverride ?? Map.CurrentPositionMusic);
        }

        /// <summary>
        /// Clears the player and boss references when those objects are removed, so MusicOverride
        /// and the boss meter stop at once.
        /// </summary>
        void RemoveObject(BaseGameObject obj)
        {
            GameObjects.Remove(obj);

            if (PlayerGaldelio == obj)
                _PlayerGaldelio = null;

            if (Boss == obj)
                Boss = null;
        }

        public void FlipSwitchAtPixel(int x, int y) => FlipSwitch(Map.GetSwitchIndexByPixel(new(x, y)));
        public void FlipSwitchByIndex(int index) => FlipSwitch(index);

        /// <summary>
        /// Toggles the switch, then refreshes the minimap colour of every tile the map reports as
        /// changed.
        /// </summary>
        void FlipSwitch(int switchIndex)
        {
            GameData.Switches[switchIndex] = !GameData.Switches[switchIndex];
            var list = new List<Point>();
            Map.ApplySwitchChange(switchIndex, list);
            UpdateMinimapTiles(list);
        }

        // SCROLL

        void UpdateScreenPosition()
        {
            // The camera aims ahead of the player in the facing direction (DX) and above it,
            // unless a nearby boss adjusts the target. Vertical distance is weighted double. A gap
            // below 24 is ignored when the camera had already stopped, outside elevators.
            // Otherwise it moves a sixteenth of the distance per frame, at least 1 pixel. Beyond
            // 80 it jumps back to 80 at once. For example, a 48-pixel horizontal gap moves 3
            // pixels, while a 100-pixel gap moves 20.
            if (FadeKind != GameScreenFadeTarget.None)
                return;

            int idealX = PlayerGaldelio.X + IDEAL_OFFSET_X * PlayerGaldelio.DX, idealY = PlayerGaldelio.Y + IDEAL_OFFSET_Y + PlayerGaldelio.VertViewOffset;
            // A boss may adjust the target only when it is within one screen width and height of
            // the player.
            if (Boss != null && Math.Abs(PlayerGaldelio.X - Boss.X) < SCREEN_WIDTH && Math.Abs(PlayerGaldelio.Y - Boss.Y) < SCREEN_HEIGHT)
                Boss.ModifyViewPoint(ref idealX, ref idealY);

            if (ViewCenterX == idealX && ViewCenterY == idealY)
            {
                _ScrolledLastFrame = false;
                return;
            }

            int distX = idealX - ViewCenterX, distY = idealY - ViewCenterY;
            double dist = Math.Sqrt(Math.Pow(distX, 2) + Math.Pow(distY * 2, 2));

            if (!_ScrolledLastFrame && dist < SCROLL_TOLERANCE && !PlayerGaldelio.IsInElevator)
                return;

            _ScrolledLastFrame = true;

            double step = Math.Max(dist / SCROLL_SPEED_STAGE_PIXELS, 1);
            // While switching characters, the camera skips the catch-up jump and scrolls at normal
            // speed until it is within 80 pixels.
            if (dist >= SCROLL_MAX_DISTANCE && !_SwitchingGaldelio)
                step = Math.Max(dist - SCROLL_MAX_DISTANCE, step);
            if (_SwitchingGaldelio && dist < SCROLL_MAX_DISTANCE)
                _SwitchingGaldelio = false;

            double multiplier = Math.Min(step / dist, 1);
            int lerpX = (int)Math.Round(distX * multiplier), lerpY = (int)Math.Round(distY * multiplier);

            // Rounding can make the step 0 on an axis that still has distance left, so that axis
            // is forced to move at least one pixel.
            if (lerpX == 0 && distX != 0)
                lerpX = Math.Sign(distX);
            if (lerpY == 0 && distY != 0)
                lerpY = Math.Sign(distY);

            ViewCenterX += lerpX;
            ViewCenterY += lerpY;

            // Each scroll step reveals any new minimap cells around the player.
            UpdateMinimap();
        }

        /// <summary>
        /// The view rectangles are derived from this centre, screen-sized and centred on it.
        /// </summary>
        public int ViewCenterX { get; private set; }
        public int ViewCenterY { get; private set; }

        public int ViewLeft => ViewCenterX - SCREEN_WIDTH / 2;
        public int ViewTop => ViewCenterY - SCREEN_HEIGHT / 2;
        public int ViewRight => ViewCenterX + SCREEN_WIDTH / 2;
        public int ViewBottom => ViewCenterY + SCREEN_HEIGHT / 2;
        public Rectangle ViewRect => new(ViewLeft, ViewTop, SCREEN_WIDTH, SCREEN_HEIGHT);

        // MINIMAP

        void UpdateMinimap()
        {
            // Reveals a 19×13 tile window centred on the player's tile (9 left and right, 6 up and
            // down). Only cells still 0, meaning undiscovered, are set. Cells already set are left
            // as they are.
            var updateArea = new Rectangle(PlayerGaldelio.X / 16 - 9, PlayerGaldelio.Y / 16 - 6, 19, 13);
            for (int tY = updateArea.Top; tY < updateArea.Bottom; tY++)
            {
                for (int tX = updateArea.Left; tX < updateArea.Right; tX++)
                {
                    if (GameData.Minimap[tX, tY] == 0)
                        SetMinimapTile(tX, tY);
                }
            }
        }

        /// <summary>
        /// The opposite test to UpdateMinimap: only cells already discovered are recoloured, so
        /// switch changes do not reveal unseen areas.
        /// </summary>
        public void UpdateMinimapTiles(IEnumerable<Point> positions)
        {
            foreach (var pos in positions)
            {
                if (GameData.Minimap[pos.X, pos.Y] != 0)
                    SetMinimapTile(pos.X, pos.Y);
            }
        }

        public void RefreshMinimap()
        {
            for (int tY = 0; tY < GameData.Minimap.Height; tY++)
            {
                for (int tX = 0; tX < GameData.Minimap.Width; tX++)
                {
                    if (GameData.Minimap[tX, tY] != 0)
                        SetMinimapTile(tX, tY);
                }
            }
        }

        /// <summary>
        /// Tile index 47 clears the cell back to 0 instead of giving it a colour. For animated
        /// tiles, the loop walks forward through the animation table while frames say ForwardOne,
        /// then applies the first jump-back offset, landing on the frame the cycle returns to.
        /// Every frame of the same animation therefore gets the same minimap colour. For example,
        /// tile t marked ForwardOne followed by t+1 marked BackOne ends at t.
        /// </summary>
        public void SetMinimapTile(int x, int y)
        {
            int tile = Map.GetTileIndexByTile(new(x, y));
            if (tile == 47)
            {
                GameData.Minimap[x, y] = 0;
                return;
            }

            TileAnimation animKind = TQTileProperties.TileAnimation[tile] == 0 ? 0 : TileAnimation.ForwardOne;
            while (animKind == TileAnimation.ForwardOne)
            {
                animKind = TQTileProperties.TileAnimation[tile];
                tile += animKind switch
                {
                    TileAnimation.ForwardOne => 1,
                    TileAnimation.BackOne => -1,
                    TileAnimation.BackThree => -3,
                    TileAnimation.BackSeven => -7,
                    TileAnimation.Back15 => -15,
                    TileAnimation.Back31 => -31,
                    _ => 0
                };
            }

            GameData.Minimap[x, y] = _MinimapTilesetBitmap[tile % 16, tile / 16];
        }

        // OBJECTS

        public GaldelioObject PlayerGaldelio => _PlayerGaldelio ?? throw new NullReferenceException();

        /// <summary>
        /// Objects created while updating are queued in NewObjects, updated in the same frame
        /// through __TransitionList, and then merged. SpawnAtBack objects go to the front, so they
        /// are drawn behind. The loop repeats until no update spawns more. Removals run last,
        /// backwards, so removing from the list does not skip entries.
        /// </summary>
        void HandleObjects()
        {
            HandleListOfObjects(GameObjects);

            while (NewObjects.Count > 0)
            {
                __TransitionList.AddRange(NewObjects);
                NewObjects.Clear();
                HandleListOfObjects(__TransitionList);

                for (int i = 0; i < __TransitionList.Count; i++)
                {
                    if (__TransitionList[i].SpawnAtBack)
                        GameObjects.Insert(0, __TransitionList[i]);
                    else
                        GameObjects.Add(__TransitionList[i]);
                }

                __TransitionList.Clear();
            }

            for (int i = GameObjects.Count - 1; i >= 0; i--)
            {
                BaseGameObject obj = GameObjects[i];
                if (obj.Remove || (obj.Suspended && obj.RemoveOnSuspend))
                    RemoveObject(obj);
            }
        }

        /// <summary>
        /// Uses the wider suspend distances, 480 and 272 pixels, while IsInsideResumeRect uses the
        /// narrower resume distances. Between the two, an object keeps its current state.
        /// </summary>
        public bool IsOutsideSuspendRect(BaseGameObject obj) => obj.X < ViewCenterX - SUSPEND_PIXEL_DISTANCE_HORIZONTAL || obj.X > ViewCenterX + SUSPEND_PIXEL_DISTANCE_HORIZONTAL
                                                             || obj.Y < ViewCenterY - SUSPEND_PIXEL_DISTANCE_VERTICAL || obj.Y > ViewCenterY + SUSPEND_PIXEL_DISTANCE_VERTICAL;

        public bool IsInsideResumeRect(BaseGameObject obj) => obj.X > ViewCenterX - RESUME_PIXEL_DISTANCE_HORIZONTAL && obj.X < ViewCenterX + RESUME_PIXEL_DISTANCE_HORIZONTAL
                                                           && obj.Y > ViewCenterY - RESUME_PIXEL_DISTANCE_VERTICAL && obj.Y < ViewCenterY + RESUME_PIXEL_DISTANCE_VERTICAL;

        /// <summary>
        /// Suspension is refreshed before updates, and suspended objects are not updated. A ghost
        /// is removed once the bottom of its sprite has risen above the view. Its message, if any,
        /// is shown and the player's input is unblocked.
        /// </summary>
        void HandleListOfObjects(List<BaseGameObject> objectList)
        {
            Map.UpdateObjectSuspensions(objectList);

            for (int i = objectList.Count - 1; i >= 0; i--)
            {
                BaseGameObject obj = objectList[i];
                if (!obj.Suspended)
                    obj.Update();

                if (obj is GhostObject ghost && ghost.Y < ViewTop)
                {
                    TQSpriteBank spriteBank = SpriteBanks.GetBank(ghost.SpriteBankName);

                    if (ghost.Y - spriteBank.HotspotY + spriteBank.Height < ViewTop)
                    {
                        ghost.Remove = true;

                        if (ghost.DisappearMessage != null)
                        {
                            NewScreen = new TQMessagePopup(this, ghost.DisappearMessage, 37, -1, -1);
                            PlayerGaldelio.BlockInput = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// positionsOnly stores just the player's current segment and tile. A full save also stores
        /// the frame count, writes the file outside tutorials, and shows the save icon in both
        /// cases.
        /// </summary>
        public void Save(bool positionsOnly = false)
        {
            if (PlayerGaldelio != null)
            {
                Point galdelioPoint = new(PlayerGaldelio.X / 16, PlayerGaldelio.Y / 16);
                GameData.GaldelioLocation.MapID = Map.GetMapIDByTile(galdelioPoint);
                GameData.GaldelioLocation.X = galdelioPoint.X % 16;
                GameData.GaldelioLocation.Y = galdelioPoint.Y % 16;
            }

            if (!positionsOnly)
            {
                GameData.GameFrameCount = FrameCount;
                if (!_TutorialMode)
                    GameData.SaveGame();

                SetIcon(DisplayIcon.Save);
            }
        }

        /// <summary>
        /// Runs every frame, even during fades and popups, so counters and the icon timer keep
        /// moving.
        /// </summary>
        void UpdateRenderDetails()
        {
            if (_FeatherCounterVisiblePeriod > 0)
            {
                _FeatherCounterVisiblePeriod--;

                if (_FeatherCounterY > FEATHER_COUNTER_TARGET_Y)
                    _FeatherCounterY -= 2;
            }

            if (_FeatherCounterVisiblePeriod == 0 && _FeatherCounterY < SCREEN_HEIGHT)
                _FeatherCounterY += 2;

            if (_IconTimer > 0 && !_IconFreeze)
            {
                _IconTimer--;

                // The timer starts at 100 (ICON_VISIBLE_DURATION), so the icon's sound plays on
                // the first frame it counts down.
                if (_IconTimer == 99)
                {
                    switch (_IconKind)
                    {
                        case DisplayIcon.Bestiary:
                            TQAudio.PlaySound("bestiar");
                            break;
                        case DisplayIcon.Save:
                            TQAudio.PlaySound("save");
                            break;
                    }
                }
            }

            if (_NukeEffectIteration > 0)
                _NukeEffectIteration--;
        }

        public void BeginNukeEffect()
        {
            // Sets the countdown for the alternating screen filter that DoRender applies on odd
            // frames.
            _NukeEffectIteration = 10;
        }

        void PrepareMeters()
        {
            // static part of meter
            MiscBitmap.DrawRegionTo(_MeterBlank, 0, 0, IDEAL_OFFSET_X, 0, 2, 9);
            // Despite the names, these constants are used here as pixel sizes: 80 gives ten
            // 8-pixel segments, and 24 is a source x coordinate in the misc bitmap. Every meter
            // copies the same blank frame before its own coloured segments are drawn at a 2-pixel
            // offset.
            for (int i = 0; i < SCROLL_MAX_DISTANCE; i += 4)
                MiscBitmap.DrawRegionTo(_MeterBlank, i + 2, 0, 26, 0, 4, 9);
            MiscBitmap.DrawRegionTo(_MeterBlank, 82, 0, 30, 0, 2, 9);

            _MeterDamaged.CloneFrom(_MeterBlank);
            _HealthMeter.CloneFrom(_MeterBlank);
            _BreathMeter.CloneFrom(_MeterBlank);
            _BossHealthMeter.CloneFrom(_MeterBlank);

            for (int i = 0; i < SCROLL_MAX_DISTANCE; i += 8)
            {
                MiscBitmap.DrawRegionTo(_MeterDamaged, i + 2, 2, IDEAL_OFFSET_X, 9, 8, 5);
                MiscBitmap.DrawRegionTo(_HealthMeter, i + 2, 2, 32, 0, 8, 5);
                MiscBitmap.DrawRegionTo(_BreathMeter, i + 2, 2, 32, 5, 8, 5);
                MiscBitmap.DrawRegionTo(_BossHealthMeter, i + 2, 2, 32, 10, 8, 5);
            }
        }

        /// <summary>
        /// A new icon replaces the current one only if its enum value is equal or higher, or once
        /// the current icon has finished. A lower-valued icon is dropped while a higher one is
        /// showing.
        /// </summary>
        void SetIcon(DisplayIcon iconType)
        {
            if (iconType >= _IconKind || _IconTimer <= 0)
            {
                _IconTimer = ICON_VISIBLE_DURATION;
                _IconKind = iconType;
            }
        }

        /// <summary>
        /// Background tiles, background objects, the foreground tile mask, then foreground objects,
        /// so objects can pass behind the foreground layer. During the first 20 game-over steps a
        /// colour shift cycles through six values; otherwise the nuke filter flickers on odd
        /// frames.
        /// </summary>
        protected override void DoRender()
        {
            int[,] wholeMap = Map.GetWholeMap(ViewRect);

            RenderMap(wholeMap, false);
            RenderObjects(false);
            RenderMap(wholeMap, true);
            RenderObjects(true);

            if (_GameOverEffectIteration > 0 && _GameOverEffectIteration < 20)
                Canvas.Filter(TQBmpFilter.MakeColorShiftFilter(_GameOverEffectIteration % 6 * 6));
            else if (_NukeEffectIteration > 0 && FrameCount % 2 == 1)
                Canvas.Filter(TQBmpFilter.NukeFilter);

            RenderHealthMeter();
            RenderFeatherCounter();

            RenderSaveIcon();

            if (_ShowMapIteration > 0)
                RenderMap();
        }

        Rectangle VisibleTiles
        {
            get
            {
                // Here the 16 is the tile size. Floor and Ceiling plus the extra 1 make partially
                // visible edge tiles get drawn.
                int xTileStart = (int)Math.Floor(ViewLeft / SCROLL_SPEED_STAGE_PIXELS), yTileStart = (int)Math.Floor(ViewTop / SCROLL_SPEED_STAGE_PIXELS);
                int xTileEnd = (int)Math.Ceiling(ViewRight / SCROLL_SPEED_STAGE_PIXELS), yTileEnd = (int)Math.Ceiling(ViewBottom / SCROLL_SPEED_STAGE_PIXELS);

                return new(xTileStart, yTileStart, xTileEnd - xTileStart + 1, yTileEnd - yTileStart + 1);
            }
        }

        void RenderMap(int[,] wholeMap, bool foreground)
        {
            var visible = VisibleTiles;

            // The draw origin is shifted by the view's offset within its tile, so tiles scroll
            // pixel by pixel.
            int xStart = 0 - ViewLeft % 16, yStart = 0 - ViewTop % 16;
            int x = xStart, y = yStart;

            for (int tileY = visible.Top; tileY < visible.Bottom; tileY++)
            {
                for (int tileX = visible.Left; tileX < visible.Right; tileX++)
                {
                    // Tiles outside the map array are skipped, but x still advances so the grid
                    // stays aligned.
                    if (tileX >= 0 && tileY >= 0 && tileX < wholeMap.GetLength(0) && tileY < wholeMap.GetLength(1))
                    {
                        if (foreground)
                            _TilesetMaskBitmap.DrawRegionTo(Canvas, x, y, wholeMap[tileX, tileY] % 16 * 16, wholeMap[tileX, tileY] / 16 * 16, 16, 16);
                        else
                            _TilesetBitmap.DrawRegionTo(Canvas, x, y, wholeMap[tileX, tileY] % 16 * 16, wholeMap[tileX, tileY] / 16 * 16, 16, 16);
                    }

                    x += 16;
                }

                x = xStart;
                y += 16;
            }
        }

        void RenderObjects(bool foreground)
        {
            Rectangle screen = new(ViewLeft, ViewTop, SCREEN_WIDTH, SCREEN_HEIGHT);

            // object
            for (int i = 0; i < GameObjects.Count; i++)
            {
                BaseGameObject gameObject = GameObjects[i];
                // Objects are drawn in list order, so earlier entries appear behind later ones.
                if (!gameObject.Visible || gameObject.Suspended || gameObject.InFrontOfForeground != foreground)
                    continue;

                var spriteBank = gameObject.SpriteBank;
                bool flipped = gameObject.Flipped && gameObject.CanDrawFlipped;
                Rectangle hotspot = flipped ? spriteBank.ImageRectFromHotspotFlipped : spriteBank.ImageRectFromHotspot;
                hotspot.Offset(gameObject.X, gameObject.Y);

                // Drawn before the on-screen test, so a laser still shows when its robot is off
                // screen.
                if (gameObject is LaserbotObject laserbot)
                    DrawLaser(laserbot.LaserRect, laserbot.IsFacingUp);

                if (!screen.Intersects(hotspot))
                    continue;

                TQSpriteFrame sprite = gameObject.SpriteFrame;
                _SpritesheetBitmap.DrawRegionTo(Canvas, hotspot.X - ViewLeft, hotspot.Y - ViewTop, sprite.SourceX, sprite.SourceY, spriteBank.Width, spriteBank.Height, flipped ? BitmapOrientation.FlipHorizontal : BitmapOrientation.Normal, gameObject.Filter);
            }
        }

        /// <summary>
        /// Fills the laser rectangle pixel by pixel with a bright or dim palette value. Vertical
        /// lasers are bright on their two outer columns, horizontal ones everywhere except their
        /// second row. Every third frame all pixels swap brightness.
        /// </summary>
        void DrawLaser(Rectangle laserRect, bool isVertRect)
        {
            bool blink = FrameCount % 3 == 0;

            for (int laserY = laserRect.Top - ViewTop; laserY < laserRect.Bottom - ViewTop; laserY++)
            {
                for (int laserX = laserRect.Left - ViewLeft; laserX < laserRect.Right - ViewLeft; laserX++)
                {
                    bool bright;

                    if (isVertRect)
                        bright = laserX == laserRect.Left - ViewLeft || laserX == laserRect.Right - ViewLeft - 1;
                    else
                        bright = laserY != laserRect.Top - ViewTop + 1;

                    bright ^= blink;

                    Canvas[laserX, laserY] = (byte)(bright ? 0x20 : 0x8);
                }
            }
        }

        /// <summary>
        /// Each point of health is 8 pixels, plus the 2-pixel left cap, so 3 of 5 health draws a
        /// 26-pixel health bar over a 42-pixel damaged bar. The breath meter appears only while the
        /// player is in water.
        /// </summary>
        void RenderHealthMeter()
        {
            int playerHealth = GameData.GaldelioHealth, playerMaxHealth = GameData.GaldelioMaxHealth;
            _MeterBlank.DrawTo(Canvas, HEALTH_METER_X, HEALTH_METER_Y);

            if (playerHealth < playerMaxHealth)
                _MeterDamaged.DrawRegionTo(Canvas, HEALTH_METER_X, HEALTH_METER_Y, 0, 0, playerMaxHealth * 8 + 2, 9);
            if (playerHealth > 0)
                _HealthMeter.DrawRegionTo(Canvas, HEALTH_METER_X, HEALTH_METER_Y, 0, 0, playerHealth * 8 + 2, 9);

            if (PlayerGaldelio.IsInWater)
            {
                _MeterBlank.DrawTo(Canvas, BREATH_METER_X, BREATH_METER_Y);
                _BreathMeter.DrawRegionTo(Canvas, BREATH_METER_X, BREATH_METER_Y, 0, 0, PlayerGaldelio.CurrentBreath * 8 + 2, 9);
            }

            if (Boss != null)
            {
                // Bosses with up to 10 health show one segment per point. Above that the meter is
                // scaled down. For example, MaxHealth 25 gives ceil(2.5) = 3 and a width of 25 / 3
                // = 8 segments. At 13 health, 12 of 25 missing is 3.84 segments, floored to 3,
                // leaving 5 shown.
                int meterWidth = Boss.MaxHealth <= 10 ? Boss.MaxHealth : Boss.MaxHealth / (int)Math.Ceiling(Boss.MaxHealth / 10d);
                int bossCurrentHealth = Boss.MaxHealth <= 10 ? Boss.Health : meterWidth - (int)Math.Floor((Boss.MaxHealth - Boss.Health) / (double)Boss.MaxHealth * meterWidth);

                _MeterBlank.DrawTo(Canvas, BOSS_METER_X, BOSS_METER_Y);
                _MeterDamaged.DrawRegionTo(Canvas, BOSS_METER_X, BOSS_METER_Y, 0, 0, meterWidth * 8 + 2, 9);
                _BossHealthMeter.DrawRegionTo(Canvas, BOSS_METER_X, BOSS_METER_Y, 0, 0, bossCurrentHealth * 8 + 2, 9);
            }
        }

        /// <summary>
        /// Always counts as collected, and shows the counter for 120 frames.
        /// </summary>
        bool CollectFeather()
        {
            GameData.Feathers++;
            _FeatherCounterVisiblePeriod = FEATHER_COUNTER_VISIBLE_DURATION;

            return true;
        }

        int FEATHER_COUNTER_TARGET_Y => SCREEN_HEIGHT - 8 - TQFont.CHARACTER_HEIGHT;

        void RenderFeatherCounter()
        {
            // Stays hidden only when the counter has finished and has slid fully below the screen.
            if (_FeatherCounterVisiblePeriod == 0 && _FeatherCounterY >= SCREEN_HEIGHT)
                return;

            string featherText = GameData.Feathers.ToString() + "/" + TQGameData.TOTAL_FEATHER_COUNT_STRING;
            int x = SCREEN_WIDTH - 8 - TQFont.GetTextWidth(featherText);
            MiscBitmap.DrawRegionTo(Canvas, x - 11, _FeatherCounterY, 0, 0, 8, 16);
            TQFont.DrawText(featherText, Canvas, new(x, _FeatherCounterY + 4), 32, 33);
        }

        void RenderSaveIcon()
        {
            // Blinks while the timer runs, visible 20 frames out of every 40, and hidden while a
            // room fade has frozen it.
            if (_IconTimer > 0 && _IconTimer % 40 < 20 && !_IconFreeze)
            {
                Rectangle saveIconRect = _IconKind switch
                {
                    DisplayIcon.Bestiary => new(0, 48, 32, 32),
                    DisplayIcon.Save => new(0, 16, 32, 32),
                    _ => throw new ArgumentException()
                };

                MiscBitmap.DrawRegionTo(Canvas, 8, SCREEN_HEIGHT - 40, saveIconRect.Left, saveIconRect.Top, saveIconRect.Width, saveIconRect.Height);
            }
        }

        /// <summary>
        /// Shows a 64×64-tile window of the minimap centred on the player, inside a frame with a
        /// 4-pixel border at y 26. The minimap option and facing pick the right or left screen
        /// side. Warp markers blink, visible 45 of every 90 frames. The 13×13 markers are offset by
        /// 6 to centre them on a tile and clipped to the window.
        /// </summary>
        void RenderMap()
        {
            Point galdelioTilePoint = new(PlayerGaldelio.X / 16, PlayerGaldelio.Y / 16);
            Rectangle mapCutRect = new(galdelioTilePoint.X - 64 / 2, galdelioTilePoint.Y - 64 / 2, 64, 64);
            int mapLeft = (TQGameOptions.MinimapLocation == MinimapOption.FlipAware && PlayerGaldelio.Flipped) || (TQGameOptions.MinimapLocation == MinimapOption.Front && !PlayerGaldelio.Flipped) || TQGameOptions.MinimapLocation == MinimapOption.Right
                        ? SCREEN_WIDTH - 4 - mapCutRect.Width - 8 : 4;

            DrawFrame(mapLeft, 26, mapCutRect.Width + 8, mapCutRect.Height + 8);

            GameData.Minimap.DrawRegionTo(Canvas, mapLeft + 4, 26 + 4, mapCutRect.X, mapCutRect.Y, mapCutRect.Width, mapCutRect.Height);

            if (FrameCount % 90 < 45)
            {
                foreach (var warpTarget in GameData.Warps)
                {
                    if (warpTarget == null)
                        continue;

                    Point point = Map.GetMapTilePositionByID(warpTarget.MapID) + new Point(warpTarget.X, warpTarget.Y);
                    MiscBitmap.DrawRegionToRestricted(Canvas, mapLeft + 4 - mapCutRect.X + point.X - 6, 26 + 4 - mapCutRect.Y + point.Y - 6, SCREEN_WIDTH / 4, 48, 13, 13, mapLeft + 4, 26 + 4, mapCutRect.Width, mapCutRect.Height);
                }
            }

            Point plrTilePos = new(PlayerGaldelio.X / 16, PlayerGaldelio.Y / 16);
            MiscBitmap.DrawRegionToRestricted(Canvas, mapLeft + 4 - mapCutRect.X + plrTilePos.X - 6, 26 + 4 - mapCutRect.Y + plrTilePos.Y - 6, 40, 0, 13, 13, mapLeft + 4, 26 + 4, mapCutRect.Width, mapCutRect.Height);
        }

        /// <summary>
        /// Steps the fade every third frame. At level 5 the pending screen replaces this one.
        /// </summary>
        void UpdateFadeOut()
        {
            if (FadeLevel == 5)
            {
                NewScreen = FadeToScreen;
                return;
            }

            if (FrameCount % 3 == 0)
                FadeLevel++;
        }

        /// <summary>
        /// Music stops on the first call. The counter then rises on odd frames until 20, when the
        /// player is swapped for a rising ghost. The next screen is chosen once the ghost's bottom
        /// passes above the view: the game-over screen, or the title screen in tutorials.
        /// </summary>
        void UpdateGameOverEffect()
        {
            if (_GameOverEffectIteration == 0)
                TQAudio.StopMusic();

            if (_GaldelioGhost != null)
            {
                _GaldelioGhost.Update();
                if (_GaldelioGhost.GetAnchorPointPosition(RepositionAnchor.Bottom).Y < ViewTop)
                    FadeToScreen = _TutorialMode ? new TQTitleScreen(_TutorialIndex - 1) : new TQGameOverScreen();
                return;
            }

            if (_GameOverEffectIteration == 20)
            {
                _GaldelioGhost = new GhostObject(this, PlayerGaldelio);
                TQAudio.PlaySound("ghost");
                GameObjects.Remove(PlayerGaldelio);
                GameObjects.Add(_GaldelioGhost);
            }
            else
                _GameOverEffectIteration += (int)(FrameCount % 2);
        }

        /// <summary>
        /// Must run before any SetMinimapTile call, which reads these per-tile colours.
        /// </summary>
        void PrepareMinimapTilesetBitmap()
        {
            for (int tY = 0; tY < _MinimapTilesetBitmap.Height; tY++)
            {
                for (int tX = 0; tX < _MinimapTilesetBitmap.Width; tX++)
                    _MinimapTilesetBitmap[tX, tY] = _TilesetBitmap.GetAreaColor(new(tX * 16, tY * 16, 16, 16));
            }
        }

        // TOUCH CONTROLS

        int LeftMarginPoint => Math.Max(-210, 45 - XMarginScaled);
        /// <summary>
        /// The action side is clamped at 1400, as the move side is clamped at -210.
        /// </summary>
        int RightMarginPoint => Math.Min(1400, 1145 + XMarginScaled);

        /// <summary>
        /// Scales the rectangle by the touch zoom and grows it toward the named corner, keeping the
        /// opposite corner fixed. For example, a 270-pixel square at zoom 1.5 becomes 405, and with
        /// TopRight its Y moves up by 135 while X stays.
        /// </summary>
        Rectangle Inflate(Rectangle srcRect, InflateCorner corner)
        {
            if (TQGameOptions.TouchZoom == 1)
                return srcRect;

            Rectangle retVal = srcRect;
            retVal.Width = (int)Math.Round(srcRect.Width * TQGameOptions.TouchZoom);
            retVal.Height = (int)Math.Round(srcRect.Height * TQGameOptions.TouchZoom);

            if (corner == InflateCorner.TopLeft || corner == InflateCorner.BottomLeft)
                retVal.X -= retVal.Width - srcRect.Width;
            if (corner == InflateCorner.TopLeft || corner == InflateCorner.TopRight)
                retVal.Y -= retVal.Height - srcRect.Height;

            return retVal;
        }

        /// <summary>
        /// A third of the movement pad's width is one button unit, 90 pixels at zoom 1. Every other
        /// touch rectangle is laid out in these units.
        /// </summary>
        int SingleUnitInflated => MoveBarRenderRect.Width / 3;

        Rectangle MoveBarRenderRect => Inflate(new(LeftMarginPoint, 405, 270, 270), InflateCorner.TopRight);
        /// <summary>
        /// The left and right zones are 7/6 of a unit wide and start a sixth of a unit further out,
        /// so they reach slightly past the pad. The run zones are half-unit strips at the two outer
        /// edges.
        /// </summary>
        Rectangle MoveBarLeftRect => new(MoveBarRenderRect.X - SingleUnitInflated / 6, MoveBarRenderRect.Y, SingleUnitInflated * 7 / 6, MoveBarRenderRect.Height);
        Rectangle MoveBarRightRect => new(MoveBarRenderRect.X + SingleUnitInflated * 2, MoveBarRenderRect.Y, SingleUnitInflated * 7 / 6, MoveBarRenderRect.Height);
        Rectangle MoveBarUpRect => new(MoveBarRenderRect.X, MoveBarRenderRect.Y, MoveBarRenderRect.Width, SingleUnitInflated);
        Rectangle MoveBarDownRect => new(MoveBarRenderRect.X, MoveBarRenderRect.Y + SingleUnitInflated * 2, MoveBarRenderRect.Width, SingleUnitInflated);
        Rectangle MoveBarRunRectA => new(MoveBarRenderRect.X - SingleUnitInflated / 6, MoveBarRenderRect.Y, SingleUnitInflated / 2, MoveBarRenderRect.Height);
        Rectangle MoveBarRunRectB => new(MoveBarRenderRect.X + SingleUnitInflated * 8 / 3, MoveBarRenderRect.Y, SingleUnitInflated / 2, MoveBarRenderRect.Height);
        Rectangle MoveBarCoreRect => new(MoveBarRenderRect.X + SingleUnitInflated, MoveBarRenderRect.Y + SingleUnitInflated, SingleUnitInflated, SingleUnitInflated);

        Rectangle ActionBarRenderRect => Inflate(new(RightMarginPoint, 405, 90, 270), InflateCorner.TopLeft);
        Rectangle ActionBarScreamRect => new(ActionBarRenderRect.X, ActionBarRenderRect.Y, SingleUnitInflated, SingleUnitInflated);
        Rectangle ActionBarJumpRect => new(ActionBarRenderRect.X, ActionBarRenderRect.Y + SingleUnitInflated, SingleUnitInflated, SingleUnitInflated);
        Rectangle ActionBarBiteRect => new(ActionBarRenderRect.X, ActionBarRenderRect.Y + SingleUnitInflated * 2, SingleUnitInflated, SingleUnitInflated);

        Rectangle InteractButtonRect => new(ActionBarRenderRect.X, ActionBarRenderRect.Y - SingleUnitInflated * 3 / 2, SingleUnitInflated, SingleUnitInflated);
        Rectangle PauseButtonRect => Inflate(new(LeftMarginPoint, 45, 90, 90), InflateCorner.BottomRight);
        Rectangle MapButtonRect => Inflate(new(RightMarginPoint, 45, 90, 90), InflateCorner.BottomLeft);

        /// <summary>
        /// This screen defines no extra touch keys and draws no custom touch overlay.
        /// </summary>
        public override GameKey[] GetCustomTouchKeys() => Array.Empty<GameKey>();
        public override void RenderCustomTouch(SpriteBatch spriteBatch) { }
    }
}
