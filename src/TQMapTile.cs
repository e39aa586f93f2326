namespace renbezo
{
	// The effect of a tile, 5 bits of its byte in the "tiles" resource; every value outside the non-solid lists of MapManager is solid
	internal enum TileProperty
	{
		None,
		Water,
		Switch,
		Damage,
		Updraft,
		Elevator,
		Platform,
		Perch,
		Watform,
		TielsOnly,
		NoTiels,
		Destructible,
		Resonant,
		Grate,
		SolidToEverything,
		/// <summary>
		/// Values 15-18 have no name; 19-31 fill out the 5-bit range.
		/// </summary>
		Unused19 = 19,
		Unused20,
		Unused21,
		Unused22,
		Unused23,
		Unused24,
		Unused25,
		Unused26,
		Unused27,
		Unused28,
		Unused29,
		Unused30,
		Unused31
	}

	// The animation of a tile, 3 bits of its byte in the "tiles" resource
	internal enum TileAnimation
	{
		None,
		Unused,
		ForwardOne,
		BackOne,
		BackThree,
		BackSeven,
		Back15,
		Back31
	}

	/// <summary>
	/// TileIndex is palette entry * 16 + nibble. ObjectIndex and SwitchIndex are -1 when absent.
	/// </summary>
	internal struct TQMapTile
	{
		public const int TILE_WIDTH = 16;
		public const int TILE_HEIGHT = 16;
		public const int TILES_PER_SEGMENT = 16;

		public int TileIndex;
		public int ObjectIndex;
		public int SwitchIndex;
	}

	internal enum TQMapLoadParam
	{
		ByIndex,
		ByIdentifier,
		NullMap
	}

	internal enum LineCheckKind
	{
		MatchAny,
		MatchAll
	}

	internal enum SolidityCheckEdge
	{
		Top,
		Right,
		Bottom,
		Left,
		Front,
		Back
	}

	// Bits 0-2: x (0 left, 1 centre, 2 right, 3 back, 4 front); bits 3-4: y (0 top, 1 middle, 2 bottom)
	internal enum RepositionAnchor
	{
		Top = 1,
		Left = 1 << 3,
		Right = 2 | 1 << 3,
		Front = 4 | 1 << 3,
		Bottom = 1 | 2 << 3,
		/// <summary>
		/// 64 and 65 lie outside the x/y bit layout above.
		/// </summary>
		Hotspot = 64,
		ActionSpot = 65
	}
}
