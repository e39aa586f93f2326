/*
 * A floating mine that aims its momentum at Galdelio on its first update. After that, each update
 * it either bounces off solid edges or, as a seeker, steers toward him and explodes on meeting a
 * solid edge. Momentum is kept in twelfths of a pixel. Touching Galdelio outside the grace period
 * damages him and starts the explosion, which also starts once the frame count reaches 480; the
 * nine-update countdown ends with removal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace renbezo
{
    internal class SeamineObject : BaseGameEnemy
    {
        private const int EXPLODE_FRAME_DURATION = 3;
        private const int TOTAL_EXPLODE_DURATION = EXPLODE_FRAME_DURATION * 3;

        private const int SELFDESTRUCT_TIMER = 30* 16;
        private const int MOMENTUM_FACTOR = 12;
        /// <summary>
        /// 59, so the mine moves at most 4 px per update.
        /// </summary>
        private const int MOMENTUM_CAP = MOMENTUM_FACTOR * 5 - 1;

        private const string SEAMINE_DARK_PREFIX = "SEAMINE_DARK_";
        private const string SEAMINE_LIGHT_PREFIX = "SEAMINE_LIGHT_";
        private const string SEAMINE_MOVE_SUFFIX = "MOVE";
        private const string SEAMINE_EXPLODE_SUFFIX = "EXPLODE";


        private MineKind _Kind;

        /// <summary>
        /// Counts down from 9 while exploding, and 0 means the mine is still moving.
        /// </summary>
        private int _ExplodeFrame;
        private int _ExplodeStartFrame;

        private bool _InitializedMomentum;
        private int _MomentumX;
        private int _MomentumY;

        public SeamineObject(TQGameScreen gameScreen, MineKind kind, int identifier) : base(gameScreen, identifier)
        {
            // The launcher resolves Alternate before construction, and BestiaryID has no entry for
            // it.
            if (kind == MineKind.Alternate)
            {
                throw new ArgumentException();
            }

            _Kind = kind;
        }

        public override string SpriteBankName =>
            (_Kind == MineKind.Seeking ? SEAMINE_LIGHT_PREFIX : SEAMINE_DARK_PREFIX) +
            (_ExplodeFrame > 0 ? SEAMINE_EXPLODE_SUFFIX : SEAMINE_MOVE_SUFFIX);
        /// <summary>
        /// Countdown values 9 to 7 keep the movement frame the blast began on, 6 to 4 show index 2,
        /// and 3 to 1 show index 3.
        /// </summary>
        public override int SpriteIndex
        {
            get
            {
                if (_ExplodeFrame == 0)
                {
                    return (FrameCount / 4) % 2;
                }

                if (_ExplodeFrame <= EXPLODE_FRAME_DURATION)
                {
                    return 3; // explode, big
                }

                if (_ExplodeFrame <= EXPLODE_FRAME_DURATION * 2)
                {
                    return 2; // explode, small
                }

                return _ExplodeStartFrame; // start explode
            }
        }

        public override int BestiaryID =>
            _Kind switch
            {
                MineKind.Bouncing => 9,
                MineKind.Seeking => 10,
                _ => throw new ArgumentException(),
            };

        public override int MaxHealth => 99;

        public override int ContactDamage => 2;
        public override bool Invincible => true;
        public override bool RemoveOnSuspend => true;
        protected override TileProperty[] NonSolidTileTypes => MapManager.TILEPROPS_WATER;


        /// <summary>
        /// Each axis gets 2 to 4 px toward Galdelio. When level with him, half the time it still
        /// gets 2 to 4 px in the positive direction, and otherwise 1 or 2 px either way. Scaled by
        /// 12, Galdelio to the left yields -24 to -48.
        /// </summary>
        private void InitializeMomentum()
        {
            _InitializedMomentum = true;

            if (_Game.PlayerGaldelio.X < X)
            {
                _MomentumX = -(_Game.RNG.Next(3) + 2);
            }
            else if (_Game.PlayerGaldelio.X > X || _Game.RNG.Next(2) == 0)
            {
                _MomentumX = (_Game.RNG.Next(3) + 2);
            }
            else
            {
                _MomentumX = (_Game.RNG.Next(2) + 1) * (_Game.RNG.Next(2) == 0 ? -1 : 1);
            }

            if (_Game.PlayerGaldelio.Y < Y)
            {
                _MomentumY = -(_Game.RNG.Next(3) + 2);
            }
            else if (_Game.PlayerGaldelio.Y > Y || _Game.RNG.Next(2) == 0)
            {
                _MomentumY = (_Game.RNG.Next(3) + 2);
            }
            else
            {
                _MomentumY = (_Game.RNG.Next(2) + 1) * (_Game.RNG.Next(2) == 0 ? -1 : 1);
            }

            _MomentumX *= MOMENTUM_FACTOR;
            _MomentumY *= MOMENTUM_FACTOR;
        }

        private void UpdateBouncer()
        {

            // Division truncates toward zero, so a momentum of 17 moves 1 px and anything from -11
            // to 11 leaves that axis still.
            MoveStepped(_MomentumX / MOMENTUM_FACTOR, _MomentumY / MOMENTUM_FACTOR, false);


            // Only the edge in the direction of travel is tested, and reflection keeps the speed,
            // so -30 becomes 30.
            if ((_MomentumX < 0 && CheckSolidAlongEdge(SolidityCheckEdge.Left) )
                || (_MomentumX > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Right)))
            {
                _MomentumX = -_MomentumX;
            }

            if ((_MomentumY < 0 && CheckSolidAlongEdge(SolidityCheckEdge.Top))
                || (_MomentumY > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Bottom)))
            {
                _MomentumY = -_MomentumY;
            }

        }
        private void UpdateSeeker()
        {
            MoveStepped(_MomentumX / MOMENTUM_FACTOR, _MomentumY / MOMENTUM_FACTOR, false);

            // Steering below still runs on the update that sets off the explosion; after that only
            // the countdown runs.
            if ((_MomentumX < 0 && CheckSolidAlongEdge(SolidityCheckEdge.Left)) 
                || (_MomentumX > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Right))
                || (_MomentumY < 0 && CheckSolidAlongEdge(SolidityCheckEdge.Top))
                || (_MomentumY > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Bottom)))
            {
                Explode();
            }

            var toward = new Point(_Game.PlayerGaldelio.X, _Game.PlayerGaldelio.Y);
            // Each axis accelerates toward Galdelio by 1, or by 2 while still moving away at a
            // pixel or more per update. With Galdelio to the left, a momentum of 30 becomes 28 and
            // a momentum of 5 becomes 4. An axis level with him is left unchanged.
            if (toward.X < X)
            {
                _MomentumX -= (_MomentumX < MOMENTUM_FACTOR ? 1 : 2);
            }
            if (toward.X > X)
            {
                _MomentumX += (_MomentumX > -MOMENTUM_FACTOR ? 1 : 2);
            }
            if (toward.Y < Y)
            {
                _MomentumY -= (_MomentumY < MOMENTUM_FACTOR ? 1 : 2);
            }
            if (toward.Y > Y)
            {
                _MomentumY += (_MomentumY > -MOMENTUM_FACTOR ? 1 : 2);
            }

            _MomentumX = Math.Clamp(_MomentumX, -MOMENTUM_CAP,MOMENTUM_CAP);
            _MomentumY = Math.Clamp(_MomentumY, -MOMENTUM_CAP, MOMENTUM_CAP);

        }


        protected override void DoUpdate()
        {
            base.DoUpdate();

            // The aim uses Galdelio's position on the mine's first update.
            if (_InitializedMomentum == false)
            {
                InitializeMomentum();
            }

            // While the countdown runs, the mine neither moves nor steers, and Remove is set on
            // the update the countdown reaches 0.
            if (_ExplodeFrame > 0)
            {
                _ExplodeFrame--;
                if (_ExplodeFrame == 0)
                {
                    Remove = true;
                }
            }
            else if (_Kind == MineKind.Seeking)
            {
                UpdateSeeker();
            }
            else
            {
                UpdateBouncer();
            }

            if (FrameCount >= SELFDESTRUCT_TIMER)
            {
                Explode();
            }
        }

        private void Explode()
        {
            // Later calls while exploding or after removal do nothing, so the self-destruct check
            // can repeat on every update.
            if (_ExplodeFrame == 0 && Remove == false)
            {
                _ExplodeFrame = TOTAL_EXPLODE_DURATION;
                _ExplodeStartFrame = (FrameCount / 4) % 2;
                PlaySoundIfNear("explode");
            }
        }

        public override bool HandleOwnCollisionChecks => true;
        public override void HandleCustomCollisionChecks(List<BaseGameObject> objects)
        {
            var galdelio = _Game.PlayerGaldelio;
            // Contact is ignored while the mine's own grace timer runs.
            if (_Game.CheckCollision(this, galdelio) && !IsInvulnerable)
            {
                _Game.ChangeActiveGaldelioHealth(-ContactDamage, false, true);
                Explode();
            }
        }
    }
}
