/*
 * Draws a framed popup over a copy of the parent screen and caches the result. DoRender first lets
 * the base copy the parent canvas, then, only after Invalidate, clears PopupCanvas, has the
 * subclass draw into it through RenderContents, frames the area around Bounds and copies the popup
 * on top, saving the composed frame in _Buffer. Until the next Invalidate, later frames just copy
 * _Buffer, so subclasses must call Invalidate whenever their contents change.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace renbezo
{
    internal abstract class TQPopupScreen : TQReplicateParentScreen
    {
        protected abstract void RenderContents();

        private Rectangle _Bounds;
        /// <summary>
        /// Setting Bounds replaces PopupCanvas only when its size no longer matches; the canvas is
        /// always two rows taller than the bounds, so bounds of 100×40 need a 100×42 canvas.
        /// </summary>
        protected Rectangle Bounds
        {
            get => _Bounds;
            set
            {
                _Bounds = value;
                //create a new canvas if the old one was too small or too large
                if (_Bounds.Width != PopupCanvas.Width || _Bounds.Height + 2 != PopupCanvas.Height)
                    PopupCanvas = new TQBmp(_Bounds.Width, _Bounds.Height + 2);
            }
        }

        protected TQBmp PopupCanvas { get; private set; }
        /// <summary>
        /// These 1×1 placeholder bounds give a 1×3 canvas; TQWarpScreen replaces them in its
        /// constructor by assigning Bounds.
        /// </summary>
        public TQPopupScreen(TQScreen parent) : this(parent, new Rectangle(-1, -1, 1, 1))
        {
        }

        /// <summary>
        /// _Buffer keeps the last fully composed frame, because base.DoRender overwrites Canvas
        /// with the parent's image on every call.
        /// </summary>
        private readonly TQBmp _Buffer = new TQBmp(Constants.SCREEN_WIDTH, Constants.SCREEN_HEIGHT);
        private bool _RedrawFlag = true;
        public TQPopupScreen(TQScreen parent, Rectangle bounds) : base(parent, null)
        {
            _Bounds = bounds;
            PopupCanvas = new TQBmp(_Bounds.Width, _Bounds.Height + 2);
        }

        protected sealed override void DoRender()                                                                                            
        {                                                                                                        
            base.DoRender();
            
            //Rendering the whole game map is relatively slow, so rendering is skipped when unnecessary
            if (_RedrawFlag)
            {
                //Populate the buffer
                Canvas.CloneFrom(Parent.Canvas);
                //Sketch popup contents on the buffer
                PopupCanvas.Clear(0);
                RenderContents();
                // The frame goes on Canvas 12 pixels beyond the bounds on each side, before the
                // popup canvas is copied, so the popup is drawn over the frame.
                DrawFrame(_Bounds.Left - 12, _Bounds.Top - 12, _Bounds.Width + 24, _Bounds.Height + 24);
                PopupCanvas.DrawTo(Canvas, _Bounds.Left, _Bounds.Top);
                _Buffer.CloneFrom(Canvas);
                _RedrawFlag = false;
            }
            else
                Canvas.CloneFrom(_Buffer);
        }

        protected virtual void Invalidate()
        {
            _RedrawFlag = true;
        }
    }
}
