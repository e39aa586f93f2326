using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace renbezo
{
    internal abstract class TQScreen
    {
        protected const string CHANGE_OPTION_SOUND = "mchange";
        protected const string SELECT_OPTION_SOUND = "mselect";
        protected const int MENU_TEXT_COLOR = 58;
        protected const int MENU_SELECTED_COLOR = 73;
        public int FadeLevel;
        public TQScreen NewScreen;
        public long FrameCount { get; protected set; }
        //This flag is raised when the user tells the game to terminate, such as by clicking the X button. The game cannot end abruptly because the screens have to be given a chance to save preferences and savedata.
        public bool TerminateGame { get; protected set; }

        public void Update()
        {
            DoUpdate();
            // Incremented after DoUpdate, so the first update sees 0. A screen that resets
            // FrameCount to 0 inside DoUpdate sees 1 on the next update.
            FrameCount++;
        }
        public void Render()
        {
            DoRender();
        }

        protected abstract void DoUpdate();
        protected abstract void DoRender();

        protected void DebugBreak()
        {
            System.Diagnostics.Debugger.Break();
        }
        
        /// <summary>
        /// Nine-slices the 16×16 tile at (8, 0) in the misc bitmap, stretching only its inner (4,
        /// 4, 8, 8) part.
        /// </summary>
        protected void DrawFrame(int x, int y, int width, int height) => MiscBitmap.DrawNineSlicedTo(Canvas, new Rectangle(x, y, width, height), new Rectangle(8, 0, 16, 16), new Rectangle(4, 4, 8, 8));

        public virtual void RenderCustomTouch(SpriteBatch spriteBatch)
        {
            //nothing to render in the default implementation
        }

        public virtual GameKey[] GetCustomTouchKeys()
        {
            return new GameKey[0];
        }


        protected TQScreen()
        {
        }

        /// <summary>
        /// One shared instance for all screens.
        /// </summary>
        protected static TQBmp MiscBitmap = new TQBmp("misc");

        protected TQTexts Texts = new TQTexts();
        public TQBmp Canvas { get; } = new TQBmp(Constants.SCREEN_WIDTH, Constants.SCREEN_HEIGHT);
    }
}
