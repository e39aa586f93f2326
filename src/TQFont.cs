/*
 * Draws and measures proportional text from a font bitmap of 8-pixel-wide glyph cells, with
 * per-glyph metrics read from the archive. Each glyph is split into top, middle and bottom bands,
 * each with its own left offset and width. GetCharacterPositions places each glyph as far left as
 * its bands allow against the bands of the text before it, so shapes can tuck under each other.
 * DrawText uses those positions to stamp glyph pixels in one colour over an optional shifted
 * second colour, and GetTextWidth reports the extent of the same layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
 
namespace renbezo
{
  // Character widths
  struct CharRegions
  {
    /// <summary>
    /// Left edge of the glyph's cell in the font bitmap, always a multiple of 8.
    /// </summary>
    public int ImageRegionX;
    /// <summary>
    /// Left offset and width of each band inside the cell; a band with width 0 is empty and
    /// ignored.
    /// </summary>
    public int TopLeft;
    public int TopWidth;
    public int MidLeft;
    public int MidWidth;
    public int BottomLeft;
    public int BottomWidth;
    
    public int TotalLeft
    {
      get
      {
        // Find the smallest character
        int totalLeft = 8;
        if (this.TopWidth > 0) totalLeft = Math.Min(totalLeft, this.TopLeft);
        if (this.MidWidth > 0) totalLeft = Math.Min(totalLeft, this.MidLeft);
        if (this.BottomWidth > 0) totalLeft = Math.Min(totalLeft, this.BottomLeft);
        if (totalLeft == 8) throw new ArgumentException();
        return totalLeft;
      }
    }
    
    public int TotalWidth
    {
      get
      {
        // Calculate total width
        int width = 0;
        if (this.TopWidth > 0)    width = Math.Max(this.TopLeft + this.TopWidth, width);
        if (this.MidWidth > 0)    width = Math.Max(this.MidLeft + this.MidWidth, width);
        if (this.BottomWidth > 0) width = Math.Max(this.BottomLeft + this.BottomWidth, width);
        return width - this.TotalLeft;
      }
    }
    
    public int TopInset { get {
      return this.TopLeft - this.TotalLeft;
    }}
    
    public int MidInset { get {
      return this.MidLeft - this.TotalLeft;
    }}
    
    public int BottomInset { get {
      return this.BottomLeft - this.TotalLeft;
    }}
  }
  
  // Character setup (excuse the magic numbers)
  static class TQFont
  {
    /// <summary>
    /// Static initializers run in order, so the bitmap exists before the metrics load.
    /// _FallbackChar has no initializer, so the value LoadCharacterData assigns to it is kept.
    /// </summary>
    private static readonly TQBmp _FontBitmap = new TQBmp("font");
    private static readonly Dictionary<char, CharRegions> _CharacterData = LoadCharacterData();
    private static CharRegions _FallbackChar;
    
    private const char FIRST_CHAR = (char) 33;
    private const char LAST_CHAR  = (char) 126;
    /// <summary>
    /// Count of glyphs stored after the fallback, mapped to chars from 128 upward; DrawFromFont
    /// also uses it as the cell width.
    /// </summary>
    private const int SPECIAL_CHARS = 8;
    
    private const int SPACE_GAP = 3;
    
    // The bitmap's main height + 1 (for top outline)
    public static int CHARACTER_HEIGHT
    {
      // The extra row lies past the bitmap, where the indexer reads 0, so copying it leaves the
      // destination unchanged.
      get {
        return _FontBitmap.Height + 1;
      }
    }
    
    public static int GetTextWidth(string text)
    {
      return GetTextWidthInternal(text, GetCharacterPositions(text));
    }
    
    private static void DrawFromFont(TQBmp dst, int tx, int ty, int srcX, int color)
    {
      for (int y = 0; y < CHARACTER_HEIGHT; y++) {
        for (int x = 0; x < SPECIAL_CHARS; x++) {
          // Non-zero font pixels are painted in the single given colour; every other pixel keeps
          // the destination's value.
          dst[tx + x, ty + y] = (_FontBitmap[srcX + x, y] == 0) ? dst[tx + x, ty + y] : (byte) color;
        }
      }
    }
    
    public static void DrawText(string text, TQBmp dst, Point target, int baseColor = 1, int subColor = -1)
    {
      // Unless given, the second colour is 6, or 7 when the main colour is 6. It is drawn one
      // pixel lower first with the main colour on top, and a subColor of 0 skips it.
      if (subColor < 0) subColor = (baseColor == 6) ? 7 : 6;
      int[] charPositions = GetCharacterPositions(text);
      for (int i = 0; i < text.Length; i++) {
        if (text[i] != ' ') {
          CharRegions charData = (_CharacterData.ContainsKey(text[i])) ? _CharacterData[text[i]] : _FallbackChar;
          // Positions mark the glyph's left edge, so subtracting TotalLeft moves back to the
          // origin of its cell.
          if (subColor > 0) DrawFromFont(dst, target.X + charPositions[i] - charData.TotalLeft, target.Y + 1, charData.ImageRegionX, subColor);
          DrawFromFont(dst, target.X + charPositions[i] - charData.TotalLeft, target.Y, charData.ImageRegionX, baseColor);
        }
      }
    }
    
    private static int GetTextWidthInternal(string text, int[] charPositions)
    {
      if (text == "") return 0;
      int lastCharIndex = text.Length - 1;
      int lastCharWidth;
      // The width is the last glyph's position plus its own width, with a trailing space counting
      // SPACE_GAP; glyphs missing from the table use the fallback.
      if (text[lastCharIndex] == ' ') {
        lastCharWidth = SPACE_GAP;
      } else if (_CharacterData.ContainsKey(text[lastCharIndex])) {
        lastCharWidth = _CharacterData[text[lastCharIndex]].TotalWidth;
      } else {
        lastCharWidth = _FallbackChar.TotalWidth;
      }
      return charPositions[lastCharIndex] + lastCharWidth;
    }
    
    private static int[] GetCharacterPositions(string text)
    {
      // Each cursor is the first free column in its band after the glyphs placed so far.
      int topX = 0;
      int midX = 0;
      int botX = 0;
      int[] charPositions = new int[text.Length];
      for (int i = 0; i < text.Length; i++) {
        char c = text[i];
        if (c == ' ') {
          // A space sits at the leftmost cursor and pushes all three cursors on by SPACE_GAP + 1.
          charPositions[i] = Math.Min(Math.Min(topX, midX), botX);
          topX += SPACE_GAP + 1;
          midX += SPACE_GAP + 1;
          botX += SPACE_GAP + 1;
        } else {
          CharRegions charData = (_CharacterData.ContainsKey(c)) ? _CharacterData[c] : _FallbackChar;
          int topCheck = topX - charData.TopInset;
          int midCheck = midX - charData.MidInset;
          int botCheck = botX - charData.BottomInset;
          // Each non-empty band must start at or after its cursor, and a position never drops
          // below 0. With the example glyph first, topCheck is -1 and midCheck 0, so it sits at 0,
          // and the cursors then move to topX 0+1+3+1 = 5 and midX 6.
          charPositions[i] = 0;
          if (charData.TopWidth > 0)    charPositions[i] = Math.Max(charPositions[i], topCheck);
          if (charData.MidWidth > 0)    charPositions[i] = Math.Max(charPositions[i], midCheck);
          if (charData.BottomWidth > 0) charPositions[i] = Math.Max(charPositions[i], botCheck);
          // Skip rows we don't need to check
          if (charData.TopWidth > 0)    topX = charPositions[i] + charData.TopInset + charData.TopWidth + 1;
          if (charData.MidWidth > 0)    midX = charPositions[i] + charData.MidInset + charData.MidWidth + 1;
          if (charData.BottomWidth > 0) botX = charPositions[i] + charData.BottomInset + charData.BottomWidth + 1;
          // Empty bands inherit a cursor: top and bottom take the middle one, so the example's
          // botX becomes 6, and an empty middle takes the larger of the other two.
          if (charData.TopWidth == 0)   topX = midX;
          if (charData.BottomWidth == 0) botX = midX;
          if (charData.MidWidth == 0)    midX = Math.Max(topX, botX);
        }
      }
      return charPositions;
    }
    
    private static Dictionary<char, CharRegions> LoadCharacterData()
    {
      // Six metric bytes per glyph, in the order of the fields below. First come chars 33 to 126
      // in cells 0 to 93, then the fallback in cell 94, then the eight extra glyphs as chars 128
      // to 135 in cells 95 to 102.
      using (Stream stream = TQData.GetFile("font")) {
        Dictionary<char, CharRegions> dictionary = new Dictionary<char, CharRegions>();
        int imageX = 0;
        for (char c = FIRST_CHAR; c <= LAST_CHAR; c++) {
          dictionary.Add(c, new CharRegions() {
            ImageRegionX = imageX * 8,
            TopLeft      = stream.ReadByte(),
            TopWidth     = stream.ReadByte(),
            MidLeft      = stream.ReadByte(),
            MidWidth     = stream.ReadByte(),
            BottomLeft   = stream.ReadByte(),
            BottomWidth  = stream.ReadByte(),
          });
          imageX++;
        }
        _FallbackChar = new CharRegions() {
          ImageRegionX = imageX * 8,
          TopLeft      = stream.ReadByte(),
          TopWidth     = stream.ReadByte(),
          MidLeft      = stream.ReadByte(),
          MidWidth     = stream.ReadByte(),
          BottomLeft   = stream.ReadByte(),
          BottomWidth  = stream.ReadByte(),
        };
        imageX++;
        for (ushort i = 0; i < SPECIAL_CHARS; i++) {
          dictionary.Add((char) (i + 128), new CharRegions() {
            ImageRegionX = imageX * 8,
            TopLeft      = stream.ReadByte(),
            TopWidth     = stream.ReadByte(),
            MidLeft      = stream.ReadByte(),
            MidWidth     = stream.ReadByte(),
            BottomLeft   = stream.ReadByte(),
            BottomWidth  = stream.ReadByte(),
          });
          imageX++;
        }
        return dictionary;
      }
    }
  }
}
