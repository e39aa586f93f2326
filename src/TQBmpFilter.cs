/*
 * Builds 128-entry lookup tables that map one palette index to another, which TQBmp uses to
 * recolour pixels while drawing or writing output. Two tables are read from the archive and the
 * rest are computed. MergeFilters chains tables so that several remappings take a single lookup.
 * The static tables are created once, in declaration order, when the class is first used.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
 
namespace renbezo
{
  // Filter component to TQBmp
  static class TQBmpFilter
  {
    public static readonly byte[] GhostFilter    = LoadFilterFromData("ghost");
    public static readonly byte[] NukeFilter     = LoadFilterFromData("nuke");
    public static readonly byte[] BlackoutFilter = MakeBlackoutFilter();
    public static readonly byte[] DummyFilter    = MakeDummyFilter();
    public static readonly byte[] OutputFilter   = MakeOutputFilter();
    
    public static byte[] MergeFilters(byte[] firstFilter, params byte[][] extraFilters)
    {
      // The first table is cloned so no input changes, and each extra table is then composed onto
      // it as merged[j] = extra[merged[j]]. If first maps 3 to 5 and extra maps 5 to 7, the result
      // maps 3 to 7.
      byte[] returnFilter = (byte[]) firstFilter.Clone();
      for (int i = 0; i < extraFilters.GetLength(0); i++) {
        byte[] extraFilter = extraFilters[i];
        for (int j = 0; j < 128; j++) {
          returnFilter[j] = extraFilter[returnFilter[j]];
        }
      }
      return returnFilter;
    }
    
    private static byte[] LoadFilterFromData(string name)
    {
      using (Stream stream = TQData.GetFile(name)) {
        using (BinaryReader reader = new BinaryReader(stream)) {
          // A stored filter is exactly 128 bytes, one output index per input index.
          byte[] data = new byte[128];
          for (int i = 0; i < 128; i++) {
            data[i] = reader.ReadByte();
          }
          return data;
        }
      }
    }
    
    private static byte[] MakeBlackoutFilter()
    {
      byte[] data = new byte[128];
      // Index 0 is kept and every other index goes to 7.
      data[0] = 0;
      for (int i = 1; i < 128; i++) {
        data[i] = 7;
      }
      return data;
    }
    
    private static byte[] MakeDummyFilter()
    {
      byte[] data = new byte[128];
      for (int i = 0; i < 128; i++) {
        data[i] = (byte) i;
      }
      return data;
    }
    
    public static byte[] MakeOutputFilter()
    {
      byte[] data = MakeDummyFilter();
      // The identity except that 0 goes to 7; WriteToTexture2D and WriteBmpToStream apply it last,
      // so transparent pixels still get a palette entry.
      data[0] = 7;
      return data;
    }
    
    public static byte[] MakeFadeFilter(int fadeLevel)
    {
      if (fadeLevel <= 0) return MakeDummyFilter();
      byte[] data = new byte[128];
      data[0] = 0;
      if (fadeLevel > 5) {
        for (int i = 1; i < 128; i++) {
          data[i] = 7;
        }
      } else {
        switch (fadeLevel) {
          case 1:
            data[1] = 2;
            data[2] = 3;
            data[3] = 4;
            break;
          case 2:
            data[1] = 4;
            data[2] = 5;
            data[3] = 5;
            break;
          case 3:
            data[1] = 5;
            data[2] = 6;
            data[3] = 6;
            break;
          case 4:
            data[1] = 6;
            data[2] = 7;
            data[3] = 7;
            break;
        }
        // Indices from 4 up move fadeLevel steps within their group of four and become 7 once they
        // would leave it. At level 2, 4 goes to 6 and 5, 6, 7 go to 7; at level 1, 9 goes to 10
        // and 11 goes to 7.
        int target = 4;
        // Copy the first 4 colors, then make the rest drop 1 index
        // Except for the rightmost color of a 4-span set, which always stays
        for (int i = 4; i < 128; i++) {
          if (i % 4 == 0) {
            target += 4;
          }
          int targetChange = i + fadeLevel;
          if (targetChange >= target) {
            targetChange = 7;
          }
          data[i] = (byte) targetChange;
        }
      }
      return data;
    }
    
    public static byte[] MakeColorShiftFilter(int shiftCount)
    {
      // Copy the first 8 colors directly
      // For the next 120, after copying once, copy one index up
      // If the increased index is not in the middle of 8, increase again, until it is.
      byte[] data = new byte[128];
      for (int i = 0; i < 128; i++) {
        if (i <= 7) {
          data[i] = (byte) i;
        } else {
          // Indices from 8 up move shiftCount groups of eight. Past 127 they wrap back by 120 and
          // swap halves within their group: with shiftCount 1, 123 becomes 131, then 11, then 15.
          int targetIndex = i + 8 * shiftCount;
          while (targetIndex >= 128) {
            targetIndex -= 120;
            if (targetIndex % 8 < 4) {
              targetIndex += 4;
            } else {
              targetIndex -= 4;
            }
          }
          data[i] = (byte) targetIndex;
        }
      }
      return data;
    }
  }
}
