/*
 * Holds a map ID and X/Y coordinates. IsSameAs compares all three, and AsString gives the map ID
 * as six hex digits.
 */
namespace renbezo
{
  class GaldelioLocation
  {
    // Data
    public int MapID;
    public int X;
    public int Y;
    // Getters
    public bool IsSameAs(GaldelioLocation other)
    {
      return (MapID == other.MapID && X == other.X && Y == other.Y);
    }
    public string AsString
    {
      get
      {
        return MapID.ToString("X6");
      }
    }
  }
}
