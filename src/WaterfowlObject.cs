/*
 * Water-bird enemy in three kinds, Mallard, Goose and CanadaGoose, driven by a six-state action
 * machine. On each update, DoUpdate first takes gravity or buoyancy from GetVerticalMovement. The
 * current action's handler then sets forward speed, overrides the vertical step or switches state,
 * and the bird finally moves by (dx × DX, dy). Geese react to the player ahead with a quack; a
 * CanadaGoose instead honks through a head object that this class creates, positions on every
 * update and kills on death. _Action changes only through Transition, which resets the timer of
 * the state being entered.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace renbezo {
    class WaterfowlObject : BaseGameEnemy {
        public override int BestiaryID => _Kind switch {
            WaterfowlKind.Mallard => 1,
            WaterfowlKind.Goose => 6,
            WaterfowlKind.CanadaGoose => 16,
            _ => throw new ArgumentException()
        };
        public override int MaxHealth => _Kind switch {
            WaterfowlKind.Goose => 6,
            WaterfowlKind.CanadaGoose => 11,
            _ => 4
        };
        public override int ContactDamage => _Kind switch {
            WaterfowlKind.Goose => 1,
            WaterfowlKind.CanadaGoose => 2,
            _ => 0
        };

        private bool IsGoose => _Kind != WaterfowlKind.Mallard;

        private readonly WaterfowlKind _Kind;
        private WaterfowlAction _Action;

        private int _PauseTimer;
        private int _FlyTimer;
        private int _FallTimer;
        private int _QuackTimer;
        private int _PauseDelay = PAUSE_DELAY_TIME;
        private int _PauseTransitionTimer;
        /// <summary>
        /// Set when the bird chose to walk on past a ledge. It is cleared when the bird turns at a
        /// wall or has no ground beneath it, so the bird decides again at the next ledge.
        /// </summary>
        private bool _IsProceedingAtEdge;
        private int _GaldelioCheckDelay;

        private CanadaGooseHeadObject _Head;

        private const int DUCK_PAUSE_TIME = 45;
        private const int GOOSE_PAUSE_TIME = 15;
        private const int QUACK_TIME = 30;
        private const int QUACK_FIRE_TIME = 12;

        private const int PAUSE_DELAY_TIME = 75;

        private const int DUCK_FLIGHT_TIME = 48;
        private const int GOOSE_FLIGHT_TIME = 64;

        private const int DUCK_PAUSE_TRANSITION_TIME = 30;
        private const int DUCK_PAUSE_MAX_TRANSITION_TIME = 60 * 4;
        private const int GOOSE_PAUSE_TRANSITION_TIME = 20;
        private const int GOOSE_PAUSE_MAX_TRANSITION_TIME = 160;
        private const int GOOSE_DETECT_HONK_RANGE = 128;
        private const int GOOSE_DETECT_HONK_DELAY = 150;

        private const int CANADA_GOOSE_DETECT_HONK_DELAY = 45;

        private const string WATERFOWL_WALK = "WALK";
        private const string WATERFOWL_QUACK = "QUACK";
        private const string WATERFOWL_SWIM = "SWIM";
        private const string WATERFOWL_FLY = "FLY";

        private const string DUCK_PREFIX = "DUCK_";
        private const string GOOSE_PREFIX = "GOOSE_";
        private const string CANADA_GOOSE_PREFIX = "CANADA_GOOSE_";

        private int PAUSE_TIME => IsGoose ? GOOSE_PAUSE_TIME : DUCK_PAUSE_TIME;
        private int FLIGHT_TIME => IsGoose ? GOOSE_FLIGHT_TIME : DUCK_FLIGHT_TIME;
        private int PAUSE_TRANSITION_TIME => IsGoose ? GOOSE_PAUSE_TRANSITION_TIME : DUCK_PAUSE_TRANSITION_TIME;
        private int PAUSE_MAX_TRANSITION_TIME => IsGoose ? GOOSE_PAUSE_MAX_TRANSITION_TIME : DUCK_PAUSE_MAX_TRANSITION_TIME;

        public override string SpriteBankName {
            get {
                string prefix = _Kind switch {
                    WaterfowlKind.Mallard => DUCK_PREFIX,
                    WaterfowlKind.Goose => GOOSE_PREFIX,
                    WaterfowlKind.CanadaGoose => CANADA_GOOSE_PREFIX,
                    _ => throw new ArgumentException()
                };
                if (IsInKnockback) return prefix + WATERFOWL_FLY;
                return prefix + _Action switch {
                    WaterfowlAction.Pause => WATERFOWL_WALK,
                    WaterfowlAction.Walk => WATERFOWL_WALK,
                    WaterfowlAction.Fly => WATERFOWL_FLY,
                    WaterfowlAction.Fall => WATERFOWL_FLY,
                    WaterfowlAction.Swim => WATERFOWL_SWIM,
                    WaterfowlAction.Quack => WATERFOWL_QUACK,
                    _ => throw new NotImplementedException()
                };
            }
        }
        public override int SpriteIndex => IsInKnockback ? 1 : _Action switch {
            WaterfowlAction.Pause => 0,
            WaterfowlAction.Walk => (FrameCount / 2) % 4,
            WaterfowlAction.Fly => FrameCount % 4,
            WaterfowlAction.Fall => 1,
            WaterfowlAction.Swim => (FrameCount / 2) % 4,
            WaterfowlAction.Quack => 0,
            _ => throw new NotImplementedException()
        };

        public WaterfowlObject(TQGameScreen gameScreen, WaterfowlKind kind, int identifier) : base(gameScreen, identifier) {
            _Kind = kind;
            _Action = WaterfowlAction.Walk;
            Health = MaxHealth;
        }

        /// <summary>
        /// Transition ignores a request for the current action, so that action's timers keep their
        /// values.
        /// </summary>
        protected override void OnExitKnockback() {
            if (IsInWater) Transition(WaterfowlAction.Swim);
            else Transition(WaterfowlAction.Walk);
        }

        /// <summary>
        /// Leaving Walk re-arms _PauseDelay and clears _PauseTransitionTimer. UpdateMovementActions
        /// then spends 75 updates counting the delay down before any honk, pause or ledge decision.
        /// </summary>
        private void Transition(WaterfowlAction action) {
            if (action != _Action) {
                if (_Action == WaterfowlAction.Walk) {
                    _PauseDelay = PAUSE_DELAY_TIME;
                    _PauseTransitionTimer = 0;
                }
                switch (action) {
                    case WaterfowlAction.Pause :
                        _PauseTimer = 0;
                        break;
                    case WaterfowlAction.Fly :
                        _FlyTimer = 0;
                        break;
                    case WaterfowlAction.Fall :
                        // A fall out of flight starts at -23, so the bird keeps rising and slows
                        // first: the next airborne update gives -22 / 8 = -2 pixels, and the step
                        // reaches 0 near -7. Any other fall starts at 7, which gives one pixel
                        // down on the next update.
                        if (_Action == WaterfowlAction.Fly) _FallTimer = -23;
                        else _FallTimer = 7;
                        break;
                    case WaterfowlAction.Quack :
                        _QuackTimer = 0;
                        if (IsGoose) PlaySoundIfNear("honk");
                        else PlaySoundIfNear("quack");
                        break;
                }
                _Action = action;
            }
        }

        /// <summary>
        /// Returns this update's vertical step, positive meaning down, and first lets a ceiling
        /// raise any negative timer to 0.
        /// </summary>
        private int GetVerticalMovement() {
            if (CheckSolidAlongEdge(SolidityCheckEdge.Top, false, false)) _FallTimer = Math.Max(_FallTimer, 0);
            // In air, speed grows by one pixel per 8 updates (timer 8 gives 1, 16 gives 2), and
            // the bird loses its ledge choice. Shallow water sinks it at half that rate. Deep
            // water lowers the timer toward -23, floating the bird up at up to 2 pixels per update
            // while positive values sink at 1/16 scale.
            switch (CheckSolidity()) {
                case WaterfowlSolidityCheckResult.None :
                    _FallTimer++;
                    _IsProceedingAtEdge = false;
                    return _FallTimer / 8;
                case WaterfowlSolidityCheckResult.Solid :
                    _FallTimer = 0;
                    return 0;
                case WaterfowlSolidityCheckResult.WaterShallow :
                    return ++_FallTimer / 16;
                case WaterfowlSolidityCheckResult.WaterDeep :
                    _FallTimer = Math.Clamp(_FallTimer - 1, -23, 23);
                    return _FallTimer >= 0 ? _FallTimer / 16 : _FallTimer / 8;
                default :
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// The vertical step is computed before the action handler, so UpdateFly can overwrite it.
        /// dx stays 0 in Pause, Fly and Quack, so the bird makes no horizontal progress in those
        /// states.
        /// </summary>
        protected override void DoUpdate() {
            base.DoUpdate();
            int dx, dy;
            if (IsInKnockback) {
                dx = STANDARD_KNOCKBACK_X_CHANGE;
                dy = GetVerticalMovement();
            }
            else {
                dx = 0;
                dy = GetVerticalMovement();
                switch (_Action) {
                    case WaterfowlAction.Pause :
                        UpdatePause();
                        break;
                    case WaterfowlAction.Walk or WaterfowlAction.Fall or WaterfowlAction.Swim :
                        UpdateMovementActions(ref dx);
                        break;
                    case WaterfowlAction.Fly :
                        UpdateFly(ref dy);
                        break;
                    case WaterfowlAction.Quack :
                        UpdateQuack();
                        break;
                }
            }
            MoveStepped(dx * DX, dy, false);
            // The head is recreated whenever none exists or the old one was removed. It is placed
            // 8 pixels ahead and 14 above, facing the same way.
            if (_Kind == WaterfowlKind.CanadaGoose) {
                if (_Head == null || _Head.Remove) {
                    _Head = new CanadaGooseHeadObject(_Game, this);
                    _Game.NewObjects.Add(_Head);
                }
            }
            if (_Head != null) {
                _Head.X = X + 8 * DX;
                _Head.Y = Y - 14;
                _Head.DX = DX;
            }
        }

        /// <summary>
        /// After PAUSE_TIME updates (15 for geese, 45 for mallards), one of four outcomes is drawn.
        /// Mallard: Fly, Quack, Walk, Walk. Goose: Fly, Quack, Quack, Walk. CanadaGoose: Fly, Fly,
        /// Walk, Walk, so it never enters Quack from a pause.
        /// </summary>
        private void UpdatePause() {
            _PauseTimer++;
            if (_PauseTimer == PAUSE_TIME) switch (_Game.RNG.Next(4)) {
                case 0 :
                    Transition(WaterfowlAction.Fly);
                    break;
                case 1 :
                    if (_Kind == WaterfowlKind.CanadaGoose) Transition(WaterfowlAction.Fly);
                    else Transition(WaterfowlAction.Quack);
                    break;
                case 2 :
                    if (_Kind == WaterfowlKind.Goose) Transition(WaterfowlAction.Quack);
                    else Transition(WaterfowlAction.Walk);
                    break;
                default :
                    Transition(WaterfowlAction.Walk);
                    break;
            }
        }

        private void UpdateMovementActions(ref int dx) {
            // Walk, Fall and Swim all move forward one pixel per update. The ground then picks the
            // state: shallow water keeps the current one, and a swimming bird on solid ground
            // stays in Swim.
            dx = 1;
            switch (CheckSolidity()) {
                case WaterfowlSolidityCheckResult.None :
                    Transition(WaterfowlAction.Fall);
                    break;
                case WaterfowlSolidityCheckResult.Solid :
                    if (_Action != WaterfowlAction.Swim) Transition(WaterfowlAction.Walk);
                    else _FallTimer = Math.Min(_FallTimer, 7);
                    break;
                case WaterfowlSolidityCheckResult.WaterDeep :
                    Transition(WaterfowlAction.Swim);
                    break;
            }
            // Facing a wall while not falling, the bird has a 2 in 5 chance to fly if a point
            // FLIGHT_TIME pixels up and SideCheckAheadDistance ahead is open or a platform. That
            // height is what a full flight climbs at one pixel per update. Otherwise the bird
            // turns around.
            if (CheckSolidAlongEdge(SolidityCheckEdge.Front, false, false) && _Action != WaterfowlAction.Fall) {
                int dxa = Flipped ? -SpriteBank.SideCheckAheadDistance : SpriteBank.SideCheckAheadDistance;
                if (Map.CheckForTilePropertyByPixel(new Point(X + dxa, Y - FLIGHT_TIME), NonSolidTileTypes.Concat(MapManager.TILEPROPS_PLATFORM).ToArray()) && _Game.RNG.Next(5) < 2) {
                    Transition(WaterfowlAction.Fly);
                    return;
                }
                else Flipped = !Flipped;
                _IsProceedingAtEdge = false;
            }
            if (_PauseDelay > 0) {
                _PauseDelay--;
                return;
            }
            // Player detection runs for both goose kinds, but a Goose skips it while falling. At
            // zero cooldown, a detection, or for a CanadaGoose a 1 in 90 chance, honks through the
            // head if there is one and otherwise enters Quack. It then arms a cooldown of 45
            // updates for a CanadaGoose or 150 for a Goose.
            if (_Kind != WaterfowlKind.Mallard && (_Kind == WaterfowlKind.CanadaGoose || _Action != WaterfowlAction.Fall)) {
                if (_GaldelioCheckDelay == 0) {
                    if (GaldelioCheck() || (_Kind == WaterfowlKind.CanadaGoose && _Game.RNG.Next(90) == 0)) {
                        if (_Head != null) _Head.Honk();
                        else Transition(WaterfowlAction.Quack);
                        _GaldelioCheckDelay = _Kind == WaterfowlKind.CanadaGoose ? CANADA_GOOSE_DETECT_HONK_DELAY : GOOSE_DETECT_HONK_DELAY;
                        return;
                    }
                }
                else _GaldelioCheckDelay--;
            }
            // A pause is forced once the counter reaches 160 for geese or 240 for mallards.
            // Otherwise it has a 1 in 10 chance every 20 or 30 updates. Falling resets the
            // counter.
            if (_Action != WaterfowlAction.Fall) {
                if (++_PauseTransitionTimer >= PAUSE_MAX_TRANSITION_TIME || (_PauseTransitionTimer % PAUSE_TRANSITION_TIME == 0 && _Game.RNG.Next(10) == 0)) {
                    Transition(WaterfowlAction.Pause);
                    return;
                }
                else if (!_IsProceedingAtEdge && LedgeCheck()) {
                    // At a ledge, each update before a choice is made draws one of seven: turn
                    // 2/7, fly 2/7, proceed 1/7. The remaining 2/7 turn a goose around but let a
                    // mallard proceed.
                    switch (_Game.RNG.Next(7)) {
                        case 0 or 1 :
                            Flipped = !Flipped;
                            break;
                        case 2 or 3 :
                            if (IsGoose) Flipped = !Flipped;
                            else _IsProceedingAtEdge = true;
                            break;
                        case 4 or 5 :
                            Transition(WaterfowlAction.Fly);
                            break;
                        case 6 :
                            _IsProceedingAtEdge = true;
                            break;
                    }
                }
            }
            else _PauseTransitionTimer = 0;
        }

        private void UpdateFly(ref int dy) {
            // Flight replaces gravity with a fixed one-pixel climb and ends in a fall after
            // FLIGHT_TIME updates or on touching a ceiling.
            dy = -1;
            _FlyTimer++;
            if (FrameCount % 4 == 0) PlaySoundIfNear("flap");
            if (_FlyTimer == FLIGHT_TIME || CheckSolidAlongEdge(SolidityCheckEdge.Top, false, false)) {
                Transition(WaterfowlAction.Fall);
            }
        }

        private void UpdateQuack() {
            // Fires at _QuackTimer 2, 5, 8 and 11, four projectiles that are strong for geese and
            // weak for mallards, then enters Pause at 30.
            if (_QuackTimer < QUACK_FIRE_TIME && _QuackTimer % 3 == 2) _Game.NewObjects.Add(new ProjectileObject(_Game, IsGoose ? ProjectileType.StrongSound : ProjectileType.WeakSound, 1, ProjectileOrigin.Other, ActionSpotX, ActionSpotY, DX));
            _QuackTimer++;
            if (_QuackTimer == QUACK_TIME) Transition(WaterfowlAction.Pause);
        }

        /// <summary>
        /// Counts as deep water when the tile 15 pixels (GOOSE_PAUSE_TIME) above Y is Water or
        /// Watform.
        /// </summary>
        private bool SpecialWaterCheck {
            get {
                var tileProperty = Map.GetTilePropertyByPixel(new Point(X, Y - GOOSE_PAUSE_TIME));
                return tileProperty == TileProperty.Water || tileProperty == TileProperty.Watform;
            }
        }
        private WaterfowlSolidityCheckResult CheckSolidity() {
            if (IsUnderwater || SpecialWaterCheck) return WaterfowlSolidityCheckResult.WaterDeep;
            else if (IsInWater) return WaterfowlSolidityCheckResult.WaterShallow;
            else if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false)) return WaterfowlSolidityCheckResult.Solid;
            return WaterfowlSolidityCheckResult.None;
        }

        /// <summary>
        /// A ledge is open ground 12 pixels (QUACK_FIRE_TIME) ahead and one pixel below the feet;
        /// in water, no ledge is reported.
        /// </summary>
        private bool LedgeCheck() => !IsInWater && Map.CheckForTilePropertyByPixel(new Point(X + QUACK_FIRE_TIME * DX, Y + 1), MapManager.TILEPROPS_NONSOLID_ENEMY);

        /// <summary>
        /// The player is seen when their Y lies strictly between anchor.Y - 4 and anchor.Y + 20
        /// (GOOSE_PAUSE_TRANSITION_TIME) and they are ahead within 128 pixels. With DX 1 and X 100,
        /// a player at X 200 gives 100 and is seen, while one at X 50 gives -50 and is not.
        /// </summary>
        private bool GaldelioCheck() {
            var anchor = GetAnchorPointPosition(RepositionAnchor.ActionSpot);
            if (_Game.PlayerGaldelio.Y < anchor.Y + GOOSE_PAUSE_TRANSITION_TIME && _Game.PlayerGaldelio.Y > anchor.Y - 4) {
                int dx = (_Game.PlayerGaldelio.X - X) * DX;
                return dx > 0 && dx <= GOOSE_DETECT_HONK_RANGE;
            }
            return false;
        }

        public override void Die() {
            base.Die();
            if (_Head != null) _Head.Die();
        }
    }
}
