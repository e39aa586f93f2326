using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using renbezo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeZo.Tests
{
    // Runs the game's screens as the program does, with the keys held given frame by frame.
    // Options, saves and screenshots go to a temporary folder (XDG_CONFIG_HOME), never the user's.
    static class Harness
    {
        /// <summary>
        /// A folder per process keeps simultaneous test runs apart.
        /// </summary>
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "renbezo-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Start()
        {
            // Set before anything reads the config path; the module initializer runs ahead of
            // every test.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Directory.CreateDirectory(Path.Combine(ConfigHome, "RenbeZoDemo"));
            // Data files are found relative to the build output.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            TQGame.LoadStaticData();
            // no touch screen here (MonoGame asks its window, which tests have none of)
            FieldInfo touch = typeof(TQInput).GetField("_TouchSupportKind", BindingFlags.NonPublic | BindingFlags.Static);
            // Sets the private field by the enum member's name, so renaming either breaks this.
            touch.SetValue(null, Enum.Parse(touch.FieldType, "No"));
        }

        public static TQScreen Run(TQScreen screen, int frames, params GameKey[] keys)
        {
            for (int i = 0; i < frames; i++)
            {
                TQInput.Update(() => keys);
                // Same order as a game frame: input, step, then sounds.
                screen = TQGame.Step(screen);
                TQAudio.PopSounds();
                Microsoft.Xna.Framework.FrameworkDispatcher.Update(); // as MonoGame's Game does each frame: frees the sounds that have ended
            }
            return screen;
        }

        // runs frames, pressing MenuConfirm now and then so that popups close, until the screen is one of T
        public static TQScreen RunUntil<T>(TQScreen screen, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !(screen is T); i++)
                screen = Run(screen, 1, i % 32 == 31 ? new[] { GameKey.MenuConfirm } : new GameKey[0]);
            return screen;
        }

        public static TQScreen ParentOf(TQScreen popup) =>
            (TQScreen)typeof(TQReplicateParentScreen).GetField("Parent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);

        // press and release a key
        public static TQScreen Press(TQScreen screen, GameKey key) => Run(Run(screen, 1, key), 1);

        public static void DeleteSave()
        {
            if (TQGameData.HasSaveFile)
                File.Delete(TQGameData.SaveFileName);
        }

        // takes the enemies and their projectiles out, for tests that do not involve them
        public static TQGameScreen Quiet(TQGameScreen game)
        {
            Objects(game).RemoveAll(obj => obj.IsEnemy || obj is ProjectileObject);
            return game;
        }

        public static List<BaseGameObject> Objects(TQGameScreen game) =>
            (List<BaseGameObject>)typeof(TQGameScreen).GetField("GameObjects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);

        // world pixel of a tile's bottom row in a segment, where an object standing on the tile below has its Y
        public static int PixelX(int segmentX, int tileX) => (segmentX * 16 + tileX) * 16 + 8;
        /// <summary>
        /// E.g. segment 1, tile 2: X is (16+2)*16+8 = 296, Y is (16+2)*16+15 = 303.
        /// </summary>
        public static int PixelY(int segmentY, int tileY) => (segmentY * 16 + tileY) * 16 + 15;

        public static int TileAt(TQGameScreen game, int segmentX, int segmentY, int tileX, int tileY) =>
            game.Map.GetTileIndexByTile(new Microsoft.Xna.Framework.Point(segmentX * 16 + tileX, segmentY * 16 + tileY));

        /// <summary>
        /// E.g. segment (3, 5) gives 0x100305.
        /// </summary>
        public static int MapID(int segmentX, int segmentY) => 0x100000 | segmentX << 8 | segmentY;

        // a new game with the intro dialogue closed
        public static TQGameScreen NewGame()
        {
            TQScreen screen = new TQGameScreen(false);
            // Needs i > 0 because the screen starts as a game screen before the dialogue opens;
            // gives up after 20 rounds.
            for (int i = 0; i < 20 && !(i > 0 && screen is TQGameScreen); i++)
                screen = Press(Run(screen, 30), GameKey.MenuConfirm);
            return Assert.IsType<TQGameScreen>(screen);
        }

        // puts Galdelio on a tile of a segment through the game's warp, and lets her land; quiet: with no enemies about
        public static TQGameScreen Warp(TQGameScreen game, int segmentX, int segmentY, int tileX, int tileY, bool quiet = false)
        {
            game.ApplyWarp(new GaldelioLocation { MapID = MapID(segmentX, segmentY), X = tileX, Y = tileY });
            TQScreen screen = game;
            for (int i = 0; i < 90; i++)
            {
                screen = Run(screen, 1);
                if (quiet)
                    Quiet(game);
            }
            return Assert.IsType<TQGameScreen>(screen);
        }
    }
}
