/*
 * Crawling enemy that walks along a floor, or along a ceiling when inverted, and hops at random.
 * _DY holds its gravity direction (+1 normal, -1 inverted) and sets the sign of every vertical
 * quantity: jump momentum, floor and ceiling checks, knockback and sprite choice. DoUpdate runs a
 * two-state Walk/Jump machine and moves DX sideways on every update outside knockback. The
 * gravity-shifting variant can flip _DY in mid-jump and land on the opposite surface.
 */
using Microsoft.Xna.Framework;
using System;

namespace renbezo {
    class SpiderObject : BaseGameEnemy {
        public override int BestiaryID => _IsGravityShifter ? 8 : 3;
        private const string SPIDER_GRAVITYSHIFTER_PREFIX = "SPACE";
        private const string SPIDER_JUMP = "SPIDER_JUMP";
        private const string SPIDER_WALK = "SPIDER_WALK";
        private const string SPIDER_INVERT_SUFFIX = "_INVERT";

        private const int JUMP_DELAY = 75;
        private const int JUMP_MOMENTUM = 20;
        
        private readonly bool _IsGravityShifter;
        private SpiderAction _Action;

        private int _DY;
        private int _JumpDelay = JUMP_DELAY;
        private int _JumpPhase;
        private bool _ShiftGravityDuringJump;
        private bool _HasHitHead;

        /// <summary>
        /// Throws if _DY is zero; the constructor sets it to ±1, and elsewhere it is only negated.
        /// </summary>
        private bool IsInverted => Math.Sign(_DY) switch {
            -1 => true,
            1 => false,
            _ => throw new ArgumentException()
        };
        public override int MaxHealth => _IsGravityShifter ? 7 : 3;
        public override int ContactDamage => 1;

        /// <summary>
        /// Multiplying by _DY makes knockback push an inverted spider the mirrored way.
        /// </summary>
        protected override int STANDARD_KNOCKBACK_Y_CHANGE => base.STANDARD_KNOCKBACK_Y_CHANGE * _DY;

        public override string SpriteBankName => (_IsGravityShifter ? SPIDER_GRAVITYSHIFTER_PREFIX : "") + (_Action == SpiderAction.Walk ? SPIDER_WALK : SPIDER_JUMP) + (IsInverted ? SPIDER_INVERT_SUFFIX : "");
        public override int SpriteIndex => _Action == SpiderAction.Walk ? (FrameCount / 2) % 4 : 0;

        public SpiderObject(TQGameScreen gameScreen, bool inverted, bool gravityShifter, int identifier) : base(gameScreen, identifier) {
            _DY = inverted ? -1 : 1;
            _IsGravityShifter = gravityShifter;
            Health = MaxHealth;
        }

        protected override void DoUpdate() {
            base.DoUpdate();
            if (IsInKnockback) {
                ApplyStandardKnockback();
                return;
            }
            int dy = 0;
            switch (_Action) {
                case SpiderAction.Walk :
                    // On its floor the spider turns at walls and counts _JumpDelay down from 75.
                    // After that, each update has a 1 in 60 chance to jump, which moves it one
                    // pixel off the floor at once and starts _JumpPhase at -20 × _DY.
                    if (IsInverted ? CheckSolidAlongEdge(SolidityCheckEdge.Top, false, false) : CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false)) {
                        if (CheckSolidAlongEdge(SolidityCheckEdge.Front, false, false)) {
                            Flipped = !Flipped;
                        }
                        if (_JumpDelay == 0) {
                            if (_Game.RNG.Next(60) == 0) {
                                _JumpPhase = -JUMP_MOMENTUM * _DY;
                                _Action = SpiderAction.Jump;
                                dy = -_DY;
                                _JumpDelay = JUMP_DELAY;
                                _ShiftGravityDuringJump = _IsGravityShifter && _Game.RNG.Next(3) != 2; // 2/3 chance to shift
                            }
                        }
                        else {
                            _JumpDelay--;
                        }
                    }
                    else {
                        // With no floor beneath it, the spider drops into a fall that starts at
                        // two pixels per update toward its floor (8 / 4).
                        _JumpPhase = 8 * _DY;
                        _Action = SpiderAction.Jump;
                        dy = _DY;
                    }
                    break;
                case SpiderAction.Jump :
                    if (IsInverted ? CheckSolidAlongEdge(SolidityCheckEdge.Top, false, false) : CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false)) {
                        _JumpPhase = 0;
                        _Action = SpiderAction.Walk;
                        _ShiftGravityDuringJump = false;
                        _HasHitHead = false;
                    }
                    else {
                        // The first ceiling bump in a jump cuts the phase to -3 × _DY. That gives
                        // no movement, since -3 / 4 truncates to 0, and the phase then builds back
                        // toward the floor.
                        if ((IsInverted ? CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false) : CheckSolidAlongEdge(SolidityCheckEdge.Top, false, false)) && !_HasHitHead) {
                            _JumpPhase = _DY * -3;
                            _HasHitHead = true;
                        }
                        // The vertical step is _JumpPhase / 4, and the phase gains one unit per
                        // update toward the floor. For _DY = 1, a phase of -20 gives -5 pixels,
                        // the peak comes 20 updates later, and the ±23 clamp caps speed at 5.
                        dy = _JumpPhase / (JUMP_MOMENTUM / 5);
                        // A gravity shifter reverses gravity when the phase reaches 10 × _DY,
                        // while descending. The phase then runs back the other way and carries the
                        // spider to the opposite surface.
                        if (_JumpPhase == _DY * (JUMP_MOMENTUM / 2) && _ShiftGravityDuringJump) {
                            _DY = -_DY;
                            _ShiftGravityDuringJump = false;
                        }
                        _JumpPhase = Math.Clamp(_JumpPhase + _DY, -JUMP_MOMENTUM - 3, JUMP_MOMENTUM + 3);
                    }
                    break;
                default :
                    throw new ArgumentException();
            }
            MoveStepped(DX, dy, false);
        }

        protected override void OnExitKnockback() {
            base.OnExitKnockback();
            _Action = SpiderAction.Walk;
        }

        private enum SpiderAction {
            Walk,
            Jump
        }
    }
}
