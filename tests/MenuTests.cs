using System;
using System.IO;
using System.Linq;
using renbezo;
using Xunit;
using static RenbeZo.Tests.Harness;

namespace RenbeZo.Tests
{
    // Title, pause, options, help and debug menus, driven with keys as a player does
    public class MenuTests
    {
        /// <summary>
        /// The title is built and run for one frame before any key goes in, and every title-based
        /// test starts from the screen that frame returns.
        /// </summary>
        static TQScreen Title(int tutorial = -1) => Run(new TQTitleScreen(tutorial), 1);

        /// <summary>
        /// Pick counts downs from the item selected when the menu opens, so a menu that opens on a
        /// different item shifts every Pick in these tests.
        /// </summary>
        static TQScreen Pick(TQScreen menu, int downs)
        {
            for (int i = 0; i < downs; i++)
                menu = Press(menu, GameKey.Down);
            return Press(menu, GameKey.MenuConfirm);
        }

        /// <summary>
        /// The canvas is flattened row by row at index y * Width + x, so on a 320-wide canvas row
        /// 90 starts at 28800.
        /// </summary>
        static byte[] Pixels(TQBmp bmp)
        {
            var pixels = new byte[bmp.Width * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    pixels[y * bmp.Width + x] = bmp[x, y];
            return pixels;
        }

        [Fact]
        public void OpeningSplashesSkipOnConfirmAfter15FramesThenShowTheTitle()
        {
            TQScreen splash = new TQSplashScreen(true);
            Assert.Equal("tielmod", TQAudio.CurrentMusic);
            // Confirm comes 5 frames in, before the 15 frames a splash must run, so 30 more frames
            // still leave the same splash on top.
            TQScreen screen = Run(Press(Run(splash, 5), GameKey.MenuConfirm), 30);
            Assert.Same(splash, screen); // too early: not skipped

            screen = Run(Press(screen, GameKey.MenuConfirm), 20);
            Assert.IsType<TQSplashScreen>(screen);
            Assert.NotSame(splash, screen); // the second splash
            // Waiting the full 15 frames before confirming is what lets this splash skip.
            screen = Run(Press(Run(screen, 15), GameKey.MenuConfirm), 20);
            // The title opens its menu as a popup over itself, so the parent of the top screen is
            // checked.
            Assert.IsType<TQTitleScreen>(ParentOf(screen));
        }

        [Fact]
        public void TitleContinueIsDisabledWithoutASaveAndLoadsOne()
        {
            // With no save the second item, Continue, is disabled, and confirming it leaves the
            // menu on top.
            DeleteSave();
            TQScreen screen = Pick(Title(), 1);
            Assert.IsType<TQMenuPopup>(screen);
            Assert.IsType<TQTitleScreen>(ParentOf(screen));

            TQGameScreen game = NewGame();
            game.GameData.Feathers = 7;
            game.Save();
            var continued = Assert.IsType<TQGameScreen>(Pick(Title(), 1));
            Assert.Equal(7, continued.GameData.Feathers);
            // The save is deleted again so later tests cannot continue from it.
            DeleteSave();
        }

        [Fact]
        public void AClickOnTheGreyedContinueDoesNothing()
        {
            DeleteSave();
            // Five rows of itemHeight, less 4, are centred on y 90. For example, were
            // CHARACTER_HEIGHT 8, itemHeight is 10 and top is 90 - 23 - 1 = 66.
            int itemHeight = TQFont.CHARACTER_HEIGHT + 2, top = 90 - (5 * itemHeight - 4) / 2 - 1;
            // x 160 is the middle of the 320-wide canvas, and the y is half a row into the second
            // row.
            TQInput.LastTouchPoint = new Microsoft.Xna.Framework.Point(160, top + itemHeight + itemHeight / 2); // on Continue
            TQScreen screen = Press(Press(Title(), GameKey.Touch), GameKey.Touch); // selects it, then clicks it again
            Assert.IsType<TQMenuPopup>(screen);
            Assert.IsType<TQTitleScreen>(ParentOf(screen));
            Assert.IsType<TQSplashScreen>(Pick(Press(screen, GameKey.Up), 0)); // Continue was selected: New Game lies above it
        }

        [Fact]
        public void TitleItemsStartAGameATutorialAndQuit()
        {
            Assert.IsType<TQSplashScreen>(Pick(Title(), 0));
            TQScreen tutorialMenu = Pick(Title(), 2);
            // A tutorial reaches its TQGameScreen through other screens, so RunUntil waits up to
            // 100 frames for it.
            Assert.IsType<TQGameScreen>(RunUntil<TQGameScreen>(Pick(tutorialMenu, 2), 100));
            TQScreen quit = Title();
            // Quit is the fifth item. Its confirm is held for one frame, and the title stays on
            // top with TerminateGame set.
            for (int i = 0; i < 4; i++) quit = Press(quit, GameKey.Down);
            quit = Run(quit, 1, GameKey.MenuConfirm);
            Assert.IsType<TQTitleScreen>(quit);
            Assert.True(quit.TerminateGame);
        }

        [Fact]
        public void PauseQuitYesFadesBackToTheTitle()
        {
            TQScreen screen = Press(NewGame(), GameKey.Pause);
            Assert.IsType<TQPauseMenuPopup>(screen);
            screen = Press(Press(screen, GameKey.Up), GameKey.MenuConfirm);
            Assert.IsType<TQYesNoPopup>(screen);
            // Left selects Yes, and the fade back to the title takes up to 100 frames.
            screen = Press(Press(screen, GameKey.Left), GameKey.MenuConfirm);
            screen = RunUntil<TQMenuPopup>(screen, 100);
            Assert.IsType<TQTitleScreen>(ParentOf(screen));

            // a question shorter than its options: a click on the No drawn (selected, in red) answers it
            bool? answer = null;
            TQScreen question = Press(new TQYesNoPopup(NewGame(), "Quit?", value => answer = value), GameKey.Right);
            question.Render();
            // This finds the first pixel in colour 73 on the 320x180 canvas. First throws if
            // nothing is drawn in that colour.
            TQInput.LastTouchPoint = (from x in Enumerable.Range(0, 320) from y in Enumerable.Range(0, 180)
                                      where question.Canvas[x, y] == 73 select new Microsoft.Xna.Framework.Point(x, y)).First();
            Press(question, GameKey.Touch);
            Assert.Equal(false, answer);
        }

        [Fact]
        public void PausePanelTurnsBetweenInfoAndPowerups()
        {
            TQScreen menu = Press(NewGame(), GameKey.Pause);
            TQScreen pause = ParentOf(menu);
            pause.Render();
            byte[] misc = Pixels(pause.Canvas);
            // The panel turns every 225 frames. After one turn the canvas differs, and after a
            // second turn row 90 matches the first page again.
            Run(menu, 225);
            pause.Render();
            Assert.NotEqual(misc, Pixels(pause.Canvas));
            Run(menu, 225);
            pause.Render();
            Assert.Equal(misc.Skip(90 * 320).Take(320), Pixels(pause.Canvas).Skip(90 * 320).Take(320));
        }

        [Fact]
        public void OptionsChangeVolumesAndMinimapAndAreSavedToTheConfigFile()
        {
            // With no config file, loading gives the defaults checked next: the minimap Behind and
            // both volumes at 3.
            if (TQGameOptions.HasConfigFile)
                File.Delete(TQGameOptions.ConfigFileName);
            TQGameOptions.LoadOptions();
            Assert.Equal((MinimapOption.Behind, 3, 3), (TQGameOptions.MinimapLocation, TQAudio.MusicVolume, TQAudio.SoundVolume));

            TQScreen screen = Pick(Press(NewGame(), GameKey.Pause), 1); // Options
            screen = Pick(screen, 0);                                  // Audio
            screen = Pick(screen, 0);                                  // music 3 -> 0
            screen = Press(Pick(screen, 1), GameKey.MenuConfirm);      // sound 3 -> 0 -> 1
            Assert.Equal((0, 1), (TQAudio.MusicVolume, TQAudio.SoundVolume));
            screen = Pick(screen, 1);                                  // back to the options
            screen = Pick(screen, 1);                                  // minimap Behind -> FlipAware
            screen = Pick(screen, 1);                                  // back: saves
            Assert.IsType<TQPauseMenuPopup>(screen);
            Assert.True(TQGameOptions.HasConfigFile);

            // The options are reset before loading, so the values checked next can only come from
            // the file.
            TQGameOptions.SetToDefault();
            TQGameOptions.LoadOptions();
            Assert.Equal((MinimapOption.FlipAware, 0, 1), (TQGameOptions.MinimapLocation, TQAudio.MusicVolume, TQAudio.SoundVolume));
            File.Delete(TQGameOptions.ConfigFileName);
            // The options are static, so they are reset for the tests that follow.
            TQGameOptions.SetToDefault();
        }

        [Fact]
        public void TheMinimapShowsWhileTheMapKeyIsHeldOnTheOptionsSide()
        {
            TQGameScreen game = Quiet(NewGame());
            Run(game, 40);
            // Each option puts the minimap frame at x 244 or x 4. Colour 50 at row 26 marks it on
            // that side, and the other side must not have it.
            foreach (var (option, frameX, otherX) in new[] { (MinimapOption.Right, 244, 4), (MinimapOption.Behind, 4, 244) })
            {
                TQGameOptions.MinimapLocation = option;
                Run(game, 8, GameKey.Map);
                game.Render();
                Assert.Equal(50, game.Canvas[frameX, 26]);
                Assert.NotEqual(50, game.Canvas[otherX, 26]);
                // Eight frames without the Map key hide the minimap again.
                Run(game, 8);
                game.Render();
                Assert.NotEqual(50, game.Canvas[frameX, 26]);
            }
            // MinimapLocation is static and would otherwise carry into other tests.
            TQGameOptions.SetToDefault();
        }

        [Fact]
        public void HelpPagesTurnShowSeenEnemiesAndReturnToTheirMenu()
        {
            DeleteSave();
            // Help is the fourth title item, and Enemies is the third item of the help menu.
            TQScreen help = Pick(Pick(Title(), 3), 2); // Help, Enemies: the birds
            Assert.IsType<TQHelpScreen>(help);
            help.Render();
            byte[] birds = Pixels(help.Canvas);
            Assert.Equal(2, help.Canvas[78, 55]); // the duck is not in the bestiary: no picture

            Assert.All(birds, pixel => Assert.True(pixel < 128)); // palette colours only

            help = Press(help, GameKey.Right);
            help.Render();
            Assert.NotEqual(birds, Pixels(help.Canvas));
            help = Press(Press(help, GameKey.Left), GameKey.Left); // the first enemy page cannot go back
            help.Render();
            Assert.Equal(birds, Pixels(help.Canvas));

            TQScreen menu = Press(help, GameKey.MenuCancel);
            Assert.IsType<TQMenuPopup>(menu);
            Assert.IsType<TQTitleScreen>(ParentOf(menu));

            // A new TQGameData holding only bestiary ID 1 is saved, and the help screen opened
            // next shows its picture.
            var seen = new TQGameData();
            seen.AddToBestiary(1);
            seen.SaveGame();
            help = Pick(Pick(Title(), 3), 2);
            help.Render();
            Assert.Equal(117, help.Canvas[78, 55]);
            DeleteSave();
        }

        [Fact]
        public void DebugMenuRaisesHealthTogglesPowerupsAndTakesAScreenshot()
        {
            TQGameScreen game = NewGame();
            game.Render();
            TQScreen debug = Press(game, GameKey.Debug);
            Assert.IsType<TQMenuPopup>(debug);

            debug = Pick(debug, 1); // max health
            Assert.Equal(4, game.GameData.GaldelioMaxHealth);
            // Three downs from max health reach the powerup row. After five Rights its confirm
            // sets Swim.
            for (int i = 0; i < 3; i++) debug = Press(debug, GameKey.Down);
            for (int i = 0; i < 5; i++) debug = Press(debug, GameKey.Right);
            debug = Press(debug, GameKey.MenuConfirm); // powerup #5
            Assert.True(game.GameData.Powerups[PowerupType.Swim]);

            // The name is read before the shot is taken, so it is the file this screenshot writes.
            string shot = TQGameData.NextScreenshotName;
            debug = Pick(debug, 1);
            byte[] bmp = File.ReadAllBytes(shot);
            Assert.Equal((byte)'B', bmp[0]);
            // These are the BMP header fields: width at offset 18, height at 22, bits per pixel at
            // 28.
            Assert.Equal((320, 180, (short)32), (BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22), BitConverter.ToInt16(bmp, 28)));
            // The 54-byte header is followed by 4 bytes per pixel with no padding: 54 + 320 * 180
            // * 4 = 230454.
            Assert.Equal(54 + 320 * 180 * 4, bmp.Length);
            File.Delete(shot);

            // The file is deleted so the Save item must write the save that Load reads later.
            DeleteSave();
            Assert.Same(game, Pick(debug, 1)); // Save, and the menu closes
            game.GameData.Feathers = 9;
            var loaded = Assert.IsType<TQGameScreen>(Pick(Press(game, GameKey.Debug), 7));
            Assert.NotSame(game, loaded);
            // Feathers were changed after the save, so they load as 0. The max health raised by
            // the debug menu comes back as 4.
            Assert.Equal((0, 4), (loaded.GameData.Feathers, loaded.GameData.GaldelioMaxHealth));
            DeleteSave();
        }

        [Fact]
        public void ASaveLoadsBackInFull()
        {
            DeleteSave();
            var data = new TQGameData { Feathers = 12, HaveScreamed = true, GameFrameCount = 81234, GaldelioHealth = 2, GaldelioMaxHealth = 5 };
            data.GaldelioLocation = new GaldelioLocation { MapID = MapID(29, 21), X = 4, Y = 11 };
            data.Powerups[PowerupType.HighJump] = true;
            data.Powerups[PowerupType.ElevatorCard] = true;
            data.Switches[2] = data.Switches[200] = true;
            data.Bosses[0] = true;
            data.Tiellets[1] = true;
            data.Warps[3] = new GaldelioLocation { MapID = MapID(30, 21), X = 1, Y = 4 };
            data.CollectedPickupIDs.Add(123456);
            data.DestroyedTileIDs.Add(-98765);
            data.AddToBestiary(64);
            data.AddToBestiary(2);
            // This is the minimap pixel at (435, 345), in segment 27, 21.
            data.Minimap[27 * 16 + 3, 21 * 16 + 9] = 45;
            data.SaveGame();

            var loaded = new TQGameData();
            loaded.LoadGame();
            Assert.Equal((12, true, 81234L, 2, 5), (loaded.Feathers, loaded.HaveScreamed, loaded.GameFrameCount, loaded.GaldelioHealth, loaded.GaldelioMaxHealth));
            Assert.True(loaded.GaldelioLocation.IsSameAs(data.GaldelioLocation));
            Assert.Equal(data.Powerups.Powerups, loaded.Powerups.Powerups);
            Assert.Equal(data.Switches, loaded.Switches);
            Assert.Equal(data.Bosses, loaded.Bosses);
            Assert.Equal(data.Tiellets, loaded.Tiellets);
            // The one warp, set at index 3, comes back at index 0.
            Assert.True(loaded.Warps[0].IsSameAs(data.Warps[3]));
            Assert.Equal(data.CollectedPickupIDs, loaded.CollectedPickupIDs);
            Assert.Equal(data.DestroyedTileIDs, loaded.DestroyedTileIDs);
            // The IDs were added as 64 then 2 and load in ascending order.
            Assert.Equal(new[] { 2, 64 }, loaded.BestiaryIDs);
            // One non-zero minimap pixel counts as one uncovered pixel.
            Assert.Equal(1, loaded.MinimapUncoveredPixels);
            Assert.NotEqual(0, loaded.Minimap[27 * 16 + 3, 21 * 16 + 9]);
            DeleteSave();
        }

        [Fact]
        public void EverySoundTheGamePlaysExists()
        {
            string[] played = { "mchange", "mselect", "air1", "air2", "air3", "bestiar", "bite", "damage1", "damage2", "destroy", "flap",
                "gamover", "ghost", "honk", "page", "powerup", "save", "tielet1", "tielet2", "warp", "explode", "quack", "screm1", "screm2",
                "hpinc", "hpheal", "feather" };
            foreach (string sound in played)
                TQAudio.PlaySound(sound);
            TQAudio.PopSounds();
            // Every name is played, and the list must match SoundNames in count, so a sound added
            // to the game must be added here.
            Assert.Equal(played.Length, TQAudio.SoundNames.Length);
        }
    }
}
