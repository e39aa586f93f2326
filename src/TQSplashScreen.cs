/*
 * Shows a full-screen splash image with music, fading in and then out before moving on. The
 * opening path shows images 1 then 2 and leads to the title screen; the other path shows image 3
 * and leads to the game screen. Closing starts after 150 frames, or on confirm or touch from frame
 * 15.
 */
using System;

namespace renbezo
{
	internal class TQSplashScreen : TQScreen
	{
		private readonly int _SplashIndex;
		private const int FINAL_OPENING_SPLASH_INDEX = 2; //when any cutscene does occur this can be increased
		private const int FINAL_CUTSCENE_SPLASH_INDEX = 3; //when any cutscene does occur this can be increased
		private readonly TQBmp _Image;
		private bool _Closing;
		private const string SPLASH_SCREEN_MUSIC = "tielmod";

		public TQSplashScreen(bool isOpening) : this(isOpening ? 1 : FINAL_CUTSCENE_SPLASH_INDEX) { }

		private TQSplashScreen(int splashIndex)
		{
			_SplashIndex = Math.Clamp(splashIndex, 1, FINAL_CUTSCENE_SPLASH_INDEX);
			_Image = new TQBmp("splash" + _SplashIndex);
			// Starting at 5 and stepping down every 3 frames, the fade reaches 0 at frame 12, just
			// before input is accepted from frame 15.
			FadeLevel = 5;
			TQAudio.PlayMusic(SPLASH_SCREEN_MUSIC);
		}

		protected override void DoUpdate()
		{
			if (_Closing)
			{
				// The next screen is chosen once the fade-out has climbed back to 5: index 1 leads
				// to splash 2, index 2 to the title screen and index 3 to the game screen.
				if (FadeLevel == 5)
				{
					if (_SplashIndex == FINAL_OPENING_SPLASH_INDEX)
					{
						NewScreen = new TQTitleScreen(-1);
					}
					else if(_SplashIndex == FINAL_CUTSCENE_SPLASH_INDEX)
					{
						NewScreen = new TQGameScreen(false);
					}
					else
					{
						NewScreen = new TQSplashScreen(_SplashIndex + 1);
					}
				}
				if (FrameCount % 3 == 0) FadeLevel++;
			}
			else
			{
				if (FadeLevel > 0 && FrameCount % 3 == 0) FadeLevel--;
				if (FrameCount >= 150) _Closing = true;
				if (FrameCount >= 15)
				{
					if (TQInput.State[GameKey.MenuConfirm] == GameKeyState.Press || TQInput.State[GameKey.Touch] == GameKeyState.Press)
					{
						_Closing = true;
					}
				}
			}
		}

		protected override void DoRender()
		{
			Canvas.CloneFrom(_Image);
		}
	}
}
