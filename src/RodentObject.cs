/*
 * Grey, brown and black rodents run a state machine of Watch, Walk, Run and Pounce. Each update
 * first handles underwater death and knockback, then takes gravity from a shared fall timer before
 * the current action's handler runs, and finally moves by the handler's speed along DX. Handlers
 * read a fresh detection of Galdelio built from a box, two L-shaped tile paths and the facing of
 * both sides. Black rats also react to jump and drop marker indices in the map, with random rolls
 * deciding.
 */
using System;
using Microsoft.Xna.Framework;

namespace renbezo
{
    internal class RodentObject : BaseGameEnemy
    {
        private readonly RodentType _Kind;
        private RodentAction _Action;
        /// <summary>
        /// Counts the updates spent in Watch; entering Watch through Transition resets it.
        /// </summary>
        private int _WatchTimer;
        /// <summary>
        /// Negative while rising from a pounce, 0 on the ground and positive while falling.
        /// </summary>
        private int _FallTimer;
        private bool _SuspendHorizontalUntilLand;

        /// <summary>
        /// Keeps a run going after Galdelio leaves sight, and is cleared on every turn.
        /// </summary>
        private bool _RunLock;
        /// <summary>
        /// Set when a black rat chooses to step off a ledge on a drop marker, so that the ledge
        /// test stops turning it back. It is cleared on landing after a fall.
        /// </summary>
        private bool _WalkOffEdge;
        /// <summary>
        /// Set when a black rat rolls against a marker jump. It blocks marker jumps until no marker
        /// is in view or the rat turns.
        /// </summary>
        private bool _DeclinedJump;

        #region local const?
        private const int TILE_SIZE = 16;

        private const int GREY_MOUSE_WATCH_TIME_CAP = 150;
        private const int BLACK_MOUSE_WATCH_TIME_CAP = 15;

        private const int GALDELIO_VISIBLE_DISTANCE_HORZ = 80;
        private const int GALDELIO_VISIBLE_CLOSE_DISTANCE_HORZ = 40;
        private const int GALDELIO_DETECT_BEHIND_DISTANCE_HORZ = 60;
        private const int GALDELIO_VISIBLE_BLACK_RAT_EXTRA = TILE_SIZE - 4;
        
        private const int GALDELIO_VISIBLE_DISTANCE_ABOVE = TILE_SIZE;
        private const int GALDELIO_VISIBLE_DISTANCE_BELOW = TILE_SIZE + 2*4;

        private const int JUMP_MARKER_DISTANCE = TILE_SIZE*4;
        private const int BLACK_RAT_JUMP_LEFT_MARKER = 51;
        private const int BLACK_RAT_JUMP_EITHER_MARKER = 52;
        private const int BLACK_RAT_JUMP_RIGHT_MARKER = 53;
        private const int BLACK_RAT_DROP_MARKER = 54;

        private const string RODENT_WALK = "WALK";
        private const string RODENT_RUN = "RUN";
        private const string RODENT_POUNCE = "POUNCE";
        private const string RODENT_PREFIX_GREY_RAT = "GREY_RAT_";
        private const string RODENT_PREFIX_BROWN_RAT = "BROWN_RAT_";
        private const string RODENT_PREFIX_BLACK_RAT = "BLACK_RAT_";

        #endregion


        public RodentObject(TQGameScreen gameScreen, RodentType kind, int identifier) : base(gameScreen, identifier)
        {
            _Kind = kind;
            _Action = RodentAction.Walk;
            // Repeats the base constructor's assignment now that _Kind is set, because the base
            // constructor ran first and its MaxHealth saw the default kind.
            Health = MaxHealth;
        }

        public override int BestiaryID =>
            _Kind switch
            {
                RodentType.GreyRat => 2,
                RodentType.BrownRat => 4,
                RodentType.BlackRat => 13,
                _ => throw new ArgumentException(),
            };


        public override int MaxHealth =>
            _Kind switch
            {
                RodentType.GreyRat => 3,
                RodentType.BrownRat => 5,
                RodentType.BlackRat => 8,
                _ => 1
            };

        public override int ContactDamage => _Kind == RodentType.BlackRat ? 2 : 1;


        public override string SpriteBankName
        {
            get
            {
                var kindStr = _Kind switch
                {
                    RodentType.GreyRat => RODENT_PREFIX_GREY_RAT,
                    RodentType.BrownRat => RODENT_PREFIX_BROWN_RAT,
                    RodentType.BlackRat => RODENT_PREFIX_BLACK_RAT,
                    _ => throw new ArgumentException(),
                };

                if (IsInKnockback)
                {
                    return kindStr + RODENT_WALK;
                }

                return kindStr + (_Action switch
                {
                    RodentAction.Watch => RODENT_WALK,
                    RodentAction.Walk => RODENT_WALK,
                    RodentAction.Run => RODENT_RUN,
                    RodentAction.Pounce => RODENT_POUNCE,
                    _ => throw new ArgumentException(),
                });
            }
        }
        /// <summary>
        /// For a pounce, a _FallTimer of -4 or less gives 0, -3 to 3 gives 1, and 4 or more gives
        /// 2, because integer division truncates toward zero.
        /// </summary>
        public override int SpriteIndex => IsInKnockback ? 0 : _Action switch {
            RodentAction.Watch => 0,
            RodentAction.Walk => (FrameCount / 2) % 4,
            RodentAction.Run => FrameCount % 4,
            RodentAction.Pounce => Math.Sign(_FallTimer/4) + 1, // pounce rise, pounce halfway, pounce land
            _ => throw new ArgumentException(),
        };

        protected override void OnExitKnockback()
        {
            Transition(RodentAction.Walk);
        }

        private void Transition(RodentAction newAction)
        {
            // starting to watch resets the watch timer
            if (newAction == RodentAction.Watch)
            {
                _WatchTimer = 0;
            }

            _Action = newAction;
        }

        private void Pounce(bool highPounce)
        {
            Transition(RodentAction.Pounce);
            // A negative timer makes CalculateVerticalMovement rise: a high pounce first moves 3
            // px up and a low one 2 px.
            _FallTimer = highPounce ? -16 : -10;
        }

        private int CalculateVerticalMovement()
        {
            // Skipping the ground test while the timer is negative lets a pounce leave the floor
            // it starts on.
            if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom) && _FallTimer >= 0) // hit ground
            {
                if (_FallTimer > 0) _WalkOffEdge = false; // landed: the next ledge is judged anew
                _FallTimer = 0;
                _SuspendHorizontalUntilLand = false;
                return 0;
            }

            // Zeroing the timer on a ceiling hit makes the rodent fall from rest.
            if (_FallTimer < 0 && CheckSolidAlongEdge(SolidityCheckEdge.Top)) // hit ceiling
            {
                _FallTimer = 0;
                return 0;
            }

            _FallTimer++;

            // A pounce from -16 rises 3 px per update for four updates, then 2 px for four, then 1
            // px for four, hangs for seven and then falls ever faster. An ordinary fall gains 1 px
            // every 8 updates. The cap of 7 px comes at timer 28 in a pounce and at 56 otherwise.
            return Math.Min(_FallTimer / (_Action == RodentAction.Pounce ? 4 : 8), 7);
        }

        protected override void DoUpdate()
        {
            base.DoUpdate();

            if (IsUnderwater)
            {
                Die();
                return;
            }

            // Knockback replaces both AI and gravity, and OnExitKnockback later returns the rodent
            // to Walk.
            if (IsInKnockback)
            {
                ApplyStandardKnockback();
                _SuspendHorizontalUntilLand = true;
                return;
            }

            var movementX = 0;

            // Gravity comes before the handler, so a pounce started in this update only rises from
            // the next one.
            var movementY = CalculateVerticalMovement();

            switch (_Action)
            {
                case RodentAction.Watch:
                    HandleWatch();
                    break;
                case RodentAction.Walk:
                case RodentAction.Run:
                    HandleWalkOrRun(ref movementX);
                    break;
                case RodentAction.Pounce:
                    HandlePounce(ref movementX);
                    break;
            }

            MoveStepped(DX * movementX, movementY, false);
        }

        /// <summary>
        /// Only grey and black rats ever transition to Watch, so a brown rat never runs this
        /// handler.
        /// </summary>
        private void HandleWatch()
        {
            var detect = GetGaldelioDetection();

            // Tests the side opposite DX, where the rodent would go after a flip: either a solid
            // back edge, or a non-solid pixel 8 px behind and one row below the feet.
            var sheerEdgeInFront = CheckSolidAlongEdge(SolidityCheckEdge.Back) ||
                                   Map.CheckForTilePropertyByPixel(new Point(X - DX * 8, Y + 1),
                                       MapManager.TILEPROPS_NONSOLID_ENEMY);

            _WatchTimer++;

            // The give-up tests come before the sight tests, so a bored rodent leaves even with
            // Galdelio close. Grey rats need 150 updates and an open escape side; black rats need
            // only 15 and skip the ledge check.
            if (_Kind == RodentType.GreyRat && _WatchTimer >= GREY_MOUSE_WATCH_TIME_CAP && !sheerEdgeInFront)
            {
                // mice get bored and walk away eventually, run away from pounce if they can
                // (they don't seem to walk off if they can't easily flee)

                Flipped = !Flipped;
                Transition(RodentAction.Walk);
            }
            else if (_Kind == RodentType.BlackRat && _WatchTimer >= BLACK_MOUSE_WATCH_TIME_CAP)
            {
                // black rats get bored very quickly. also they don't care about the ledge at all.
                Flipped = !Flipped;
                Transition(RodentAction.Run);
                _RunLock = true;
            }
            else
            {
                if (_Kind == RodentType.GreyRat && (!detect.GaldelioCanSeeRodent || !detect.RodentCanSeeGaldelio))
                {
                    // keep watching as long as the galdelio is close and both visible
                    Transition(RodentAction.Walk);
                }
                else if (detect.RodentCanSeeGaldelioClose)
                {
                    // if there's also a ledge in front of you don't pounce, just run away
                    if (sheerEdgeInFront || _Kind == RodentType.BlackRat)
                    {
                        Pounce(false);
                    }
                    else
                    {
                        Flipped = !Flipped;
                        Transition(RodentAction.Run);
                    }
                }
            }
        }

        private void HandleWalkOrRun(ref int movementX)
        {
            var detect = GetGaldelioDetection();
            var continueWalk = true;

            var onSolidGround = CheckSolidAlongEdge(SolidityCheckEdge.Bottom);

            // Sight outranks the rest of the chain. Only without sight does a black rat check
            // behind, then check markers, and last of all a running non-grey rodent without its
            // run lock slows to a walk.
            if (onSolidGround && (detect.RodentCanSeeGaldelio))
            {
                switch (_Kind)
                {
                    case RodentType.GreyRat:
                        if (detect.GaldelioCanSeeRodent) // if watch is possible, do watch
                        {
                            Transition(RodentAction.Watch);
                        }
                        else if (detect.RodentCanSeeGaldelioClose) // otherwise chase if close
                        {
                            Pounce(false);
                        }

                        break;

                    case RodentType.BrownRat:
                        if (detect.RodentCanSeeGaldelioClose) // brown rat only runs, doesn't wait around to watch.
                        {
                            Pounce(_Kind == RodentType.BlackRat && _Game.PlayerGaldelio.Y < Y - GALDELIO_VISIBLE_BLACK_RAT_EXTRA);
                        }
                        else if (_Action == RodentAction.Walk)
                        {
                            Transition(RodentAction.Run);
                        }
                        break;

                    case RodentType.BlackRat:
                        if (detect.RodentCanSeeGaldelioClose)
                        {
                            // A high pounce needs Galdelio more than 12 px above: with the rat at
                            // Y 200, Galdelio at 187 qualifies and Galdelio at 188 does not.
                            Pounce(_Kind == RodentType.BlackRat && _Game.PlayerGaldelio.Y < Y - GALDELIO_VISIBLE_BLACK_RAT_EXTRA);
                        }
                        else if (_Action == RodentAction.Walk)
                        {
                            Transition(RodentAction.Run);
                        }
                        break;
                }

                // A switch to Watch or Pounce above cancels the horizontal step for this update.
                continueWalk = _Action == RodentAction.Walk || _Action == RodentAction.Run;

            }else if (onSolidGround && _Kind == RodentType.BlackRat && detect.RodentCanDetectGaldelioBehind )
            {
                // only Black rats are fast enough to turn around and check behind them at the same time as walking/running
                Transition(RodentAction.Watch);
                continueWalk = false;

            }else if (onSolidGround && _Kind == RodentType.BlackRat && !_DeclinedJump && _Action == RodentAction.Run && CheckForJumpMarkerAtPosition(new Point(X, Y)))
                // BRAT only, pounce if on a marker square
            {
                Pounce(true);
                continueWalk = false;

            }
            else if (onSolidGround && _Kind == RodentType.BlackRat && !_DeclinedJump && CheckForJumpMarkerVisibility()) // BRAT only, pounce if near a marker square
            {
                if (_Game.RNG.Next(3) == 0)
                {
                    Transition(RodentAction.Run);
                    _RunLock = true;
                }
                else
                {
                    _DeclinedJump = true;
                }
            }
            else if (_Kind != RodentType.GreyRat && _Action == RodentAction.Run && !_RunLock) // not just watching, doesn't see
            {
                Transition(RodentAction.Walk);
            }

            // The decline lifts as soon as no marker lies within the next three tiles.
            if (_DeclinedJump && !CheckForJumpMarkerVisibility())
            {
                _DeclinedJump = false;
            }

            if (continueWalk)
            {
                var mustFlip = false;
                // A wall turns the rodent only when it is on the ground; in the air it keeps its
                // facing. In this case and in the ledge case, movementX stays 0 for the update.
                if (CheckSolidAlongEdge(SolidityCheckEdge.Front))
                {
                    _SuspendHorizontalUntilLand = !onSolidGround;
                    if (!_SuspendHorizontalUntilLand)
                    {
                        mustFlip = true;
                    }
                }
                // end this walk conditionally if detecting a ledge
                else if (Map.CheckForTilePropertyByPixel(new Point(X + DX * 8, Y + 1),
                             MapManager.TILEPROPS_NONSOLID_ENEMY) &&
                         _FallTimer == 0 &&
                         (!_WalkOffEdge || _Kind != RodentType.BlackRat))
                {
                    // The committing update still moves nowhere. From the next update the ledge
                    // test is skipped and the rat walks over the edge.
                    if (_Kind == RodentType.BlackRat &&
                        Map.GetObjectIndexByPixel(new Point(X,Y)) == BLACK_RAT_DROP_MARKER &&
                        _Game.RNG.Next(3) == 0)
                    {
                        _WalkOffEdge = true;
                    }
                    else
                    {
                        mustFlip = true;
                    }
                }
                else
                {
                    if (_Action == RodentAction.Run)
                    {
                        // Per-update speeds are 1 px for a walk, 3 for a run and 4 for a black
                        // rat's run; pounces reuse 3 and 4.
                        movementX = _Kind == RodentType.BlackRat ? 4 : 3;
                    }
                    else
                    {
                        movementX = 1;
                    }
                }

                // A turn clears the run lock and any declined jump, and it drops a run to a walk.
                if (mustFlip)
                {
                    Flipped = !Flipped;
                    _RunLock = false;
                    _DeclinedJump = false;
                    if (_Action == RodentAction.Run)
                    {
                        Transition(RodentAction.Walk);
                    }
                }
            }
        }

        private void HandlePounce(ref int movementX)
        {
            // Ends the pounce only once the timer is no longer negative, which matches the ground
            // test in CalculateVerticalMovement.
            if (_FallTimer >= 0 && CheckSolidAlongEdge(SolidityCheckEdge.Bottom))
            {
                Transition(RodentAction.Walk);
            }
            else
            {
                movementX = _Kind == RodentType.BlackRat ? 4 : 3;
            }
        }

        private bool CheckForJumpMarkerAtPosition(Point location)
        {
            // The either-way marker always counts, the right one only when not Flipped, and the
            // left one only when Flipped.
            var objIndex = Map.GetObjectIndexByPixel(location);
            if (objIndex == BLACK_RAT_JUMP_EITHER_MARKER ||
                (objIndex == BLACK_RAT_JUMP_RIGHT_MARKER && !Flipped) ||
                (objIndex == BLACK_RAT_JUMP_LEFT_MARKER && Flipped)
            )
            {
                return true;
            }

            return false;
        }

        private bool CheckForJumpMarkerVisibility()
        {
            // look tile by tile
            for (var i = TILE_SIZE; i < JUMP_MARKER_DISTANCE; i += TILE_SIZE)
            {
                if (CheckForJumpMarkerAtPosition(new Point(X + i * DX, Y)))
                {
                    return true;
                }
            }

            return false;
        }

        private RodentGaldelioDetect GetGaldelioDetection()
        {
            var galdelio = _Game.PlayerGaldelio;
            var output = new RodentGaldelioDetect();

            // first test if galdelio is close enough & straight enough to detect
            if ((new Rectangle(X - GALDELIO_VISIBLE_DISTANCE_HORZ, Y - GALDELIO_VISIBLE_DISTANCE_ABOVE,
                    GALDELIO_VISIBLE_DISTANCE_HORZ*2 + (_Kind == RodentType.BlackRat ? GALDELIO_VISIBLE_DISTANCE_BELOW : 0) + 1,
                    GALDELIO_VISIBLE_DISTANCE_ABOVE + GALDELIO_VISIBLE_DISTANCE_BELOW + 1).Contains(new Point(galdelio.X, galdelio.Y))))
            {
                var leftTile = Math.Min(galdelio.X / TILE_SIZE, X / TILE_SIZE);
                var rightTile = Math.Max(galdelio.X / TILE_SIZE, X / TILE_SIZE);
                var topTile = Math.Min(galdelio.Y / TILE_SIZE, Y / TILE_SIZE);
                var bottomTile = Math.Max(galdelio.Y / TILE_SIZE, Y / TILE_SIZE);

                // Despite their names, these flags turn true when a path meets a tile that lacks
                // the non-solid property. One path is the top row plus the right column of the
                // tile box between both positions; the other is the bottom row plus the left
                // column. Sight needs at least one path to be fully open. With the rodent at tile
                // (10,5) and Galdelio at (13,4), the first path is row 4 from 10 to 13 plus column
                // 13 from 4 to 5.
                var topHorzClear = false;
                var bottomHorzClear = false;

                // first check horizontal
                for (int tx = leftTile; tx <= rightTile; tx++)
                {
                    if (!Map.CheckForTilePropertyByTile(new Point(tx, topTile), NonSolidTileTypes))
                    {
                        topHorzClear = true;
                    }

                    if (!Map.CheckForTilePropertyByTile(new Point(tx, bottomTile), NonSolidTileTypes))
                    {
                        bottomHorzClear = true;
                    }
                }

                for (int ty = topTile; ty <= bottomTile; ty++)
                {
                    if (!Map.CheckForTilePropertyByTile(new Point(rightTile, ty), NonSolidTileTypes))
                    {
                        topHorzClear = true;
                    }

                    if (!Map.CheckForTilePropertyByTile(new Point(leftTile, ty), NonSolidTileTypes))
                    {
                        bottomHorzClear = true;
                    }
                }

                if (!topHorzClear || !bottomHorzClear)
                {
                    // Not Flipped means facing toward larger X for both sides. At equal X neither
                    // sees the other, though the rodent may still sense Galdelio behind it.
                    output.GaldelioCanSeeRodent = (galdelio.X < X && galdelio.Flipped == false) ||
                                              (galdelio.X > X && galdelio.Flipped);
                    output.RodentCanSeeGaldelio = (galdelio.X < X && Flipped) ||
                                              (galdelio.X > X && Flipped == false);
                    // Close range is 40 px, or 52 for black rats; the behind range is 60 px, or 72
                    // for black rats.
                    output.RodentCanSeeGaldelioClose = output.RodentCanSeeGaldelio &&
                                                   Math.Abs(X - galdelio.X) <=
                                                   GALDELIO_VISIBLE_CLOSE_DISTANCE_HORZ +
                                                   (_Kind == RodentType.BlackRat ? GALDELIO_VISIBLE_BLACK_RAT_EXTRA : 0);
                    output.RodentCanDetectGaldelioBehind = !output.RodentCanSeeGaldelio &&
                                                       Math.Abs(X - galdelio.X) <=
                                                       GALDELIO_DETECT_BEHIND_DISTANCE_HORZ + 
                                                       (_Kind == RodentType.BlackRat ? GALDELIO_VISIBLE_BLACK_RAT_EXTRA : 0);
                }
            }

            return output;
        }

        private struct RodentGaldelioDetect
        {
            public bool RodentCanSeeGaldelioClose;
            public bool RodentCanSeeGaldelio;
            public bool RodentCanDetectGaldelioBehind;
            public bool GaldelioCanSeeRodent;
        }
    }
}
