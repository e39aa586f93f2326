/*
 * Runs an input-driven character as a per-frame state machine keyed on GaldelioMovementType, with
 * bite and scream counters layered on top of the current movement. DoUpdate either plays out a
 * fade, rides an elevator, or runs the normal pipeline of PrepareUpdate, HandleInput,
 * HandleMovement, HandleAttackUpdates, HandleMapCollisions and HandleWater, then always eases the
 * vertical view offset. Input handlers only set per-frame flags or call Transition and BeginJump;
 * the movement handlers read those flags, and the collision pass runs after movement so landings
 * and wall hits are judged at the new position. Transition is the single place that changes
 * _MovementType, resetting the per-action frame counter and the state each action needs.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace renbezo
{
    class GaldelioObject : BaseGameObject
    {

        #region the secret language of sprite suffixes
        /// <summary>
        /// Each action suffix is joined to GALDELIO_PREFIX to name a sprite bank, e.g. Run gives
        /// "GALDELIO_RUN"; bite and scream banks also take AERIAL_SUFFIX while in an airborne
        /// movement type.
        /// </summary>
        private const string GALDELIO_WALK = "WALK";
        private const string GALDELIO_RUN = "RUN";
        private const string GALDELIO_JUMP = "JUMP";
        private const string GALDELIO_GLIDE = "GLIDE";
        private const string GALDELIO_ATTACK = "BITE";
        private const string GALDELIO_STOMP = "STOMP";
        private const string GALDELIO_SCREAM = "SCREAM";
        private const string GALDELIO_GRAB = "GRAB";
        private const string GALDELIO_PERCH = "PERCH";
        private const string GALDELIO_INTERACT = "INTERACT";
        private const string GALDELIO_LOOK = "LOOK";
        private const string GALDELIO_TAKE_DAMAGE = "GLIDE";
        private const string AERIAL_SUFFIX = "_AERIAL";
        private const string GALDELIO_FADE = "FADE";
        private const string GALDELIO_PREFIX = "GALDELIO_";

        /// <summary>
        /// Both counters are negative while idle and count up from 0 while the action plays, so
        /// these checks are the only activity test needed.
        /// </summary>
        private bool IsScreaming { get { return _ScreamFrames >= 0; } }
        public bool IsBiting { get { return _BiteFrames >= 0; } }
        /// <summary>
        /// _ElevatorDX is the vertical step per frame while riding, so any non-zero value means the
        /// character is locked to an elevator.
        /// </summary>
        public bool IsInElevator { get { return _ElevatorDX != 0; } }
        /// <summary>
        /// Null means the fade ends by perching in place instead of warping.
        /// </summary>
        public GaldelioLocation FadeToLocation { get; private set; }
        public bool IsFading { get { return _MovementType == GaldelioMovementType.Fade; } }
        /// <summary>
        /// Vertical camera offset in pixels, driven by UpdateViewOffset and bounded by
        /// LOOK_VIEW_OFFSET while looking.
        /// </summary>
        public int VertViewOffset { get; private set; }

        /// <summary>
        /// Elevator rides, wall grabs and fades are exempt from clipping checks so the sprite can
        /// sit against or inside solid tiles.
        /// </summary>
        public override bool NoClipping => IsInElevator || _MovementType == GaldelioMovementType.Grab || _MovementType == GaldelioMovementType.Fade;

        /// <summary>
        /// Base damage is 2, and the StrongBite powerup adds 2 for a total of 4.
        /// </summary>
        public int BiteDamage
        {
            get
            {
                int damage = GALDELIO_BITE_DAMAGE;
                if (GameData.Powerups[PowerupType.StrongBite])
                {
                    damage += GALDELIO_BITE_DAMAGE_STRONG_BONUS;
                }
                return damage;
            }
        }

        /// <summary>
        /// Square hitbox centred on the action spot: with a radius of 5 the side is 2*5+1 = 11
        /// pixels, so the spot itself is the middle pixel.
        /// </summary>
        public Rectangle BiteRect
        {
            get
            {
                Point spot = GetAnchorPointPosition(RepositionAnchor.ActionSpot);
                return new Rectangle(spot.X - GALDELIO_BITE_SQUADIUS, spot.Y - GALDELIO_BITE_SQUADIUS, 2 * GALDELIO_BITE_SQUADIUS + 1, 2 * GALDELIO_BITE_SQUADIUS + 1);
            }
        }
        #endregion

        #region tuning
        private const int GALDELIO_WALK_PIXELS_PER_FRAME = 2;
        private const int GALDELIO_RUN_PIXELS_PER_FRAME = 3;

        /// <summary>
        /// Jump phase is a vertical progress value where round(phase/16) gives pixels per frame,
        /// negative meaning upward. A normal jump starts at -16-28 = -44 (about 3 px/frame up), a
        /// high jump at -52, and a fall at +16 (1 px/frame down).
        /// </summary>
        private const int GALDELIO_JUMP_PHASE_LENGTH = 16;
        private const int GALDELIO_JUMP_FAST_PROGRESS_START = GALDELIO_JUMP_PHASE_LENGTH * -1;
        private const int GALDELIO_JUMP_INITIAL_PROGRESS = GALDELIO_JUMP_FAST_PROGRESS_START - 28;
        private const int GALDELIO_HIGH_JUMP_INITIAL_PROGRESS = GALDELIO_JUMP_INITIAL_PROGRESS - 8;
        private const int GALDELIO_FALL_INITIAL_PROGRESS = GALDELIO_JUMP_PHASE_LENGTH;

        /// <summary>
        /// Stomp drops 7 px per frame; the 30-frame freeze is reused as the landing pause after a
        /// stomp and as the perch duration.
        /// </summary>
        private const int GALDELIO_STOMP_PIXELS_PER_FRAME = 7;
        private const int GALDELIO_STOMP_FREEZE_DURATION = 30;

        /// <summary>
        /// Number of consecutive frames with no direction held before a wall grab lets go.
        /// </summary>
        private const int GALDELIO_GRAB_RELEASE_DELAY = 6;
        
        /// <summary>
        /// Bite lasts 7 visible frames and its hitbox half-size is 5 px; damage rules are in
        /// BiteDamage.
        /// </summary>
        private const int GALDELIO_BITE_FRAMES = 7;
        private const int GALDELIO_BITE_SQUADIUS = 5;
        private const int GALDELIO_BITE_DAMAGE = 2;
        private const int GALDELIO_BITE_DAMAGE_STRONG_BONUS = 2;
        
        /// <summary>
        /// A scream runs 12 frames and emits a sound projectile on every third frame counted from
        /// 0.
        /// </summary>
        private const int GALDELIO_SCREAM_FRAMES = 12;
        private const int GALDELIO_SCREAM_INTERVAL = 3;

        /// <summary>
        /// Breath runs out after 10 intervals underwater; an interval is 75 frames with Swim and 15
        /// without. Damage of 10 or more also counts as an instant kill in HandleMapCollisions.
        /// </summary>
        public const int GALDELIO_BREATH_CAPACITY = 10;
        public const int GALDELIO_WATER_BREATH_FREQUENCY_CANNOT_SWIM = 15;
        public const int GALDELIO_WATER_BREATH_FREQUENCY = 75;

        /// <summary>
        /// Invulnerability starts at 120 frames on taking damage; the first 30 of those, once
        /// grounded, are the knockback phase.
        /// </summary>
        private const int GRACE_PERIOD_DURATION = 120;
        private const int KNOCKBACK_DURATION = 30;

        private const int SCREAM_WEAK_DAMAGE = 0;
        private const int SCREAM_STRONG_DAMAGE = 2;
        private const int STOMP_WAVE_DAMAGE = 2;

        /// <summary>
        /// Maximum vertical view shift in pixels while looking up or down.
        /// </summary>
        private const int LOOK_VIEW_OFFSET = 80;

        /// <summary>
        /// Length of a fade, also used as the step width for the invulnerability blink rates in
        /// Visible.
        /// </summary>
        private const int GALDELIO_FADE_DURATION = 30;

        /// <summary>
        /// Movement types whose bite and scream sprites use the aerial variant.
        /// </summary>
        private static readonly List<GaldelioMovementType> AerialAnimationTypes = new List<GaldelioMovementType>() { GaldelioMovementType.Jump, GaldelioMovementType.Glide, GaldelioMovementType.Stomp, GaldelioMovementType.TakeDamage };
        #endregion

        #region public fields
        /// <summary>
        /// When set, HandleInput does nothing, but movement, collisions and water still run with
        /// zero horizontal input.
        /// </summary>
        public bool BlockInput;

        /// <summary>
        /// Frames spent on the ground during a stomp; reset by Transition into Stomp and whenever
        /// the stomp is airborne again.
        /// </summary>
        public int _StompDelay;
        /// <summary>
        /// Consecutive no-direction frames during a grab; reset on entering Grab and whenever a
        /// direction is held.
        /// </summary>
        public int _ReleaseGrabDelay;
        /// <summary>
        /// Remaining breath, refilled to capacity on the first frame out of water.
        /// </summary>
        public int CurrentBreath = GALDELIO_BREATH_CAPACITY;
        /// <summary>
        /// Frames of damage immunity left; decremented once per frame in PrepareUpdate and also
        /// read as elapsed time during knockback.
        /// </summary>
        public int InvulnerabilityTime;

        #endregion

        #region private fields
        /// <summary>
        /// -1 when idle; HandleAttackUpdates sets the scream to -2 when it finishes, which reads as
        /// idle as well.
        /// </summary>
        private int _ScreamFrames = -1;
        private int _BiteFrames = -1;

        /// <summary>
        /// Frames since the last Transition, starting at 1 and incremented at the top of DoUpdate;
        /// drives animation indices and timed actions.
        /// </summary>
        private int _CurrentActionFrames;
        /// <summary>
        /// Set by HandleInteractMovement to -1 or +1 from the elevator tile and back to 0 when
        /// UpdateElevator reaches a stopping tile.
        /// </summary>
        private int _ElevatorDX;
        private GaldelioMovementType _MovementType;
        /// <summary>
        /// Current jump progress; see the jump phase constants for how it maps to vertical speed.
        /// </summary>
        private int _JumpPhase;
        /// <summary>
        /// Keeps running momentum through a jump: HandleJumpMovement moves 2 px per frame along DX
        /// without reading input while it holds.
        /// </summary>
        private bool _WasRunningBeforeJump;
        /// <summary>
        /// Jumps used since last grounded, compared against the DoubleJump limit in
        /// HandleInputExtraJump.
        /// </summary>
        private int _JumpCount;
        /// <summary>
        /// Once true, horizontal direction can no longer be changed mid-air unless swimming or
        /// flying.
        /// </summary>
        private bool _MovedDuringThisJump;
        /// <summary>
        /// Frames spent underwater in a row; zeroed on leaving water.
        /// </summary>
        private int _UnderwaterFrames;

        /// <summary>
        /// False until a knockback first touches ground; until then the invulnerability timer is
        /// held at full.
        /// </summary>
        private bool _KnockbackHasHitGround;

        /// <summary>
        /// Horizontal input for this frame: -1, 0 or 1, cleared in PrepareUpdate and set by
        /// HandleInputDirection.
        /// </summary>
        private int _UpdateMovementDir = 0;
        /// <summary>
        /// -1 while looking up and 1 while looking down; zeroed when leaving Look.
        /// </summary>
        private int _LookDir = 0;

        /// <summary>
        /// True only for the frame a drop-through jump starts, so MoveStepped ignores the platform
        /// just that once.
        /// </summary>
        private bool _FallThroughPlatform = false;
        /// <summary>
        /// Set each frame that Jump is held; it slows the early phase advance and gives a higher
        /// jump.
        /// </summary>
        private bool _IncreaseJumpPower = false;
        /// <summary>
        /// Blocks regrabbing a wall after jumping off it toward the same wall, until Jump is
        /// released.
        /// </summary>
        private bool _NoGrabUntilJumpReleased = false;
        /// <summary>
        /// Cycles 0..15 while gliding in an updraft to make the bobbing motion.
        /// </summary>
        private int _GlideUpdraftState = 0;

        #region local vars of subroutines
        /// <summary>
        /// Cleared and refilled each frame with the handlers allowed in the current movement type.
        /// </summary>
        private readonly List<Func<bool>> InputTests = new List<Func<bool>>();

        /// <summary>
        /// Scratch points used only inside CheckCollisionDamageOnEdge; their contents mean nothing
        /// between calls.
        /// </summary>
        private readonly Point[] __CheckPoints = new Point[3];
        #endregion

        #endregion

        /// <summary>
        /// The character starts in Perch, so HandlePerchMovement turns it into a walk after the
        /// perch duration unless ResetPerchDuration is called.
        /// </summary>
        public GaldelioObject(TQGameScreen gameScreen) : base(gameScreen, 0)
        {
            _MovementType = GaldelioMovementType.Perch;
        }

        #region essentials

        public override string SpriteBankName
        {
            get
            {
                string animation;
                // Bite takes priority over scream, and both override the movement animation; in an
                // airborne type the aerial bank is picked, e.g. biting during Jump gives
                // "GALDELIO_BITE_AERIAL".
                if (_BiteFrames >= 0)
                {
                    animation = SpriteBankPrefix + GALDELIO_ATTACK + (AerialAnimationTypes.Contains(_MovementType) ? AERIAL_SUFFIX : "");
                }
                else if (_ScreamFrames >= 0)
                {
                    animation = SpriteBankPrefix + GALDELIO_SCREAM + (AerialAnimationTypes.Contains(_MovementType) ? AERIAL_SUFFIX : "");
                }
                else
                {
                    animation = GetSpriteBankForAction(_MovementType);
                }
                return animation;
            }
        }

        private string SpriteBankPrefix { get { return GALDELIO_PREFIX; } }

        /// <summary>
        /// Unknown movement types fall back to the walk bank.
        /// </summary>
        private string GetSpriteBankForAction(GaldelioMovementType movement)
        {
            string prefix = SpriteBankPrefix;
            string action;
            switch (movement)
            {
                case GaldelioMovementType.Walk: action = GALDELIO_WALK; break;
                case GaldelioMovementType.Run: action = GALDELIO_RUN; break;
                case GaldelioMovementType.Jump: action = GALDELIO_JUMP; break;
                case GaldelioMovementType.Glide: action = GALDELIO_GLIDE; break;
                case GaldelioMovementType.Stomp: action = GALDELIO_STOMP; break;
                case GaldelioMovementType.Grab: action = GALDELIO_GRAB; break;
                case GaldelioMovementType.Perch: action = GALDELIO_PERCH; break;
                case GaldelioMovementType.Interact: action = GALDELIO_INTERACT; break;
                case GaldelioMovementType.TakeDamage: action = GALDELIO_TAKE_DAMAGE; break;
                case GaldelioMovementType.Look: action = GALDELIO_LOOK; break;
                case GaldelioMovementType.Fade: action = GALDELIO_FADE; break;
                default: action = GALDELIO_WALK; break;
            }
            return prefix + action;
        }
        public override int SpriteIndex
        {
            get
            {
                if (_BiteFrames >= 0)
                {
                    // Bite frames seen when drawn are 1..7 because HandleAttackUpdates bumps the
                    // counter in the frame it starts; clamping (frame-2) to 0..4 gives indices
                    // 0,0,1,2,3,4,4.
                    return Math.Clamp(_BiteFrames - 2, 0, 4);
                }
                else if (_ScreamFrames >= 0)
                {
                    return 0;
                }
                else if (_MovementType == GaldelioMovementType.Perch)
                {
                    // Picks frame 0 when standing on a perch tile directly below the feet, frame 1
                    // for perching anywhere else.
                    if (Map.GetTilePropertyByPixel(new Point(X, Y + 1)) == TileProperty.Perch)
                        return 0;
                    else
                        return 1;
                }
                else
                {
                    switch (_MovementType)
                    {
                        // Walk and run cycle through 16 indices; _CurrentActionFrames starts at 1,
                        // so the first frame shows index 0.
                        case GaldelioMovementType.Walk: return (_CurrentActionFrames - 1) % GALDELIO_JUMP_PHASE_LENGTH;
                        case GaldelioMovementType.Run: return (_CurrentActionFrames - 1) % GALDELIO_JUMP_PHASE_LENGTH;
                        // While rising (negative phase) the jump plays indices 0..3 once and holds
                        // 3; from the top of the arc on it shows index 4.
                        case GaldelioMovementType.Jump: return _JumpPhase < 0 ? Math.Min(_CurrentActionFrames - 1, 3) : 4;
                        case GaldelioMovementType.Glide: return (_CurrentActionFrames - 1) % 2;
                        case GaldelioMovementType.Stomp: return 0;
                        case GaldelioMovementType.Grab: return 0;
                        case GaldelioMovementType.Interact: return 0;
                        case GaldelioMovementType.TakeDamage: return 0;
                        // Looking up shows index 0 and looking down index 1.
                        case GaldelioMovementType.Look: return _LookDir < 0 ? 0 : 1;
                        case GaldelioMovementType.Fade: return _CurrentActionFrames % 2;
                        default: return 0;
                    }
                }
            }
        }
        public override bool Visible
        {
            get
            {
                if (_ElevatorDX != 0) return false;
                if (InvulnerabilityTime == 0) return true;
                // Blinking speeds up as invulnerability runs out: with 60 or more frames left it
                // shows 5 of every 10 frames, from 30 to 59 it shows 3 of 6, and below 30 every
                // other frame.
                if (InvulnerabilityTime < GALDELIO_FADE_DURATION) return FrameCount % 2 == 0;
                if (InvulnerabilityTime < 2 * GALDELIO_FADE_DURATION) return FrameCount % 6 < 3;
                return FrameCount % 10 < 5;
            }
        }
        /// <summary>
        /// Perching and interacting draw over the foreground layer; every other state draws behind
        /// it.
        /// </summary>
        public override bool InFrontOfForeground
        {
            get
            {
                switch (_MovementType)
                {
                    case GaldelioMovementType.Perch:
                    case GaldelioMovementType.Interact:
                        return true;
                    default:
                        return false;
                }
            }
        }
        #endregion

        #region word
        /// <summary>
        /// Does nothing when the new type equals the current one, including the turnAround flip and
        /// the frame-counter reset, so callers that need those on a repeat must do them themselves,
        /// as BeginJump does.
        /// </summary>
        public void Transition(GaldelioMovementType newAction, bool turnAround = false)
        {
            if (_MovementType != newAction)
            {
                switch (newAction)
                {
                    // Entering a glide counts as having used a jump and cancels a bite but lets a
                    // running scream finish.
                    case GaldelioMovementType.Glide:
                        if (_JumpCount < 1) _JumpCount = 1;
                        CancelAttack(true);
                        break;
                    case GaldelioMovementType.Stomp:
                        CancelAttack(false);
                        _StompDelay = 0;
                        break;
                    case GaldelioMovementType.Grab:
                        CancelAttack(false);
                        _ReleaseGrabDelay = 0;
                        break;
                    case GaldelioMovementType.Perch:
                        CancelAttack(false);
                        break;
                    // Starting a knockback grants full invulnerability and waits for ground before
                    // the knockback timer can run.
                    case GaldelioMovementType.TakeDamage:
                        CancelAttack(false);
                        InvulnerabilityTime = GRACE_PERIOD_DURATION;
                        _KnockbackHasHitGround = false;
                        break;
                }

                // Repositions only when exactly one side is Grab, using the new action's sprite
                // bank so the front edge stays in place across the sprite swap, and before the
                // flip is applied.
                if ((_MovementType == GaldelioMovementType.Grab) != (newAction == GaldelioMovementType.Grab))
                {
                    PositionByCollisionAnchor(RepositionAnchor.Front, GetSpriteBankForAction(newAction), turnAround);
                }

                if (_MovementType == GaldelioMovementType.Look)
                {
                    _LookDir = 0;
                }

                _MovementType = newAction;
                // The flip and frame reset happen only here, after the type has changed.
                Flipped ^= turnAround;
                _CurrentActionFrames = 1;
            }
        }

        /// <summary>
        /// Bite is always cleared; scream is cleared unless the caller asks to keep it.
        /// </summary>
        private void CancelAttack(bool noCancelScream)
        {
            if (!noCancelScream) _ScreamFrames = -1;
            _BiteFrames = -1;
        }

        /// <summary>
        /// Starts a jump or fall. A jump from Jump or Glide is an air jump and uses up a jump
        /// count; a jump from the ground or a wall is fresh and resets the count to 1;
        /// startFromFalling begins at fall speed.
        /// </summary>
        private void BeginJump(bool startFromFalling, bool changeDir = false)
        {
            // Running momentum survives only from Run, or from a fall that began while running
            // before any jump was used, e.g. walking off a ledge while running keeps 2 px/frame.
            _WasRunningBeforeJump = _MovementType == GaldelioMovementType.Run || (_MovementType == GaldelioMovementType.Jump && _WasRunningBeforeJump && _JumpCount == 0);

            // These are read before Transition, which changes _MovementType.
            bool wasRepeatJump = _MovementType == GaldelioMovementType.Jump || (_MovementType == GaldelioMovementType.Glide && !startFromFalling);
            bool wasGlideJump = _MovementType == GaldelioMovementType.Glide;
            Transition(GaldelioMovementType.Jump, changeDir);

            // A fall resets the jump count to 0 so a jump is still available briefly after leaving
            // ground, but a fall out of a glide keeps the count it had.
            if (startFromFalling)
            {
                _JumpPhase = GALDELIO_FALL_INITIAL_PROGRESS;
                _MovedDuringThisJump = true;
                if (!wasGlideJump) _JumpCount = 0;
            }
            else
            {
                if (wasRepeatJump)
                {
                    _JumpPhase = GALDELIO_JUMP_INITIAL_PROGRESS;
                    // Swimming underwater makes air jumps free, so they never run out.
                    if (!IsUnderwater || !GameData.Powerups[PowerupType.Swim]) _JumpCount++;
                    // Needed because Transition does nothing when already in Jump, so the
                    // animation would not restart.
                    _CurrentActionFrames = 1;
                    TQAudio.PlaySound("flap");
                }
                else
                {
                    // Fresh jumps may start higher with HighJump, and clear the moved flag so
                    // direction can still be chosen once in the air.
                    _JumpPhase = GameData.Powerups[PowerupType.HighJump] ? GALDELIO_HIGH_JUMP_INITIAL_PROGRESS : GALDELIO_JUMP_INITIAL_PROGRESS;
                    _JumpCount = 1;
                    _MovedDuringThisJump = false;
                    TQAudio.PlaySound("flap");
                }
            }
        }
        #endregion

        protected override void DoUpdate()
        {
            _CurrentActionFrames++;
            // A fade does nothing until 30 frames have passed, then either perches or warps to
            // FadeToLocation.
            if (_MovementType == GaldelioMovementType.Fade)
            {
                if (_CurrentActionFrames >= GALDELIO_FADE_DURATION)
                {
                    if (FadeToLocation == null)
                    {
                        Perch();
                    }
                    else
                    {
                        _Game.ApplyWarp(FadeToLocation);
                    }
                }
            }
            else if (_ElevatorDX != 0)
            {
                UpdateElevator();
            }
            else
            {
                // Order matters: input sets the per-frame flags that movement reads, attacks tick
                // after input so a new bite or scream advances in the same frame, and collisions
                // run after movement to react to the new position.
                PrepareUpdate();
                HandleInput();
                HandleMovement();
                HandleAttackUpdates();
                HandleMapCollisions();
                HandleWater();
            }
            UpdateViewOffset();
        }

        private void PrepareUpdate()
        {
            _UpdateMovementDir = 0;
            _FallThroughPlatform = false;
            _IncreaseJumpPower = false;
            // The regrab lock lifts on the first frame Jump is not held.
            if (_NoGrabUntilJumpReleased && !TQInput.IsButtonDown(GameKey.Jump))
            {
                _NoGrabUntilJumpReleased = false;
            }
            if (InvulnerabilityTime > 0)
            {
                InvulnerabilityTime--;
            }
        }

        #region input
        /// <summary>
        /// Handlers run in list order; the first one that returns false has acted and ends input
        /// processing for this frame, so earlier entries win, e.g. in Jump a Down+Bite press stomps
        /// before HandleInputBite can bite.
        /// </summary>
        private void HandleInput()
        {
            if (BlockInput) return;

            InputTests.Clear();
            switch (_MovementType)
            {
                case GaldelioMovementType.Walk:
                case GaldelioMovementType.Run:
                    InputTests.Add(HandleInputDirection);
                    InputTests.Add(HandleInputWalkRunTransition);
                    InputTests.Add(HandleInputJumpTransition);
                    InputTests.Add(HandleInputScream);
                    InputTests.Add(HandleInputBite);
                    InputTests.Add(HandleInputInteract);
                    InputTests.Add(HandleInputLook);
                    break;
                case GaldelioMovementType.Jump:
                    InputTests.Add(HandleInputDirection);
                    InputTests.Add(HandleInputJumpPower);
                    InputTests.Add(HandleInputExtraJump);
                    // Glide, stomp and wall grab are unavailable in water.
                    if (!IsInWater)
                    {
                        InputTests.Add(HandleInputGlideTransition);
                        InputTests.Add(HandleInputStompTransition);
                        InputTests.Add(HandleInputGrabTransition);
                    }
                    InputTests.Add(HandleInputScream);
                    InputTests.Add(HandleInputBite);
                    break;
                case GaldelioMovementType.Glide:
                    InputTests.Add(HandleInputGlideCancel);
                    InputTests.Add(HandleInputExtraJump);
                    InputTests.Add(HandleInputScream);
                    break;
                case GaldelioMovementType.Grab:
                    InputTests.Add(HandleInputDirection);
                    InputTests.Add(HandleInputEndGrab);
                    break;
                case GaldelioMovementType.Look:
                    InputTests.Add(HandleInputJumpTransition);
                    InputTests.Add(HandleInputScream);
                    InputTests.Add(HandleInputBite);
                    InputTests.Add(HandleInputInteract);
                    InputTests.Add(HandleInputEndLook);
                    break;
                case GaldelioMovementType.Fade:
                    break;
                default:
                    break;
            }
            foreach (Func<bool> test in InputTests)
            {
                if (!test())
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Right is checked after Left, so holding both moves right.
        /// </summary>
        private bool HandleInputDirection()
        {
            if (TQInput.IsButtonDown(GameKey.Left))
            {
                _UpdateMovementDir = -1;
            }
            if (TQInput.IsButtonDown(GameKey.Right))
            {
                _UpdateMovementDir = 1;
            }
            return true;
        }

        private bool HandleInputWalkRunTransition()
        {
            // Running needs a direction held, the Run powerup and no water; otherwise this falls
            // back to Walk every frame, which does nothing if already walking.
            if (TQInput.IsButtonDown(GameKey.Run) && _UpdateMovementDir != 0 && GameData.Powerups[PowerupType.Run] && !IsInWater)
            {
                Transition(GaldelioMovementType.Run);
            }
            else
            {
                Transition(GaldelioMovementType.Walk);
            }
            return true;
        }

        private bool HandleInputJumpTransition()
        {
            // Down+Jump drops through a platform only when standing on one; on other ground it
            // does nothing and the remaining handlers still run.
            if (TQInput.State[GameKey.Jump] == GameKeyState.Press)
            {
                if (!TQInput.IsButtonDown(GameKey.Down))
                {
                    BeginJump(false);
                    return false;
                }
                else if (CheckStandingOnPlatform())
                {
                    BeginJump(true);
                    _FallThroughPlatform = true;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only a held Jump counts, so the first press frame does not add power.
        /// </summary>
        private bool HandleInputJumpPower()
        {
            if (TQInput.State[GameKey.Jump] == GameKeyState.Hold)
            {
                _IncreaseJumpPower = true;
            }
            return true;
        }

        private bool HandleInputExtraJump()
        {
            if (TQInput.State[GameKey.Jump] == GameKeyState.Press)
            {
                // An air jump is allowed while swimming with Swim, while fewer than 1 (or 2 with
                // DoubleJump) jumps are used, or at any time with Fly.
                if ((IsInWater && GameData.Powerups[PowerupType.Swim]) || _JumpCount < (GameData.Powerups[PowerupType.DoubleJump] ? 2 : 1) || GameData.Powerups[PowerupType.Fly])
                {
                    BeginJump(false);
                    return false;
                }
            }
            return true;
        }

        private bool HandleInputGlideTransition()
        {
            // Gliding is allowed only once the jump has slowed past the fast rising part, i.e.
            // phase above -16.
            if (TQInput.State[GameKey.Up] == GameKeyState.Press && _JumpPhase > GALDELIO_JUMP_FAST_PROGRESS_START && GameData.Powerups[PowerupType.Glide])
            {
                Transition(GaldelioMovementType.Glide);
                return false;
            }
            return true;
        }

        private bool HandleInputStompTransition()
        {
            if (TQInput.State[GameKey.Bite] == GameKeyState.Press && TQInput.IsButtonDown(GameKey.Down) && GameData.Powerups[PowerupType.Stomp])
            {
                Transition(GaldelioMovementType.Stomp);
                return false;
            }
            return true;
        }

        private bool CheckCanWallGrab()
        {
            int frontOffset = Flipped ? -SpriteBank.SideCheckAheadDistance : SpriteBank.SideCheckAheadDistance;
            // Samples a 6-pixel vertical line at the side check distance in front; the grab is
            // allowed only if no point on it is non-solid or a platform.
            return !Map.CheckForTilePropertyAlongLineByPixel(new Point(X + frontOffset, Y - 5), new Point(X + frontOffset, Y), NonSolidTileTypes.Concat(MapManager.TILEPROPS_PLATFORM).ToArray(), LineCheckKind.MatchAny);
        }

        private bool HandleInputGrabTransition()
        {
            // Requires pushing toward the facing direction against a solid wall, with the regrab
            // lock clear and the WallGrab powerup.
            if (!_NoGrabUntilJumpReleased && _UpdateMovementDir == DX && CheckCanWallGrab() && GameData.Powerups[PowerupType.WallGrab])
            {
                Transition(GaldelioMovementType.Grab);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pressing Down drops out of a glide into a fall.
        /// </summary>
        private bool HandleInputGlideCancel()
        {
            if (TQInput.State[GameKey.Down] == GameKeyState.Press)
            {
                BeginJump(true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Letting go of every direction for 6 frames in a row releases the grab as a fall; holding
        /// any direction keeps the grab and resets that count.
        /// </summary>
        private bool HandleInputEndGrab()
        {
            if (!TQInput.IsButtonDown(GameKey.Left) && !TQInput.IsButtonDown(GameKey.Right) && !TQInput.IsButtonDown(GameKey.Down) && !TQInput.IsButtonDown(GameKey.Up))
            {
                _ReleaseGrabDelay++;
                if (_ReleaseGrabDelay == GALDELIO_GRAB_RELEASE_DELAY)
                {
                    BeginJump(true);
                    return false;
                }
            }
            else
            {
                if (TQInput.State[GameKey.Jump] == GameKeyState.Press)
                {
                    bool changeDir = false;
                    if (_UpdateMovementDir != 0)
                    {
                        // Jumping while pushing into the wall sets the regrab lock so the jump is
                        // not caught by the same wall at once; pushing away turns the character
                        // around.
                        if (_UpdateMovementDir == DX)
                            _NoGrabUntilJumpReleased = true;
                        else
                            changeDir = true;
                    }
                    
                    // Down+Jump lets go as a fall, otherwise it is a fresh jump since Grab is not
                    // a repeat state in BeginJump.
                    if (TQInput.IsButtonDown(GameKey.Down))
                    {
                        BeginJump(true, changeDir);
                    }
                    else
                    {
                        BeginJump(false, changeDir);
                    }
                    
                    return false;
                }
                _ReleaseGrabDelay = 0;
            }
            return true;
        }

        private string GetScreamSound()
        {
            return GameData.Powerups[PowerupType.SuperScream] ? "screm2" : "screm1";
        }

        /// <summary>
        /// Only one of scream and bite can run at a time; pressing starts the counter at 0 and
        /// HandleAttackUpdates emits the projectiles.
        /// </summary>
        private bool HandleInputScream()
        {
            if (!IsScreaming && !IsBiting && TQInput.State[GameKey.Scream] == GameKeyState.Press)
            {
                GameData.HaveScreamed = true;
                TQAudio.PlaySound(GetScreamSound());
                _ScreamFrames = 0;
                return false;
            }
            return true;
        }

        private bool HandleInputBite()
        {
            if (!IsScreaming && !IsBiting && TQInput.State[GameKey.Bite] == GameKeyState.Press)
            {
                TQAudio.PlaySound("bite");
                _BiteFrames = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Interact on a perch tile under the feet saves and perches; Up or Interact on a switch or
        /// elevator tile at the feet starts an interaction.
        /// </summary>
        private bool HandleInputInteract()
        {
            bool wasInteract = TQInput.State[GameKey.Interact] == GameKeyState.Press;
            if (TQInput.State[GameKey.Up] == GameKeyState.Press || wasInteract)
            {
                if (wasInteract)
                {
                    TileProperty prop = Map.GetTilePropertyByPixel(new Point(X, Y + 1));
                    if (prop == TileProperty.Perch)
                    {
                        _Game.Save(false);
                        Transition(GaldelioMovementType.Perch);
                        return false;
                    }
                }
                switch (Map.GetTilePropertyByPixel(new Point(X, Y)))
                {
                    case TileProperty.Switch:
                        // Snaps X to the centre of its 16-px tile, e.g. X=37 becomes 32+8 = 40, so
                        // the later tile lookups in HandleInteractMovement hit the same tile.
                        X = X / 16 * 16 + 8;
                        Transition(GaldelioMovementType.Interact);
                        return false;
                    case TileProperty.Elevator:
                        X = X / 16 * 16 + 8;
                        Transition(GaldelioMovementType.Interact);
                        return false;
                    default:
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens a message popup with the text stored under the given key by handing it to the game
        /// screen as its next screen.
        /// </summary>
        private void HandleDialogue(string textBaseName)
        {
            _Game.NewScreen= new TQMessagePopup(_Game, Texts[textBaseName], TQGameScreen.DIALOGUE_COLOR);
        }

        /// <summary>
        /// Look starts only when standing still; it comes after HandleInputInteract, so an Up press
        /// on a switch interacts instead of looking.
        /// </summary>
        private bool HandleInputLook()
        {
            if (_UpdateMovementDir == 0)
            {
                if (TQInput.IsButtonDown(GameKey.Up))
                {
                    _LookDir = -1;
                    Transition(GaldelioMovementType.Look);
                    return false;
                }
                else if (TQInput.IsButtonDown(GameKey.Down))
                {
                    _LookDir = 1;
                    Transition(GaldelioMovementType.Look);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Releasing the held look direction returns to Walk; this list never reads horizontal
        /// input, so the character stays put while looking.
        /// </summary>
        private bool HandleInputEndLook()
        {
            if (_LookDir < 0 && !TQInput.IsButtonDown(GameKey.Up))
            {
                Transition(GaldelioMovementType.Walk);
            }
            if (_LookDir > 0 && !TQInput.IsButtonDown(GameKey.Down))
            {
                Transition(GaldelioMovementType.Walk);
            }
            return true;
        }
        #endregion


        private void HandleMovement()
        {
            switch (_MovementType)
            {
                case GaldelioMovementType.Walk:
                case GaldelioMovementType.Run:
                    HandleWalkOrRunMovement();
                    break;
                case GaldelioMovementType.Jump:
                    HandleJumpMovement();
                    break;
                case GaldelioMovementType.Glide:
                    HandleGlideMovement();
                    break;
                case GaldelioMovementType.Stomp:
                    HandleStompMovement();
                    break;
                case GaldelioMovementType.Grab:
                    break;
                case GaldelioMovementType.Perch:
                    HandlePerchMovement();
                    break;
                case GaldelioMovementType.Interact:
                    HandleInteractMovement();
                    break;
                case GaldelioMovementType.TakeDamage:
                    HandleTakeDamageMovement();
                    break;
                case GaldelioMovementType.Look:
                    break;
                case GaldelioMovementType.Fade:
                    break;
                default:
                    // Any movement type not listed throws.
                    throw new IndexOutOfRangeException();
            }
        }
        private void HandleWalkOrRunMovement()
        {
            // With no input the character stands and the walk cycle restarts at index 0.
            if (_UpdateMovementDir == 0)
            {
                _CurrentActionFrames = 1;
                return;
            }
            // Facing is set from input first, then the step of 2 (walk) or 3 (run) is signed by
            // DX.
            Flipped = _UpdateMovementDir < 0;
            int dist = _MovementType == GaldelioMovementType.Run ? GALDELIO_RUN_PIXELS_PER_FRAME : GALDELIO_WALK_PIXELS_PER_FRAME;
            dist *= DX;
            MoveStepped(dist, 0);
        }

        private void HandleJumpMovement()
        {
            int dist;
            // Mid-air steering at 1 px/frame applies when the jump has not yet moved and was not a
            // running jump, while swimming, or with Fly after a second jump; steering sets DX and
            // drops running momentum.
            if ((!(_MovedDuringThisJump || _WasRunningBeforeJump) || (IsInWater && GameData.Powerups[PowerupType.Swim]) || (GameData.Powerups[PowerupType.Fly] && _JumpCount > 1)) && _UpdateMovementDir != 0) 
            {
                DX = _UpdateMovementDir;
                dist = 1;
                _WasRunningBeforeJump = false;
            }
            else if (_WasRunningBeforeJump)
            {
                // A running jump carries on at 2 px/frame along DX regardless of input.
                dist = 2;
            }
            else if (_UpdateMovementDir == DX)
            {
                dist = 1;
            }
            else
            {
                dist = 0;
            }

            // Any horizontal step marks the jump as moved, which locks the direction for the rest
            // of it.
            dist *= DX;
            if (dist != 0)
            {
                _MovedDuringThisJump = true;
            }

            // Vertical speed from phase, e.g. -44/16 = -2.75 rounds to -3 (up 3 px); Math.Round
            // rounds halves to even, so -40/16 = -2.5 gives -2.
            int pixelsPerFrame = (int)Math.Round((double)_JumpPhase / GALDELIO_JUMP_PHASE_LENGTH);
            // In water speeds above 1 move one step toward zero and are capped at 2 each way, e.g.
            // -3 becomes -2 and 5 becomes 4 then 2; out of water the range is -3 up to 5 down.
            if (IsInWater)
            {
                if (pixelsPerFrame < -1)
                {
                    pixelsPerFrame++;
                }
                else if (pixelsPerFrame > 1)
                {
                    pixelsPerFrame--;
                }
                pixelsPerFrame = Math.Clamp(pixelsPerFrame, -2, 2);
            }
            else
            {
                pixelsPerFrame = Math.Clamp(pixelsPerFrame, -3, 5);
            }

            // An updraft pushes the phase up to -48 at most, which is an upward speed of 3
            // px/frame.
            int maxJumpPhase = 3 * GALDELIO_JUMP_FAST_PROGRESS_START;

            // In an updraft a falling or slow jump snaps back by 16 toward -16, and a fast rise is
            // pushed 2 further up, capped at -48.
            if (IsInUpdraft)
            {
                if (_JumpPhase > GALDELIO_JUMP_FAST_PROGRESS_START)
                {
                    _JumpPhase = Math.Max(GALDELIO_JUMP_FAST_PROGRESS_START, _JumpPhase - GALDELIO_JUMP_PHASE_LENGTH);
                }
                else
                {
                    _JumpPhase = Math.Max(maxJumpPhase, _JumpPhase - 2);
                }
            }
            else
            {
                // Normal phase advance is 1, plus 1 once past -16, plus 2 while still below -16 if
                // Jump is not held, plus 1 at the apex; e.g. from -44 holding Jump takes 28 frames
                // to reach -16, releasing takes about 10.
                _JumpPhase++;

                if (_JumpPhase >= GALDELIO_JUMP_FAST_PROGRESS_START) _JumpPhase++;
                if (!_IncreaseJumpPower && _JumpPhase < GALDELIO_JUMP_FAST_PROGRESS_START) _JumpPhase += 2;
                if (pixelsPerFrame == 0) _JumpPhase++;

                // Falling long enough without jumping uses up the ground jump: a fall starting at
                // 16 reaches 32 after 8 frames at +2 each.
                if (_JumpPhase >= 2 * GALDELIO_JUMP_PHASE_LENGTH && _JumpCount < 1) _JumpCount = 1;
            }

            // Keeps the phase between -63 and 95, so fall speed rounds to 6 and is then capped by
            // the clamp above.
            _JumpPhase = Math.Clamp(_JumpPhase, 4 * GALDELIO_JUMP_FAST_PROGRESS_START + 1, 6 * GALDELIO_JUMP_PHASE_LENGTH - 1);
            MoveStepped(dist, pixelsPerFrame, _FallThroughPlatform);
        }
        private void HandleGlideMovement()
        {
            if (IsInUpdraft)
            {
                int updraftPixelsPerFrame;
                // Updraft bobbing over a 16-frame cycle: 4 frames down 1 px, 4 level, 4 up 1 px, 4
                // level, while moving 2 px forward each frame.
                switch (_GlideUpdraftState / 4)
                {
                    case 0: updraftPixelsPerFrame = 1; break;
                    case 2: updraftPixelsPerFrame = -1; break;
                    default: updraftPixelsPerFrame = 0; break;
                }
                _GlideUpdraftState = (_GlideUpdraftState + 1) % GALDELIO_JUMP_PHASE_LENGTH;

                MoveStepped(2 * DX, updraftPixelsPerFrame);
            }
            else
            {
                // Out of an updraft the glide descends 1 px per 2 px forward; touching water ends
                // it as a fall.
                _GlideUpdraftState = 0;
                if (IsInWater)
                {
                    BeginJump(true);
                }
                else
                {
                    MoveStepped(2 * DX, 1);
                }
            }
        }

        /// <summary>
        /// A stomp falls straight down at 7 px/frame; in water it becomes an ordinary fall.
        /// </summary>
        private void HandleStompMovement()
        {
            if (IsInWater)
            {
                BeginJump(true);
            }
            else
            {
                MoveStepped(0, GALDELIO_STOMP_PIXELS_PER_FRAME);
            }
        }

        /// <summary>
        /// After 30 frames a perch ends in a walk; ResetPerchDuration restarts this count.
        /// </summary>
        private void HandlePerchMovement()
        {
            if (_CurrentActionFrames == GALDELIO_STOMP_FREEZE_DURATION)
            {
                Unperch();
            }
        }

        private void HandleInteractMovement()
        {
            // The interaction acts on frame 20 and ends on frame 40.
            if (_CurrentActionFrames == GALDELIO_JUMP_PHASE_LENGTH + 4)
            {
                switch (Map.GetTilePropertyByPixel(new Point(X, Y)))
                {
                    case TileProperty.Switch:
                        _Game.FlipSwitchAtPixel(X, Y);
                        break;
                    case TileProperty.Elevator:
                        // Elevator direction comes from the tile index: index/16 even rides up
                        // (-1), odd rides down (+1), e.g. 35/16 = 2 gives -1. Once set, DoUpdate
                        // calls UpdateElevator instead, so the frame-40 walk transition is not
                        // reached for elevators.
                        _ElevatorDX = Map.GetTileIndexByPixel(new Point(X, Y)) / 16 % 2 == 0 ? -1 : 1;
                        break;
                }
            }
            else if (_CurrentActionFrames == GALDELIO_JUMP_PHASE_LENGTH + 24)
            {
                Transition(GaldelioMovementType.Walk);
            }
        }

        private void HandleAttackUpdates()
        {
            // Bite counter goes 0..7 and then back to -1.
            if (_BiteFrames >= 0)
            {
                if (_BiteFrames == GALDELIO_BITE_FRAMES)
                {
                    _BiteFrames = -1;
                }
                else
                {
                    _BiteFrames++;
                }
            }
            if (_ScreamFrames >= 0)
            {
                // At frame 12 the scream ends; projectiles spawn on frames 0, 3, 6 and 9, four in
                // all, from the action spot in the facing direction.
                if (_ScreamFrames == GALDELIO_SCREAM_FRAMES)
                {
                    _ScreamFrames = -2;
                }
                else
                {
                    if (_ScreamFrames % GALDELIO_SCREAM_INTERVAL == 0)
                    {
                        var proj = new ProjectileObject(_Game, GameData.Powerups[PowerupType.SuperScream] ? ProjectileType.StrongSound : ProjectileType.WeakSound, GameData.Powerups[PowerupType.SuperScream] ? SCREAM_STRONG_DAMAGE : SCREAM_WEAK_DAMAGE, ProjectileOrigin.Galdelio, ActionSpotX, ActionSpotY, DX);
                        _Game.NewObjects.Add(proj);
                    }

                    _ScreamFrames++;
                }
            }
        }

        /// <summary>
        /// Knockback moves 1 px backward and 3 px down each frame; input is ignored because
        /// HandleInput registers no tests for TakeDamage.
        /// </summary>
        private void HandleTakeDamageMovement()
        {
            MoveStepped(-DX, 3);
            if (!_KnockbackHasHitGround)
            {
                // Until ground is first touched the timer is put back to 120 after PrepareUpdate
                // lowered it, so the knockback clock starts on landing.
                if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom))
                {
                    _KnockbackHasHitGround = true;
                }
                else
                {
                    InvulnerabilityTime = GRACE_PERIOD_DURATION;
                }
            }
            else
            {
                // When 30 frames have elapsed since landing and the character is grounded, the
                // knockback ends.
                if (GRACE_PERIOD_DURATION - InvulnerabilityTime == KNOCKBACK_DURATION && CheckSolidAlongEdge(SolidityCheckEdge.Bottom))
                {
                    Transition(GaldelioMovementType.Walk);
                }
                else if (GRACE_PERIOD_DURATION - InvulnerabilityTime > KNOCKBACK_DURATION)
                {
                    // If the 30-frame check was missed, the timer goes back to 91 (29 elapsed) so
                    // the next frame, after PrepareUpdate lowers it to 90, checks again; this
                    // retries every other frame.
                    InvulnerabilityTime = GRACE_PERIOD_DURATION - KNOCKBACK_DURATION + 1;
                }
            }
        }

        private void HandleMapCollisions()
        {
            int damage = CheckCollisionDamage(out SolidityCheckEdge damageEdge);
            // Damage of 10 or more kills and applies even while invulnerable; smaller damage,
            // including 0, applies only when the timer is 0.
            bool instantKill = damage >= GALDELIO_BREATH_CAPACITY;
            if (((damage >= 0 && InvulnerabilityTime == 0) || instantKill))
            {
                // Damage from behind turns the character to face the source.
                if (damageEdge == SolidityCheckEdge.Back) Flipped = !Flipped;
                _Game.ChangeActiveGaldelioHealth(-damage, instantKill);
            }
            else
            {
                switch (_MovementType)
                {
                    case GaldelioMovementType.Walk:
                    case GaldelioMovementType.Run:
                        // Losing ground while walking, running or looking starts a fall.
                        if (!CheckSolidAlongEdge(SolidityCheckEdge.Bottom)) BeginJump(true);
                        break;
                    case GaldelioMovementType.Jump:
                        // Hitting a ceiling while rising sets the phase to 0, the apex, so the
                        // jump starts to fall.
                        if (CheckSolidAlongEdge(SolidityCheckEdge.Top))
                        {
                            if (_JumpPhase < 0) _JumpPhase = 0;
                        }

                        // Landing only counts while falling, and keeps running if the jump had
                        // running momentum.
                        if (_JumpPhase > 0)
                        {
                            if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom)) Transition(_WasRunningBeforeJump ? GaldelioMovementType.Run : GaldelioMovementType.Walk);
                        }
                        // A running jump that hits a wall loses its momentum so it stops pushing
                        // forward at 2 px/frame.
                        if (_WasRunningBeforeJump && CheckSolidAlongEdge(SolidityCheckEdge.Front))
                        {
                            _WasRunningBeforeJump = false;
                        }

                        break;
                    // A glide lands into a walk, or falls on hitting a wall in front.
                    case GaldelioMovementType.Glide:
                        if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom))
                        {
                            Transition(GaldelioMovementType.Walk);
                        }
                        else if (CheckSolidAlongEdge(SolidityCheckEdge.Front))
                        {
                            BeginJump(true);
                        }
                        break;
                    case GaldelioMovementType.Stomp:
                        if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom))
                        {
                            // The first grounded frame of a stomp emits two shock waves, one each
                            // way; after 30 grounded frames the stomp ends in a walk.
                            if (_StompDelay == 0)
                            {
                                var wave1 = new ProjectileObject(_Game, ProjectileType.Stomp, STOMP_WAVE_DAMAGE, ProjectileOrigin.Galdelio, X - 2, Y, -1);
                                var wave2 = new ProjectileObject(_Game, ProjectileType.Stomp, STOMP_WAVE_DAMAGE, ProjectileOrigin.Galdelio, X - 2, Y, 1);
                                _Game.NewObjects.Add(wave1);
                                _Game.NewObjects.Add(wave2);
                            }
                            _StompDelay++;
                            if (_StompDelay >= GALDELIO_STOMP_FREEZE_DURATION)
                            {
                                Transition(GaldelioMovementType.Walk);
                            }
                        }
                        else
                        {
                            if (_StompDelay > 0)
                                _StompDelay = 0;
                        }
                        break;
                    case GaldelioMovementType.Look:
                        if (!CheckSolidAlongEdge(SolidityCheckEdge.Bottom)) BeginJump(true);
                        break;
                    default:
                        break;
                }
            }   
        }

        /// <summary>
        /// Damage is -1 when nothing hurts; edges are checked front, back, bottom, top, and only a
        /// strictly higher value replaces the current one, so ties keep the earlier edge.
        /// </summary>
        private int CheckCollisionDamage(out SolidityCheckEdge edge)
        {
            edge = SolidityCheckEdge.Top;
            int damage = -1;
            ApplyCollisionDamageTest(SolidityCheckEdge.Front, ref damage, ref edge);
            ApplyCollisionDamageTest(SolidityCheckEdge.Back, ref damage, ref edge);
            ApplyCollisionDamageTest(SolidityCheckEdge.Bottom, ref damage, ref edge);
            ApplyCollisionDamageTest(SolidityCheckEdge.Top, ref damage, ref edge);
            return damage;
        }

        private void ApplyCollisionDamageTest(SolidityCheckEdge edge, ref int currentTopDamage, ref SolidityCheckEdge currentDamageSide)
        {
            int dmg = CheckCollisionDamageOnEdge(edge);
            if (dmg > currentTopDamage)
            {
                currentTopDamage = dmg;
                currentDamageSide = edge;
            }
        }
        /// <summary>
        /// Returns the damage of the first damaging tile found near the given edge, or -1. Front
        /// and Back are turned into Left and Right by facing.
        /// </summary>
        private int CheckCollisionDamageOnEdge(SolidityCheckEdge edge)
        {
            switch (edge)
            {
                case SolidityCheckEdge.Front:
                    edge = Flipped ? SolidityCheckEdge.Left: SolidityCheckEdge.Right;
                    break;
                case SolidityCheckEdge.Back:
                    edge = Flipped ? SolidityCheckEdge.Right : SolidityCheckEdge.Left;
                    break;
                default:
                    break;
            }
            Point anchor;
            switch (edge)
            {
                case SolidityCheckEdge.Top: anchor = GetAnchorPointPosition(RepositionAnchor.Top); break;
                case SolidityCheckEdge.Right: anchor = GetAnchorPointPosition(RepositionAnchor.Right); break;
                case SolidityCheckEdge.Bottom: anchor = GetAnchorPointPosition(RepositionAnchor.Bottom); break;
                case SolidityCheckEdge.Left: anchor = GetAnchorPointPosition(RepositionAnchor.Left); break;
                default: throw new ArgumentException();
            }
            int xOffset;
            int yOffset;
            switch (edge)
            {
                case SolidityCheckEdge.Top:
                case SolidityCheckEdge.Bottom:
                    // Top and bottom also sample one tile over on each side, e.g. X=41 gives 41%16
                    // = 9, so the offset is +16; left and right sample 16 px above the anchor.
                    xOffset = X % 16 >= 8 ? GALDELIO_JUMP_PHASE_LENGTH : -GALDELIO_JUMP_PHASE_LENGTH;
                    yOffset = 0;
                    break;
                case SolidityCheckEdge.Right:
                case SolidityCheckEdge.Left:
                    xOffset = 0;
                    yOffset = -GALDELIO_JUMP_PHASE_LENGTH;
                    break;
                default:
                    throw new ArgumentException();
            }

            __CheckPoints[0] = anchor;
            __CheckPoints[1] = new Point(anchor.X + xOffset, anchor.Y + yOffset);
            __CheckPoints[2] = new Point(anchor.X - xOffset, anchor.Y - yOffset);

            // Platforms count as passable on every edge except the bottom, where they act as
            // floor.
            TileProperty[] typesToConsider = NonSolidTileTypes;
            if (edge != SolidityCheckEdge.Bottom)
            {
                typesToConsider = typesToConsider.Concat(MapManager.TILEPROPS_PLATFORM).ToArray();
            }

            var sb = SpriteBank;
            Rectangle spriteBounds = Flipped ? sb.CollisionRectFromHotspotFlipped : sb.CollisionRectFromHotspot;
            spriteBounds.Offset(X, Y);

            // Top and bottom check all three points; side edges check only the anchor and the
            // point above it.
            for (int i = 0; i < (yOffset == 0 ? 3 : 2); i++)
            {
                Point p = __CheckPoints[i];
                
                // A point counts only if its 16x16 tile overlaps the collision rectangle placed at
                // X, Y.
                var thisCheckSquare = new Rectangle(p.X / 16 * 16, p.Y / 16 * 16, 16, 16);
                if (spriteBounds.Intersects(thisCheckSquare))
                {

                    // A damage tile returns its damage; a solid non-damage tile ends the scan with
                    // -1, so tiles beyond a solid one are ignored.
                    if (Map.GetTilePropertyByPixel(p) == TileProperty.Damage)
                    {
                        return Map.GetTileDamageByPixel(p);
                    }
                    else if (!Map.CheckForTilePropertyByPixel(p, typesToConsider))
                    {
                        return -1;
                    }
                }
            }
            return -1;
        }

        private void HandleWater()
        {
            if (IsUnderwater)
            {
                _UnderwaterFrames++;
                // One breath is lost per interval, e.g. without Swim 10 breaths last 10*15 = 150
                // frames, and health loss follows every 15 frames after that; with Swim the
                // interval is 75.
                if (_UnderwaterFrames % (GameData.Powerups[PowerupType.Swim] ? GALDELIO_WATER_BREATH_FREQUENCY : GALDELIO_WATER_BREATH_FREQUENCY_CANNOT_SWIM) == 0)
                {
                    // Each interval releases a bubble 10 px along DX and 8 px above Y.
                    _Game.NewObjects.Add(new AirBubbleObject(_Game, false) { X = X + GALDELIO_BREATH_CAPACITY * DX, Y = Y - 8 });
                    if (CurrentBreath > 0)
                    {
                        CurrentBreath--;
                        if (CurrentBreath == 0)
                        {
                            TQAudio.PlaySound("air2");
                        }
                        else
                        {
                            TQAudio.PlaySound("air1");
                        }
                    }
                    else
                    {
                        // With breath already at 0, each further interval costs 1 health.
                        _Game.ChangeActiveGaldelioHealth(-1, true, false);
                    }
                }
            }
            else
            {
                // Leaving water refills breath at once and plays a sound only if any breath was
                // lost.
                if (CurrentBreath < GALDELIO_BREATH_CAPACITY)
                {
                    TQAudio.PlaySound("air3");
                }
                CurrentBreath = GALDELIO_BREATH_CAPACITY;
                _UnderwaterFrames = 0;
            }
        }

        /// <summary>
        /// Moves 1 px per frame along _ElevatorDX and looks for an elevator tile each time Y
        /// reaches the bottom row of a tile, e.g. from Y=47 upward the next check is at Y=31.
        /// </summary>
        private void UpdateElevator()
        {
            Y += _ElevatorDX;
            if (Y % 16 == 15)
            {
                if (Map.GetTilePropertyByPixel(new Point(X, Y)) == TileProperty.Elevator)
                {
                    // Arriving in the tile's own direction flips its switch, if it has one; either
                    // way the ride stops and the character perches.
                    int dir = Map.GetTileIndexByPixel(new Point(X, Y)) / 16 % 2 == 0 ? -1 : 1;
                    int sw = Map.GetSwitchIndexByPixel(new Point(X, Y));
                    if (dir == _ElevatorDX)
                    {
                        if (sw >= 0)
                            _Game.FlipSwitchAtPixel(X, Y);
                        if (sw == 1)
                            _Game.TriggerTutorialText16(false);
                    }
                    else if (sw == 1 && _ElevatorDX == 1)
                        _Game.TriggerTutorialText16(true);
                    _ElevatorDX = 0;
                    Transition(GaldelioMovementType.Perch);
                }
            }
        }

        private void UpdateViewOffset()
        {
            if (_MovementType == GaldelioMovementType.Look)
            {
                // Looking shifts the view 2 px per frame toward ±80 after a 15-frame delay,
                // capping at 80.
                if (_CurrentActionFrames >= 15 && Math.Abs(VertViewOffset) < LOOK_VIEW_OFFSET)
                {
                    VertViewOffset += _LookDir * GALDELIO_WALK_PIXELS_PER_FRAME;
                    if (Math.Abs(VertViewOffset) > LOOK_VIEW_OFFSET)
                    {
                        VertViewOffset = LOOK_VIEW_OFFSET * _LookDir;
                    }
                }
            }
            else if (VertViewOffset != 0)
            {
                // Outside Look the offset returns 3 px per frame, set to 0 once it crosses zero,
                // e.g. 80 goes 77, 74, …, 2, then -1 becomes 0.
                int sign = Math.Sign(VertViewOffset);
                VertViewOffset -= GALDELIO_RUN_PIXELS_PER_FRAME * sign;
                if (Math.Sign(VertViewOffset) != sign)
                {
                    VertViewOffset = 0;
                }
            }
        }

        public void Perch()
        {
            Transition(GaldelioMovementType.Perch);
        }

        /// <summary>
        /// Restarts the 30-frame perch timer, and only while perching.
        /// </summary>
        public void ResetPerchDuration()
        {
            if (_MovementType == GaldelioMovementType.Perch)
                _CurrentActionFrames = 1;
        }

        public void Unperch()
        {
            Transition(GaldelioMovementType.Walk);
        }

        /// <summary>
        /// Stores the target before the transition so DoUpdate can read it when the fade ends.
        /// </summary>
        public void Fade(GaldelioLocation target)
        {
            FadeToLocation = target;
            Transition(GaldelioMovementType.Fade);
        }

        protected override TileProperty[] NonSolidTileTypes => MapManager.TILEPROPS_NONSOLID_GALDELIO;
    }
}
