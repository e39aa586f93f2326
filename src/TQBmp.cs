/*
 * Holds an 8-bit indexed image as a grid of palette indices, where the drawing methods treat index
 * 0 as transparent; the palettes and filters have 128 entries. Bitmaps are either created empty or
 * loaded from the "bitmaps" entry of the archive. They are drawn onto one another through
 * DrawRegionToRestricted, which the other draw calls funnel into, with orientation, clipping and a
 * remapping filter. They are resized by an integer upscale followed by an integer downscale.
 * Output goes through a shared palette read lazily from the archive, to a Texture2D or a 32-bit
 * BMP stream, and the static Monochrome flag picks the colour or monochrome palette.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
 
namespace renbezo
{
  class TQBmp
  {
    /// <summary>
    /// Both palettes are filled together by LoadPalette on the first output or area-colour call;
    /// until then they hold default colours.
    /// </summary>
    private static readonly Color[] _ColorPalette = new Color[128];
    private static readonly Color[] _MonoPalette  = new Color[128];
    /// <summary>
    /// The palette is chosen again at each lookup, so changing Monochrome affects every later write
    /// of every bitmap.
    /// </summary>
    private static Color[] Palette
    {
      get
      {
        return Monochrome ? _MonoPalette : _ColorPalette;
      }
    }
    public  static bool Monochrome = false;
    /// <summary>
    /// Colour buffer reused by WriteToTexture2D and reallocated only when Width*Height changes.
    /// </summary>
    private Color[] __colorData  = new Color[0];
    /// <summary>
    /// Indexed [x, y], column first, while texture and BMP output walk it row by row.
    /// </summary>
    private byte[,] _Data;
    
    private static bool _PaletteLoaded = false;
    
    public readonly int Width;
    public readonly int Height;
 
    /// <summary>
    /// Default share of non-transparent pixels that GetAreaColor must keep while it discards the
    /// least-used colours during downscaling.
    /// </summary>
    const double AREA_TARGET_FACTOR = (2.0 / 3.0);
    /// <summary>
    /// Exclusive upper bound for the numerator and denominator tried by FindIdealScale, so each
    /// lies between 1 and 15.
    /// </summary>
    const int    AUTOSCALE_FACTOR_CAP = 16;
    
    // Make an empty bitmap
    public TQBmp(int width, int height)
    {
      _Data  = new byte[width, height];
      Width  = width;
      Height = height;
    }
    
    /// <summary>
    /// Reads outside the bitmap return 0 (transparent) and writes outside are dropped, which lets
    /// the drawing, font and scaling code clip without their own bounds checks.
    /// </summary>
    public byte this[int x, int y] // Supports zeroing/restricting parts of the bitmap,
    {
      get {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
        return _Data[x, y];
      }
      set {
        if (x >= 0 && y >= 0 && x < Width && y < Height)
          _Data[x, y] = value;
      }
    }
    
    // Load a bitmap from the data file
    public TQBmp(string name)
    {
      // Expand to 7 characters
      while (name.Length < 7) name += " ";
      // Convert to array to avoid method overhead in inner loop
      char[] name_arr = name.ToCharArray();
        
      // Directory records hold a 7-character space-padded name, an Int32 data offset, then Int16
      // width and height; on a non-matching name the remaining 8 bytes of the record are skipped.
      using (Stream stream = TQData.GetFile("bitmaps")) {
        using (BinaryReader bReader = new BinaryReader(stream, Encoding.ASCII)) {
          while (!bReader.ReadChars(7).SequenceEqual(name_arr)) {
            stream.Seek(8, SeekOrigin.Current);
          }
          // Set stream position
          int dataPos = bReader.ReadInt32();
          // Read header
          int bWidth     = bReader.ReadInt16();
          int bHeight    = bReader.ReadInt16();
          _Data  = new byte[bWidth, bHeight];
          Width  = bWidth;
          Height = bHeight;
          
          // Read data
          stream.Seek(dataPos, SeekOrigin.Begin);
          // Pixel bytes are stored one per pixel, row by row from the top, while _Data is indexed
          // column first.
          for (int y = 0; y < bHeight; y++) {
            for (int x = 0; x < bWidth; x++) {
              _Data[x, y] = bReader.ReadByte();
            }
          }
        }
      }
    }
      
    /// <summary>
    /// Remaps every pixel in place through the lookup, so the filter needs an entry for each index
    /// present; a null filter leaves the bitmap unchanged.
    /// </summary>
    public void Filter(byte[] filter)
    {
      if (filter == null) return;
      for (int y = 0; y < Height; y++) {
        for (int x = 0; x < Width; x++) {
          _Data[x, y] = filter[_Data[x, y]];
        }
      }
    }
      
    public void Clear(byte color = 0)
    {
      for (int y = 0; y < Height; y++) {
        for (int x = 0; x < Width; x++) {
          _Data[x, y] = color;
        }
      }
    }
    
    
    public void DrawTo(TQBmp dst, int x, int y, 
                       BitmapOrientation orientation = BitmapOrientation.Normal,
                       byte[] filter = null)
    {
      DrawRegionTo(dst, x, y, 0, 0, Width, Height, orientation, filter);
    }
                             
    public void DrawRegionTo(TQBmp dst, int targetX, int targetY, int srcX, int srcY, int srcWidth, int srcHeight, 
                             BitmapOrientation orientation = BitmapOrientation.Normal, byte[] filter = null)
    {
      // The restrict area is the whole destination, so only the destination's own bounds clip.
      DrawRegionToRestricted(dst, targetX, targetY, srcX, srcY, srcWidth, srcHeight, 0, 0, dst.Width, dst.Height, orientation, filter);
    }
    
    /// <summary>
    /// Copies a source rectangle to the destination and passes each copied index through the
    /// filter, which is the identity when null. Source pixels of index 0 and destination pixels
    /// outside the restrict rectangle are skipped.
    /// </summary>
    public void DrawRegionToRestricted(TQBmp dst, int targetX, int targetY, int srcX, int srcY, int srcWidth, int srcHeight, 
                                       int restrictX, int restrictY, int restrictWidth, int restrictHeight, 
                                       BitmapOrientation orientation = BitmapOrientation.Normal, byte[] filter = null)
    {
      if (filter == null) filter = TQBmpFilter.DummyFilter;
      byte  data;
      int   x, y, dX, dY;
      int   initialX;
      // x and y are offsets inside the destination area and start at the corner the orientation
      // needs, while i and j walk the source in plain order; with FlipHorizontal and srcWidth 4,
      // source column 0 lands at x 3 and column 3 at x 0.
      switch (orientation) {
        case BitmapOrientation.Normal:
          x  = 0; dX = 1;
          y  = 0; dY = 1;
          break;
        case BitmapOrientation.FlipHorizontal:
          x  = srcWidth - 1; dX = -1;
          y  = 0;            dY =  1;
          break;
        case BitmapOrientation.FlipVertical:
          x  = 0;             dX =  1;
          y  = srcHeight - 1; dY = -1;
          break;
        case BitmapOrientation.FlipBoth:
          x  = srcWidth - 1;  dX = -1;
          y  = srcHeight - 1; dY = -1;
          break;
        default:
          throw new ArgumentException();
      }
      initialX = x;
      for (int j = 0; j < srcHeight; j++) {
        // Rows outside the restrict band are skipped whole; x is reset after every row either way,
        // so the columns stay aligned.
        if (targetY + y >= restrictY && targetY + y < restrictY + restrictHeight) {
          for (int i = 0; i < srcWidth; i++) {
            if (targetX + x >= restrictX && targetX + x < restrictX + restrictWidth) {
              // The source is read through the indexer, so a region reaching past this bitmap
              // reads transparent pixels there.
              data = this[srcX + i, srcY + j];
              if (data > 0) dst[targetX + x, targetY + y] = filter[data];   // Nonzero data
            }
            x += dX;
          }
        }
        y += dY;
        x  = initialX;
      }
    }
    
    // Meta-image drawing
    private void DrawRegionMeta(TQBmp dst, int dstX, int dstY, Point[,] sourcePoints)
    {
      // Each destination pixel takes the source pixel named at the same place in sourcePoints;
      // index 0 is skipped and no filter is applied.
      int dstWidth  = sourcePoints.GetLength(0);
      int dstHeight = sourcePoints.GetLength(1);
      byte pix;
      for (int y = 0; y < dstHeight; y++) {
        for (int x = 0; x < dstWidth; x++) {
          Point sourcePoint = sourcePoints[x, y];
          pix = this[sourcePoint.X, sourcePoint.Y];
          if (pix != 0) dst[dstX + x, dstY + y] = pix;
        }
      }
    }
    
    // Draw a nine-sliced image as specified (when words just won't cut it)
    public void DrawNineSlicedTo(TQBmp dst, Rectangle target, Rectangle srcOuterRect, Rectangle srcInnerRect)
    {
      // srcInnerRect is relative to srcOuterRect. Columns before its left edge copy the left
      // border, the last (outer width minus inner right) columns copy the right border, and the
      // middle tiles the inner width by modulo. With outer (0,0,12,12), inner (4,4,4,4) and a
      // target 20 wide, x 0-3 read 0-3, x 16-19 read 8-11, and x 4-15 repeat 4-7.
      Point[,] sourcePoints = new Point[target.Width, target.Height];
      for (int y = 0; y < target.Height; y++) {
        for (int x = 0; x < target.Width; x++) {
          
          int xSrc;
          if (x < srcInnerRect.Left) {
            xSrc = srcOuterRect.Left + x;
          } else if (x >= target.Width - (srcOuterRect.Width - srcInnerRect.Right)) {
            xSrc = srcOuterRect.Right - target.Width + x;
          } else {
            xSrc = ((x - srcInnerRect.Left) % srcInnerRect.Width) + srcOuterRect.Left + srcInnerRect.Left;
          }
          
          // Rows follow the same three cases using Top, Bottom and Height.
          int ySrc;
          if (y < srcInnerRect.Top) {
            ySrc = srcOuterRect.Top + y;
          } else if (y >= target.Height - (srcOuterRect.Height - srcInnerRect.Bottom)) {
            ySrc = srcOuterRect.Bottom - target.Height + y;
          } else {
            ySrc = ((y - srcInnerRect.Top) % srcInnerRect.Height) + srcOuterRect.Top + srcInnerRect.Top;
          }
          
          sourcePoints[x, y] = new Point(xSrc, ySrc);
        }
      }
      // The whole mapping is built first and then drawn in one pass, offset by target.X and
      // target.Y.
      DrawRegionMeta(dst, target.X, target.Y, sourcePoints);
    }
    
    // Bitmap <=> Texture2D conversions
 
    private static void LoadPalette()
    {
      _PaletteLoaded = true;
      // Each palette is 128 four-byte entries stored in B, G, R, A order.
      using (Stream stream = TQData.GetFile("palcol")) {
        using (BinaryReader reader = new BinaryReader(stream)) {
          for (int i = 0; i < 128; i++) {
            byte b = reader.ReadByte();
            byte g = reader.ReadByte();
            byte r = reader.ReadByte();
            byte a = reader.ReadByte();
            _ColorPalette[i] = new Color(r, g, b, a);
          }
        }
      }
      using (Stream stream = TQData.GetFile("palmono")) {
        using (BinaryReader reader = new BinaryReader(stream)) {
          for (int i = 0; i < 128; i++) {
            byte b = reader.ReadByte();
            byte g = reader.ReadByte();
            byte r = reader.ReadByte();
            byte a = reader.ReadByte();
            _MonoPalette[i] = new Color(r, g, b, a);
          }
        }
      }
    }
    
    public void WriteToTexture2D(Texture2D texture, byte[] filter)  // Fast method via Texture2D.SetData<Color>
    {
      if (!_PaletteLoaded) LoadPalette();
      if (__colorData.Length != Width * Height) {
        __colorData = new Color[Width * Height];
      }
      int i = 0;
      if (filter == null) filter = TQBmpFilter.DummyFilter;
      // The caller's filter is applied first and OutputFilter after it, so index 0 is written as
      // whatever OutputFilter maps it to.
      filter = TQBmpFilter.MergeFilters(filter, TQBmpFilter.OutputFilter);
      // Pixels are laid out row by row, the order SetData expects, and there are exactly
      // Width*Height of them, so the texture is expected to have that size.
      for (int y = 0; y < Height; y++) {
        for (int x = 0; x < Width; x++) {
          __colorData[i] = Palette[filter[_Data[x, y]]];
          i++;
        }
      }
      texture.SetData<Color>(__colorData);
    }
    
    /// <summary>
    /// Searches palette entries 1 to 127 by squared RGB distance, so it never returns 0, and ties
    /// keep the lower index. It always uses the colour palette whatever Monochrome says, and relies
    /// on the palette already being loaded, as GetAreaColor ensures.
    /// </summary>
    public byte FindClosestColor(double R, double G, double B)
    {
      Color c = _ColorPalette[1];
      int closestIndex = 1;
      double closestSum = 
        Math.Pow(R - c.R, 2) + 
        Math.Pow(G - c.G, 2) + 
        Math.Pow(B - c.B, 2);
      for (int i = 2; i < 128; i++) {
        c = _ColorPalette[i];
        double thisSum = 
          Math.Pow(R - c.R, 2.0) + 
          Math.Pow(G - c.G, 2.0) + 
          Math.Pow(B - c.B, 2.0);
        if (thisSum < closestSum) {
          closestSum = thisSum;
          closestIndex = i;
        }
      }
      return (byte) closestIndex;
    }
    
    // The color of the upscaled/downsampled image at this area.
    // Solid black (#000000) is special-cased and never outprints a color - this is to stop unwanted outlines.
    // Note - calling this assumes the resulting image to be greater than 4x4 in size
    public byte GetAreaColor(Rectangle region, double targetFactor = -1)
    {
      if (!_PaletteLoaded) LoadPalette();
      if (targetFactor < 0) targetFactor = AREA_TARGET_FACTOR;
      // Index 0 pixels are left out of both the pixel count and the per-colour counts.
      int pixCount = region.Width * region.Height;
      int[] pixColors = new int[128];
      
      // Count all colors, ignore #000000
      for (int y = region.Top; y < region.Bottom; y++) {
        for (int x = region.Left; x < region.Right; x++) {
          if (this[x, y] == 0) {
            pixCount--;
          } else {
            pixColors[this[x, y]]++;
          }
        }
      }
      int lineCalcPixCount = pixCount;
    
      // Reduce the target by discounting large runs of a single color from the calculated image first.
      // Only for non-downsampling.
      int pixCountTarget = (int) Math.Ceiling(pixCount * targetFactor);
      if (targetFactor < 1) {
        for (int pixCheck = 1; pixCheck < region.Width * region.Height; pixCheck++) {
          int lineCount = pixColors.Where(p => p == pixCheck).Count() * pixCheck;
          if (lineCount > 0) {
            if (lineCalcPixCount - lineCount < pixCountTarget) { // Check if subtracting this line would make the image go under target
              break; 
            }
            for (int i = 0; i < 128; i++) { // This color doesn't exist anymore! :D
              if (pixColors[i] == pixCheck) pixColors[i] = 0;   
            }
            lineCalcPixCount -= lineCount;
          }
        }
      }
      
      // If we only used lines (straight forced color conversion), then just output the nearest most-used color
      if (pixColors.Where(p => p != 0).Count() < 2) {
        for (byte i = 1; i < 128; i++) {
          if (pixColors[i] != 0) return i;
        }
        return 0; // Eh, fallback; shouldn't ever be reached
      }
      
      // Get the average R, G, B
      double R = 0;
      double G = 0;
      double B = 0;
      for (int i = 1; i < 128; i++) {
        Color c = _ColorPalette[i];
        R += (c.R * c.R) * pixColors[i];
        G += (c.G * c.G) * pixColors[i];
        B += (c.B * c.B) * pixColors[i];
      }
      R = Math.Sqrt(R / lineCalcPixCount);
      G = Math.Sqrt(G / lineCalcPixCount);
      B = Math.Sqrt(B / lineCalcPixCount);
      return FindClosestColor(R, G, B);
    }
    
    // Make bitmaps of larger/smaller dimensions. Automatically up/downscales both.
    private static void FindIdealScale(double target, out int scaleUp, out int scaleDown)
    {
      // Tries the ratios i/j and keeps the first one closer than any before, starting from 1/1.
      // For a fixed i the error over j falls and then rises, so the inner loop stops once it
      // grows. A target of 1.5 gives 3/2 and 0.5 gives 1/2.
      scaleUp = 1; scaleDown = 1;
      double closestMatch = Math.Abs(target - 1);
      double thisTarget   = 0;
      for (int i = 1; i < AUTOSCALE_FACTOR_CAP; i++) {
        for (int j = 1; j < AUTOSCALE_FACTOR_CAP; j++) {
          double thisMatch = Math.Abs(target - (i / (double) j));
          if (thisMatch < closestMatch) {
            scaleUp   = i;
            scaleDown = j;
            closestMatch = thisMatch;
          }
          if (j > 1 && thisTarget < thisMatch) break;
          thisTarget = thisMatch;
        }
      }
      // Find a common denominator
      for (int i = Math.Min(scaleUp, scaleDown); i > 1; i--) {
        if (scaleUp % i == 0 && scaleDown % i == 0) {
          scaleUp   /= i;
          scaleDown /= i;
          return;
        }
      }
    }
 
    public TQBmp MakeScaledBitmapByWidth(int targetWidth)
    {
      // Example: Width 40 and targetWidth 60 give 1.5, so the image is tripled to 120 and then
      // halved to 60. The height scales by the same ratio, and the result is only as close as the
      // best available ratio allows.
      FindIdealScale((double)targetWidth / Width, out int scaleUp, out int scaleDown);
      return MakeUpscaledBitmap(scaleUp).MakeDownscaledBitmap(scaleDown);
    }
    public TQBmp MakeScaledBitmapByHeight(int targetHeight)
    {
      FindIdealScale((double)targetHeight / Height, out int scaleUp, out int scaleDown);
      return MakeUpscaledBitmap(scaleUp).MakeDownscaledBitmap(scaleDown);
    }
    public TQBmp MakeScaledBitmapByFactor(int up, int down)
    {
      return MakeUpscaledBitmap(up).MakeDownscaledBitmap(down);
    }
    
    public TQBmp MakeUpscaledBitmap(int upScale)
    {
      TQBmp newBitmap = new TQBmp(this.Width * upScale, this.Height * upScale);
      // At 1x the sizes match, which CloneFrom needs. Otherwise it is nearest-neighbour: each
      // source pixel becomes an upScale by upScale block, so with upScale 3 new columns 0-2 all
      // read source column 0.
      if (upScale == 1) { // If 1x, just copy over pixels
        newBitmap.CloneFrom(this);
      } else {
        for (int y = 0; y < newBitmap.Height; y++) {
          for (int x = 0; x < newBitmap.Width; x++) {
            newBitmap[x, y] = this._Data[x / upScale, y / upScale];
          }
        }
      }
      return newBitmap;
    }
    
    public TQBmp MakeDownscaledBitmap(int downScale)
    {
      // Integer division drops any leftover edge: width 10 at downScale 3 gives 3 columns, and
      // source column 9 is never sampled. Each new pixel is the GetAreaColor of one downScale
      // square, using the default factor.
      TQBmp newBitmap = new TQBmp(this.Width / downScale, this.Height / downScale);
      if (downScale == 1) { // If 1x, just copy over pixels
        newBitmap.CloneFrom(this);
      } else {
        for (int y = 0; y < newBitmap.Height; y++) {
          for (int x = 0; x < newBitmap.Width; x++) {
            newBitmap[x, y] = GetAreaColor(new Rectangle(x * downScale, y * downScale, downScale, downScale));
          }
        }
      }
      return newBitmap;
    }
    
    // Copy a bitmap to BMP data in a stream.
    public void WriteBmpToStream(Stream stream, byte[] filter)
    {
      if (!_PaletteLoaded) LoadPalette();
      if (filter == null) filter = TQBmpFilter.DummyFilter;
      filter = TQBmpFilter.MergeFilters(filter, TQBmpFilter.OutputFilter);
      // The "bmphead" template supplies the header. Its first 18 bytes are copied, its 8 bytes of
      // width and height are replaced by this bitmap's as little-endian Int32 values, and the rest
      // is copied unchanged.
      using (Stream bmphdr = TQData.GetFile("bmphead")) {
        // Disposing the BinaryWriter also closes the caller's stream.
        using (BinaryWriter writer = new BinaryWriter(stream)) {
          // Write back the first 18 bytes
          for (int i = 0; i < 18; i++) {
            writer.Write((byte) bmphdr.ReadByte()); 
          }
          bmphdr.Position += 8;
          // Rewrite width and height
          writer.Write(this.Width);
          writer.Write(this.Height);
          // Write the rest of the header
          while (bmphdr.Position < bmphdr.Length) {
            writer.Write((byte) bmphdr.ReadByte());
          }
          // Write actual pixel data
          for (int y = this.Height - 1; y >= 0; y--) {
            for (int x = 0; x < this.Width; x++) {
              var color = Palette[filter[this._Data[x, y]]];
              writer.Write(color.B);
              writer.Write(color.G);
              writer.Write(color.R);
              writer.Write(color.A);
            }
          }
        }
      }
    }
    
    // Copy a bitmap directly to memory in this bitmap.
    public void CloneFrom(TQBmp source)
    {
      // Width and Height are readonly and keep their old values, so the source is expected to have
      // the same size.
      this._Data  = (byte[,]) source._Data.Clone();
    }
  }
}
