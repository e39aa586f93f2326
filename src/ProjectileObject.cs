/*
 * Spawns a short-lived projectile and moves and expires it each frame according to its
 * ProjectileType. The constructor records position and direction, then the private SetSpeed picks
 * horizontal and vertical speeds per kind. The public SetSpeed can replace these and switch on
 * gravity afterwards. DoUpdate applies gravity first, then dispatches per kind: screams fly freely
 * until a frame limit, stomps crawl along the ground pixel by pixel, and droppings and flames move
 * with collision and are removed on contact.
 */
using System;
using Microsoft.Xna.Framework;

namespace renbezo
{
	// ###################################################################
	// This class is a derivation of the basic game object (usually moving
	//  around the game world. This specific object will handle screams!

	class ProjectileObject : BaseGameObject
	{
		public readonly ProjectileType Kind;
		public readonly int Damage;
		public readonly bool IsFriendlyProjectile;

		/// <summary>
		/// Tile column of the spawn point; a stomp wave is not removed for lacking ground while it
		/// is still in this column.
		/// </summary>
		public int SafeWhileAtX;

		////////////////////////////////////////////////////////////////////

		private int _SpeedX;
		private int _SpeedY;
		private bool _Gravity;
		/// <summary>
		/// Vertical speed in quarter steps: DoUpdate raises it by one per frame and divides it by 4
		/// to get _SpeedY.
		/// </summary>
		private int _GravityStage;

		// Speed values for OffsetX:
		private const int STOMP_SPEED = 4;
		private const int SCREAM_VERY_SLOW_SPEED = 2;
		private const int SCREAM_SLOW_SPEED = 3;
		private const int SCREAM_NORMAL_SPEED = 4;
		private const int SCREAM_FAST_SPEED = 6;

		// Durations for particles:
		private const int SCREAM_EXIST_DURATION = 24;
		private const int STOMP_EXIST_DURATION = 12;

		// Match keys in SpriteBankNames.cs:
		private const string SCREAM_WEAK = "WEAK_SCREAM_HORZ";
		private const string SCREAM_WEAK_VERT = "WEAK_SCREAM_VERT";
		private const string SCREAM_STRONG = "STRONG_SCREAM_HORZ";
		private const string STOMP = "STOMP_WAVE";
		private const string RAT_SHIT = "RAT_SHIT";
		private const string RAT_FLAME = "RAT_FLAME";

		////////////////////////////////////////////////////////////////////

		// Creation

		public ProjectileObject(TQGameScreen gameScreen, ProjectileType waveType,
			int damage, ProjectileOrigin origin, int X, int Y, int DX)
			: base(gameScreen, 0)
		{
			// Kind must be set before SetSpeed() below, which switches on it.
			this.Kind = waveType;
			this.X = X;
			this.Y = Y;
			this.DX = DX;

			this.Damage = damage;
			this.IsFriendlyProjectile = (origin == ProjectileOrigin.Galdelio);
			this.SafeWhileAtX = Map.PixelToTile(new Point(X, Y)).X;

			// Set movement speed and behavior:
			this.SetSpeed();
		}

		/// <summary>
		/// Overrides the per-kind speeds chosen in the constructor. Gravity stays off unless this
		/// is called with hasGravity set.
		/// </summary>
		public void SetSpeed(int speedX, int speedY, bool hasGravity)
		{
			this._SpeedX = speedX;
			this._SpeedY = speedY;
			this._Gravity = hasGravity;

			if(hasGravity)
			{
				// Scales the speed to quarter steps with an extra 3 toward its sign. For speedY =
				// -2 this gives -8 - 3 = -11, and the first update gives -10 / 4 = -2, so the
				// start speed holds for a few frames. For speedY = 2 it gives 11, and the first
				// update gives 12 / 4 = 3.
				_GravityStage = (speedY * 4) + (3 * Math.Sign(speedY));
			}
		}

		/// <summary>
		/// Horizontal speeds are magnitudes that later get multiplied by DX; vertical speeds are
		/// signed, with negative values moving up. Any kind not listed throws ArgumentException.
		/// </summary>
		private void SetSpeed()
		{
			// Setup sprite form and movement (more of a logical thing):

			switch (Kind)
			{
				case ProjectileType.WeakSound:
					_SpeedX = SCREAM_NORMAL_SPEED;
					break;
				case ProjectileType.WeakSoundUpOnly:
					_SpeedX = 0;
					break;
				case ProjectileType.WeakSoundUpFast:
					_SpeedX = SCREAM_SLOW_SPEED;
					break;
				case ProjectileType.WeakSoundUpSlow:
					_SpeedX = SCREAM_NORMAL_SPEED;
					break;
				case ProjectileType.WeakSoundDownSlow:
					_SpeedX = SCREAM_NORMAL_SPEED;
					break;
				case ProjectileType.StrongSound:
					_SpeedX = SCREAM_FAST_SPEED;
					break;
				case ProjectileType.Stomp:
					_SpeedX = STOMP_SPEED;
					break;
				case ProjectileType.Shit:
					_SpeedX = 0;
					break;
				case ProjectileType.Flame:
					_SpeedX = 0;
					break;
				default:
					throw new ArgumentException();
			}
			switch (Kind)
			{
				case ProjectileType.WeakSound:
					_SpeedY = 0;
					break;
				case ProjectileType.WeakSoundUpOnly:
					_SpeedY = -SCREAM_NORMAL_SPEED;
					break;
				case ProjectileType.WeakSoundUpFast:
					_SpeedY = -SCREAM_SLOW_SPEED;
					break;
				case ProjectileType.WeakSoundUpSlow:
					_SpeedY = -SCREAM_VERY_SLOW_SPEED;
					break;
				case ProjectileType.WeakSoundDownSlow:
					_SpeedY = SCREAM_VERY_SLOW_SPEED;
					break;
				case ProjectileType.StrongSound:
					_SpeedY = 0;
					break;
				case ProjectileType.Stomp:
					_SpeedY = 0;
					break;
				case ProjectileType.Shit:
					_SpeedY = 0;
					break;
				case ProjectileType.Flame:
					_SpeedY = 0;
					break;
				default:
					throw new ArgumentException();
			}
		}

		////////////////////////////////////////////////////////////////////

		public override string SpriteBankName
		{
			get
			{
				switch (Kind)
				{
					case ProjectileType.WeakSound:
						return SCREAM_WEAK;
					case ProjectileType.WeakSoundUpOnly:
					case ProjectileType.WeakSoundUpFast:
						return SCREAM_WEAK_VERT;
					case ProjectileType.WeakSoundUpSlow:
					case ProjectileType.WeakSoundDownSlow:
						return SCREAM_WEAK;
					case ProjectileType.StrongSound:
						return SCREAM_STRONG;
					case ProjectileType.Stomp:
						return STOMP;
					case ProjectileType.Shit:
						return RAT_SHIT;
					case ProjectileType.Flame:
						return RAT_FLAME;
					default:
						throw new ArgumentException();
				}
			}
		}

		public override int SpriteIndex
		{
			get
			{
				switch (Kind)
				{
					case ProjectileType.Shit:
						return 0;
					case ProjectileType.Flame:
						// Flame alternates between two frames, changing every 2 ticks; the other
						// animated kinds cycle through four frames, one per tick.
						return (FrameCount / 2) % 2;
					default:
						return FrameCount % 4;
				}
			}
		}

		public override bool NoClipping { get { return true; } }

		public override bool RemoveOnSuspend { get { return true; } }

		public override bool InFrontOfForeground 
		{
			get
			{
				switch (Kind)
				{
					case ProjectileType.Stomp:
						return false;
					default:
					return true;
				}
			}
		}

		////////////////////////////////////////////////////////////////////

		protected override void DoUpdate()
		{
			// Particles can use gravity:
			if (_Gravity)
			{
				// Incrementally accelerate downwards, to a max velocity:
				_GravityStage = Math.Min(_GravityStage + 1, 35);
				// The cap of 35 limits the fall speed to 35 / 4 = 8 pixels per frame, since
				// integer division truncates.
				_SpeedY = _GravityStage / 4;
			}

			switch (Kind)
			{
				case ProjectileType.WeakSound:
				case ProjectileType.StrongSound:
				case ProjectileType.WeakSoundUpOnly:
				case ProjectileType.WeakSoundUpFast:
				case ProjectileType.WeakSoundUpSlow:
				case ProjectileType.WeakSoundDownSlow:
					HandleInstantMovement();
					HandleTerminate(SCREAM_EXIST_DURATION);
					break;
				case ProjectileType.Stomp:
					HandleStompMovement();
					HandleTerminate(STOMP_EXIST_DURATION);
					break;
				case ProjectileType.Shit:
					// Moves with _SpeedX scaled by the facing direction DX, and with _SpeedY as it
					// stands.
					MoveStepped(_SpeedX * DX, _SpeedY);

					// Bounce:
					if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom)
						&& !(CheckSolidAlongEdge(SolidityCheckEdge.Top)))
					{
						// Flips the downward momentum into an upward bounce of at least 7 quarter
						// steps. A stage of 35 becomes -35, giving a rise of about 8; a stage of 5
						// becomes -7, giving -6 / 4 = -1 on the next frame.
						_GravityStage = Math.Min(-_GravityStage, -7);
					}

					// Delete if hitting wall or damaging tile:
					if (CheckSolidAlongEdge(SolidityCheckEdge.Front)
						|| Map.CheckForTilePropertyByPixel(new Point(X, Y - 8), MapManager.TILEPROPS_DAMAGE))
					{
						Remove = true;
					}
					break;
				case ProjectileType.Flame:
					MoveStepped(_SpeedX * DX, _SpeedY);

					// Delete if hittting ground or ceiling:
					if (CheckSolidAlongEdge(SolidityCheckEdge.Bottom)
						|| CheckSolidAlongEdge(SolidityCheckEdge.Top))
					{
						Remove = true;
					}

					// Delete if hitting wall or damaging tile:
					if (CheckSolidAlongEdge(SolidityCheckEdge.Front)
						|| Map.CheckForTilePropertyByPixel(new Point(X, Y - 8), MapManager.TILEPROPS_DAMAGE))
					{
						Remove = true;
					}
					break;
				default:
					HandleTerminate(1);
					break;
			}
		}

		////////////////////////////////////////////////////////////////////

		private void HandleTerminate(int duration)
		{
			// Remove when timer runs out:
			if (FrameCount > duration)
			{
				Remove = true;
			}
		}

		/// <summary>
		/// Moves without any solidity checks, which lets screams pass through terrain.
		/// </summary>
		private void HandleInstantMovement()
		{
			X += _SpeedX * DX;
			Y += _SpeedY;
		}

		private void HandleStompMovement()
		{
			// Copied once before the loop, so every step in this frame compares against the same
			// spawn column.
			int safeTile = SafeWhileAtX;

			// Moves one pixel per step, so a wave with speed 4 checks the ground and the wall four
			// times per frame and stops at the first pixel that fails.
			for (int i = 0; i < _SpeedX; i++)
			{
				// Move one pixel at a time:
				X += DX;

				// Also remove, when..
				//  (1) Projectile is about to leave solid ground.
				if ((!CheckSolidAlongEdge(SolidityCheckEdge.Bottom)
					&& Map.PixelToTile(new Point(X, Y)).X != safeTile)
				//  (2) Projectile is in a wall
					|| CheckSolidAlongEdge(SolidityCheckEdge.Front))
				{
					Remove = true;
					return;
				}
			}
		}
	}
}
