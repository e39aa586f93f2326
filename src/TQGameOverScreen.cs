/*
 * Shows a fixed game-over image that fades in and waits for a confirm, cancel or touch press. It
 * then fades out and switches to the title screen.
 */
namespace renbezo {
    using System;

internal class TQGameOverScreen : TQScreen {
    private readonly TQBmp _GameOverImage;

    private Boolean _IsClosing;

    public TQGameOverScreen() : base () {
        this._GameOverImage = new TQBmp( "gamover" );

        // Starts fully faded, so the image fades in as the level drops from 5 to 0.
        this.FadeLevel = 5;
    }

    protected override void DoUpdate() {
        // This check runs before the fade step, so the title screen appears on the update after
        // the fade-out reaches 5.
        if( this._IsClosing && this.FadeLevel == 5 ) {
            this.NewScreen = new TQTitleScreen( -1 );
        }

        // The fade moves one level on every other frame, so five levels take about ten frames.
        if( this.FrameCount % 2 == 1 ) {
            if( this._IsClosing && this.FadeLevel < 5 ) {
                ++this.FadeLevel;
            } else if( !this._IsClosing && this.FadeLevel > 0 ) {
                --this.FadeLevel;
            }
        }

        // Presses are only accepted once the image has fully faded in.
        if( this.FadeLevel == 0 ) {
            if( TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press || TQInput.State[GameKey.MenuCancel] == GameKeyState.Press || TQInput.State[GameKey.Touch] == GameKeyState.Press ) {
                this._IsClosing = true;
            }
        }
    }

    protected override void DoRender() {
        this.Canvas.CloneFrom( this._GameOverImage );
    }
}
}
