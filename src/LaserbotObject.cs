/*
 * A walking robot that turns at walls and drops and rebuilds its beam rectangle at the end of
 * every update. The beam points up during the middle of a turn, or at all times when the robot is
 * built with fixed upward aim. HandleSpecialGaldelioDamage hurts Galdelio when the stored
 * rectangle overlaps him.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace renbezo
{
    internal class LaserbotObject : BaseGameEnemy
    {
        private readonly bool _FixedUpwardsAim;

        /// <summary>
        /// 0 while walking and 1 to 15 while turning, with the upward sprite and beam from 6 to 10.
        /// </summary>
        private int _TurnStage;

        #region local const?

        private const string LASERBOT_FORWARD = "LASERBOT_FORWARD";
        private const string LASERBOT_UP = "LASERBOT_UPWARD";

        #endregion

        public Rectangle LaserRect { get; private set; }
        public bool IsFacingUp => _FixedUpwardsAim || _TurnStage > 5 && _TurnStage < 11;

        public LaserbotObject(TQGameScreen gameScreen, int identifier, bool fixedAimUp) : base(gameScreen,
            identifier)
        {
            _FixedUpwardsAim = fixedAimUp;
        }

        public override string SpriteBankName => IsFacingUp ? LASERBOT_UP : LASERBOT_FORWARD;
        public override int SpriteIndex => FrameCount % 2;
        public override int BestiaryID => 5;
        public override int MaxHealth => 99;
        public override int ContactDamage => 2;
        public override bool Invincible => true;

        protected override void DoUpdate()
        {
            base.DoUpdate();

            if (_TurnStage > 0) // rotating in place
            {
                _TurnStage++;
                if (_TurnStage == 11) // flip halfway through
                {
                    Flipped = !Flipped;
                }

                if (_TurnStage == 16) // done
                {
                    _TurnStage = 0;
                }
            }
            else // walk forward or begin animation for turning around
            {
                X += DX;
                // Turns when the pixel 12 px ahead at foot height lacks the passable properties,
                // or when the pixel one row lower has the non-solid property.
                if (!Map.CheckForTilePropertyByPixel(new Point(X + 12 * DX, Y),
                        MapManager.TILEPROPS_NONSOLID_OR_PLATFORM_ENEMY) ||
                    Map.CheckForTilePropertyByPixel(new Point(X + 12 * DX, Y + 1),
                        MapManager.TILEPROPS_NONSOLID_ENEMY))
                {
                    _TurnStage = 1;
                }
            }

            LaserRect = MakeCurrentLaserRect();
        }

        private Rectangle MakeCurrentLaserRect()
        {
            var anchor = GetAnchorPointPosition(RepositionAnchor.ActionSpot);

            if (DX < 1) // fix inconsistency in center forward beam rect
            {
                anchor.X--;
            }

            var laserCollisionTiles = new[] {TileProperty.Grate}.Concat(MapManager.TILEPROPS_NONSOLID_OR_PLATFORM_ENEMY).ToArray();

            if (IsFacingUp) // extend upward until obstruction
            {
                var ty = anchor.Y;
                // The beam needs both columns beside it to be passable, and it stops at the first
                // blocked row or once ty falls below 0.
                while (ty >= 0 &&
                       Map.CheckForTilePropertyByPixel(new Point(anchor.X - 1, ty), laserCollisionTiles) &&
                       Map.CheckForTilePropertyByPixel(new Point(anchor.X + 2, ty), laserCollisionTiles))
                {
                    ty -= 16;
                }

                // A floor modulo snaps down to a tile boundary, negatives included, and one tile
                // down then gives the first open row. With anchor.Y at 100 and a block at 52, this
                // gives 48 + 16 = 64 and a height of 37; stopping at -12 gives 0.
                ty -= (ty % 16 + 16) % 16;
                ty += 16;

                return new Rectangle(anchor.X - 1, ty, 4, anchor.Y - ty + 1);
            }

            var tx = anchor.X;
            while (tx >= 0 && tx < TQMapSegment.MapWidth*256 &&
                   Map.CheckForTilePropertyByPixel(new Point(tx, anchor.Y - 1), laserCollisionTiles) &&
                   Map.CheckForTilePropertyByPixel(new Point(tx, anchor.Y + 1), laserCollisionTiles))
            {
                tx += 16 * DX;
            }

            // The same snap applies sideways. From anchor.X 100 with a block at 148, the
            // non-flipped rectangle gets a width of 44; with a block at 68, the flipped one starts
            // at 80 with a width of 21.
            tx -= (tx % 16 + 16) % 16;
            if (Flipped)
            {
                tx += 16;
                return new Rectangle(tx, anchor.Y - 1, anchor.X - tx + 1, 3);
            }
            else
            {
                return new Rectangle(anchor.X, anchor.Y - 1, tx - anchor.X, 3);
            }
        }

        public override void HandleSpecialGaldelioDamage()
        {
            int knockbackDX;
            if (IsFacingUp)
            {
                // positive if pushed to right, negative if pushed left
                knockbackDX = _Game.PlayerGaldelio.X > GetAnchorPointPosition(RepositionAnchor.ActionSpot).X ? -1 : 1;
            }
            else
            {
                knockbackDX = - DX;
            }

            // Uses the rectangle stored by the last DoUpdate, not one rebuilt now.
            if (LaserRect.Intersects(_Game.PlayerGaldelio.CollisionRect))
            {
                _Game.ChangeActiveGaldelioHealth(-ContactDamage, knockbackDX, false, true);
            }
        }

    }
}
