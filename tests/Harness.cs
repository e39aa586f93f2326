using System;
using System.IO;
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
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "renbezo-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Start()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Directory.CreateDirectory(Path.Combine(ConfigHome, "RenbeZoDemo"));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            TQGame.LoadStaticData();
        }

        public static TQScreen Run(TQScreen screen, int frames, params GameKey[] keys)
        {
            for (int i = 0; i < frames; i++)
            {
                TQInput.Update(() => keys);
                screen = TQGame.Step(screen);
                TQAudio.PopSounds();
            }
            return screen;
        }

        // press and release a key
        public static TQScreen Press(TQScreen screen, GameKey key) => Run(Run(screen, 1, key), 1);

        public static void DeleteSave()
        {
            if (TQGameData.HasSaveFile)
                File.Delete(TQGameData.SaveFileName);
        }

        public static int MapID(int segmentX, int segmentY) => 0x100000 | segmentX << 8 | segmentY;

        // a new game with the intro dialogue closed
        public static TQGameScreen NewGame()
        {
            TQScreen screen = new TQGameScreen(false);
            for (int i = 0; i < 20 && !(screen is TQGameScreen && i > 0 && screen.FrameCount > 2); i++)
                screen = Press(Run(screen, 30), GameKey.MenuConfirm);
            return Assert.IsType<TQGameScreen>(screen);
        }

        // puts Galdelio on a tile of a segment through the game's warp, and lets her land
        public static TQGameScreen Warp(TQGameScreen game, int segmentX, int segmentY, int tileX, int tileY)
        {
            game.ApplyWarp(new GaldelioLocation { MapID = MapID(segmentX, segmentY), X = tileX, Y = tileY });
            return Assert.IsType<TQGameScreen>(Run(game, 60));
        }
    }
}
