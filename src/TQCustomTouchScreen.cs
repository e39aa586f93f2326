/*
 * Base for screens that draw translucent touch glyphs laid out in 1280x720 units and mapped into
 * the current view rectangle. SetViewRect fixes that mapping and must be called before the scaling
 * helpers. LoadTouchGraphics must run before DrawGlyph, which reads the shared texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace renbezo
{
  abstract class TQCustomTouchScreen : TQScreen
  {
    protected static Texture2D TouchButtons;
    protected const int SOURCE_SCALE_FACTOR = 1;
    
    public static void LoadTouchGraphics(GraphicsDevice device)
    {
      TouchButtons = new Texture2D(device, 1, 1);
    }
    
    // Currently estimates the size of the X/Y margins based on the unscaled view width (1280)
    private static Rectangle _ViewRect;
    public static void SetViewRect(Rectangle viewRect)
    {
      _ViewRect = viewRect;
      // Only the width sets the factor, and the same factor is used vertically. A view 1920 wide
      // at X 80 gives 1.5, so XMarginScaled is round(80/1.5) = 53.
      double scaleFactor = _ViewRect.Width / 1280.0;
      XMarginScaled = (int) System.Math.Round(viewRect.X / scaleFactor);
      YMarginScaled = (int) System.Math.Round(viewRect.Y / scaleFactor);
    }
    
    protected static Rectangle Scale720RectToSourceImage(Rectangle srcRect)
    {
      // Source coordinates are returned unchanged.
      Rectangle dstRect = new Rectangle();
      dstRect.X      = srcRect.X;
      dstRect.Y      = srcRect.Y;
      dstRect.Width  = srcRect.Width;
      dstRect.Height = srcRect.Height;
      return dstRect;
    }
    
    // Scale a Rectangle of 1280x720 to the current screen resolution
    protected static Rectangle Scale720RectToScreen(Rectangle srcRect)
    {
      double scaleFactor = _ViewRect.Width / 1280.0;
      Rectangle dstRect = new Rectangle();
      dstRect.X      = (int) System.Math.Round(srcRect.X * scaleFactor);
      dstRect.Y      = (int) System.Math.Round(srcRect.Y * scaleFactor);
      // The right and bottom edges are rounded separately and the size is taken from them, so
      // rectangles that share an edge stay touching. (100,100,50,50) at 1.5 spans 150 to 225,
      // width 75, before the view offset is added.
      dstRect.Width  = (int) System.Math.Round(srcRect.Right  * scaleFactor) - dstRect.X;
      dstRect.Height = (int) System.Math.Round(srcRect.Bottom * scaleFactor) - dstRect.Y;
      dstRect.X += _ViewRect.X;
      dstRect.Y += _ViewRect.Y;
      return dstRect;
    }
    
    // Scale a vertex from the current resolution to 1280x720
    protected static Point ScaleScreenPointTo720(Point srcPoint)
    {
      double scaleFactor = _ViewRect.Width / 1280.0;
      Point dstPoint;
      // The inverse mapping for touch input: the view offset is removed and the result divided by
      // the factor.
      dstPoint.X = (int) System.Math.Round((srcPoint.X - _ViewRect.X) / scaleFactor);
      dstPoint.Y = (int) System.Math.Round((srcPoint.Y - _ViewRect.Y) / scaleFactor);
      return dstPoint;
    }
    
    protected void DrawGlyph(SpriteBatch spriteBatch, Rectangle unscaledSrcRect, Rectangle unscaledDstRect)
    {
      Rectangle srcRect = Scale720RectToSourceImage(unscaledSrcRect);
      Rectangle dstRect = Scale720RectToScreen(unscaledDstRect);
      // Drawn with every colour channel and the alpha at half strength.
      spriteBatch.Draw(TouchButtons, dstRect, srcRect, new Color(0.5f, 0.5f, 0.5f, 0.5f));
    }
    
    protected static int XMarginScaled { get; private set; }
    protected static int YMarginScaled { get; private set; }
  }
}
