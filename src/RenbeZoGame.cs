/*
 * The host opens a resizable 1280x720 window and runs Update on a fixed step of 30 per second.
 * LoadContent builds the sprite batch and a texture the size of the canvas, loads the shared
 * static data and touch graphics, then starts on a splash screen. Each Update reads input against
 * the current screen's touch keys, advances the screen through Step, which may hand over to
 * another screen, and exits when that screen asks to. Draw renders the screen, fades its canvas
 * into the texture and scales it into a centred 16:9 rectangle, which input and touch handling
 * also receive.
 */
namespace renbezo {

using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// The MonoGame host: runs the current screen at 30 frames a second and shows its 320x180 canvas
internal class TQGame : Game {
    private const Int32 FRAMES_PER_SECOND = 30;

    private readonly GraphicsDeviceManager _Graphics;
    private SpriteBatch _SpriteBatch;
    private Texture2D _ScreenTexture;
    private TQScreen _Screen;

    public TQGame() {
        this._Graphics = new GraphicsDeviceManager( this ) {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720
        };
        this.IsFixedTimeStep = true;
        // One thirtieth of a second, about 33.3 ms; with IsFixedTimeStep set, MonoGame aims to
        // call Update at this interval.
        this.TargetElapsedTime = TimeSpan.FromSeconds( 1d / TQGame.FRAMES_PER_SECOND );
        this.IsMouseVisible = true;
        this.Window.AllowUserResizing = true;
        this.Window.Title = "RenbeZo";
    }

    protected override void LoadContent() {
        // The folder of the options file has to exist before LoadStaticData reads the options.
        Directory.CreateDirectory( Path.GetDirectoryName( TQGameOptions.ConfigFileName ) );
        this._SpriteBatch = new SpriteBatch( this.GraphicsDevice );
        // It is reused every frame by Draw.
        this._ScreenTexture = new Texture2D( this.GraphicsDevice, Constants.SCREEN_WIDTH, Constants.SCREEN_HEIGHT );

        TQGame.LoadStaticData();
        TQCustomTouchScreen.LoadTouchGraphics( this.GraphicsDevice );

        this._Screen = new TQSplashScreen( true );
    }

    // What the screens read before the first of them starts
    internal static void LoadStaticData() {
        TQGameOptions.LoadOptions();
        TQInput.LoadInputConfiguration();
        TQMapSegment.LoadStaticData();
        TQHelpPages.LoadPages();
        TQAudio.LoadMusicData();
    }

    protected override void Update( GameTime gameTime ) {
        // Input is read before the screen updates, so the screen acts on this frame's keys.
        TQInput.Update( this._Screen.GetCustomTouchKeys );
        this._Screen = TQGame.Step( this._Screen );
        TQAudio.PopSounds();

        if( this._Screen.TerminateGame ) {
            this.Exit();
        }
        base.Update( gameTime );
    }

    // One frame of a screen; returns the screen that runs next, following each screen's NewScreen link
    internal static TQScreen Step( TQScreen screen ) {
        screen.Update();
        // Only the first screen is updated this frame. A chain from A to B to C returns C, and
        // each link is cleared so that a screen which runs again does not jump onward at once.
        while( screen.NewScreen != null ) {
            TQScreen next = screen.NewScreen;
            screen.NewScreen = null;
            screen = next;
        }
        return screen;
    }

    protected override void Draw( GameTime gameTime ) {
        this._Screen.Render();
        this._Screen.Canvas.WriteToTexture2D( this._ScreenTexture, TQBmpFilter.MakeFadeFilter( this._Screen.FadeLevel ) );

        // the largest 16:9 rectangle in the middle of the window
        Rectangle window = this.GraphicsDevice.Viewport.Bounds;
        // Integer maths, for example: a 1000x700 window gives min(1000, 1244) = 1000 wide, 562
        // high, placed at (0, 69).
        Int32 width = Math.Min( window.Width, window.Height * Constants.SCREEN_WIDTH / Constants.SCREEN_HEIGHT );
        Int32 height = width * Constants.SCREEN_HEIGHT / Constants.SCREEN_WIDTH;
        Rectangle viewRect = new Rectangle( ( window.Width - width ) / 2, ( window.Height - height ) / 2, width, height );
        TQInput.SetViewRect( viewRect );
        TQCustomTouchScreen.SetViewRect( viewRect );

        this.GraphicsDevice.Clear( Color.Black );
        // PointClamp keeps the scaled-up pixels sharp instead of blurred.
        this._SpriteBatch.Begin( samplerState: SamplerState.PointClamp );
        this._SpriteBatch.Draw( this._ScreenTexture, viewRect, Color.White );
        this._SpriteBatch.End();
        this._Screen.RenderCustomTouch( this._SpriteBatch );

        base.Draw( gameTime );
    }

    [STAThread]
    private static void Main() {
        // tq.bin lies beside the program
        Directory.SetCurrentDirectory( AppContext.BaseDirectory );
        using TQGame game = new TQGame();
        game.Run();
    }
}
}
