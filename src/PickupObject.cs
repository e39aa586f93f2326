/*
 * Collectible item that bobs in place, or first slides vertically to a set TargetY, and floats up
 * and vanishes after BeginRemove. Kind picks the sprite bank, the animation and the pickup sound,
 * and Powerup names the sprite for powerup pickups. The constructor calls Update a random 0 to 59
 * times before it returns.
 */
using System;

namespace renbezo {
    class PickupObject : BaseGameObject {
        public readonly PickupType Kind;
        public readonly PowerupType Powerup;
        public bool Removing => _RemoveIteration >= 0;
        public int? TargetY;

        public bool TrackCollected;

        public override bool NoClipping => true;
        public override bool InFrontOfForeground => true;

        private const string PICKUP_MAXHEALTH = "PICKUP_HEART";
        private const string PICKUP_MILLET = "PICKUP_MILLET";
        private const string PICKUP_BROGGLE = "PICKUP_BROGGLE";
        private const string PICKUP_ALMOND = "PICKUP_ALMOND";
        private const string PICKUP_FEATHER = "PICKUP_FEATHER";
        private const string PICKUP_POWERUP_PREFIX = "POWERUP_";

        private int _RemoveIteration = -1;
        private int _BounceStartFrame;

        public PickupObject(TQGameScreen gameScreen, PickupType pickupType, PowerupType powerupType, int identifier) : base(gameScreen, identifier) {
            Kind = pickupType;
            Powerup = powerupType;
            // The three-argument constructor passes Fly, so it can build every kind except a
            // powerup; a powerup pickup given Fly is rejected here.
            if (pickupType == PickupType.Powerup && powerupType == PowerupType.Fly) throw new ArgumentException();
            int offset = _Game.RNG.Next(60);
            for (int i = 0; i < offset; i++) Update();
        }
        public PickupObject(TQGameScreen gameScreen, PickupType pickupType, int identifier) : this(gameScreen, pickupType, PowerupType.Fly, identifier) {
        }

        /// <summary>
        /// For a powerup, the bank name is POWERUP_ followed by the upper-cased enum name, so
        /// Shield gives POWERUP_SHIELD.
        /// </summary>
        public override string SpriteBankName => Kind switch {
            PickupType.MaxHealth => PICKUP_MAXHEALTH,
            PickupType.Millet => PICKUP_MILLET,
            PickupType.Broggle => PICKUP_BROGGLE,
            PickupType.Almond => PICKUP_ALMOND,
            PickupType.Feather => PICKUP_FEATHER,
            PickupType.Powerup => PICKUP_POWERUP_PREFIX + Powerup.ToString().ToUpperInvariant(),
            _ => throw new ArgumentException()
        };
        public override int SpriteIndex {
            get {
                // During removal the frame steps every three iterations, covering 0 to 3 over the
                // 12-iteration animation. Powerups are split by enum order: those up to Roll use
                // frame 4 and later ones use frame 0.
                if (Removing) return _RemoveIteration / 3;
                else return Kind switch {
                    PickupType.MaxHealth => (FrameCount / 2 % 10) + 4,
                    PickupType.Millet => 4,
                    PickupType.Broggle => 4,
                    PickupType.Almond => 4,
                    PickupType.Feather => (FrameCount / 2 % 6) + 4,
                    PickupType.Powerup => Powerup <= PowerupType.Roll ? 4 : 0,
                    _ => throw new ArgumentException()
                };
            }
        }

        public string PickupSound => Kind switch {
            PickupType.MaxHealth => "hpinc",
            PickupType.Millet => "hpheal",
            PickupType.Broggle => "hpheal",
            PickupType.Almond => "hpheal",
            PickupType.Feather => "feather",
            PickupType.Powerup => "powerup",
            _ => throw new NotImplementedException(),
        };

        public void BeginRemove() {
            // Powerups from Shield onward in enum order skip the float-up animation and are
            // removed at once. For other pickups the animation and sound start only if the
            // animation has not started yet, so a repeat call does nothing.
            if (Kind == PickupType.Powerup && Powerup >= PowerupType.Shield && !Remove) {
                Remove = true;
                TQAudio.PlaySound(PickupSound);
            }
            else if (_RemoveIteration < 0) {
                _RemoveIteration = 0;
                TQAudio.PlaySound(PickupSound);
            }
        }

        protected override void DoUpdate() {
            if (_RemoveIteration < 0) {
                // The pickup moves one pixel per update toward TargetY. On arrival the bob cycle
                // is anchored to the current frame, so bobbing starts at slice 0.
                if (TargetY.HasValue) {
                    int target = TargetY.Value;
                    Y += Math.Sign(target - Y);
                    if (Y == target) {
                        _BounceStartFrame = FrameCount;
                        TargetY = null;
                    }
                }
                else switch (((FrameCount - _BounceStartFrame) % 60) / 6) {
                        case 0 or 1 :
                            Y -= FrameCount % 4 == 0 ? 1 : 0;
                            break;
                        case 2 or 9 :
                            Y -= FrameCount % 8 == 0 ? 1 : 0;
                            break;
                        case 4 or 7 :
                            Y += FrameCount % 8 == 0 ? 1 : 0;
                            break;
                        case 5 or 6 :
                            Y += FrameCount % 4 == 0 ? 1 : 0;
                            break;
                    }
            }
            else {
                Y--;
                _RemoveIteration++;
                if (_RemoveIteration == 12) Remove = true;
            }
        }
    }
}
