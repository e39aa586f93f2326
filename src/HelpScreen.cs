/*
 * Shows one help page at a time and lets the player page through with keys, touch or mouse until
 * leaving for the screen it came from. Images and texts are drawn once into an off-screen bitmap
 * whenever the page changes, and each frame only copies that bitmap. Entries tied to a bestiary ID
 * are shown or hidden depending on whether that ID has been unlocked. Optional on-screen touch
 * buttons are drawn in 1280×720 space, and presses inside them are converted to the same Left,
 * Right and MenuCancel keys that DoUpdate already handles.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using static renbezo.Constants;

namespace renbezo
{

	class TQHelpScreen : TQCustomTouchScreen
	{
		TQHelpPage _CurrentPage;
		readonly IHelpBacklink _Origin;
		readonly int _RestoreIndex;
		readonly TQBmp _Content = new TQBmp(SCREEN_WIDTH, SCREEN_HEIGHT);
		readonly System.Collections.Generic.List<int> _BestiaryIDs;
		bool _EnableTouchButtons;
		bool _BestiaryDebug;

		/// <summary>
		/// Unlocked bestiary IDs come from the running game when one is passed. Otherwise they come
		/// from the save file, and any load failure falls back to an empty list. Touch buttons stay
		/// off when neither source exists.
		/// </summary>
		public TQHelpScreen(int initialPage, IHelpBacklink origin, int restoreIndex, TQGameData gameData = null)
		{
			if (gameData != null)
			{
				_BestiaryIDs = System.Linq.Enumerable.ToList(gameData.BestiaryIDs);
				_EnableTouchButtons = TQGameOptions.TouchInputs == TouchInputsSetting.Visible;
			}
			else if (TQGameData.HasSaveFile)
			{
				try
				{
					TQGameData data = new TQGameData();
					data.LoadGame();
					_BestiaryIDs = data.BestiaryIDs;
					_EnableTouchButtons = TQGameOptions.TouchInputs == TouchInputsSetting.Visible;
				}
				catch
				{
					_BestiaryIDs = new System.Collections.Generic.List<int>();
					_EnableTouchButtons = false;
				}
			}
			else
			{
				_BestiaryIDs = new System.Collections.Generic.List<int>();
			}

			_CurrentPage = TQHelpPages.GetPage(initialPage);
			_Origin = origin;
			_RestoreIndex = restoreIndex;
			RenderPage();
		}

		protected override void DoUpdate()
		{
			// Checks run in order, and a page turn or close returns at once, so only one action
			// happens per update. The debug toggle re-renders before anything else runs.
			if (TQInput.State[GameKey.Debug] == GameKeyState.Press)
			{
				_BestiaryDebug = !_BestiaryDebug;
				RenderPage();
			}
			if (TQInput.State[GameKey.MenuCancel] == GameKeyState.Press)
			{
				Close();
				return;
			}
			if (TQInput.State[GameKey.Left] == GameKeyState.Press && !_CurrentPage.CannotGoBack)
			{
				ChangePage(_CurrentPage.Index - 1);
				return;
			}
			if (TQInput.State[GameKey.Right] == GameKeyState.Press && !_CurrentPage.CannotGoForward)
			{
				ChangePage(_CurrentPage.Index + 1);
				return;
			}
			// When on-screen buttons are hidden, a tap anywhere moves to the next page, and on a
			// page that cannot go forward it closes instead.
			if (TQInput.State[GameKey.Touch] == GameKeyState.Press && !_EnableTouchButtons)
			{
				if (_CurrentPage.CannotGoForward)
				{
					Close();
				}
				else
				{
					ChangePage(_CurrentPage.Index + 1);
				}
			}
		}

		void Close()
		{
			TQAudio.PlaySound("page");
			// The origin must also be a TQScreen for the switch to land there; ShowHelpMenu gets
			// the saved index to restore its selection.
			NewScreen = _Origin as TQScreen;
			_Origin.ShowHelpMenu(_RestoreIndex);
		}

		void ChangePage(int newIndex)
		{
			// No bounds check is made here; the edge pages' CannotGoBack/CannotGoForward flags are
			// what keep the index inside the loaded pages.
			if (newIndex != _CurrentPage.Index)
			{
				TQAudio.PlaySound("page");
				_CurrentPage = TQHelpPages.GetPage(newIndex);
				RenderPage();
			}
		}

		void RenderPage()
		{
			// Background, frame and page content are composed once into _Content, so page changes
			// and debug toggles are the only redraw points.
			Canvas.Clear(7);
			DrawFrame(2, 2, 316, 176);
			_Content.CloneFrom(Canvas);
			for (int i = 0; i < _CurrentPage.Images.Count; i++)
			{
				TQHelpImage image = _CurrentPage.Images[i];
				// ID 0 always shows. A negative ID shows until its absolute value is unlocked, for
				// example a placeholder for -5 disappears once 5 is known. A positive ID shows
				// only after it is unlocked. The debug flag inverts every result.
				if ((image.BestiaryID == 0
					|| (image.BestiaryID < 0 && _BestiaryIDs.IndexOf(Math.Abs(image.BestiaryID)) < 0)
					|| (image.BestiaryID > 0 && _BestiaryIDs.IndexOf(image.BestiaryID) >= 0))
					^ _BestiaryDebug)
				{
					TQHelpPages.HelpImages.DrawRegionTo(
						_Content,
						image.Dst.X,
						image.Dst.Y,
						image.Src.X,
						image.Src.Y,
						image.Src.Width,
						image.Src.Height
					);
				}
			}
			for (int i = 0; i < _CurrentPage.Texts.Count; i++)
			{
				TQHelpText text = _CurrentPage.Texts[i];
				string[] lines;
				if ((text.BestiaryID == 0
					|| (text.BestiaryID < 0 && _BestiaryIDs.IndexOf(Math.Abs(text.BestiaryID)) < 0)
					|| (text.BestiaryID > 0 && _BestiaryIDs.IndexOf(text.BestiaryID) >= 0))
					^ _BestiaryDebug)
				{
					lines = text.Text.Split('\n');
				}
				else
				{
					// Locked text keeps its position but reads "???", while locked images are
					// skipped entirely.
					lines = new string[] { "???" };
				}
				Microsoft.Xna.Framework.Point pen = text.Dst;
				for (int l = 0; l < lines.Length; l++)
				{
					// Empty lines draw nothing but still advance the pen, so blank lines in the
					// text keep their vertical spacing.
					if (lines[l].Length > 0)
					{
						int x;
						// Alignment -1 starts the line at the anchor, 0 centres it on the anchor,
						// and positive values end it at the anchor.
						switch (Math.Sign(text.Alignment))
						{
							case -1:
								x = pen.X;
								break;
							case 0:
								x = pen.X - TQFont.GetTextWidth(lines[l]) / 2;
								break;
							case 1:
								x = pen.X - TQFont.GetTextWidth(lines[l]);
								break;
							default:
								throw new ArgumentException();
						}
						TQFont.DrawText(lines[l], _Content, new Microsoft.Xna.Framework.Point(x, pen.Y), text.Color, text.ShadowColor);
					}
					pen.Y += TQFont.CHARACTER_HEIGHT;
				}
			}
		}

		/// <summary>
		/// The page is already composed, so each frame only restores it onto the canvas.
		/// </summary>
		protected override void DoRender()
		{
			Canvas.CloneFrom(_Content);
		}

		#region Touch Controls

		/// <summary>
		/// Button rectangles are in 1280×720 space and hug the screen edges, reaching into the side
		/// margin up to a cap. With XMarginScaled 100 the left button starts at -60; with 20 it
		/// starts at -20.
		/// </summary>
		Microsoft.Xna.Framework.Rectangle TouchPageLeftRect
		{
			get
			{
				Microsoft.Xna.Framework.Rectangle rect;
				rect.X = Math.Max(-60, -XMarginScaled);
				rect.Y = 315;
				rect.Width = 90;
				rect.Height = 90;
				return rect;
			}
		}

		Microsoft.Xna.Framework.Rectangle TouchPageRightRect
		{
			get
			{
				Microsoft.Xna.Framework.Rectangle rect;
				rect.X = Math.Min(1250, 1280 + XMarginScaled - 90);
				rect.Y = 315;
				rect.Width = 90;
				rect.Height = 90;
				return rect;
			}
		}

		Microsoft.Xna.Framework.Rectangle TouchExitRect
		{
			get
			{
				Microsoft.Xna.Framework.Rectangle rect;
				rect.X = Math.Min(1235, 1280 + XMarginScaled - 90);
				rect.Y = Math.Max(-45, -YMarginScaled);
				rect.Width = 90;
				rect.Height = 90;
				return rect;
			}
		}

		/// <summary>
		/// Each glyph is drawn with a second pressed-state overlay on top while its key is held.
		/// The page arrows appear only where the page allows that direction.
		/// </summary>
		public override void RenderCustomTouch(SpriteBatch spriteBatch)
		{
			if (_EnableTouchButtons)
			{
				spriteBatch.Begin();
				if (!_CurrentPage.CannotGoBack)
				{
					DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(540, 90, 90, 90), TouchPageLeftRect);
					if (TQInput.IsButtonDown(GameKey.Left))
					{
						DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(450, 0, 90, 90), TouchPageLeftRect);
					}
				}
				if (!_CurrentPage.CannotGoForward)
				{
					DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(540, 180, 90, 90), TouchPageRightRect);
					if (TQInput.IsButtonDown(GameKey.Right))
					{
						DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(450, 0, 90, 90), TouchPageRightRect);
					}
				}
				DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(540, 0, 90, 90), TouchExitRect);
				if (TQInput.IsButtonDown(GameKey.MenuCancel))
				{
					DrawGlyph(spriteBatch, new Microsoft.Xna.Framework.Rectangle(450, 0, 90, 90), TouchExitRect);
				}
				spriteBatch.End();
			}
		}

		/// <summary>
		/// A touch is checked before the mouse. The first rectangle containing the point wins, in
		/// the order left, right, exit, and an empty array means no virtual key.
		/// </summary>
		public override GameKey[] GetCustomTouchKeys()
		{
			GameKey[] customKeys = new GameKey[0];

			if (_EnableTouchButtons)
			{
				if (TQInput.HasTouchSupport)
				{
					Microsoft.Xna.Framework.Input.Touch.TouchLocation? touch = Microsoft.Xna.Framework.Input.Touch.TouchPanel.GetState().LastOrDefault();
					if (touch.HasValue && (touch.Value.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed || touch.Value.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Moved))
					{
						// Scaling to 720-line space matches the coordinates the button rectangles
						// are defined in.
						Microsoft.Xna.Framework.Point pos = ScaleScreenPointTo720(touch.Value.Position.ToPoint());
						if (TouchPageLeftRect.Contains(pos))
						{
							return new[] { GameKey.Left };
						}
						if (TouchPageRightRect.Contains(pos))
						{
							return new[] { GameKey.Right };
						}
						if (TouchExitRect.Contains(pos))
						{
							return new[] { GameKey.MenuCancel };
						}
					}
				}

				Microsoft.Xna.Framework.Input.MouseState mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
				if (mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed ||
					mouse.MiddleButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed ||
					mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
				{
					Microsoft.Xna.Framework.Point pos = ScaleScreenPointTo720(mouse.Position);
					if (TouchPageLeftRect.Contains(pos))
					{
						return new[] { GameKey.Left };
					}
					if (TouchPageRightRect.Contains(pos))
					{
						return new[] { GameKey.Right };
					}
					if (TouchExitRect.Contains(pos))
					{
						return new[] { GameKey.MenuCancel };
					}
				}
			}
			return customKeys;
		}
		#endregion Touch Controls
	}
}
