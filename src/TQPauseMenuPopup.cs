/*
 * Builds the pause screen: a half-size snapshot of the game canvas as background, a minimap panel
 * around the player, an info panel that cycles between misc stats and collected powerups, and a
 * menu popup fixed at the lower left. The pause, options, audio and help menus are all
 * TQPauseMenuPopup instances that replace one another by assigning NewScreen. Each submenu's exit
 * row rebuilds its parent menu with the matching row highlighted. Leaving the pause screen sets
 * NewScreen back to the game screen. The audio menu is chained from the options popup, so
 * ShowOptionsMenu has to run before ShowAudioOptions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace renbezo
{
    class TQPauseMenuPopup : TQMenuPopup
    {
        public TQPauseMenuPopup(TQScreen parent, List<TQMenuOption> options, int initialIndex = 0) : base(parent, options, initialIndex)
        {
            UpdateParent = true;   
        }

        /// <summary>
        /// The menu always sits at x 12, 88 pixels wide, with its bottom edge at y 168 and a height
        /// of at least 66, so a list needing 40 pixels is still 66 tall and starts at y 102.
        /// </summary>
        protected override Rectangle CalculateBoundsForOptions()
        {
            int height = Math.Max(base.CalculateBoundsForOptions().Height, 66);
            return new Rectangle(12, 168 - height, 88, height);
        }

        /// <summary>
        /// Centers the rows vertically in the box: rows needing 40 pixels in a 66-pixel box start
        /// 13 pixels down.
        /// </summary>
        protected override int StartingY => (Bounds.Height - (Options.Count * (TQFont.CHARACTER_HEIGHT + 2) - 4))/2;
    }

    class TQPauseScreen : TQScreen, IHelpBacklink
    {
        private readonly TQGameScreen _Game;
        private readonly TQBmp _Spritesheet;

        /// <summary>
        /// Half-size copy of the game canvas used as the background, replaced when the minimap
        /// setting changes.
        /// </summary>
        private TQBmp _GameCanvasShrunk;
        /// <summary>
        /// Viewport into the minimap in minimap pixels, fixed when the screen opens: 152 by 82,
        /// starting 76 left of and 32 above the player.
        /// </summary>
        private readonly Rectangle _MapRect;
        private int _InfoContentIndex;
        private readonly string _CompletionText;
        private MinimapOption _LastMinimapLocation;

        /// <summary>
        /// Every InfoPanelContent value in enum order; _InfoContentIndex steps through them.
        /// </summary>
        private static readonly InfoPanelContent[] _ContentOptions = (InfoPanelContent[])Enum.GetValues(typeof(InfoPanelContent));

        private TQPauseMenuPopup _OptionsMenu, _AudioMenu;

        public TQPauseScreen(TQGameScreen game, TQBmp spritesheet)
        {
            _Game = game;
            _Spritesheet = spritesheet;
            _GameCanvasShrunk = _Game.Canvas.MakeDownscaledBitmap(2);
            _LastMinimapLocation = TQGameOptions.MinimapLocation;

            // Player coordinates are divided by 16 to match the minimap's scale, so (1600, 800)
            // becomes (100, 50) and the viewport starts at (24, 18).
            Point galdelioPosition = new Point(_Game.PlayerGaldelio.X / 16, _Game.PlayerGaldelio.Y / 16);
            _MapRect = new Rectangle(galdelioPosition.X - 76, galdelioPosition.Y - 32, 152, 82);

            // Built once and reused every frame.
            _CompletionText = _Game.GameData.CompletionPercent.ToString() + "%";
            
            MakePauseMenu();
        }
        
        /// <summary>
        /// selection is the row to highlight, passed as a PauseScreenSelection value cast to an
        /// index.
        /// </summary>
        private void MakePauseMenu(int selection = 0)
        {
            // Declared before the list so the Quit handler can capture it; the handler only runs
            // after pauseMenu is assigned below.
            TQPauseMenuPopup pauseMenu = null;
            List<TQMenuOption> options = new List<TQMenuOption>()
            {
                new TQMenuOption(Texts["PAUSE_RESUME"], () => { Close(); }, TQMenuOptionAftermath.DefaultClose),
                new TQMenuOption(Texts["PAUSE_OPTIONS"], ShowOptionsMenu, TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["PAUSE_HELP"], () => ShowHelpMenu(), TQMenuOptionAftermath.Close),
                new TQMenuOption(Texts["PAUSE_QUIT"], delegate ()
                    {
                        // Quit opens a yes/no popup over the pause menu, and the callback receives
                        // the answer.
                        pauseMenu.NewScreen = new TQYesNoPopup(pauseMenu, Texts["PAUSE_QUIT_WARNING"], value =>
                        {
                            if (value)
                            {
                                // setting back to the pause screen
                                pauseMenu.NewScreen = this;

                                // On yes, the game exits to the title and this screen names the
                                // game as its next screen.
                                _Game.ExitToTitle();
                                Close();
                            }
                            else
                            {
                                // On no, a fresh pause menu is built with Quit highlighted.
                                MakePauseMenu((int)PauseScreenSelection.Quit);
                            }
                        }, false, 58, -1);

                        // This screen takes the yes/no popup as its next screen too, not only the
                        // pause menu.
                        NewScreen = pauseMenu.NewScreen;
                    }, TQMenuOptionAftermath.Close),
            };

            pauseMenu = new TQPauseMenuPopup(this, options, selection);
            NewScreen = pauseMenu;
        }

        protected override void DoUpdate()
        {
            // change the information panel on the HUD every 7.5 seconds
            if ((FrameCount > 0) && ((FrameCount % 225) == 0))
            {
                _InfoContentIndex += 1;
                // After the last panel the cycle starts again at the first.
                if (_InfoContentIndex >= _ContentOptions.Length)
                    _InfoContentIndex = 0;
            }

            // A changed minimap option alters how the game draws, so the game is rendered again
            // and a new half-size background is taken.
            if (_LastMinimapLocation != TQGameOptions.MinimapLocation)
            {
                // uh, this is only to update the canvas. I guess having a bunch of render calls per frame isn't bad?
                _Game.Render();
                _GameCanvasShrunk = _Game.Canvas.MakeDownscaledBitmap(2);
                _LastMinimapLocation = TQGameOptions.MinimapLocation;
            }
        }

        protected override void DoRender()
        {
            _GameCanvasShrunk.DrawTo(Canvas, 0, 0);

            DrawMap();
            // The info frame spans x 112 to 320 and y 90 to 180, below the map frame at x 160 to
            // 320, y 0 to 90.
            DrawFrame(112, 90, 208, 90);

            // Only Misc and Powerups draw content inside the frame.
            switch (_ContentOptions[_InfoContentIndex])
            {
                case InfoPanelContent.Misc:
                    DrawMiscInfo();
                    break;
                case InfoPanelContent.Powerups:
                    DrawPowerupInfo();
                    break;
            }
        }

        private void DrawMiscInfo()
        {
            // health
            MiscBitmap.DrawRegionTo(Canvas, 120, 107, 64, 16, 12, 32);
            DrawHealthMeter(136, 115, _Game.GameData.GaldelioHealth, _Game.GameData.GaldelioMaxHealth);

            // tielonica colors
            MiscBitmap.DrawRegionTo(Canvas, 147, 142, 10, 81, 10, 27, BitmapOrientation.Normal, _Game.GameData.Tiellets[(int)TQColor.Red] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 160, 142, 20, 81, 10, 27, BitmapOrientation.Normal, _Game.GameData.Tiellets[(int)TQColor.Green] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 173, 142, 40, 81, 10, 27, BitmapOrientation.Normal, _Game.GameData.Tiellets[(int)TQColor.Yellow] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 186, 142, 30, 81, 10, 27, BitmapOrientation.Normal, _Game.GameData.Tiellets[(int)TQColor.Blue] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 199, 142, 0, 81, 10, 27, BitmapOrientation.Normal, _Game.GameData.Tiellets[(int)TQColor.Gray] ? null : TQBmpFilter.BlackoutFilter);

            // stopwatch/play time
            MiscBitmap.DrawRegionTo(Canvas, 244, 98, 66, 0, 16, 16, BitmapOrientation.Normal, null);
            string time = MakeTimeString();
            // The time, feather and completion texts are right-aligned by subtracting their width
            // from x 312.
            int timeRightPos = 312; // align with the right side
            TQFont.DrawText(time, Canvas, new Point(timeRightPos - TQFont.GetTextWidth(time), 101), 58, -1);

            // feathers
            MiscBitmap.DrawRegionTo(Canvas, 248, 118, 0, 0, 8, 16);
            string feathers = _Game.GameData.Feathers.ToString() + "/" + TQGameData.TOTAL_FEATHER_COUNT_STRING;
            TQFont.DrawText(feathers, Canvas, new Point(timeRightPos - TQFont.GetTextWidth(feathers), 121), 58, -1);

            // completion percent counter
            MiscBitmap.DrawRegionTo(Canvas, 244, 158, 82, 0, 16, 16, BitmapOrientation.Normal, null);
            TQFont.DrawText(_CompletionText, Canvas, new Point(timeRightPos - TQFont.GetTextWidth(_CompletionText), 161), 58, -1);
        }

        private void DrawPowerupInfo()
        {
            TQFont.DrawText(Texts["PAUSE_POWERUPS"], Canvas, new Point(120, 98), 58);

            PowerupType[] powerups = (PowerupType[])Enum.GetValues(typeof(PowerupType));

            // Draws each PowerupType up to and including ShotLevel2 in enum order, five per row 28
            // pixels apart, with the second row shifted 14 pixels right, so i = 7 lands at (189,
            // 143).
            for(var i = 0; i <= (int)PowerupType.ShotLevel2; i++)
            {
                PowerupType typ = powerups[i];
                int xPos = 119 + (i % 5 * 28) + (i >= 5 ? 14 : 0);
                int yPos = 115 + (i / 5 * 28);

                TQSpriteFrame frame;

                // A collected powerup uses frame 4 of the bank named POWERUP_ plus its upper-cased
                // enum name; a missing one uses frame 0 of POWERUP_UNKNOWN.
                if (_Game.GameData.Powerups[typ])
                    frame = SpriteBanks.GetFrame("POWERUP_" + typ.ToString().ToUpperInvariant(), 4); // use the anim for x frames
                else
                    frame = SpriteBanks.GetFrame("POWERUP_UNKNOWN", 0);

                _Spritesheet.DrawRegionTo(Canvas, xPos, yPos, frame.SourceX, frame.SourceY, frame.Width, frame.Height);
            }
            
            TQFont.DrawText(Texts["PAUSE_ITEMS"], Canvas, new Point(264, 98), 58);

            // These four items are always shown, darkened by BlackoutFilter until collected.
            MiscBitmap.DrawRegionTo(Canvas, 271, 119, 88, 61, 10, 14, BitmapOrientation.Normal, _Game.GameData.Powerups[PowerupType.ElevatorCard] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 290, 114, 80, 61, 8, 24, BitmapOrientation.Normal, _Game.GameData.Powerups[PowerupType.RocketKey] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 272, 145, 88, 28, 7, 14, BitmapOrientation.Normal, _Game.GameData.Powerups[PowerupType.Battery] ? null : TQBmpFilter.BlackoutFilter);
            MiscBitmap.DrawRegionTo(Canvas, 288, 143, 50, 81, 12, 18, BitmapOrientation.Normal, _Game.GameData.Powerups[PowerupType.RainbowWing] ? null : TQBmpFilter.BlackoutFilter);
        }

        private string MakeTimeString()
        {
            // Frames are counted at 30 per second, in line with the 225-frame, 7.5-second panel
            // timer: 113430 frames are 3781 seconds, shown as "1:03:01".
            long totalSeconds = _Game.GameData.GameFrameCount / 30;
            int hours = (int)(totalSeconds / 3600);
            int minutes = (int)((totalSeconds / 60) % 60);
            // Past 99 hours only the last two hour digits show, zero-padded, so 123 hours reads
            // "23"; below that the hours are unpadded.
            int seconds = (int)(totalSeconds % 60);

            // wrap around at 99 hours
            if (hours > 99)
                return (hours % 100).ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
            else
                return hours.ToString() + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
        }

        private void DrawHealthMeter(int x, int y, int current, int max)
        {
            // The meter is drawn in three layers: empty, damaged up to max, then health up to
            // current, each point being 8 pixels plus 2, so 3 of 5 draws 42 then 26 pixels.
            _Game._MeterBlank.DrawTo(Canvas, x, y);
            if (current < max)
                _Game._MeterDamaged.DrawRegionTo(Canvas, x, y, 0, 0, max * 8 + 2, 9);
            if (current > 0)
                _Game._HealthMeter.DrawRegionTo(Canvas, x, y, 0, 0, current * 8 + 2, 9);
        }

        private void DrawMap()
        {
            // Flags and the map label show for 45 frames, then hide for 45.
            bool showLabel = (FrameCount % 90) < 45;

            Point galdelioPosition = new Point(_Game.PlayerGaldelio.X / 16, _Game.PlayerGaldelio.Y / 16);

            DrawFrame(160, 0, 160, 90);
            // Copies the fixed viewport from the minimap into the frame at (164, 4).
            _Game.GameData.Minimap.DrawRegionTo(Canvas, 164, 4, _MapRect.X, _MapRect.Y, _MapRect.Width, _MapRect.Height);

            // draw the flags
            if (showLabel)
            {
                foreach (GaldelioLocation location in _Game.GameData.Warps)
                {
                    if (location != null)
                    {
                        // A warp's position is its map's position on the minimap plus its own X
                        // and Y; null entries are skipped.
                        Point warpPosition = _Game.Map.GetMapTilePositionByID(location.MapID) + new Point(location.X, location.Y);
                        // Markers are 13 by 13 and shifted 6 pixels to center on their point, then
                        // clipped to the 152 by 82 map area at (164, 4), so markers outside the
                        // viewport are cut off.
                        MiscBitmap.DrawRegionToRestricted(Canvas, 164 - _MapRect.X + warpPosition.X - 6, 4 - _MapRect.Y + warpPosition.Y - 6, 80, 48, 13, 13, 164, 4, 152, 82);
                    }
                }
            }

            // The player's marker is always drawn, after the flags so it stays on top, and its
            // position is recomputed every frame while the viewport stays fixed.
            MiscBitmap.DrawRegionToRestricted(Canvas, 164 - _MapRect.X + galdelioPosition.X - 6, 4 - _MapRect.Y + galdelioPosition.Y - 6, 40, 0, 13, 13, 164, 4, 152, 82);

            if (showLabel)
            {
                // flash an Map label
                int tw = TQFont.GetTextWidth(Texts["PAUSE_MAP"]);
                // The underline's two rows start at y 8 + CHARACTER_HEIGHT - 2, just under the
                // label drawn at y 8.
                int ty = 8 + TQFont.CHARACTER_HEIGHT - 2;
                TQFont.DrawText(Texts["PAUSE_MAP"], Canvas, new Point(168, 8), 58, -1);

                // underline it
                for (int ix = 0; ix < tw; ix++)
                {
                    Canvas[ix + 168, ty + 0] = 58;
                    Canvas[ix + 168, ty + 1] = 6;
                }
            }
        }

        private void Close()
        {
            // Going back to the game is done by naming it as the next screen.
            NewScreen = _Game;
        }

        public void ShowHelpMenu(int selection = 0)
        {
            List<TQMenuOption> options = new List<TQMenuOption>();

            for (var i = 0; i < TQHelpPages.MenuPages.Count; i++)
            {
                TQHelpMenuOption entry = TQHelpPages.MenuPages[i];
                int localI = i;
                // localI copies the loop index so each handler keeps its own row number instead of
                // the loop's final value; the help screen receives it along with this screen.
                options.Add(new TQMenuOption(entry.Name, () => NewScreen = new TQHelpScreen(entry.PageIndex, this, localI, _Game.GameData), TQMenuOptionAftermath.Close));
            }

            // The exit row is DefaultClose, so cancel also goes back to the pause menu with Help
            // highlighted.
            options.Add(new TQMenuOption(Texts["TITLE_EXIT_HELP"], () => MakePauseMenu((int)PauseScreenSelection.Help), TQMenuOptionAftermath.DefaultClose));
            NewScreen = new TQPauseMenuPopup(this, options, selection);
        }

        private void ShowOptionsMenu()
        {
            List<TQMenuOption> options = new List<TQMenuOption>()
            {
                new TQMenuOption(Texts["OPTIONS_AUDIO"], ShowAudioOptions, TQMenuOptionAftermath.None),
                new TQMenuOption(() => Texts["OPTIONS_MINIMAP"] + ": " + Texts["OPTIONS_MINIMAP_" + TQGameOptions.MinimapLocation.ToString().ToUpperInvariant()], () =>
                {
                    // Steps the minimap setting one enum value forward and goes from Right back to
                    // Behind; RedrawParent then marks the pause screen to be drawn again.
                    if (TQGameOptions.MinimapLocation == MinimapOption.Right)
                        TQGameOptions.MinimapLocation = MinimapOption.Behind;
                    else
                        TQGameOptions.MinimapLocation += 1;
                }, TQMenuOptionAftermath.RedrawParent),
                new TQMenuOption(Texts["OPTIONS_EXIT"], () =>
                {
                    // always save on option exit. we could instead autosave every time an option is changed, but eh
                    TQGameOptions.SaveOptions();
                    // Options are saved before the pause menu comes back with Options highlighted.
                    MakePauseMenu((int)PauseScreenSelection.Options);
                }, TQMenuOptionAftermath.DefaultClose)
            };

            // Kept in a field because ShowAudioOptions chains its popup from this menu.
            _OptionsMenu = new TQPauseMenuPopup(this, options);
            NewScreen = _OptionsMenu;
        }

        private void ShowAudioOptions()
        {
            // Each volume row shows one 'l' per level and one '.' for each step left up to 3, so
            // level 2 reads "ll."; selecting cycles 0, 1, 2, 3 and back to 0, and None keeps the
            // menu open.
            List<TQMenuOption> options = new List<TQMenuOption>()
            {
                new TQMenuOption(() => Texts["AUDIO_OPTIONS_MUSIC_VOLUME"] + "   " + new string('l', TQAudio.MusicVolume) + new string('.', 3 - TQAudio.MusicVolume), () =>
                    TQAudio.MusicVolume = TQAudio.MusicVolume == 3 ? 0 : TQAudio.MusicVolume + 1, TQMenuOptionAftermath.None),
                new TQMenuOption(() => Texts["AUDIO_OPTIONS_SOUND_VOLUME"] + "   " + new string('l', TQAudio.SoundVolume) + new string('.', 3 - TQAudio.SoundVolume), () =>
                    TQAudio.SoundVolume = TQAudio.SoundVolume == 3 ? 0 : TQAudio.SoundVolume + 1, TQMenuOptionAftermath.None),
                new TQMenuOption(Texts["OPTIONS_SUBMENU_EXIT"], () => ShowOptionsMenu(), TQMenuOptionAftermath.DefaultClose)
            };

            _AudioMenu = new TQPauseMenuPopup(this, options);
            // The audio menu replaces the options popup rather than this screen, and its exit row
            // builds the options menu again from scratch.
            _OptionsMenu.NewScreen = _AudioMenu;
        }
    }
}
