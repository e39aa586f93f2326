/*
 * Holds a single playthrough's progress (position, health, powerups, switches, bosses, warps,
 * collected items, bestiary and explored minimap) and reads or writes it as a compact binary save
 * file. ClearData resets everything to a new game, and LoadGame calls it first so that lists and
 * warp slots fill from empty. SaveGame and LoadGame must handle fields in the same order: small
 * values are packed into nibbles, bool arrays into bitmasks, and the minimap into one bit per
 * pixel. The minimap is saved together with the spawn segment's map point, so loading can place it
 * by the offset between the saved point and the current one. CompletionPercent scores the same
 * fields, with parts summing to 100 when all are complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;

namespace renbezo
{
	internal class TQGameData
	{
		private const int CURRENT_SAVE_VERSION = 10;
		public static string SaveFileName
		{
			get
			{
				var docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				return Path.Combine(docsFolder, "RenbeZoDemo", "tq11.sav");
			}
		}
		public static bool HasSaveFile => File.Exists(SaveFileName);

		/// <summary>
		/// Tries three-digit indices from 001 upward and returns the first unused file name; for
		/// example, if 001 and 002 exist it returns 003. Past 999 the D3 format simply widens.
		/// </summary>
		public static string NextScreenshotName
		{
			get
			{
				var docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				string filePathWithoutIndex = Path.Combine(docsFolder, "RenbeZoDemo", "tq-screenshot-");

				int index = 1;
				while(File.Exists(filePathWithoutIndex + index.ToString("D3") + ".bmp"))
					index++;

				return filePathWithoutIndex + index.ToString("D3") + ".bmp";
			}
		}

		public const int TOTAL_FEATHER_COUNT = 100;
		public static readonly string TOTAL_FEATHER_COUNT_STRING = TOTAL_FEATHER_COUNT.ToString();

		public long GameFrameCount;
		public int Feathers;
		public bool HaveScreamed;
		
		public GaldelioLocation GaldelioLocation = new GaldelioLocation();
		private readonly Point _GaldelioSpawnMapPoint;
		public const int INITIAL_HEALTH = 3;
		public const int HEALTH_CAP = 10;
		public int GaldelioHealth = INITIAL_HEALTH;
		public int GaldelioMaxHealth = INITIAL_HEALTH;
		/// <summary>
		/// Each PowerupType value is a bit position in Powerups.
		/// </summary>
		public class GaldelioPowerups
		{
			public int Powerups;
			public void ClearAllPowerups() => Powerups = 0;
			public bool this[PowerupType index]
			{
				get => (Powerups & 1 << (int)index) != 0;
				set
				{
					if(value)
						Powerups |= 1 << (int)index; // bit mask: bit = 1 for obtained
					else
						Powerups &= ~(1 << (int)index);
				}
			}
		}
		public readonly GaldelioPowerups Powerups = new GaldelioPowerups();

		public const int SWITCH_COUNT = 256;
		public readonly bool[] Switches = new bool[SWITCH_COUNT];

		public const int BOSS_COUNT = 32;
		public readonly bool[] Bosses = new bool[BOSS_COUNT];

		public const int WARP_COUNT = 16;
		public readonly GaldelioLocation[] Warps = new GaldelioLocation[WARP_COUNT];

		public const int TIELLET_COUNT = 5;
		public readonly bool[] Tiellets = new bool[TIELLET_COUNT];

		public readonly List<int> CollectedPickupIDs = new List<int>();
		public readonly List<int> DestroyedTileIDs = new List<int>();
		
		public readonly List<int> BestiaryIDs = new List<int>();
		public readonly TQBmp Minimap = new TQBmp(TQMapSegment.MapWidth * 16, TQMapSegment.MapHeight * 16);
		public static int TOTAL_MAP_PIXELS = TQMapSegment.SegmentCount * 16 * 16;
		/// <summary>
		/// Scans the whole minimap on every call and counts the nonzero pixels.
		/// </summary>
		public int MinimapUncoveredPixels
		{
			get
			{
				int pixels = 0;
				for(int y = 0; y < Minimap.Height; y++)
				{
					for(int x = 0; x < Minimap.Width; x++)
					{
						if(Minimap[x, y] != 0)
							pixels++;
					}
				}
				return pixels;
			}
		}

		public int CompletionPercent
		{
			get
			{
				// percentages must add up to 100
				int completion = 0;

				int tielletCount = 0;
				foreach(var tiellet in Tiellets)
					if(tiellet) tielletCount++;
				// Each tiellet is worth 5, so five tiellets give 25.
				completion += tielletCount * 5; // 25%

				foreach(var boss in Bosses.Take(12)) // 24%
					if(boss) completion += 2;
				if(Bosses[(int)Boss.Dragon + 1]) completion++; // 1%

				// Integer division rounds down: 50 feathers give 10, and 7 feathers give 140 / 100
				// = 1.
				completion += Feathers * 20 / TOTAL_FEATHER_COUNT; // 20%
				// With 28 entries as the full count, 14 entries give 140 / 28 = 5.
				completion += BestiaryIDs.Count * 10 / 28; // 10%
				completion += Warps.Count(warp => warp != null) * 10 / WARP_COUNT; // 10%

				// Max health 10 gives 7 * 5 / 7 = 5, and 6 gives 3 * 5 / 7 = 2.
				completion += (GaldelioMaxHealth - INITIAL_HEALTH) * 5 / (HEALTH_CAP - INITIAL_HEALTH); // 5%
				int powerupCount = 0;
				for(var type = PowerupType.ElevatorCard; type <= PowerupType.Starfruit; type++)
				{
					if(Powerups[type])
						powerupCount++;
				}
				// Integer division: one powerup gives 0, two or three give 1, four give 2.
				completion += powerupCount * 2 / 4; // 2%

				if(HaveScreamed) completion++; // 1%
				
				// Each frame-count threshold reached adds 1.
				if(GameFrameCount >= 27000)
					completion++;
				if(GameFrameCount >= 81000)
					completion++;

				return completion;
			}
		}

		public TQGameData()
		{
			ClearData();
			// The start segment's map location is recorded once here and serves as the reference
			// point for minimap offsets in saving and loading.
			_GaldelioSpawnMapPoint = new TQMapSegment(
				new MapIdentity(TQMapLoadParam.ByIdentifier, TQMapSegment.GaldelioStartPosition.MapID), null, null).Location;
		}

		/// <summary>
		/// Rejects indices of zero or below and duplicates; the list stays sorted, and the method
		/// returns true only when it adds something.
		/// </summary>
		public bool AddToBestiary(int index)
		{
			if(index > 0 && BestiaryIDs.IndexOf(index) < 0)
			{
				BestiaryIDs.Add(index);
				BestiaryIDs.Sort();
				return true;
			}
			return false;
		}

		public void ClearData()
		{
			HaveScreamed = false;
			GameFrameCount = 0;

			GaldelioLocation = TQMapSegment.GaldelioStartPosition;
			GaldelioMaxHealth = INITIAL_HEALTH;
			GaldelioHealth = INITIAL_HEALTH;
			Powerups.ClearAllPowerups();
			Feathers = 0;

			for(int i = 0; i < SWITCH_COUNT; i++)
			{
				Switches[i] = false;
			}
			for(int i = 0; i < BOSS_COUNT; i++)
			{
				Bosses[i] = false;
			}
			for(int i = 0; i < WARP_COUNT; i++)
			{
				Warps[i] = null;
			}
			for(int i = 0; i < TIELLET_COUNT; i++)
			{
				Tiellets[i] = false;
			}

			CollectedPickupIDs.Clear();
			DestroyedTileIDs.Clear();
			BestiaryIDs.Clear();
			Minimap.Clear();
		}

		/// <summary>
		/// With no save file, the result is the same as starting a new game.
		/// </summary>
		public void LoadGame()
		{
			if(!HasSaveFile)
			{
				ClearData();
				return;
			}

			ClearData(); // the lists and warp slots are added to below
			using(Stream stream = new FileStream(SaveFileName, FileMode.Open))
			{
				using(BinaryReader reader = new BinaryReader(stream))
				{
					// A version of 0 reads nothing further and leaves the cleared data in place.
					int version = reader.ReadUInt16();
					if(version >= 1)
					{
						int flags = reader.ReadUInt16();
						if(version == 1) flags &= ~508; // bugfix: unintentional garbage in old saves
						HaveScreamed = (flags & 2) != 0;
						GameFrameCount = reader.ReadInt64();

						GaldelioLocation.MapID = reader.ReadInt32();
						byte locationShort = reader.ReadByte();
						// The high nibble is X and the low nibble is Y, so each holds 0–15.
						GaldelioLocation.X = (locationShort & 0xF0) >> 4;
						GaldelioLocation.Y = locationShort & 0xF;
						byte healthShort = reader.ReadByte();
						// Max health is packed in the high nibble and current health in the low
						// one, so both must stay within 0–15.
						GaldelioMaxHealth = (healthShort & 0xF0) >> 4;
						GaldelioHealth = healthShort & 0xF;
						Powerups.Powerups = reader.ReadUInt16();
						Feathers = reader.ReadInt16();

						// Reads one byte per eight entries, least significant bit first; 256
						// switches use 32 bytes, 32 bosses use 4 and 5 tiellets use 1.
						void LoadBitMask(bool[] array, int maxCount)
						{
							byte bitMaskShort = 0;
							for(int i = 0; i < maxCount; i++)
							{
								if(i % 8 == 0)
									bitMaskShort = reader.ReadByte();
								array[i] = (bitMaskShort & (1 << i % 8)) != 0;
							}
						}
						LoadBitMask(Switches, SWITCH_COUNT);
						LoadBitMask(Bosses, BOSS_COUNT);

						// Warps are read into consecutive slots from 0, because saving writes only
						// the non-null slots in order.
						int warpCount = reader.ReadByte();
						for(int i = 0; i < warpCount; i++)
						{
							int warpMapID = reader.ReadInt32();
							locationShort = reader.ReadByte();
							Warps[i] = new GaldelioLocation { MapID = warpMapID, X = (locationShort & 0xF0) >> 4, Y = locationShort & 0xF };
						}

						// Saves older than version 3 keep every tiellet cleared.
						if(version >= 3)
							LoadBitMask(Tiellets, TIELLET_COUNT);

						int collectedPickupCount = reader.ReadInt32();
						for(int i = 0; i < collectedPickupCount; i++)
						{
							CollectedPickupIDs.Add(reader.ReadInt32());
						}
						int destroyedTileCount = reader.ReadInt32();
						for(int i = 0; i < destroyedTileCount; i++)
						{
							DestroyedTileIDs.Add(reader.ReadInt32());
						}

						// The count and each ID take one byte.
						int bestiaryCount = reader.ReadByte();
						for(int i = 0; i < bestiaryCount; i++)
						{
							BestiaryIDs.Add(reader.ReadByte());
						}

						// This is the spawn map point as it was when the save was written.
						Point minimapPoint = new Point(reader.ReadUInt16(), reader.ReadUInt16());
						Minimap.Clear();
						// Pixels are read row by row, eight per byte, least significant bit first,
						// and a byte can span rows. A zero width or height reads no pixel data.
						var segmentBmp = new TQBmp(reader.ReadUInt16(), reader.ReadUInt16());
						if(segmentBmp.Width > 0 && segmentBmp.Height > 0)
						{
							byte bitMaskByte = 0;
							int bitMaskBits = 0;
							for(int pixY = 0; pixY < segmentBmp.Height; pixY++)
							{
								for(int pixX = 0; pixX < segmentBmp.Width; pixX++)
								{
									if(bitMaskBits == 0)
										bitMaskByte = reader.ReadByte();
									segmentBmp[pixX, pixY] = (byte)((bitMaskByte & (1 << bitMaskBits)) != 0 ? 1 : 0);
									bitMaskBits++;
									if(bitMaskBits == 8)
										bitMaskBits = 0;
								}
							}
						}
						// The offset between the current and saved spawn points, scaled by 16,
						// shifts the stored bitmap into the current minimap.
						segmentBmp.DrawTo(Minimap,
							(_GaldelioSpawnMapPoint.X - minimapPoint.X) * 16, (_GaldelioSpawnMapPoint.Y - minimapPoint.Y) * 16);
					}
				}
			}
		}

		public void SaveGame()
		{
			// FileMode.Create overwrites any existing save.
			using(Stream stream = new FileStream(SaveFileName, FileMode.Create))
			{
				using(BinaryWriter writer = new BinaryWriter(stream))
				{
					// The version is written as a short and read back as an unsigned 16-bit value.
					writer.Write((short)CURRENT_SAVE_VERSION);
					int flags = 0;
					if(HaveScreamed) flags |= 2;
					writer.Write((ushort)flags);
					writer.Write(GameFrameCount);

					writer.Write(GaldelioLocation.MapID);
					// X and Y share one byte, so each must be 0–15 to load back correctly.
					writer.Write((byte)(GaldelioLocation.X << 4 | GaldelioLocation.Y));
					writer.Write((byte)(GaldelioMaxHealth << 4 | GaldelioHealth));
					writer.Write((short)Powerups.Powerups);
					writer.Write((short)Feathers);

					// Writes a byte after every eighth entry and after the last one, so a partial
					// final group still gets its own byte.
					void SaveBitMask(bool[] array, int maxCount)
					{
						byte bitMaskShort = 0;
						for(int i = 0; i < maxCount; i++)
						{
							if(i % 8 == 0)
								bitMaskShort = 0;
							if(array[i])
								bitMaskShort |= (byte)(1 << i % 8);
							if(i % 8 == 7 || i == maxCount - 1)
								writer.Write(bitMaskShort);
						}
					}
					SaveBitMask(Switches, SWITCH_COUNT);
					SaveBitMask(Bosses, BOSS_COUNT);

					// The count covers only non-null warps, and the loop below writes exactly
					// those.
					writer.Write((byte)Warps.Count(warp => warp != null));
					for(int i = 0; i < WARP_COUNT; i++)
					{
						if(Warps[i] == null)
							continue;
						GaldelioLocation warpLoc = Warps[i];
						writer.Write(warpLoc.MapID);
						writer.Write((byte)(warpLoc.X << 4 | warpLoc.Y));
					}

					SaveBitMask(Tiellets, TIELLET_COUNT);

					writer.Write(CollectedPickupIDs.Count);
					for(int i = 0; i < CollectedPickupIDs.Count; i++)
					{
						writer.Write(CollectedPickupIDs[i]);
					}
					writer.Write(DestroyedTileIDs.Count);
					for(int i = 0; i < DestroyedTileIDs.Count; i++)
					{
						writer.Write(DestroyedTileIDs[i]);
					}
					
					writer.Write((byte)BestiaryIDs.Count);
					for(int i = 0; i < BestiaryIDs.Count; i++)
					{
						writer.Write((byte)BestiaryIDs[i]);
					}
					
					// This header gives LoadGame the spawn point and the bitmap size it needs to
					// rebuild the minimap.
					writer.Write((ushort)_GaldelioSpawnMapPoint.X);
					writer.Write((ushort)_GaldelioSpawnMapPoint.Y);
					writer.Write((ushort)Minimap.Width);
					writer.Write((ushort)Minimap.Height);

					// Packs eight pixels per byte, least significant bit first, and flushes on the
					// last pixel so a partial final byte is still written, matching how LoadGame
					// reads.
					byte bitFullByte = 0;
					int bitMaskBits = 0;
					for(int pixY = 0; pixY < Minimap.Height; pixY++)
					{
						for(int pixX = 0; pixX < Minimap.Width; pixX++)
						{
							if(Minimap[pixX, pixY] != 0)
								bitFullByte |= (byte)(1 << bitMaskBits);
							bitMaskBits++;
							if(bitMaskBits == 8 || pixX == Minimap.Width - 1 && pixY == Minimap.Height - 1)
							{
								writer.Write(bitFullByte);
								bitFullByte = 0;
								bitMaskBits = 0;
							}
						}
					}
				}
			}
		}
	}
}
