namespace renbezo {

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using static renbezo.TQMapSegment;

/// <summary>
/// A spawn point taken from the map. PixelLocation is the top-left corner of its tile.
/// </summary>
internal struct MapObject {
    public Point TileLocation;
    public Int32 ObjectIndex;
    public Int32 ID;
    public Point PixelLocation => new Point( this.TileLocation.X * TQMapTile.TILE_WIDTH, this.TileLocation.Y * TQMapTile.TILE_HEIGHT );
}

/// <summary>
/// Holds a grid of segments that the whole map is made of. Empty cells and out-of-range cells
/// resolve to NULL_MAP.
/// </summary>
internal class MapManager {

    //a segment is a 16x16 place in memory.

    //the segment object created when no map exists
    private readonly TQMapSegment NULL_MAP;

    /// <summary>
    /// The minimum horizontal distance from the center a map can be on before its no longer active.
    /// </summary>
    private const Int32 KEEP_ACTIVE_HORIZONTAL_RANGE = 2;
    /// <summary>
    /// The minimum vertical distance from the center a map can be on before its no longer active.
    /// </summary>
    private const Int32 KEEP_ACTIVE_VERTICAL_RANGE = 1;
    /// <summary>
    /// The minimum horizontal distance from the center a map can be on before its no longer loaded.
    /// </summary>
    private const Int32 KEEP_LOADED_HORIZONTAL_RANGE = 4;
    /// <summary>
    /// The minimum vertical distance from the center a map can be on before its no longer loaded.
    /// </summary>
    private const Int32 KEEP_LOADED_VERTICAL_RANGE = 3;
    /// <summary>
    /// The range of segments around the center which will spawn entities
    /// </summary>
    private const Int32 SPAWN_RANGE = 2;
    /// <summary>
    /// The ID number to use for Bepiscopter's traps
    /// </summary>
    private const Int32 BEPISCOPTER_TRAP_SWITCH_ID = 21;
    /// <summary>
    /// These are tile index pairs swapped by BepiscopterLock and BepiscopterUnlock.
    /// </summary>
    private const Int32 BEPISCOPTER_TRAP_SWITCH_SOURCE_TILE = 0;
    private const Int32 BEPISCOPTER_TRAP_SWITCH_DEST_TILE = 163;
    private const Int32 BEPISCOPTER_TRAP_ELEVATOR_TOP_SOURCE_TILE = 183;
    private const Int32 BEPISCOPTER_TRAP_ELEVATOR_TOP_DEST_TILE = 282;
    private const Int32 BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_SOURCE_TILE = 182;
    private const Int32 BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_DEST_TILE = 283;

    private readonly TQGameData _GameData;

    public static readonly TileProperty[] TILEPROPS_NONE = new TileProperty[0];
    /// <summary>
    /// This is an array of tile properties which are not used.
    /// </summary>
    private static readonly TileProperty[] TILEPROPS_UNUSED = new TileProperty[] {
        TileProperty.Unused19, TileProperty.Unused20, TileProperty.Unused21, TileProperty.Unused22, TileProperty.Unused23,
        TileProperty.Unused24, TileProperty.Unused25, TileProperty.Unused26, TileProperty.Unused27, TileProperty.Unused28,
        TileProperty.Unused29, TileProperty.Unused30, TileProperty.Unused31
    };
    /// <summary>
    /// Indicates locations where either Galdelio or enemies can stand on a platform.
    /// </summary>
    public static readonly TileProperty[] TILEPROPS_PLATFORM = new TileProperty[] {
        TileProperty.Platform,
        TileProperty.Perch,
        TileProperty.Watform
    };
    /// <summary>
    /// Tiles with any of these properties block no one, and this includes every unused property.
    /// </summary>
    public static readonly TileProperty[] TILEPROPS_NONSOLID_ALL = new TileProperty[] {
        TileProperty.None, TileProperty.Water, TileProperty.Switch,
        TileProperty.Damage, TileProperty.Updraft, TileProperty.Elevator
    }.Concat( MapManager.TILEPROPS_UNUSED ).ToArray();
    /// <summary>
    /// Galdelio can also pass TielsOnly tiles. Enemies get NoTiels instead, in
    /// TILEPROPS_NONSOLID_ENEMY.
    /// </summary>
    public static readonly TileProperty[] TILEPROPS_NONSOLID_GALDELIO = new TileProperty[] {
        TileProperty.TielsOnly
    }.Concat( MapManager.TILEPROPS_NONSOLID_ALL ).ToArray();
    public static readonly TileProperty[] TILEPROPS_NONSOLID_OR_PLATFORM_GALDELIO =
        MapManager.TILEPROPS_NONSOLID_GALDELIO.Concat( MapManager.TILEPROPS_PLATFORM ).ToArray();
    public static readonly TileProperty[] TILEPROPS_NONSOLID_ENEMY = new TileProperty[] {
        TileProperty.NoTiels
    }.Concat( MapManager.TILEPROPS_NONSOLID_ALL ).ToArray();
    public static readonly TileProperty[] TILEPROPS_NONSOLID_OR_PLATFORM_ENEMY =
        MapManager.TILEPROPS_NONSOLID_ENEMY.Concat( MapManager.TILEPROPS_PLATFORM ).ToArray();
    public static readonly TileProperty[] TILEPROPS_DAMAGE = new TileProperty[] {
        TileProperty.Damage
    };
    public static readonly TileProperty[] TILEPROPS_INTERACTABLE_WITH_UP = new TileProperty[] {
        TileProperty.Switch, TileProperty.Elevator
    };
    public static readonly TileProperty[] TILEPROPS_INTERACTABLE = new TileProperty[] {
        TileProperty.Perch
    }.Concat( TILEPROPS_INTERACTABLE_WITH_UP ).ToArray();
    public static readonly TileProperty[] TILEPROPS_WATER = new TileProperty[] {
        TileProperty.Water, TileProperty.Watform
    };
    public static readonly TileProperty[] TILEPROPS_DESTROYABLE = new TileProperty[] {
        TileProperty.Destructible, TileProperty.Resonant
    };

    private readonly TQMapSegment[,] _MapData;
    //a list that contains all currently loaded maps
    private readonly List<TQMapSegment> _AllSegments = new List<TQMapSegment>();

    /// <summary>
    /// A single buffer returned by GetWholeMap, so every caller sees the same array and later calls
    /// overwrite it.
    /// </summary>
    private readonly Int32[,] __WholeMap;

    /// <summary>
    /// Out-of-range coordinates return NULL_MAP instead of throwing.
    /// </summary>
    private TQMapSegment this[Int32 x, Int32 y] {
        get {
            if( x < 0 || y < 0 || x >= TQMapSegment.MapWidth || y >= TQMapSegment.MapHeight ) {
                return this.NULL_MAP;
            }
            return this._MapData[x, y];
        }
    }

    public readonly List<Point> WarpLocations = new List<Point>();

    /// <summary>
    /// Starts off the map, so the first update with an on-map position reports a change.
    /// </summary>
    private Point _CenterPoint = new Point(-1, -1);

    /// <summary>
    /// A reused list. Each GetSegmentsWithinRange call clears and refills it.
    /// </summary>
    private readonly List<TQMapSegment> __Segments = new List<TQMapSegment>();

    public MapManager( TQGameScreen game ) {
        this._GameData = game.GameData;

        this._MapData = new TQMapSegment[TQMapSegment.MapWidth, TQMapSegment.MapHeight];
        this.__WholeMap = new Int32[TQMapSegment.MapWidth * TQMapTile.TILES_PER_SEGMENT, TQMapSegment.MapHeight * TQMapTile.TILES_PER_SEGMENT];
        // NULL_MAP must exist before LoadMap, because empty cells are filled with it. It is never
        // added to _AllSegments.
        this.NULL_MAP = this.GetSegment( new MapIdentity( TQMapLoadParam.NullMap, 0 ) );
        this.LoadMap();
    }

    private void LoadMap() {
        for( Int32 y = 0; y < TQMapSegment.MapHeight; ++y ) {
            for( Int32 x = 0; x < TQMapSegment.MapWidth; ++x ) {
                if( !MapIDs[x, y].HasValue ) {
                    this._MapData[x, y] = this.NULL_MAP;
                    continue;
                }
                // LoadSegment stores the segment at its own Location, not at this x and y.
                this.LoadSegment( new MapIdentity( TQMapLoadParam.ByIdentifier, MapIDs[x, y]!.Value ) );
            }
        }

        this.LoadMetaInfo();
    }
    private Point LoadSegment( MapIdentity identity ) {
        TQMapSegment segment = this.GetSegment( identity );

        this._MapData[segment.Location.X, segment.Location.Y] = segment;
        this._AllSegments.Add( segment );

        return segment.Location;
    }
    private TQMapSegment GetSegment( MapIdentity identity ) {
        return new TQMapSegment( identity, this._GameData.Switches, this._GameData.DestroyedTileIDs );
    }

    private void LoadMetaInfo() { //sets up various properties that are map and not segment level.
        // -1 stands for "no rocket".
        this.RocketTopY = -1;
        this.RocketBottomY = -1;
    }

    public Int32 RocketTopY { get; private set; }
    public Int32 RocketBottomY { get; private set; }

    public Point PixelToTile( Point pixel ) => new Point( pixel.X / TQMapTile.TILE_WIDTH, pixel.Y / TQMapTile.TILE_HEIGHT );
    private Point TileToSegment( Point tile ) => new Point( tile.X / TQMapTile.TILES_PER_SEGMENT, tile.Y / TQMapTile.TILES_PER_SEGMENT ); //converts a x/y tile coordinate (0 to Whatever) into a x/y map block coordinate (0 to MapWidth/MapHeight)
    private void TileToTileAndSegment( Point inTile, out Point segment, out Point outTile ) {
        segment = TileToSegment( inTile );
        outTile = new Point( inTile.X % TQMapTile.TILES_PER_SEGMENT, inTile.Y % TQMapTile.TILES_PER_SEGMENT );
        // The C# % operator keeps the dividend's sign, so -1 % 16 is -1. Adding the segment size
        // brings the local coordinate into range.
        if( outTile.X < 0 ) {
            outTile.X += TQMapTile.TILES_PER_SEGMENT;
        }

        if( outTile.Y < 0 ) {
            outTile.Y += TQMapTile.TILES_PER_SEGMENT;
        }
    }

    /// <summary>
    /// For example, identifier 0x000102 at x 3, y 5 gives 0x35000102. An x of 8 or more sets the
    /// sign bit, so the ID is negative. The mask needs TILES_PER_SEGMENT to be a power of two no
    /// larger than 16.
    /// </summary>
    private Int32 MakeIDFromLocation( Int32 identifier, Int32 x, Int32 y ) {
        //This compresses a map ID and its local 16x16 tile coordinates to 32 bits
        //The map ID is a 24-bit number
        //The coordinates use 4 bits each

        return ( identifier & 0x00FFFFFF ) |
                ( ( x & ( TQMapTile.TILES_PER_SEGMENT - 1 ) ) << 28 ) |
                ( ( y & ( TQMapTile.TILES_PER_SEGMENT - 1 ) ) << 24 );
    }
    /// <summary>
    /// Returns true only when the center moves into a different segment.
    /// </summary>
    public Boolean UpdateCenterPosition( Point newCenterPixel ) {
        Point newCenterSegment = this.TileToSegment( this.PixelToTile( newCenterPixel ) );
        if( this._CenterPoint == newCenterSegment ) {
            return false;
        }

        this._CenterPoint = newCenterSegment;
        return true;
    }
    public Point UpdateCenterPositionByID( Int32 mapID ) {
        // Compares only the low 24 bits, which are the bits MakeIDFromLocation keeps. First throws
        // if no segment matches.
        TQMapSegment seg = this._AllSegments.First( seg => ( seg.Identifier & 0x00FFFFFF ) == ( mapID & 0x00FFFFFF ) );
        // This is the pixel at the top-left corner of the segment.
        Point newCenterPixel = new Point(
            seg.Location.X * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_WIDTH,
            seg.Location.Y * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_HEIGHT
        );
        this.UpdateCenterPosition( newCenterPixel );
        return newCenterPixel;
    }

    public String? CurrentPositionMusic {
        get => this[this._CenterPoint.X, this._CenterPoint.Y].Music;
    }

    /// <summary>
    /// The range is inclusive on both sides, so 2 horizontally and 1 vertically give a 5 by 3
    /// block. Suspend-linked segments beyond it are added as well.
    /// </summary>
    private List<TQMapSegment> GetSegmentsWithinRange( Int32 horzExtra, Int32 vertExtra ) {
        this.__Segments.Clear();
        for( Int32 y = this._CenterPoint.Y - vertExtra; y <= this._CenterPoint.Y + vertExtra; ++y ) {
            for( Int32 x = this._CenterPoint.X - horzExtra; x <= this._CenterPoint.X + horzExtra; ++x ) {
                this.AddLinkedSegments( this.__Segments, new Point( x, y ) );
            }
        }
        return this.__Segments;
    }
    /// <summary>
    /// Follows the suspend links recursively. The Contains check stops cycles, and NULL_MAP or
    /// out-of-range cells end a branch.
    /// </summary>
    private void AddLinkedSegments( List<TQMapSegment> dst, Point origin ) {
        TQMapSegment originSeg = this[origin.X, origin.Y];
        if( originSeg == this.NULL_MAP ) {
            return;
        }
        if( dst.Contains( originSeg ) ) {
            return;
        }
        dst.Add( originSeg );
        if( originSeg.SuspendLinkUp ) {
            this.AddLinkedSegments( dst, new Point( origin.X, origin.Y - 1 ) );
        }
        if( originSeg.SuspendLinkRight ) {
            this.AddLinkedSegments( dst, new Point( origin.X + 1, origin.Y ) );
        }
        if( originSeg.SuspendLinkDown ) {
            this.AddLinkedSegments( dst, new Point( origin.X, origin.Y + 1 ) );
        }
        if( originSeg.SuspendLinkLeft ) {
            this.AddLinkedSegments( dst, new Point( origin.X - 1, origin.Y ) );
        }
    }

    public void UpdateObjectSuspensions( List<BaseGameObject> objects ) {
        List<TQMapSegment> activeSegments = this.GetSegmentsWithinRange( MapManager.KEEP_ACTIVE_HORIZONTAL_RANGE, MapManager.KEEP_ACTIVE_VERTICAL_RANGE );
        foreach( BaseGameObject obj in objects ) {
            Boolean isActive = false;
            foreach( TQMapSegment seg in activeSegments ) {
                // Rectangle.Contains includes the left and top edges but not the right and bottom
                // ones, so an object on a boundary belongs to one segment only.
                if( new Rectangle( seg.Location.X * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_WIDTH, seg.Location.Y * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_HEIGHT, TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_WIDTH, TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_HEIGHT ).Contains( new Point( obj.X, obj.Y ) ) ) {
                    isActive = true;
                    break;
                }
            }
            obj.Suspended = !isActive;
        }
    }
    public void UpdateObjectRemovals( List<BaseGameObject> objects ) {
        List<TQMapSegment> activeSegments = this.GetSegmentsWithinRange( MapManager.KEEP_LOADED_HORIZONTAL_RANGE, MapManager.KEEP_LOADED_VERTICAL_RANGE );
        foreach( BaseGameObject obj in objects ) {
            // Relies on Suspended from the latest UpdateObjectSuspensions. Such objects are
            // removed even when they are inside the loaded range.
            if( obj.Suspended && obj.RemoveOnSuspend ) {
                obj.Remove = true;
                continue;
            }
            Boolean isActive = false;
            foreach( TQMapSegment seg in activeSegments ) {
                if( new Rectangle( seg.Location.X * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_WIDTH, seg.Location.Y * TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_HEIGHT, TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_WIDTH, TQMapTile.TILES_PER_SEGMENT * TQMapTile.TILE_HEIGHT ).Contains( new Point( obj.X, obj.Y ) ) ) {
                    isActive = true;
                    break;
                }
            }
            obj.Remove = !isActive;
        }
    }
    private readonly List<MapObject> __NewObjects = new List<MapObject>();
    public List<MapObject> GetNewObjectSpawns() {
        this.__NewObjects.Clear();
        // Covers a 5 by 5 block of segments, plus any linked segments.
        foreach( TQMapSegment seg in this.GetSegmentsWithinRange( MapManager.SPAWN_RANGE, MapManager.SPAWN_RANGE ) ) {
            for( Int32 y = 0; y < TQMapTile.TILES_PER_SEGMENT; ++y ) {
                for( Int32 x = 0; x < TQMapTile.TILES_PER_SEGMENT; ++x ) {
                    TQMapTile td = seg.TileData[x, y];
                    // A negative ObjectIndex means the tile has no object.
                    if( td.ObjectIndex < 0 ) {
                        continue;
                    }
                    // The ID depends only on the segment and the local tile, so the same spawn
                    // point gets the same ID on every scan.
                    this.__NewObjects.Add( new MapObject {
                        ID = this.MakeIDFromLocation( seg.Identifier, x, y ),
                        ObjectIndex = td.ObjectIndex,
                        TileLocation = new Point(
                            ( seg.Location.X * TQMapTile.TILES_PER_SEGMENT ) + x,
                            ( seg.Location.Y * TQMapTile.TILES_PER_SEGMENT ) + y
                        )
                    } );
                }
            }
        }
        return this.__NewObjects;
    }
    public void RemoveCloseObjectsFromSpawn( List<MapObject> objects ) {
        // Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        for( Int32 i = objects.Count - 1; i >= 0; --i ) {
            Point mapMapPoint = this.TileToSegment( objects[i].TileLocation );
            // Drops spawn points in the center segment and its eight neighbours.
            if( ( Math.Abs( mapMapPoint.X - this._CenterPoint.X ) < 2 ) && ( Math.Abs( mapMapPoint.Y - this._CenterPoint.Y ) < 2 ) ) {
                objects.RemoveAt( i );
            }
        }
    }

    /// <summary>
    /// Gets the tile position of a map with a given ID.
    /// </summary>
    /// <param name="ID"></param>
    /// <returns></returns>
    public Point GetMapTilePositionByID( Int32 ID ) {
        // Needs an exact match on the full identifier, unlike UpdateCenterPositionByID. Throws if
        // no segment matches.
        TQMapSegment seg = this._AllSegments.First( seg => seg.Identifier == ID );
        return new Point( seg.Location.X * TQMapTile.TILES_PER_SEGMENT, seg.Location.Y * TQMapTile.TILES_PER_SEGMENT );
    }
    /// <summary>
    /// Gets the ID of the map containing a pixel.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public Int32 GetMapIDByPixel( Point pixel ) => this.GetMapIDByTile( this.PixelToTile( pixel ) );
    /// <summary>
    /// Gets the data for the tile at a pixel position.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public TQMapTile GetTileDataByPixel( Point pixel ) => this.GetTileDataByTile( this.PixelToTile( pixel ) );
    /// <summary>
    /// Gets the the tile to the tilesheet for the tile at a pixel position.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public Int32 GetTileIndexByPixel( Point pixel ) => this.GetTileIndexByTile( this.PixelToTile( pixel ) );
    /// <summary>
    /// Gets a unique number corresponding to the map and local map position a pixel point corresponds to.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public Int32 GetTileLocationIDByPixel( Point pixel ) => this.GetTileLocationIDByTile( this.PixelToTile( pixel ) );
    /// <summary>
    /// Gets the properties of the tile at a pixel position.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public TileProperty GetTilePropertyByPixel( Point pixel ) => this.GetTilePropertyByTile( this.PixelToTile( pixel ) );
    /// <summary>
    /// Checks whether a list of tile properties contains the property of the tile at a pixel position.
    /// </summary>
    ///<param name="pixel"></param>
    /// <param name="properties"></param>
    /// <returns></returns>
    public Boolean CheckForTilePropertyByPixel( Point pixel, TileProperty [] properties )
        => this.CheckForTilePropertyByTile( this.PixelToTile( pixel ), properties );
    /// <summary>
    /// Checks whether any or all of the tiles between two pixel positions have a property indicated by a list.
    /// </summary>
    /// <param name="pixelStart"></param>
    /// <param name="pixelEnd"></param>
    /// <param name="properties"></param>
    /// <param name="condition"></param>
    /// <returns></returns>
    public Boolean CheckForTilePropertyAlongLineByPixel( Point pixelStart, Point pixelEnd, TileProperty [] properties, LineCheckKind condition )
        => this.CheckForTilePropertyAlongLineByTile( this.PixelToTile( pixelStart ), this.PixelToTile( pixelEnd ), properties, condition );
    /// <summary>
    /// Gets the animation properties of a tile at a pixel position.
    /// </summary>
    /// <param name="pixel"></param>
    /// <returns></returns>
    public TileAnimation GetTileAnimationByPixel( Point pixel ) => this.GetTileAnimationByTile( this.PixelToTile( pixel ) );
    public Int32 GetTileDamageByPixel( Point pixel ) => this.GetTileDamageByTile( this.PixelToTile( pixel ) );
    public Int32 GetObjectIndexByPixel( Point pixel ) => this.GetObjectIndexByTile( this.PixelToTile( pixel ) );
    public Int32 GetSwitchIndexByPixel( Point pixel ) => this.GetSwitchIndexByTile( this.PixelToTile( pixel ) );


    /// <summary>
    /// Gets the ID of the map containing a tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public Int32 GetMapIDByTile( Point tile ) {
        this.TileToTileAndSegment( tile, out Point mapPosition, out Point localPoint );
        // A tile outside the map returns NULL_MAP's identifier.
        return this[mapPosition.X, mapPosition.Y].Identifier;
    }
    /// <summary>
    /// Gets the data for the tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public TQMapTile GetTileDataByTile( Point tile ) {
        this.TileToTileAndSegment( tile, out Point mapPosition, out Point localPoint );
        return this[mapPosition.X, mapPosition.Y].TileData[localPoint.X, localPoint.Y];
    }
    /// <summary>
    /// Gets the tile to the tilesheet for the tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public Int32 GetTileIndexByTile( Point tile ) => this.GetTileDataByTile( tile ).TileIndex;
    /// <summary>
    /// Gets a unique number corresponding to the map and local map position a tile point corresponds to.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public Int32 GetTileLocationIDByTile( Point tile )
        => this.MakeIDFromLocation( this.GetMapIDByTile( tile ), tile.X % TQMapTile.TILES_PER_SEGMENT, tile.Y % TQMapTile.TILES_PER_SEGMENT );
    /// <summary>
    /// Gets the properties of the tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public TileProperty GetTilePropertyByTile( Point tile ) {
        // The tile index must be inside the TQTileProperties tables.
        return TQTileProperties.TileEffect[this.GetTileIndexByTile( tile )];
    }
    /// <summary>
    /// Checks whether a list of tile properties contains the property of the tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <param name="properties"></param>
    /// <returns></returns>
    public Boolean CheckForTilePropertyByTile( Point tile, TileProperty [] properties ) {
        TileProperty prop = this.GetTilePropertyByTile( tile );
        for( Int32 i = 0; i < properties.Length; ++i ) {
            if( properties[i] == prop ) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Checks whether any or all of the tiles between two tile positions have a property indicated by a list.
    /// </summary>
    /// <param name="tileStart"></param>
    /// <param name="tileEnd"></param>
    /// <param name="properties"></param>
    /// <param name="condition"></param>
    /// <returns></returns>
    public Boolean CheckForTilePropertyAlongLineByTile( Point tileStart, Point tileEnd, TileProperty [] properties, LineCheckKind condition ) {
        // Both loops only count upward. If the start is past the end on either axis, no tile is
        // checked and the empty-line result is returned: false for MatchAny and true for MatchAll.
        if( tileStart.X != tileEnd.X && tileStart.Y != tileEnd.Y ) {
            throw new Exception( "CheckForTilePropertyAlongLine must not be diagonal." );
        }
        for( Int32 py = tileStart.Y; py <= tileEnd.Y; ++py ) {
            for( Int32 px = tileStart.X; px <= tileEnd.X; ++px ) {
                switch( condition ) {
                case LineCheckKind.MatchAny:
                    if( this.CheckForTilePropertyByTile( new Point( px, py ), properties ) ) {
                        return true;
                    }
                    break;
                case LineCheckKind.MatchAll:
                    if( !this.CheckForTilePropertyByTile( new Point( px, py ), properties ) ) {
                        return false;
                    }

                    break;
                // Any other condition skips every tile and then throws below.
                default:
                    continue;
                }
            }
        }
        switch( condition ) {
        case LineCheckKind.MatchAny:
            return false;
        case LineCheckKind.MatchAll:
            return true;
        default:
        throw new ArgumentException();
        }
    }
    /// <summary>
    /// Gets the animation properties of a tile at a tile position.
    /// </summary>
    /// <param name="tile"></param>
    /// <returns></returns>
    public TileAnimation GetTileAnimationByTile( Point tile ) => TQTileProperties.TileAnimation[this.GetTileIndexByTile( tile )];
    public Int32 GetTileDamageByTile( Point tile ) {
        return TQTileProperties.TileDamage[this.GetTileIndexByTile( tile )];
    }
    public Int32 GetObjectIndexByTile( Point tile ) => this.GetTileDataByTile( tile ).ObjectIndex;
    public Int32 GetSwitchIndexByTile( Point tile ) => this.GetTileDataByTile( tile ).SwitchIndex;

    /// <summary>
    /// Gets a pixel coordinate from a location and confirms it is on the current view port (if forceResult is false).
    /// </summary>
    /// <param name="location"></param>
    /// <param name="forceResult"></param>
    /// <returns></returns>
    public Point? GaldelioLocationToPixelCoordinates( GaldelioLocation location, Boolean forceResult ) {
        Point? pix = null;
        foreach( TQMapSegment seg in this._AllSegments ) {
            if( seg.Identifier == location.MapID ) {
                pix = new Point( ( location.X + ( seg.Location.X * TQMapTile.TILES_PER_SEGMENT ) ) * TQMapTile.TILE_WIDTH, ( location.Y + ( seg.Location.Y * TQMapTile.TILES_PER_SEGMENT ) ) * TQMapTile.TILE_HEIGHT );
            }
        }
        if( !pix.HasValue ) {
            if( forceResult ) {
                throw new ArgumentException();
            } else {
                return null;
            }
        }
        Point p = this.TileToSegment( this.PixelToTile( pix.Value ) );
        if( !forceResult ) {
            // Uses the same range as object suspension, so null means the point lies outside the
            // active segments.
            if( Math.Abs( this._CenterPoint.X - p.X ) > MapManager.KEEP_ACTIVE_HORIZONTAL_RANGE || Math.Abs( this._CenterPoint.Y - p.Y ) > MapManager.KEEP_ACTIVE_VERTICAL_RANGE ) {
                return null;
            }
        }
        return pix;
    }


    /// <summary>
    /// Get whole map to determine tile location
    /// </summary>
    /// <param name="pixelViewRect"></param>
    /// <returns></returns>
    public Int32 [,] GetWholeMap( Rectangle? pixelViewRect ) {
        Rectangle tileViewRect;
        if( pixelViewRect.HasValue ) {
            Rectangle pvr = pixelViewRect.Value;
            // Two extra tiles per axis cover the partly visible tiles at both edges. For example,
            // a 320-pixel view over 16-pixel tiles spans 22 columns.
            tileViewRect = new Rectangle( pvr.X / TQMapTile.TILE_WIDTH, pvr.Y / TQMapTile.TILE_HEIGHT, pvr.Width / TQMapTile.TILE_WIDTH + 2, pvr.Height / TQMapTile.TILE_HEIGHT + 2 );
        } else {
            tileViewRect = new Rectangle( 0, 0, TQMapSegment.MapWidth * TQMapTile.TILES_PER_SEGMENT, TQMapSegment.MapHeight * TQMapTile.TILES_PER_SEGMENT );
        }
        Int32 tiw = TQMapSegment.MapWidth * TQMapTile.TILES_PER_SEGMENT;
        Int32 tih = TQMapSegment.MapHeight * TQMapTile.TILES_PER_SEGMENT;
        // Cells outside the view keep values from earlier calls.
        for( Int32 y = tileViewRect.Top; y < tileViewRect.Bottom; ++y ) {
            if( y < 0 || y >= tih ) {
                continue;
            }
            for( Int32 x = tileViewRect.Left; x < tileViewRect.Right; ++x ) {
                if( x < 0 || x >= tiw ) {
                    continue;
                }
                this.__WholeMap[x, y] = this.GetTileIndexByTile( new Point( x, y ) );
            }
        }
        return this.__WholeMap;

    }

    public void UpdateAnimatedTiles() {
        foreach( TQMapSegment seg in this._AllSegments ) {
            seg.UpdateAnimatedTiles();
        }
    }
    public void ApplySwitchChange( Int32 switchIndex, List<Point> changedTiles ) {
        foreach( TQMapSegment seg in this._AllSegments ) {
            seg.ApplySwitch( switchIndex, changedTiles );
        }
    }

    public void DestroyTile( Point tilePoint ) {
        this.TileToTileAndSegment( tilePoint, out Point currentSegPoint, out Point localPoint );
        // XOR with 16 switches between two tile variants, so calling it twice restores the
        // original tile.
        this[currentSegPoint.X, currentSegPoint.Y].TileData[localPoint.X, localPoint.Y].TileIndex ^= 16;
    }

    /// <summary>
    /// Scans every tile of the whole map, but only tiles carrying the trap switch ID change. Lock
    /// swaps the elevator tiles to their alternate indices.
    /// </summary>
    public void BepiscopterLock() {
        for( Int32 y = 0; y < TQMapSegment.MapHeight * TQMapTile.TILES_PER_SEGMENT; ++y ) {
            for( Int32 x = 0; x < TQMapSegment.MapWidth * TQMapTile.TILES_PER_SEGMENT; ++x ) {
                Point tile = new Point( x, y );
                if( this.GetSwitchIndexByTile( tile ) != MapManager.BEPISCOPTER_TRAP_SWITCH_ID ) {
                    continue;
                }
                this.TileToTileAndSegment( tile, out Point map, out Point tileCoord );
                switch( this.GetTileIndexByTile( tile ) ) {
                case MapManager.BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_SOURCE_TILE:
                    this[map.X, map.Y].TileData[tileCoord.X, tileCoord.Y].TileIndex = MapManager.BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_DEST_TILE;
                    continue;
                case MapManager.BEPISCOPTER_TRAP_ELEVATOR_TOP_SOURCE_TILE:
                    this[map.X, map.Y].TileData[tileCoord.X, tileCoord.Y].TileIndex = MapManager.BEPISCOPTER_TRAP_ELEVATOR_TOP_DEST_TILE;
                    continue;
                }
            }
        }
    }
    /// <summary>
    /// Reverses the elevator swap from BepiscopterLock and also turns switch tile 0 into 163, which
    /// BepiscopterLock never changes.
    /// </summary>
    public void BepiscopterUnlock() {
        for( Int32 y = 0; y < TQMapSegment.MapHeight * TQMapTile.TILES_PER_SEGMENT; ++y ) {
            for( Int32 x = 0; x < TQMapSegment.MapWidth * TQMapTile.TILES_PER_SEGMENT; ++x ) {
                Point tile = new Point( x, y );
                if( this.GetSwitchIndexByTile( tile ) != MapManager.BEPISCOPTER_TRAP_SWITCH_ID ) {
                    continue;
                }
                this.TileToTileAndSegment( tile, out Point map, out Point tileCoord );
                switch( this.GetTileIndexByTile( tile ) ) {
                case MapManager.BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_DEST_TILE:
                    this[map.X, map.Y].TileData[tileCoord.X, tileCoord.Y].TileIndex = MapManager.BEPISCOPTER_TRAP_ELEVATOR_BOTTOM_SOURCE_TILE;
                    continue;
                case MapManager.BEPISCOPTER_TRAP_SWITCH_SOURCE_TILE:
                    this[map.X, map.Y].TileData[tileCoord.X, tileCoord.Y].TileIndex = MapManager.BEPISCOPTER_TRAP_SWITCH_DEST_TILE;
                    continue;
                case MapManager.BEPISCOPTER_TRAP_ELEVATOR_TOP_DEST_TILE:
                    this[map.X, map.Y].TileData[tileCoord.X, tileCoord.Y].TileIndex = MapManager.BEPISCOPTER_TRAP_ELEVATOR_TOP_SOURCE_TILE;
                    break;
                }
            }
        }
    }
}
}
