/*
 * Supplies shared position, facing and tile-collision logic for game objects; subclasses provide
 * the sprite bank, the frame and the per-frame behaviour through DoUpdate. Update runs the
 * subclass step, then pushes the object one pixel away from any edge that overlaps solid tiles
 * unless NoClipping is set, then counts the frame. Movement goes through MoveStepped, which splits
 * a displacement into single-pixel steps, each checked against the map by CheckSolidAlongEdge
 * using the sprite bank's check distances. Anchor helpers line up collision-rectangle points
 * between sprite banks, so switching banks can keep a chosen point of the object in place.
 */
using System;
using System.Linq;
using renbezo;
using Microsoft.Xna.Framework;

namespace renbezo
{
	abstract class BaseGameObject
	{
		protected readonly TQGameScreen _Game;
		protected TQGameData GameData => _Game.GameData;
		protected MapManager Map => _Game.Map;
		protected TQTexts Texts => _Game.Texts;

		public readonly int Identifier;

		public int X;
		public int Y;
		public bool Flipped;
		public bool Suspended;
		public bool Remove;

		public abstract string SpriteBankName { get; }
		public abstract int SpriteIndex { get; }
		public virtual bool RemoveOnSuspend => false;
		public TQSpriteBank SpriteBank => SpriteBanks.GetBank(SpriteBankName);
		public TQSpriteFrame SpriteFrame => SpriteBanks.GetFrame(SpriteBankName, SpriteIndex);
		public virtual bool Visible => true;
		public virtual bool InFrontOfForeground => false;
		public virtual byte[] Filter => null;
		public virtual bool SpawnAtBack => false;

		public int DX
		{
			// Any negative value assigned flips the object and any positive value unflips it; zero
			// throws because it gives no direction.
			get => Flipped ? -1 : 1;
			set
			{
				if(value == 0)
					throw new ArgumentException();
				Flipped = value < 0;
			}
		}

		public int ActionSpotX => Flipped ?
			X + SpriteBank.ActionSpotFromHotspotFlipped.X :
			X + SpriteBank.ActionSpotFromHotspot.X;
		/// <summary>
		/// The vertical offset comes from the unflipped action spot in both facings; only the
		/// horizontal offset depends on Flipped.
		/// </summary>
		public int ActionSpotY => Y + SpriteBank.ActionSpotFromHotspot.Y;

		public int FrameCount { get; protected set; }
		
		public BaseGameObject(TQGameScreen gameScreen, int identifier)
		{
			_Game = gameScreen;
			Identifier = identifier;
		}

		public virtual bool NoClipping => false;

		/// <summary>
		/// DoUpdate runs first so clipping corrects the position it just produced, and FrameCount
		/// is incremented last, so DoUpdate sees 0 on the first call.
		/// </summary>
		public void Update()
		{
			DoUpdate();
			if(!NoClipping)
				ApplyClipping();
			FrameCount++;
		}

		/// <summary>
		/// Each check passes checkForInside, which probes one pixel inside the edge, so a hit means
		/// the edge overlaps a solid tile and the object moves one pixel away from it. Vertical
		/// checks run only when FootCheckSideDistance is positive, and the head check also needs
		/// HeadCheckAboveDistance.
		/// </summary>
		private void ApplyClipping()
		{
			var bank = SpriteBank;
			int distOnLeft = Flipped ? bank.SideCheckBehindDistance : bank.SideCheckAheadDistance;
			int distOnRight = Flipped ? bank.SideCheckAheadDistance : bank.SideCheckBehindDistance;
			if(distOnLeft > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Left, true, true))
				X++;
			if(distOnRight > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Right, true, true))
				X--;
			if(bank.FootCheckSideDistance > 0)
			{
				if(bank.HeadCheckAboveDistance > 0 && CheckSolidAlongEdge(SolidityCheckEdge.Top, true, true))
					Y++;
				if(CheckSolidAlongEdge(SolidityCheckEdge.Bottom, true, true))
					Y--;
			}
		}

		protected abstract void DoUpdate();
		protected virtual TileProperty[] NonSolidTileTypes => MapManager.TILEPROPS_NONSOLID_ALL;

		public virtual bool IsEnemy => false;
		public virtual bool CanDrawFlipped => true;

		/// <summary>
		/// Steps blocked by solids are skipped but still used up, so a wall on one axis does not
		/// stop movement on the other. Only movementX is made absolute; movementY keeps its sign
		/// and is counted toward zero by subtracting signY.
		/// </summary>
		public void MoveStepped(int movementX, int movementY, bool ignorePlatform = false)
		{
			int signX = Math.Sign(movementX);
			int signY = Math.Sign(movementY);
			movementX = Math.Abs(movementX);
			if(movementX == 0)
			{
				while(movementY != 0)
				{
					MoveStepVertical(signY, ignorePlatform);
					movementY -= signY;
				}
				return;
			}
			if(movementY == 0)
			{
				while(movementX != 0)
				{
					MoveStepHorizontal(signX);
					movementX--;
				}
				return;
			}
			// A horizontal step is taken only when the remaining vertical-to-horizontal ratio
			// falls below the starting ratio, which keeps the path close to the straight line.
			// Example (2, 2): the ratio starts at 1, and the steps go vertical, horizontal,
			// vertical, horizontal.
			double pacingDirectly = (double)Math.Abs(movementY) / movementX;
			while(movementX != 0 || movementY != 0)
			{
				if(movementX != 0 &&
					((double)Math.Abs(movementY) / movementX < pacingDirectly || movementY == 0))
				{
					MoveStepHorizontal(signX);
					movementX--;
				}
				else
				{
					MoveStepVertical(signY, ignorePlatform);
					movementY -= signY;
				}
			}
		}
		/// <summary>
		/// The edge is probed before moving; if it is solid, X stays unchanged.
		/// </summary>
		public void MoveStepHorizontal(int dX)
		{
			if(!CheckSolidAlongEdge(dX < 0 ? SolidityCheckEdge.Left : SolidityCheckEdge.Right))
				X += dX;
		}
		public void MoveStepVertical(int dY, bool ignorePlatform = false)
		{
			// Upward steps always ignore platforms, so an object passes up through platform tiles
			// but can land on them from above.
			ignorePlatform |= dY < 0;
			if(!CheckSolidAlongEdge(dY < 0 ? SolidityCheckEdge.Top : SolidityCheckEdge.Bottom, ignorePlatform))
				Y += dY;
		}

		/// <summary>
		/// When unflipped, Front maps to Right and Back to Left; when flipped, the two swap.
		/// </summary>
		public SolidityCheckEdge GetAbsoluteCheckEdge(SolidityCheckEdge relativeEdge)
		{
			switch(relativeEdge)
			{
				case SolidityCheckEdge.Front: return Flipped ? SolidityCheckEdge.Left : SolidityCheckEdge.Right;
				case SolidityCheckEdge.Back: return Flipped ? SolidityCheckEdge.Right : SolidityCheckEdge.Left;
				default: return relativeEdge;
			}
		}
		/// <summary>
		/// Builds a probe segment from pos1 to pos2 just outside the chosen edge, or one pixel
		/// inside it with checkForInside. The top and bottom segments span plus or minus
		/// FootCheckSideDistance around X, and the side segments run from one row below the head
		/// line down to Y. The result is true when the map does not report the whole segment as
		/// matching the allowed non-solid properties.
		/// </summary>
		public bool CheckSolidAlongEdge(SolidityCheckEdge edge, bool ignorePlatforms = false, bool checkForInside = false)
		{
			edge = GetAbsoluteCheckEdge(edge);
			Point pos1;
			Point pos2;
			var bank = SpriteBank;
			switch(edge)
			{
				case SolidityCheckEdge.Top:
					pos1 = new Point(X - bank.FootCheckSideDistance, Y - bank.HeadCheckAboveDistance);
					pos2 = new Point(X + bank.FootCheckSideDistance, Y - bank.HeadCheckAboveDistance);
					if(checkForInside)
					{
						pos1.Y++;
						pos2.Y++;
					}
					break;
				case SolidityCheckEdge.Right:
					int distOnTop = Flipped ? bank.SideCheckBehindDistance : bank.SideCheckAheadDistance;
					pos1 = new Point(X + distOnTop, Y - bank.HeadCheckAboveDistance + 1);
					pos2 = new Point(X + distOnTop, Y);
					if(checkForInside)
					{
						pos1.X--;
						pos2.X--;
					}
					break;
				case SolidityCheckEdge.Bottom:
					pos1 = new Point(X - bank.FootCheckSideDistance, Y + 1);
					pos2 = new Point(X + bank.FootCheckSideDistance, Y + 1);
					if(checkForInside)
					{
						pos1.Y--;
						pos2.Y--;
					}
					break;
				case SolidityCheckEdge.Left:
					int distOnBottom = Flipped ? bank.SideCheckAheadDistance : bank.SideCheckBehindDistance;
					pos1 = new Point(X - distOnBottom, Y - bank.HeadCheckAboveDistance + 1);
					pos2 = new Point(X - distOnBottom, Y);
					if(checkForInside)
					{
						pos1.X++;
						pos2.X++;
					}
					break;
				default:
					throw new ArgumentException();
			}
			// Platforms count as solid only for a Bottom check and only when Y % 16 is 15. For
			// example, Y = 47 can rest on a platform, but Y = 46 passes through. For a negative Y
			// the remainder is never 15, so platforms are ignored there.
			ignorePlatforms |= edge != SolidityCheckEdge.Bottom;
			ignorePlatforms |= Y % 16 != 15;
			var propsArray = NonSolidTileTypes;
			if(ignorePlatforms)
				propsArray = propsArray.Concat(MapManager.TILEPROPS_PLATFORM).ToArray();
			return !Map.CheckForTilePropertyAlongLineByPixel(pos1, pos2, propsArray, LineCheckKind.MatchAll);
		}
		/// <summary>
		/// True only when the support disappears once platforms are ignored, meaning the object
		/// stands on a platform rather than on solid ground.
		/// </summary>
		public bool CheckStandingOnPlatform()
		{
			return CheckSolidAlongEdge(SolidityCheckEdge.Bottom, false, false) &&
				!CheckSolidAlongEdge(SolidityCheckEdge.Bottom, true, false);
		}
		/// <summary>
		/// The low three bits give the column and bits 3–4 give the row. Columns 3 and 4 are
		/// resolved by facing: a value of 11 gives column 3 and row 1, and column 3 becomes 0 when
		/// unflipped or 2 when flipped.
		/// </summary>
		private void ResolveAnchorPoint(RepositionAnchor anchor, out int xIndex, out int yIndex)
		{
			xIndex = (int)anchor & 7;
			yIndex = ((int)anchor & (3 << 3)) >> 3;
			switch(xIndex)
			{
				case 3: xIndex = Flipped ? 2 : 0; break;
				case 4: xIndex = Flipped ? 0 : 2; break;
			}
		}
		/// <summary>
		/// The right and bottom positions use Width - 1 and Height - 1, so they fall on the last
		/// pixel inside the rectangle. Example: a rectangle with X = -4 and Width = 8, for an
		/// object at X = 100, gives columns 96, 100 and 103.
		/// </summary>
		public Point GetAnchorPointPosition(RepositionAnchor anchor)
		{
			if(anchor == RepositionAnchor.Hotspot)
				return new Point(X, Y);

			var bank = SpriteBank;
			if(anchor == RepositionAnchor.ActionSpot)
			{
				var actionSpotFromHotspot = Flipped ? bank.ActionSpotFromHotspotFlipped : bank.ActionSpotFromHotspot;
				return new Point(X + actionSpotFromHotspot.X, Y + actionSpotFromHotspot.Y);
			}

			ResolveAnchorPoint(anchor, out var indexX, out var indexY);
			var collisionRect = Flipped ? bank.CollisionRectFromHotspotFlipped : bank.CollisionRectFromHotspot;
			return new Point(
				(indexX switch
				{
					0 => X + collisionRect.X,
					1 => X + collisionRect.X + collisionRect.Width / 2,
					2 => X + collisionRect.X + collisionRect.Width - 1,
					_ => throw new ArgumentException()
				}),
				(indexY switch
				{
					0 => Y + collisionRect.Y,
					1 => Y + collisionRect.Y + collisionRect.Height / 2,
					2 => Y + collisionRect.Y + collisionRect.Height - 1,
					_ => throw new ArgumentException()
				})
			);
		}
		/// <summary>
		/// Shifts X and Y so that the anchor point in the new bank lands where it was in the old
		/// one; it does not change the bank or Flipped itself. invertDirection picks the new bank's
		/// rectangle for the opposite facing. Example: column 2 with an old rect of Left -4, Width
		/// 8 gives 3, and a new rect of Left -6, Width 12 gives 5, so X drops by 2.
		/// </summary>
		public void PositionByCollisionAnchor(RepositionAnchor anchor, string newSpriteBank, bool invertDirection)
		{
			if(anchor == RepositionAnchor.Hotspot)
				return;

			var oldBank = SpriteBank;
			var newBank = SpriteBanks.GetBank(newSpriteBank);
			int oldPosX, oldPosY, newPosX, newPosY;

			if(anchor == RepositionAnchor.ActionSpot)
			{
				oldPosX = Flipped ? oldBank.ActionSpotFromHotspotFlipped.X : oldBank.ActionSpotFromHotspot.X;
				oldPosY = oldBank.ActionSpotFromHotspot.Y;
				newPosX = Flipped ^ invertDirection ? newBank.ActionSpotFromHotspotFlipped.X : newBank.ActionSpotFromHotspot.X;
				newPosY = newBank.ActionSpotFromHotspot.Y;
			}
			else
			{
				ResolveAnchorPoint(anchor, out var indexX, out var indexY);
				switch(indexX)
				{
					case 3: indexX = Flipped ? 2 : 0; break;
					case 4: indexX = Flipped ? 0 : 2; break;
				}
				var oldCollisionRect = Flipped ? oldBank.CollisionRectFromHotspotFlipped : oldBank.CollisionRectFromHotspot;
				var newCollisionRect = Flipped ^ invertDirection ? newBank.CollisionRectFromHotspotFlipped : newBank.CollisionRectFromHotspot;
				switch(indexX)
				{
					case 0:
						oldPosX = oldCollisionRect.Left;
						newPosX = newCollisionRect.Left;
						break;
					case 1:
						oldPosX = oldCollisionRect.Left + oldCollisionRect.Width / 2;
						newPosX = newCollisionRect.Left + newCollisionRect.Width / 2;
						break;
					case 2:
						oldPosX = oldCollisionRect.Left + oldCollisionRect.Width - 1;
						newPosX = newCollisionRect.Left + newCollisionRect.Width - 1;
						break;
					default:
						throw new ArgumentException();
				}
				switch(indexY)
				{
					case 0:
						oldPosY = oldCollisionRect.Top;
						newPosY = newCollisionRect.Top;
						break;
					case 1:
						oldPosY = oldCollisionRect.Top + oldCollisionRect.Height / 2;
						newPosY = newCollisionRect.Top + newCollisionRect.Height / 2;
						break;
					case 2:
						oldPosY = oldCollisionRect.Top + oldCollisionRect.Height - 1;
						newPosY = newCollisionRect.Top + newCollisionRect.Height - 1;
						break;
					default:
						throw new ArgumentException();
				}
			}

			// Both points are offsets from the hotspot, so their difference is the move needed to
			// line them up.
			X = X + oldPosX - newPosX;
			Y = Y + oldPosY - newPosY;
		}
		
		public bool IsInWater
		{
			get
			{
				var prop = Map.GetTilePropertyByPixel(new Point(X, Y));
				return prop == TileProperty.Water || prop == TileProperty.Watform;
			}
		}
		/// <summary>
		/// The object also needs some tile property 12 pixels above the hotspot, not just at it.
		/// </summary>
		public bool IsUnderwater => IsInWater && Map.GetTilePropertyByPixel(new Point(X, Y - 12)) != TileProperty.None;
		public bool IsInUpdraft => Map.GetTilePropertyByPixel(new Point(X, Y)) == TileProperty.Updraft;
		public Rectangle CollisionRect
		{
			get
			{
				// Rectangle is a struct, so Offset changes only this copy and not the one stored
				// in the bank.
				var rect = Flipped ? SpriteBank.CollisionRectFromHotspotFlipped : SpriteBank.CollisionRectFromHotspot;
				rect.Offset(X, Y);
				return rect;
			}
		}
		/// <summary>
		/// Returns 0 when both objects share an X, and the DX setter throws on that value.
		/// </summary>
		public int GetDXRelativeTo(BaseGameObject reference) => Math.Sign(X - reference.X);

		/// <summary>
		/// The sound plays only when the game screen reports this object inside its resume area.
		/// </summary>
		public void PlaySoundIfNear(string sound)
		{
			if(_Game.IsInsideResumeRect(this))
				TQAudio.PlaySound(sound);
		}
	}
}
