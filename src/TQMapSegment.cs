/*
 * Reads map segments, which are 16 by 16 tile blocks, from the "map" data resource. LoadStaticData
 * has to run first: it opens the shared stream, initializes tile properties, reads the header and
 * records each segment's identifier at its grid position. Each constructor then seeks that shared
 * stream to one fixed-size bank, decodes tiles, objects, switches and music, and applies switch
 * and destroyed-tile changes on top. ApplySwitch and UpdateAnimatedTiles edit the loaded tiles
 * afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

namespace renbezo
{
	/// <summary>
	/// Kind chooses how Value is read: as a bank index, as a segment identifier, or ignored for a
	/// null map.
	/// </summary>
	internal struct MapIdentity
	{
		public TQMapLoadParam Kind;
		public int Value;

		public MapIdentity(TQMapLoadParam kind, int value=0)
		{
			Kind = kind;
			Value = value;
		}
	}

	internal class TQMapSegment
	{
		//Map resource
		private static Stream _MapData;
		private static BinaryReader _Reader;
		/// <summary>
		/// Header bytes before the first bank: a 4-byte start map ID, two 1-byte start coordinates
		/// and two 2-byte map dimensions.
		/// </summary>
		private const int MAPDATA_HEADER_SIZE = 10;
		/// <summary>
		/// One bank is 351 bytes: 4 for flags, 4 for the location, then 343 for the 16-byte
		/// palette, 256 tile bytes, 32 object bytes, 32 switch bytes and 7 music characters.
		/// </summary>
		private const int BANK_SIZE = 343 + 8;

		//Data retrieved from a segment
		public int Identifier;
		public Point Location;
		private int _LinkedMaps;
		public readonly TQMapTile[,] TileData = new TQMapTile[16, 16];
		public string Music = "";

		/// <summary>
		/// Bits 0 to 3 of _LinkedMaps, which LoadData takes from bits 24 to 27 of the segment
		/// flags.
		/// </summary>
		public bool SuspendLinkUp => (_LinkedMaps & 1) != 0;
		public bool SuspendLinkRight => (_LinkedMaps & 2) != 0;
		public bool SuspendLinkDown=> (_LinkedMaps & 4) != 0;
		public bool SuspendLinkLeft => (_LinkedMaps & 8) != 0;

		//Data with global scope
		private static GaldelioLocation _GaldelioStartPosition;
		private static int?[,] _MapIDs;

		public static int MapWidth { get; private set; }
		public static int MapHeight { get; private set; }
		
		public static int SegmentCount { get; private set; }

		
		public static void LoadStaticData()
		{
			_MapData = TQData.GetFile("map");
			_Reader = new BinaryReader(_MapData, Encoding.ASCII, true);

			TQTileProperties.Initialize(); //this creates the tile properties
			
			_GaldelioStartPosition = new GaldelioLocation
			{
				MapID = _Reader.ReadInt32(),
				X = _Reader.ReadByte(),
				Y = _Reader.ReadByte()
			};
			
			MapWidth = _Reader.ReadUInt16();
			MapHeight = _Reader.ReadUInt16();

			SegmentCount = 0;
			_MapIDs = new int?[MapWidth, MapHeight];
			while (_MapData.Position < _MapData.Length)
			{
				var id = _Reader.ReadInt32() & 0xFFFFFF;

				// Arguments evaluate left to right, so the first UInt16 read is the column and the
				// second the row.
				_MapIDs[_Reader.ReadUInt16(), _Reader.ReadUInt16()] = id;

				_MapData.Position += BANK_SIZE - 8; //Skip the segment's raw data AND padding bytes
				SegmentCount++;
			}
		}

		public static GaldelioLocation GaldelioStartPosition => new GaldelioLocation
		{
			MapID = _GaldelioStartPosition.MapID,
			X = _GaldelioStartPosition.X,
			Y = _GaldelioStartPosition.Y
		}; //Prevent outside calls from messing with it

		public static int?[,] MapIDs => _MapIDs;


		public TQMapSegment(MapIdentity map, bool[] switches, List<int> destroyedTiles)
		{
			int bankIndex;

			switch (map.Kind)
			{
				case TQMapLoadParam.ByIndex:
					bankIndex = map.Value;
					break;
				case TQMapLoadParam.ByIdentifier:
					bankIndex = IdentifierToIndex(map.Value);
					break;
				case TQMapLoadParam.NullMap:
					MakeNullMap();
					return;
				default:
					throw new ArgumentException();
			}

			LoadData(bankIndex);

			//Apply switches (overrides map data)
			if (switches != null)
			{
				for (var i = 0; i < TQGameData.SWITCH_COUNT; i++)
				{
					if (switches[i])
						ApplySwitch(i, null);
				}
			}

			//Apply destroyed tiles
			if (destroyedTiles != null)
			{
				for (var i = 0; i < destroyedTiles.Count; i++)
				{
					// Each entry packs a segment identifier in its low 24 bits, x in bits 24 to 27
					// and y in bits 28 to 31. The 0xF0000000 mask is a uint, so the expression
					// widens to long and the shift yields 0 to 15 even for a negative entry.
					if ((destroyedTiles[i] & 0xFFFFFF) != (Identifier & 0xFFFFFF))
						continue;

					var y = (int) ((destroyedTiles[i] & 0xF0000000) >> 28);
					var x = (destroyedTiles[i] & 0x0F000000) >> 24;
					
					// Only tiles with a destroyable effect are toggled, by flipping bit 4 of the
					// index as switches do.
					if (MapManager.TILEPROPS_DESTROYABLE.Contains(TQTileProperties.TileEffect[TileData[y, x].TileIndex]))
						TileData[y, x].TileIndex ^= 16;
				}
			}
		}

		private void MakeNullMap()
		{
			Identifier = -1;

			for (var i = 0; i < 16; i++)
			{
				for (var j = 0; j < 16; j++)
				{
					TileData[j, i].TileIndex = 47;
					TileData[j, i].ObjectIndex = -1;
					TileData[j, i].SwitchIndex = -1;
				}
			}
		}

		/// <summary>
		/// Scans banks from the first one, comparing the low 24 bits of each bank's first int, and
		/// returns the match's position in bank order or throws. It moves the shared stream, which
		/// LoadData seeks again.
		/// </summary>
		private int IdentifierToIndex(int identifier)
		{
			identifier &= 0xFFFFFF;

			var index = 0;
			var stream = _MapData;
			var reader = _Reader;
			stream.Position = MAPDATA_HEADER_SIZE;

			while (stream.Position < stream.Length)
			{
				if ((reader.ReadUInt32() & 0xFFFFFF) == identifier)
					return index;

				stream.Position += BANK_SIZE - sizeof(int);
				index++;
			}

			throw new Exception("Could not find a suitable map for identifier " + identifier.ToString("X8"));
		}

		private void LoadData(int bankIndex)
		{
			var stream = _MapData;
			var reader = _Reader;
			// Example: bank 2 starts at 2 * 351 + 10 = 712.
			stream.Position = bankIndex * BANK_SIZE + MAPDATA_HEADER_SIZE;
			//Read segment flags / identifier
			var flags = reader.ReadInt32();

			Identifier = flags & 0x00FFFFFF;
			_LinkedMaps = (flags & 0x0F000000) >> 24;

			//Read segment location
			Location = new Point { X = reader.ReadUInt16(), Y = reader.ReadUInt16() };

			//Read tile palette
			var palette = new byte[16];
			for (var i = 0; i < 16; i++)
				palette[i] = reader.ReadByte();

			//Read tiles
			byte tile;
			for (var y = 0; y < 16; y++)
			{
				for (var x = 0; x < 16; x++)
				{
					tile = reader.ReadByte();
					// The high nibble selects a palette entry and the low nibble an offset within
					// that block of 16 tiles: byte 0x3A with palette[3] = 5 gives 5 * 16 + 10 =
					// 90.
					TileData[x,y].TileIndex = (palette[(tile & 0xF0) >> 4] * 16) + (tile & 0x0F);
					TileData[x, y].ObjectIndex = -1;
					TileData[x, y].SwitchIndex = -1;
				}
			}

			//Read objects
			ushort objData;
			for (var i = 0; i < 16; i++)
			{
				objData = reader.ReadUInt16();

				//A value of $FF in the MSB means "no object", which is the default value
				if ((objData & 0xFF00) != 0xFF00)
				{
					// The high byte is the object index; the low byte holds x in its upper nibble
					// and y in its lower one, so 0x0237 places object 2 at x 3, y 7.
					var objIndex = (objData & 0xFF00) >> 8;
					var locX = (objData & 0xF0) >> 4;
					var locY = (objData & 0xF);

					TileData[locX, locY].ObjectIndex = objIndex;
				}
			}

			//Read switches
			ushort switchData;
			for (var i = 0; i < 16; i++)
			{
				switchData = reader.ReadUInt16();

				if ((switchData & 0xFF00) != 0xFF00)
				{
					var switchIndex = (switchData & 0xFF00) >> 8;
					var locX = (switchData & 0xF0) >> 4;
					var locY = (switchData & 0xF);

					TileData[locX, locY].SwitchIndex = switchIndex;
				}
			}

			Music = new string(reader.ReadChars(7)).Trim();
		}

		/// <summary>
		/// Flips bit 4 of every tile tagged with this switch, so applying it twice restores them.
		/// Changes are reported in whole-map coordinates: with Location (2, 1), tile (3, 4) becomes
		/// (35, 20); a null list skips reporting.
		/// </summary>
		public void ApplySwitch(int index, List<Point> changedTiles)
		{
			for (var y = 0; y < 16; y++)
			{
				for (var x = 0; x < 16; x++)
				{
					if (TileData[x, y].SwitchIndex == index)
					{
						TileData[x, y].TileIndex ^= 16;
						changedTiles?.Add(new Point(Location.X * 16 + x, Location.Y * 16 + y));
					}
				}
			}
		}

		/// <summary>
		/// Shifts each tile index by the offset its animation kind names, once per call. Example:
		/// tiles 10 to 12 with ForwardOne and 13 with BackThree cycle 10, 11, 12, 13, 10.
		/// </summary>
		public void UpdateAnimatedTiles()
		{
			for (var y = 0; y < 16; y++)
			{
				for (var x = 0; x < 16; x++)
				{
					switch (TQTileProperties.TileAnimation[TileData[x, y].TileIndex])
					{
						case TileAnimation.None: break;
						case TileAnimation.Unused: break;
						case TileAnimation.ForwardOne:
							TileData[x, y].TileIndex += 1;
							break;
						case TileAnimation.BackOne:
							TileData[x, y].TileIndex -= 1;
							break;
						case TileAnimation.BackThree:
							TileData[x, y].TileIndex -= 3;
							break;
						case TileAnimation.BackSeven:
							TileData[x, y].TileIndex -= 7;
							break;
						case TileAnimation.Back15:
							TileData[x, y].TileIndex -= 15;
							break;
						case TileAnimation.Back31:
							TileData[x, y].TileIndex -= 31;
							break;
					}
				}
			}
		}
	}
}
