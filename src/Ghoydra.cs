using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace renbezo
{
    /// <summary>
    /// The body is one object and each of its three heads is a separate enemy object. The heads
    /// follow the body every frame and are removed with it.
    /// </summary>
    class GhoydraObject : BaseGameEnemy
    {
        //Animation state fields: swimming, flying, or swooping.
        GhoydraAction _Action;
        //The position that Ghoydra starts at. He can only swoop a certain distance away from here.
        Point _SpawnPoint;
        //Whether or not the player has triggered the Ghoydra fight.
        bool _Active;

        /// <summary>
        /// Pauses intermittently when swimming or hovering. When this hits zero, we either start pausing or end the pause.
        /// </summary>
        int _PauseTime;
        /// <summary>
        /// When we stop swimming, we need to set this to a positive number and count down before trying to pause.
        /// If we're not counting down, we shouldn't pause.
        /// </summary>
        int _PauseDelayTime;
        /// <summary>
        /// Stage of the fall; translates to vertical movement.
        /// </summary>
        int _FallStage;
        /// <summary>
        /// Tracks how many times somebody used "Honk" this pause.
        /// </summary>
        int _HonksThisPause;
        /// <summary>
        /// Tracks how many times we've previously randomly swam forward since last flight.
        /// </summary>
        int _RandomPauses;
        /// <summary>
        /// True if we stop at platform level when "falling", false if falling due to damage.
        /// </summary>
        bool _FallStopAtPlatform;
        /// <summary>
        /// While above 0, cooldown on random honk.
        /// </summary>
        int _RandomHonkCooldownTimer;
        /// <summary>
        /// Goes from true to false after cooldown timer hits 0.
        /// </summary>
        bool _RandomHonkCooldown;
        /// <summary>
        /// Became true the moment we got damaged in knockback. Prevents us from going easy on the player.
        /// </summary>
        bool _TookDamageFromKnockback;

        /// <summary>
        /// Whether the player is on the left side or right.
        /// </summary>
        private int _LastFlewOnSide;

        //Drawing settings

        /// <summary>
        /// Walking animation state
        /// </summary>
        private const string GHOYDRA_WALK = "GHOYDRA_BODY_WALK";
        /// <summary>
        /// Swimming animation state
        /// </summary>
        private const string GHOYDRA_SWIM = "GHOYDRA_BODY_SWIM";
        /// <summary>
        /// Flying animation state
        /// </summary>
        private const string GHOYDRA_FLY = "GHOYDRA_BODY_FLY";

        /// <summary>
        /// If Ghoydra would wander past an obstacle, it'll turn around instead.
        /// This index marks somewhere he can't go.
        /// </summary>
        private const int LEFT_EDGE_INDEX = 97;
        /// <summary>
        /// If Ghoydra would wander past an obstacle, it'll turn around instead.
        /// This index marks somewhere he can't go.
        /// </summary>
        private const int RIGHT_EDGE_INDEX = 98;
        /// <summary>
        /// This index marks his flying path.
        /// </summary>
        private const int HOVER_HEIGHT_INDEX = 99;
        /// <summary>
        /// This index marks how high he tries to go to land on the platform.
        /// </summary>
        private const int PLATFORM_HEIGHT_INDEX = 100;
        /// <summary>
        /// When honking, use this long pause to avoid honking too often.
        /// </summary>
        private const int PAUSE_DURATION = 30;
        /// <summary>
        /// The more honks, the longer the pause at the very least. No random honking when the delay is over 0.
        /// </summary>
        private const int PAUSE_DELAY = 90;
        /// <summary>
        /// Random forward honking will temporarily turn off after custom random honking, custom honking adds this to cooldown.
        /// </summary>
        private const int COOLDOWN_CONTRIBUTION = 30;
        /// <summary>
        /// Cap random honk cooldown.
        /// </summary>
        private const int COOLDOWN_CAP = 75;

        /// <summary>
        /// -1 means the marker has not been found yet. The constructor scans stop only once all
        /// four values are set.
        /// </summary>
        readonly int _PlatformHeight = -1;
        readonly int _HoverHeight = -1;
        readonly int _LeftX = -1;
        readonly int _RightX = -1;

        readonly List<GhoydraHeadObject> _Heads = new List<GhoydraHeadObject>();
        readonly List<BaseGameEnemy> _Segments = new List<BaseGameEnemy>();

        public GhoydraObject(TQGameScreen gameScreen, Point spawnPoint, int identifier) : base(gameScreen, identifier)
        {
            _SpawnPoint = spawnPoint;
            X = spawnPoint.X;
            Y = spawnPoint.Y;

            //Figure out where, when attacking, he will stop
            for (int i = Y - 16; _PlatformHeight < 0 || _HoverHeight < 0; i -= 16)
            {
                // The map must have both height markers above the spawn point in this column; the
                // loop has no other exit.
                if (Map.GetObjectIndexByPixel(new Point(X, i)) == PLATFORM_HEIGHT_INDEX)
                    _PlatformHeight = i - (i % 16) - 1; //The -1 accounts for the raised player position; slightly higher is the floor
                if (Map.GetObjectIndexByPixel(new Point(X, i)) == HOVER_HEIGHT_INDEX)
                    _HoverHeight = i;
            }

            //Figure out where he turn around. All we need is anywhere spawn-relative along his X position.
            for (int i = 16; _LeftX < 0 || _RightX < 0; i += 16)
            {
                // Both edge markers must exist on the spawn row, left and right; this loop also
                // has no other exit.
                if (Map.GetObjectIndexByPixel(new Point(X - i, Y)) == LEFT_EDGE_INDEX)
                    _LeftX = X - i;
                if (Map.GetObjectIndexByPixel(new Point(X + i, Y)) == RIGHT_EDGE_INDEX)
                    _RightX = X + i;
            }

            //Make the 3 head objects
            var headOffset = GetAnchorPointPosition(RepositionAnchor.ActionSpot) - new Point(X, Y);
            // Each offset is relative to the body's position. Its X part is mirrored when the body
            // is flipped.
            _Heads.Add(new GhoydraHeadObject(_Game, this, headOffset + new Point(0, 0)));
            _Heads.Add(new GhoydraHeadObject(_Game, this, headOffset + new Point(-2, 0)));
            _Heads.Add(new GhoydraHeadObject(_Game, this, headOffset + new Point(-4, -1)));

            //Collect segments list
            _Segments.Add(this);
            // Index 0 is the body and indices 1 to 3 are the heads. The collision loops below rely
            // on exactly four entries.
            _Segments.AddRange(_Heads);

            //These children aren't captured in the main Add Object mechanism.
            _Game.NewObjects.AddRange(_Heads);
        }

        public override string SpriteBankName
        {
            get 
            {
                switch (_Action)
                {
                    case GhoydraAction.Swim: return GHOYDRA_SWIM;
                    case GhoydraAction.Fly:
                    case GhoydraAction.Hover:
                    case GhoydraAction.Swoop:
                    case GhoydraAction.Fall: 
                        return GHOYDRA_FLY;
                    case GhoydraAction.Stand:
                    case GhoydraAction.Walk: 
                        return GHOYDRA_WALK;
                }
                // Reached only for an action value not listed above.
                throw new ArgumentException();
            }
        }

        public override int SpriteIndex
        {
            get
            {
                switch (_Action)
                {
                    case GhoydraAction.Swim: return (FrameCount / 2) % 4;
                    case GhoydraAction.Fly: return FrameCount % 4;
                    // Holds frame 3 under the same condition that mutes the flap sound in
                    // UpdateSwoop.
                    case GhoydraAction.Swoop: return X < _SpawnPoint.X ^ Flipped ? 3 : (FrameCount % 4);
                    case GhoydraAction.Hover: return (FrameCount / 2) % 4;
                    case GhoydraAction.Fall: return 3;
                    case GhoydraAction.Stand: return 0;
                    case GhoydraAction.Walk: return (FrameCount / 2) % 4;
                }
                throw new ArgumentException();
            }
        }

        public override int BestiaryID => 64;
        /// <summary>
        /// Blinks: visible 5 frames out of every 10 while invulnerable, and always visible when
        /// InvulnerabilityTime is 0.
        /// </summary>
        public override bool Visible => InvulnerabilityTime % 10 < 5;
        public override int MaxHealth => 6;
        public override int ContactDamage => 1;
        public override bool Invincible => true;

        /// <summary>
        /// This boss is too big. Move the focus higher up, so we can see him from the start.
        /// </summary>
        public override void ModifyViewPoint(ref int inputX, ref int inputY)
        {
            inputX = _SpawnPoint.X;
            // Centers the view on the spawn column, 0x50 = 80 px above the spawn point.
            inputY = _SpawnPoint.Y - 0x50;
        }

        /// <summary>
        /// Common cleanup for transitioning from animation/action state to another
        /// </summary>
        private void Transition(GhoydraAction newAction)
        {
            switch (newAction)
            {
                case GhoydraAction.Swim:
                    _PauseTime = 0;
                    _RandomPauses = 0;
                    // Swimming moves 2 px per frame, so X must be even to keep its parity. Only
                    // positive odd X is adjusted, because -1 % 2 is -1.
                    if (X % 2 == 1) X--;
                    //Previously used raw X coordinate to test animations, so gotta round it down to reset properly
                    break;
                case GhoydraAction.Fly:
                    _PauseTime = 0;
                    // Records the side of spawn (-1, 0 or 1) he left from. Swimming will not start
                    // a random pause until he crosses back past spawn.
                    _LastFlewOnSide = Math.Sign(X - _SpawnPoint.X);
                    break;
                case GhoydraAction.Fall:
                    // 9 / 6 = 1, so the fall starts at 1 px per frame downward.
                    _FallStage = 9;
                    _FallStopAtPlatform = true;
                    _LastFlewOnSide = Math.Sign(X - _SpawnPoint.X);
                    break;
                case GhoydraAction.Hover:
                case GhoydraAction.Stand:
                    _PauseTime = PAUSE_DURATION;
                    break;
            }
            // Restarts animation and the FrameCount-based timers, such as Swim's every-10th-frame
            // check, on every transition.
            FrameCount = 0;
            _Action = newAction;
        }

        /// <summary>
        /// Reset to idle state after getting knocked around
        /// </summary>
        protected override void OnExitKnockback()
        {
            if (IsInWater) Transition(GhoydraAction.Swim); else Transition(GhoydraAction.Walk);
        }

        protected override void DoUpdate()
        {
            base.DoUpdate();

            // Activates once and is never cleared.
            if (!_Active)
            {
                //Battle ain't started yet

                if (Map.GetObjectIndexByPixel(new Point(_Game.PlayerGaldelio.X, _Game.PlayerGaldelio.Y)) == TQGameScreen.ObjectID.BOSS_TRIGGER)
                {
                    _Active = true;
                    _Game.Boss = this;
                }
            }

            // Timers tick before the action update, so a value set this frame is not decremented
            // until the next one.
            if (_PauseDelayTime > 0) _PauseDelayTime--;

            if (_RandomHonkCooldownTimer > 0)
            {
                _RandomHonkCooldownTimer--;
                // Random honks unlock only when the timer reaches exactly 0.
                if (_RandomHonkCooldownTimer == 0) _RandomHonkCooldown = false;
            }

            if (IsInKnockback)
            {
                // Knockback forces a fall unless he is swimming.
                if (_Action != GhoydraAction.Fall && _Action != GhoydraAction.Swim) Transition(GhoydraAction.Fall);
                // Reapplied every knockback frame, overriding the true set by Transition. Only
                // undamaged knockback lands on the platform.
                _FallStopAtPlatform = !_TookDamageFromKnockback;
            }

            switch (_Action)
            {
                case GhoydraAction.Swim: UpdateSwim(); break;
                case GhoydraAction.Fly: UpdateFly(); break;
                case GhoydraAction.Hover: UpdateHover(); break;
                case GhoydraAction.Swoop: UpdateSwoop(); break;
                case GhoydraAction.Fall: UpdateFall(); break;
                case GhoydraAction.Stand: UpdateStand(); break;
                case GhoydraAction.Walk: UpdateWalk(); break;
            }
        }

        private void UpdateSwim()
        {
            //Update height

            if (_FallStage != 0 || Y != _SpawnPoint.Y)
            {
                // _FallStage works as velocity times 6, springing Y back toward the spawn height.
                Y += _FallStage / 6;
                if (Y > _SpawnPoint.Y)
                {
                    //Add downward
                    if (_FallStage > 0)
                    {
                        // Moving away from spawn decelerates by 2; moving toward it or standing
                        // still accelerates by 1, which damps the bobbing.
                        _FallStage -= 2;
                    }
                    else
                    {
                        _FallStage--;
                    }
                }
                else if (Y < _SpawnPoint.Y)
                {
                    //Add upward
                    if (_FallStage < 0)
                    {
                        _FallStage += 2;
                    }
                    else
                    {
                        _FallStage++;
                    }
                }
                else if (_FallStage / 6 == 0)
                {
                    //Bounce momentum out
                    _FallStage = 0;
                }
                // Limits the range to -12..16, so the per-frame step stays between -2 and +2 px.
                _FallStage = Math.Clamp(_FallStage, -16+4, 12+4);

                if (Math.Abs(Y - _SpawnPoint.Y) > 3)
                {
                    // While bobbing more than 3 px off spawn height, pauses are postponed for at
                    // least 10 frames.
                    _PauseDelayTime = Math.Max(_PauseDelayTime, 10);
                }
            }

            // _PauseTime > 1 counts down (held while any head honks), 1 is the decision frame, and
            // 0 means normal swimming.
            if (_PauseTime > 1)
            {
                //Count down to "pausing".
                if (!IsHonking) _PauseTime--;
            }
            else if (_PauseTime == 1)
            {
                //THIS is where we "pause". Time to decide what to do. This is the most random part.

                var playerBeyondSwoopable = (X <= _LeftX && !Flipped) || (X > _RightX && Flipped);

                // This is computed from his own X and facing, the opposite facing from
                // outOfSwoopableRange below.
                if (_Active && playerBeyondSwoopable)
                {
                    //Player don't work within normal space.
                    //Gotta go after the player.
                    if (_Game.RNG.Next(3) != 2 ||
                        ((_RandomPauses >= RandomPauseCap) 
                        && (_HonksThisPause >= HonkPerPauseCap)))
                    {
                        //Fly up!
                        X = X & (~7) | 8; //8 is fall stopping grid position for anti-prod.
                        _PauseTime = 0;
                        Transition(GhoydraAction.Fly);
                        return;
                    }
                }

                // Once pauses are capped away from the edges, the pause ends without honking and
                // the next one waits PAUSE_DELAY frames.
                if (_Active && !playerBeyondSwoopable && _RandomPauses >= RandomPauseCap)
                {
                    _PauseTime = 0;
                    _PauseDelayTime = PAUSE_DELAY;
                    return;
                }
                // _HonksThisPause resets wherever a pause starts.
                if (_Active && _HonksThisPause < HonkPerPauseCap)
                {
                    // 3/5 chance, or always once random pauses are capped.
                    if (_Game.RNG.Next(5) < 3 || _RandomPauses >= RandomPauseCap)
                    {
                        DirectionalHonks(playerBeyondSwoopable);
                        _HonksThisPause++;
                        _PauseTime = PAUSE_DURATION;
                        return;
                    }
                }
                // Before the fight, an idle honk happens with a 2/3 chance.
                if (!_Active && _Game.RNG.Next(3) < 2)
                {
                    //Every once in awhile, perform honks when no one around
                    RandomForwardHonk(true);
                    _PauseTime = PAUSE_DURATION;
                    return;
                }
                _PauseTime = 0;
                _PauseDelayTime = PAUSE_DELAY;
            }
            else
            {
                //Normal animation and also movement.

                var outOfSwoopableRange = (X <= _LeftX && Flipped) || (X > _RightX && !Flipped);
                // Crossing spawn to the other side clears the flight-side lock.
                if (_LastFlewOnSide != 0 && Math.Sign(X - _SpawnPoint.X) != _LastFlewOnSide)
                    _LastFlewOnSide = 0;

                if (outOfSwoopableRange)
                {
                    Flipped = !Flipped;
                    if (_PauseDelayTime == 0)
                    {
                        // An edge pause needs a 3/5 roll, the pause count within one of its cap
                        // and no flight-side lock. It does not increment _RandomPauses.
                        if (_Game.RNG.Next(5) < 3 && _RandomPauses >= RandomPauseCap - 1 && _LastFlewOnSide == 0)
                        {
                            _PauseTime = PAUSE_DURATION;
                            _HonksThisPause = 0;
                        }
                    }
                }
                else
                {
                    X += DX * 2;
                    // Rolls only on every 10th frame, with a 1/9 chance.
                    if (_PauseDelayTime == 0 && FrameCount % 10 == 0 && _Game.RNG.Next(9) == 0)
                    {
                        // Before the fight, pauses are not capped.
                        if ((_RandomPauses < RandomPauseCap || !_Active))
                        {
                            if (_LastFlewOnSide == 0)
                            {
                                _PauseTime = PAUSE_DURATION;
                                _HonksThisPause = 0;
                                _RandomPauses++;
                            }
                        }
                    }
                }
            }
        }

        private void UpdateFly()
        {
            if (FrameCount % 4 == 1)
            {
                TQAudio.PlaySound("flap");
            }

            Y--;
            // Y moves 1 px per frame, so this equality is met on one frame. StopOnPlatform rolls
            // RNG on every read and is read only when Y matches, because && short-circuits.
            if (Y == _PlatformHeight && StopOnPlatform)
            {
                Transition(GhoydraAction.Fall);
                // This must come after Transition, which sets _FallStage to 9. -16 / 6 gives a
                // 2-px upward start.
                _FallStage = -16;
                _FallStopAtPlatform = true;
            }
            if (Y == _HoverHeight)
            {
                // Next(1) always returns 0, so at 1 health he always falls here; at 2 health the
                // chance is 1/2.
                if (Health <= 2 && _Game.RNG.Next(Health) == 0)
                {
                    Transition(GhoydraAction.Fall);
                    _FallStage = -16;
                    _FallStopAtPlatform = true;
                }
                else
                {
                    Transition(GhoydraAction.Hover);
                }
            }
            RandomForwardHonk();
        }

        private void UpdateHover()
        {
            if (_PauseTime > 0) _PauseTime--;
            if (!IsHonking && _PauseTime == 0)
            {
                // Swoops with a 3/4 chance, otherwise hovers for another PAUSE_DURATION.
                if (_Game.RNG.Next(4) != 0) Transition(GhoydraAction.Swoop);
                else _PauseTime = PAUSE_DURATION;
            }
        }

        private void UpdateFall()
        {
            //Update base side to side, plus down faster and faster

            MoveStepped(0, _FallStage / 6, !_FallStopAtPlatform);
            // The cap of 30 limits falling to 5 px per frame.
            _FallStage = Math.Min(_FallStage + 1, 30);

            // KnockbackTime == 1 is the last knockback frame. Resetting it there keeps the
            // knockback going for the whole damaged fall.
            if (IsInKnockback && KnockbackTime == 1 && _TookDamageFromKnockback)
            {
                //If damaged for realz, extend the knockback stun to under the platform.
                KnockbackTime = KNOCKBACK_DURATION;
            }

            // Landing also ends knockback immediately.
            if (_FallStopAtPlatform && CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false))
            {
                Transition(GhoydraAction.Stand);
                KnockbackTime = 0;
            }
            else if (Y >= _SpawnPoint.Y)
                Transition(GhoydraAction.Swim);
        }

        private void UpdateSwoop()
        {
            if (FrameCount % 4 == 1 && !(X < _SpawnPoint.X ^ Flipped))
            {
                TQAudio.PlaySound("flap");
            }

            // Turns around and falls once he is 96 px past spawn in his facing direction.
            if ((!Flipped && X >= _SpawnPoint.X + 96) || 
                (Flipped && X <= _SpawnPoint.X - 96))
            {
                Flipped = !Flipped;
                Transition(GhoydraAction.Fall);
                _FallStage = -16;
                // Only at 1 health does a swoop end on the platform.
                _FallStopAtPlatform = Health == 1;
            }
            else
            {
                //(y - 48) / (x - 48), gradual fall
                var progress = X - _SpawnPoint.X;
                // progress is measured along the facing direction, so a swoop dips down before
                // spawn and climbs after it. For example, -100 moves 2 across and 2 down.
                if (Flipped) progress = -progress;

                if (progress <= -80)
                    MoveStepped(2 * DX, 2, true);
                else if (progress <= -48)
                    MoveStepped(2 * DX, 1, true);
                else if (progress <= -16)
                    MoveStepped(4 * DX, 1, true);
                else if (progress < 16)
                    MoveStepped(4 * DX, 0, false);
                else if (progress < 48)
                    MoveStepped(4 * DX, -1, false);
                else if (progress < 80)
                    MoveStepped(2 * DX, -1, false);
                else
                    MoveStepped(2 * DX, -2, false);
            }
        }

        private void UpdateStand()
        {
            if (_PauseTime > 0)
            {
                _PauseTime--;
                RandomForwardHonk();
            }
            if (!IsHonking && _PauseTime == 0)
            {
                // Leaves standing with a 3/4 chance. At 2 or less health, 1 in 3 of those becomes
                // a fall instead of a walk.
                if (_Game.RNG.Next(4) != 0)
                {
                    if (Health <= 2 && _Game.RNG.Next(3) == 0)
                        Transition(GhoydraAction.Fall);
                    else
                        Transition(GhoydraAction.Walk);
                }
                else
                    _PauseTime = PAUSE_DURATION;
            }
        }

        private void UpdateWalk()
        {
            //Get up, slowly walk around

            X += DX * 2;

            if ((X <= _LeftX && Flipped) || (X > _RightX && !Flipped))
            {
                Flipped = !Flipped;
                Transition(GhoydraAction.Fall);
                // Walking past an edge drops through, with no platform stop.
                _FallStopAtPlatform = false;
            }
        }

        private void RandomForwardHonk(bool forceHonk = false)
        {
            // Each honk adds 30 to the timer, which is not capped. Once it reaches 75, honks lock
            // until the timer drains to 0; three quick honks give 90 frames.
            if (!_RandomHonkCooldown &&
                (forceHonk || _Game.RNG.Next(30) < (_Action == GhoydraAction.Fly ? 2 : 1))
                )
            {
                var i = _Game.RNG.Next(3);
                // A busy head is skipped without retrying.
                if (!_Heads[i].IsHonking)
                {
                    _Heads[i].Honk(GhoydraHeadHonkDirection.Natural);
                    _RandomHonkCooldownTimer += COOLDOWN_CONTRIBUTION;
                    if (_RandomHonkCooldownTimer >= COOLDOWN_CAP)
                        _RandomHonkCooldown = true;
                }
            }
        }

        /// <summary>
        /// Static and reordered in place, so it is shared by all instances and its order persists
        /// between calls.
        /// </summary>
        private static readonly List<GhoydraHeadHonkDirection> __Directions
            = new List<GhoydraHeadHonkDirection>
            {
                GhoydraHeadHonkDirection.Back,
                GhoydraHeadHonkDirection.Up,
                GhoydraHeadHonkDirection.Forward,
                GhoydraHeadHonkDirection.VeryForward
            };

        private void DirectionalHonks(bool forbidBackwards)
        {
            // Ten random move-to-front operations shuffle the four directions.
            for (var i = 0; i < 10; i++)
            {
                var item = __Directions[_Game.RNG.Next(4)];
                __Directions.Remove(item);
                __Directions.Insert(0, item);
            }
            // Moving Back to the end keeps it out of the first three, the only ones used.
            if (forbidBackwards)
            {
                __Directions.Remove(GhoydraHeadHonkDirection.Back);
                __Directions.Add(GhoydraHeadHonkDirection.Back);
            }
            for (var i = 0; i < 3; i++)
            {
                _Heads[i].Honk(__Directions[i]);
            }
        }

        /// <summary>
        /// These two randomized values define the pattern.
        /// </summary>
        private bool StopOnPlatform
        {
            get
            {
                // Rolls a new random value on every read.
                return Health switch
                {
                    1 => _Game.RNG.Next(2) == 0,
                    3 => _Game.RNG.Next(2) == 0,
                    5 => true,
                    6 => true,
                    _ => false,
                };
            }
        }

        private int HonkPerPauseCap => Health switch
        {
            1 => 3,
            2 => 3,
            6 => 1,
            _ => 2,
        };

        private int RandomPauseCap => Health switch
        {
            1 => 4,
            5 => 1,
            6 => 0,
            _ => 2,
        };

        /// <summary>
        /// For animation coolness, we write a helper to determine if we're honking at all.
        /// </summary>
        private bool IsHonking
        {
            get
            {
                for (var i = 0; i < 3; i++)
                {
                    if (_Heads[i].IsHonking) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Turn off the automatic damaging code, so we can calc damage per head.
        /// </summary>
        public override bool HandleOwnCollisionChecks => true;

        /// <summary>
        /// Big ouch! Checks collisions with all of the Ghoydra body _Segments.
        /// </summary>
        private bool CheckCollisionWith(BaseGameObject otherObj)
        {
            //The if below makes sure this whole function won't freeze if the heads
            //are accidentally added as a collider.
            if ((otherObj is BaseGameEnemy asEnemy) && _Segments.Contains(asEnemy)) return false; 
            // Four means the body plus three heads. Segments are excluded above so the boss never
            // collides with itself.
            for (var i = 0; i < 4; i++)
            {
                if (_Game.CheckCollision(_Segments[i], otherObj))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks collisions along the mouth bite rectangle
        /// </summary>
        /// <returns>Whether one or more parts match</returns>
        private bool CheckGaldelioBiteCollision()
        {
            for (var i = 0; i < 4; i++)
            {
                if (_Segments[i].CollisionRect.Intersects(_Game.PlayerGaldelio.BiteRect))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Custom damaging code per head
        /// </summary>
        public override void HandleCustomCollisionChecks(List<BaseGameObject> objects)
        {
            var player = _Game.PlayerGaldelio;
            if (CheckCollisionWith(player) && !IsInvulnerable)
            {
                // Only an overlapping bite hurts him; any other contact damages the player.
                if (player.IsBiting && CheckGaldelioBiteCollision())
                {
                    Damage(1, true, false);
                    // Marks real damage, so the resulting fall does not stop on the platform.
                    _TookDamageFromKnockback = true;
                }
                else _Game.ChangeActiveGaldelioHealth(-ContactDamage, false, true);
            }
            for (var i = 0; i < objects.Count; i++)
            {
                if ((objects[i] is ProjectileObject projectile) && projectile.IsFriendlyProjectile && CheckCollisionWith(projectile))
                {
                    projectile.Remove = true;
                    if (!IsInvulnerable)
                    {
                        // Projectiles deal no damage but still cause knockback. Clearing
                        // invulnerability lets the next hit land at once.
                        Damage(0, true, false);
                        _TookDamageFromKnockback = Y == _PlatformHeight;
                        InvulnerabilityTime = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Double ouch
        /// </summary>
        public override void Die()
        {
            // The heads die before the body is flagged for removal.
            for (var i = 2; i >= 0; i--) _Heads[i].Die();
            Remove = true;
            // The ghost copies the body's current sprite, position and facing.
            _Game.NewObjects.Add(new GhostObject(_Game, this, Texts["BOSS_DEFEATED"] + $"{Texts["BOSS_GHOYDRA"]}"));
            TQAudio.PlaySound("ghost");
            _Game.PlayerGaldelio.BlockInput = true;


            GameData.Bosses[0] = true;
            _Game.NewObjects.Add(new PickupObject(
                _Game, PickupType.Powerup, PowerupType.HighJump, Identifier)
            {
                X = _SpawnPoint.X,
                Y = _Game.PlayerGaldelio.Y - 0xB4,
                TargetY = _SpawnPoint.Y - 0x70
            });
        }

        /// <summary>
        /// Heads around two massive eyes
        /// </summary>
        private class GhoydraHeadObject : BaseGameEnemy
        {
            private readonly GhoydraObject _Parent;
            private readonly Point _ParentOffset;
            private ProjectileType _NaturalDirectionKind;

            /// <summary>
            /// Head animation - facing viewer, not animating honk
            /// </summary>
            private const string HEAD_NORMAL = "GHOYDRA_HEAD_NORMAL";
            /// <summary>
            /// Head animation - facing viewer, honking
            /// </summary>
            private const string HEAD_HONK = "GHOYDRA_HEAD_HONK";
            /// <summary>
            /// Head animation - <- / -> or ^ positions, not animating honk, or Y
            /// </summary>
            private const string HEAD_ANGLE = "GHOYDRA_HEAD_ANGLE";
            /// <summary>
            /// Head animation - <- / -> or ^ positions, honking
            /// </summary>
            private const string HEAD_ANGLE_HONK = "GHOYDRA_HEAD_ANGLE_HONK";
            /// <summary>
            /// How many frames a honk lasts.
            /// </summary>
            private const int HONK_TIME = 20;
            /// <summary>
            /// Honking creates lots of Projectiles; the weak sound projectile is longer lived than others.
            /// Using it as a bullet means this needs to be chained, and thus the wait.
            /// </summary>
            private const int HONK_FIRE_TIME = 12;
            /// <summary>
            /// Honking up, down, forward... these need to wait for Ghoydra pose to change, before firing off.
            /// Chances are, honking forward too early will hit nothing, honking up or down will knock things off
            /// the ground.
            /// </summary>
            private const int DIRECTIONAL_HONK_WARNING = 15;

            /// <summary>
            /// The head should know whether it's honking at all. This makes it easier.
            /// </summary>
            public bool IsHonking => _HonkDirection != GhoydraHeadHonkDirection.None;

            public GhoydraHeadObject(TQGameScreen gameScreen, GhoydraObject parent, Point parentOffset) : base(gameScreen, 0)
            {
                _Parent = parent;
                _ParentOffset = parentOffset;
                // An offset of 0 to 7 frames keeps the heads out of animation sync.
                FrameCount += _Game.RNG.Next(8); //More characterization; they don't animate in sync

                // Must match the follow logic in DoUpdate, including mirroring X when the parent
                // is flipped.
                X = _Parent.X + (_Parent.Flipped ? -_ParentOffset.X : _ParentOffset.X);
                Y = _Parent.Y + _ParentOffset.Y;
                Flipped = _Parent.Flipped;
            }

            public override string SpriteBankName
            {
                get
                {
                    switch (_HonkDirection)
                    {
                        case GhoydraHeadHonkDirection.None: return HEAD_NORMAL;
                        case GhoydraHeadHonkDirection.Natural: return HEAD_HONK;
                        case GhoydraHeadHonkDirection.Back:
                        case GhoydraHeadHonkDirection.Up:
                        case GhoydraHeadHonkDirection.Forward:
                        case GhoydraHeadHonkDirection.VeryForward:
                            return _HonkFrame >= 0 ? HEAD_ANGLE_HONK : HEAD_ANGLE;
                    }
                    throw new ArgumentException();
                }
            }

            public override int SpriteIndex
            {
                get
                {
                    switch (_HonkDirection)
                    {
                        case GhoydraHeadHonkDirection.None:
                        case GhoydraHeadHonkDirection.Natural: return (FrameCount / 4) % 4;
                        case GhoydraHeadHonkDirection.Back: return 0;
                        case GhoydraHeadHonkDirection.Up: return 1;
                        case GhoydraHeadHonkDirection.Forward: return 2;
                        case GhoydraHeadHonkDirection.VeryForward: return 3;
                    }
                    throw new ArgumentException();
                }
            }

            public override int BestiaryID => 0; // Unusued
            public override int MaxHealth => 99;
            public override int ContactDamage => 1; // Used when Ghoydra's heads directly collide with Galdelio (as if it were a boss body).
            public override bool Invincible => true; // Yes, bounce off the heads... but they can't get hurt.

            public override bool Visible => _Parent.Visible;
            public override bool SpawnAtBack => true; // More layering...

            protected override void DoUpdate()
            {
                base.DoUpdate();
                X = _Parent.X + (_Parent.Flipped ? -_ParentOffset.X : _ParentOffset.X);
                Y = _Parent.Y + _ParentOffset.Y;
                Flipped = _Parent.Flipped;
                // Heads are removed in the same frame as the parent.
                Remove = _Parent.Remove;

                if (!Remove && IsHonking)
                {
                    if (_HonkFrame == 0) TQAudio.PlaySound("honk");

                    //Making those GUST projectiles
                    if (_HonkFrame >= 0 && _HonkFrame % 3 == 1 && _HonkFrame < HONK_FIRE_TIME)
                    {
                        var pos = GetAnchorPointPosition(RepositionAnchor.ActionSpot);

                        ProjectileType projectileType;
                        int horzSpeed;
                        switch (_HonkDirection)
                        {
                            case GhoydraHeadHonkDirection.Natural:
                                projectileType = _NaturalDirectionKind;
                                horzSpeed = DX;
                                break;
                            case GhoydraHeadHonkDirection.Back:
                                projectileType = ProjectileType.WeakSoundUpFast;
                                horzSpeed = -DX;
                                break;
                            case GhoydraHeadHonkDirection.Up:
                                projectileType = ProjectileType.WeakSoundUpOnly;
                                horzSpeed = DX;
                                break;
                            case GhoydraHeadHonkDirection.Forward:
                                projectileType = ProjectileType.WeakSoundUpFast;
                                horzSpeed = DX;
                                break;
                            case GhoydraHeadHonkDirection.VeryForward:
                                projectileType = ProjectileType.WeakSoundUpSlow;
                                horzSpeed = DX;
                                break;
                            default:
                                throw new ArgumentException();
                        }

                        _Game.NewObjects.Add(new ProjectileObject(_Game, projectileType, 1, ProjectileOrigin.Other,
                            pos.X, pos.Y, horzSpeed));
                    }

                    _HonkFrame++;
                    // A natural honk lasts 20 frames. A directional honk starts at -15, so it
                    // lasts 35 frames and shows the non-honk angle sprite for the first 15.
                    if (_HonkFrame == HONK_TIME)
                    {
                        // Only directional honks re-randomize the animation phase.
                        if (_HonkDirection != GhoydraHeadHonkDirection.Natural)
                            FrameCount = _Game.RNG.Next(8);
                        _HonkDirection = GhoydraHeadHonkDirection.None;
                    }
                }
            }

            private GhoydraHeadHonkDirection _HonkDirection;
            private int _HonkFrame;
            /// <summary>
            /// Honk.
            /// </summary>
            public void Honk(GhoydraHeadHonkDirection direction)
            {
                // Requests made while the head is already honking are ignored.
                if (IsHonking) return;
                if (direction == GhoydraHeadHonkDirection.Natural)
                    _NaturalDirectionKind = _Game.RNG.Next(3) switch
                    {
                        0 => ProjectileType.WeakSoundUpSlow,
                        1 => ProjectileType.WeakSound,
                        _ => ProjectileType.WeakSoundDownSlow,
                    };
                // Horizontal is stored as Natural with StrongSound, so the stored direction is
                // never Horizontal.
                if (direction == GhoydraHeadHonkDirection.Horizontal)
                {
                    direction = GhoydraHeadHonkDirection.Natural;
                    _NaturalDirectionKind = ProjectileType.StrongSound;
                }
                _HonkFrame = direction == GhoydraHeadHonkDirection.Natural ? 0 : -DIRECTIONAL_HONK_WARNING;
                _HonkDirection = direction;
            }

            public override bool HandleOwnCollisionChecks => true;
        }

        /// <summary>
        /// None is the default value, so a new head starts not honking.
        /// </summary>
        private enum GhoydraHeadHonkDirection
        {
            None,
            Horizontal,
            Natural,
            Back,
            Up,
            Forward,
            VeryForward
        }
    }
}
