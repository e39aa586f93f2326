/*
 * Drives a rescuable creature that alternates between perching in place and walking back and
 * forth, with each phase timed by a random countdown. The sprite bank, the frame and the draw
 * layer all follow whether the perch timer is running. In cage mode the timings change, the
 * creature cannot be rescued, and index 1 is held in the perch phase; outside cage mode, touching
 * the player rescues it and removes it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace renbezo
{
	// ###################################################################
	// This class is a derivation of the basic enemy game object

	class TielletObject : BaseGameEnemy
	{
		private readonly int _TielletIndex;
		private readonly bool _CageMode;
		private int _PerchTimer;
		private int _PerchDelayTimer;

		////////////////////////////////////////////////////////////////////

		// Creation

		public TielletObject(TQGameScreen gameScreen, int identifier, int tielletIndex, bool cageMode)
			: base(gameScreen, identifier)
		{
			this._TielletIndex = tielletIndex;
			this._CageMode = cageMode;
			// _CageMode has to be assigned before this call, because the timer range depends on
			// it. A new creature therefore starts out perching.
			this.ResetPerchTimer();
		}

		////////////////////////////////////////////////////////////////////

		// Properties

		public override string SpriteBankName
		{
			get
			{
				string key = "TIELLET_" + _TielletIndex.ToString() + "_";

				if (_PerchTimer > 0)
				{
					key = key + "PERCH";
				}
				else 
				{
					key = key + "WALK";
				}

				return key;
			}
		}

		public override int SpriteIndex
		{
			get
			{
				// Cage mode: Some are perching, the others are walking:
				if (_PerchTimer > 0)
				{
					if (!_CageMode || _TielletIndex == 0 || _TielletIndex == 4)
					{
						// Outside cage mode every perching creature uses frame 1; in cage mode
						// only indices 0 and 4 use it, and the others use frame 0.
						return 1;
					}
					else
					{
						return 0;
					}
				}

				return (FrameCount / 2) % 4;
			}
		}

		public override int BestiaryID { get { return 0; } }

		public override int MaxHealth { get { return 99; } }
		public override int ContactDamage { get { return 0; } }

		public override bool HandleOwnCollisionChecks { get { return true; } }

		public override bool InFrontOfForeground { get { return (_PerchTimer > 0); } }

		////////////////////////////////////////////////////////////////////

		public override void HandleCustomCollisionChecks(List<BaseGameObject> objects)
		{
			// Rescue Tiellet when standing on top of it:
			if (!_CageMode
				&& _Game.CheckCollision(this, _Game.PlayerGaldelio))
			{
				_Game.HandleTielletRescue(_TielletIndex);
				Remove = true;
			}
		}

		protected override void DoUpdate()
		{
			base.DoUpdate();

			// In cage mode: Tiellet 1 keeps perching:
			if (_CageMode && _TielletIndex == 1)
			{
				// Refilled on every update, so after the decrement below it is 9 and never reaches
				// 0, and this creature never walks.
				_PerchTimer = 10;
			}

			// Perching mode:
			if (_PerchTimer > 0)
			{
				_PerchTimer--;

				if (_PerchTimer <= 0)
				{
					this.ResetPerchDelayTimer();
					// Picks a random facing when perching ends; DX itself is not changed here.
					this.Flipped = (_Game.RNG.Next(2) == 1);
				}
			}
			// Walking mode:
			else
			{
				_PerchDelayTimer--;

				if (_PerchDelayTimer <= 0)
				{
					this.ResetPerchTimer();
				}
				else
				{
					MoveStepped(DX, 0);

					// Turn around:
					bool turnAround = false;

					// When walking a wall
					if (CheckSolidAlongEdge(SolidityCheckEdge.Front, false))
					{
						turnAround = true;
					}

					// When walking the edge of the world
					if (Map.GetTilePropertyByPixel(new Point(X + (5 * DX), Y + 1)) == TileProperty.SolidToEverything)
					{
						turnAround = true;
					}

					if (turnAround)
					{
						DX = -DX;
					}
				}
			}
		}

		////////////////////////////////////////////////////////////////////

		private void ResetPerchTimer()
		{
			// Cage mode perches for at least 90 frames plus a random RNG.Next(180) roll; otherwise
			// for 30 plus an RNG.Next(30) roll.
			_PerchTimer = (_CageMode ? 90 : 30) + _Game.RNG.Next(_CageMode ? 180 : 30);
		}

		private void ResetPerchDelayTimer()
		{
			// Walking lasts 15 plus an RNG.Next(30) roll in cage mode, and 60 plus an
			// RNG.Next(180) roll otherwise.
			_PerchDelayTimer = (_CageMode ? 15 : 60) + _Game.RNG.Next(_CageMode ? 30 : 180);
		}
	}
}
