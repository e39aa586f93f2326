/*
 * Plays the demo world frame by frame through Harness. Each test starts a new game, warps Galdelio
 * onto a tile of a segment, holds keys for a number of frames, and then checks her position, her
 * health, the tiles, the saved data or the next screen. Positions are world pixels: segments and
 * tiles are both 16 wide, so PixelX(27, 6) = (27*16+6)*16+8 = 7016. Tests that write a save delete
 * any save before and after.
 */
using System.Linq;
using renbezo;
using Xunit;
using static RenbeZo.Tests.Harness;

namespace RenbeZo.Tests
{
    // Gameplay, played on the demo world through TQGameScreen
    public class WorldTests
    {
        [Fact]
        public void WalkingRightMovesGaldelioUntilAWallStopsHer()
        {
            TQGameScreen game = NewGame();
            int startX = game.PlayerGaldelio.X;
            Run(game, 90, GameKey.Right);
            int stoppedX = game.PlayerGaldelio.X;
            // Ten more frames with Right held must leave X unchanged, which shows she is stopped
            // and not only slowed.
            Run(game, 10, GameKey.Right);

            Assert.True(stoppedX > startX);
            Assert.Equal(stoppedX, game.PlayerGaldelio.X);
            // (26*16+13)*16 = 6864 is the left edge of tile 13 in segment 26.
            Assert.True(stoppedX < (26 * 16 + 13) * 16); // the wall in the start segment
        }

        [Fact]
        public void AJumpLeavesTheGroundAndLands()
        {
            TQGameScreen game = Warp(NewGame(), 26, 21, 8, 11);
            int groundY = game.PlayerGaldelio.Y;
            Run(game, 10, GameKey.Jump);
            // After 10 frames of holding Jump she must be more than one tile above the ground.
            Assert.True(game.PlayerGaldelio.Y < groundY - 16);
            Run(game, 60);
            // She must land back on the exact pixel row she jumped from.
            Assert.Equal(groundY, game.PlayerGaldelio.Y);
        }

        [Fact]
        public void TilesHoldAsTheirKindsSay()
        {
            TQGameScreen game = Warp(NewGame(), 26, 21, 4, 9, quiet: true); // on a platform
            // Down held together with Jump on a Platform tile drops her through it.
            Run(game, 3, GameKey.Down, GameKey.Jump);
            Run(game, 30);
            // PixelY(21, 11) = (21*16+11)*16+15 = 5567.
            Assert.Equal(PixelY(21, 11), game.PlayerGaldelio.Y); // dropped through to the ground

            game = Warp(game, 27, 21, 12, 11, quiet: true);
            Run(game, 30, GameKey.Right);
            Assert.True(game.PlayerGaldelio.X > PixelX(27, 15)); // through the bushes (TielsOnly)

            game = Warp(game, 28, 21, 1, 11, quiet: true);
            Run(game, 30, GameKey.Right);
            Assert.True(game.PlayerGaldelio.X < PixelX(28, 3)); // stopped by the barrier (NoTiels)

            game = Warp(game, 27, 21, 3, 11, quiet: true);
            Run(game, 40, GameKey.Jump);
            // PixelY(21, 5) = 5471, six tiles above her ground row.
            Assert.True(game.PlayerGaldelio.Y < PixelY(21, 5)); // the updraft lifts her far above a jump
            Run(game, 110, GameKey.Jump);
            // 21*256 = 5376 is the top pixel of segment row 21, since a segment is 16 tiles of 16
            // pixels.
            Assert.True(game.PlayerGaldelio.Y > 21 * 256); // but not out of the world's top
        }

        [Fact]
        public void PowerupsAddRunDoubleJumpAndGlide()
        {
            TQGameScreen game = Warp(NewGame(), 26, 21, 2, 11, quiet: true);
            game.GameData.Powerups[PowerupType.Run] = true;
            game.GameData.Powerups[PowerupType.DoubleJump] = true;
            game.GameData.Powerups[PowerupType.Glide] = true;
            int x = game.PlayerGaldelio.X;
            Run(game, 10, GameKey.Right, GameKey.Run);
            // 27 pixels is 9 of the 10 frames at full running speed.
            Assert.True(game.PlayerGaldelio.X - x >= 27); // 3 pixels a frame

            // Jump is held for 12 frames, then 14 frames without it, so the second jump starts in
            // the air.
            Run(game, 12, GameKey.Jump);
            Run(game, 14);
            int y = game.PlayerGaldelio.Y;
            Run(game, 6, GameKey.Jump); // a second jump in the air
            Assert.True(game.PlayerGaldelio.Y < y - 8);

            Run(game, 20);
            // Up is pressed on one frame and then held. Over the next 4 frames Y must grow by
            // exactly 4.
            Run(game, 1, GameKey.Up);
            y = game.PlayerGaldelio.Y;
            Run(game, 4, GameKey.Up);
            Assert.Equal("GALDELIO_GLIDE", game.PlayerGaldelio.SpriteBankName);
            Assert.Equal(y + 4, game.PlayerGaldelio.Y); // gliding sinks a pixel a frame
        }

        [Fact]
        public void SpikesHurtAndKnockBack()
        {
            TQGameScreen game = Warp(NewGame(), 27, 21, 6, 11, quiet: true);
            Run(game, 5, GameKey.Left);
            Run(game, 30, GameKey.Right);
            // Exactly one point of health is lost, and the invulnerability that follows keeps
            // further contact from costing more.
            Assert.Equal(TQGameData.INITIAL_HEALTH - 1, game.GameData.GaldelioHealth);
            Assert.True(game.PlayerGaldelio.InvulnerabilityTime > 0);
        }
    

        [Fact]
        public void PickupsHealRaiseHealthAndCountFeathers()
        {
            TQGameScreen game = Warp(NewGame(), 29, 21, 15, 11, quiet: true); // on the endless almond, beside broggle and millet
            game.GameData.GaldelioMaxHealth = 10;
            game.GameData.GaldelioHealth = 1;
            // Health is reset to 1 before each pickup, so the gains read directly: the almond
            // under her gives 1 (1 to 2), the next pickup to the left gives 3 (1 to 4), and the
            // one after gives 2 (1 to 3).
            Run(game, 2);
            Assert.Equal(2, game.GameData.GaldelioHealth);
            game.GameData.GaldelioHealth = 1;
            Run(game, 8, GameKey.Left);
            Assert.Equal(4, game.GameData.GaldelioHealth);
            game.GameData.GaldelioHealth = 1;
            Run(game, 8, GameKey.Left);
            Assert.Equal(3, game.GameData.GaldelioHealth);
            Assert.Empty(game.GameData.CollectedPickupIDs); // endless ones come back

            game = Warp(game, 27, 21, 6, 3); // the ledge with a heart
            game.GameData.GaldelioMaxHealth = 5;
            Run(game, 16, GameKey.Left);
            // The heart raises maximum health by one, from 5 to 6.
            Assert.Equal(6, game.GameData.GaldelioMaxHealth);

            game = Warp(game, 27, 21, 12, 9); // the platform with a feather
            Run(game, 10, GameKey.Left);
            Assert.Equal(1, game.GameData.Feathers);
            // Endless pickups are not recorded, so the two IDs are the heart and the feather.
            Assert.Equal(2, game.GameData.CollectedPickupIDs.Count);
        }

        [Fact]
        public void TheSwitchFlipsItsGateOnTheMapAndMinimap()
        {
            TQGameScreen game = Warp(NewGame(), 28, 21, 6, 11, quiet: true);
            Run(game, 24, GameKey.Right); // to the switch
            // Read before the switch, both from the map and from the minimap cell over the gate
            // tile.
            int gate = TileAt(game, 28, 21, 11, 11);
            byte minimap = game.GameData.Minimap[28 * 16 + 11, 21 * 16 + 11];
            byte switchDot = game.GameData.Minimap[28 * 16 + 9, 21 * 16 + 11]; // a box on the sky: the minimap blends its colours
            Run(Press(game, GameKey.Up), 30);
            // The switch flips flag 2, and the gate tile index changes by XOR 16.
            Assert.True(game.GameData.Switches[2]);
            Assert.Equal(gate ^ 16, TileAt(game, 28, 21, 11, 11));
            Assert.NotEqual(minimap, game.GameData.Minimap[28 * 16 + 11, 21 * 16 + 11]);
            Assert.NotEqual(switchDot, game.GameData.Minimap[28 * 16 + 9, 21 * 16 + 11]);
        }

        [Fact]
        public void TheElevatorCarriesGaldelioToItsOtherEnd()
        {
            TQGameScreen game = Warp(NewGame(), 30, 21, 1, 11, quiet: true);
            // Up is pressed once on the elevator. After 160 frames she must stand at its top stop,
            // PixelY(21, 4), and be out of the elevator.
            Run(Press(game, GameKey.Up), 160);
            Assert.Equal(PixelY(21, 4), game.PlayerGaldelio.Y);
            Assert.False(game.PlayerGaldelio.IsInElevator);
        }

        [Fact]
        public void PerchingWritesTheSaveFile()
        {
            DeleteSave();
            TQGameScreen game = NewGame();
            // The 40 frames let her land on the start position, whose tile below is a Perch (see
            // DataTests), so Interact there saves.
            Run(game, 40);
            Press(game, GameKey.Interact);
            Assert.True(TQGameData.HasSaveFile);
            // A fresh TQGameData reads the file back, so this checks what was written and not the
            // live state.
            var saved = new TQGameData();
            saved.LoadGame();
            Assert.Equal(TQMapSegment.GaldelioStartPosition.MapID, saved.GaldelioLocation.MapID);
            DeleteSave();
        }

        [Fact]
        public void HurtByTheLaserGrateGaldelioHealsOnHerWayToTheLakePerchAndItSavesHerFullHealth()
        {
            DeleteSave();
            TQGameScreen game = Warp(NewGame(), 30, 21, 13, 11, quiet: true); // east of the shaft
            game.GameData.GaldelioHealth = 1;
            // Walks right one frame at a time, for up to 120 frames, until she is past PixelX(31,
            // 1) = 7960.
            for (int i = 0; i < 120 && game.PlayerGaldelio.X < PixelX(31, 1); i++)
                Run(game, 1, GameKey.Right);
            Run(Press(Run(game, 20), GameKey.Interact), 30);
            var saved = new TQGameData();
            saved.LoadGame();
            Assert.Equal(MapID(31, 21), saved.GaldelioLocation.MapID);
            // She is hurt on the way and heals before perching, and the save holds full health.
            Assert.Equal(saved.GaldelioMaxHealth, saved.GaldelioHealth);
            DeleteSave();
        }

        [Fact]
        public void BitesKillAGreyRatThatTheBestiaryRecords()
        {
            TQGameScreen game = Warp(NewGame(), 27, 21, 5, 11);
            game.GameData.GaldelioMaxHealth = game.GameData.GaldelioHealth = 10;
            // Only one rat has BestiaryID 2. Having come into view, it is already recorded in the
            // bestiary.
            RodentObject rat = Objects(game).OfType<RodentObject>().Single(r => r.BestiaryID == 2);
            Assert.Contains(2, game.GameData.BestiaryIDs);
            for (int i = 0; i < 200 && !rat.Remove; i++)
            {
                // Each frame puts her 14 pixels left of the rat at its height. Bite is held only
                // on even frames, so each bite is a new Press and not a Hold.
                game.PlayerGaldelio.X = rat.X - 14;
                game.PlayerGaldelio.Y = rat.Y;
                Run(game, 1, i % 2 == 0 ? new[] { GameKey.Bite, GameKey.Right } : new[] { GameKey.Right });
            }
            Assert.True(rat.Remove);
            // A GhostObject is spawned when the rat is removed.
            Assert.Contains(game.NewObjects, obj => obj is GhostObject);
        }

        [Fact]
        public void AWeakScreamKnocksBackAGreyRatOnTheSameGround()
        {
            TQGameScreen game = Warp(NewGame(), 27, 21, 5, 11);
            game.GameData.GaldelioMaxHealth = game.GameData.GaldelioHealth = 10;
            RodentObject rat = Objects(game).OfType<RodentObject>().Single(r => r.BestiaryID == 2);
            bool knockedBack = false;
            for (int i = 0; i < 15 && !knockedBack; i++) // one scream, while the rat runs on the ground
            {
                // 30 pixels to the left of the rat, with Scream pressed only on the first frame.
                game.PlayerGaldelio.X = rat.X - 30;
                game.PlayerGaldelio.Y = rat.Y;
                Run(game, 1, i == 0 ? new[] { GameKey.Scream, GameKey.Right } : new[] { GameKey.Right });
                knockedBack = rat.IsInKnockback;
            }
            Assert.True(knockedBack);
        }

        [Fact]
        public void GhoydraLandsOnItsPlatformWhereBitesDefeatItAndItDropsHighJump()
        {
            DeleteSave();
            TQGameScreen game = NewGame();
            // RNG is a public field of the screen. Seed 9 makes Ghoydra's choices repeat on every
            // run.
            typeof(TQGameScreen).GetField("RNG").SetValue(game, new System.Random(9)); // the fight as one played, the same each run
            game = Warp(game, 31, 21, 1, 11);
            GaldelioObject galdelio = game.PlayerGaldelio;
            // Walks right for up to 150 frames until the boss fight begins.
            for (int i = 0; i < 150 && game.Boss == null; i++)
                Run(game, 1, GameKey.Right); // to the trigger
            Assert.IsType<GhoydraObject>(game.Boss);
            Assert.Equal("mrguy", TQAudio.CurrentMusic);
            Run(game, 6, GameKey.Right);
            Run(game, 30, GameKey.Jump); // up onto the lake's platform
            Run(game, 40);
            // She must stand on top of the platform, at PixelY(21, 8).
            Assert.Equal(PixelY(21, 8), galdelio.Y);

            BaseGameEnemy ghoydra = game.Boss;
            game.GameData.GaldelioMaxHealth = game.GameData.GaldelioHealth = 10; // this player does not dodge the honks
            // middle = PixelX(31, 15) = 8184, which is also Ghoydra's spawn x used by the next
            // test.
            int middle = PixelX(31, 15), landedAt = -1, mostHonks = 0;
            var honksThisPause = typeof(GhoydraObject).GetField("_HonksThisPause", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            bool bitLastFrame = false;
            for (int i = 0; i < 12000 && !game.GameData.Bosses[0]; i++)
            {
                // a player in the middle of the platform: turns to Ghoydra and bites it when it comes near
                int dx = ghoydra.X - galdelio.X, dy = ghoydra.Y - galdelio.Y;
                // landedAt is the first frame on which Ghoydra walks at her height.
                if (landedAt < 0 && dy == 0 && ghoydra.SpriteBankName == "GHOYDRA_BODY_WALK")
                    landedAt = i;
                var keys = new System.Collections.Generic.List<GameKey>();
                // When Ghoydra is more than 60 pixels away, she walks back toward the middle.
                // Otherwise she turns toward it when it lies on the side that Flipped points away
                // from and is more than 20 pixels off.
                if (System.Math.Abs(dx) > 60 && System.Math.Abs(galdelio.X - middle) > 8)
                    keys.Add(galdelio.X < middle ? GameKey.Right : GameKey.Left);
                else if ((dx > 0) == galdelio.Flipped && System.Math.Abs(dx) > 20)
                    keys.Add(dx > 0 ? GameKey.Right : GameKey.Left);
                // Near means within 48 pixels at her height once Ghoydra has landed, or otherwise
                // within 36 pixels and a small vertical band.
                bool near = (landedAt >= 0 && dy == 0 && System.Math.Abs(dx) < 48) || (System.Math.Abs(dx) < 36 && dy > -12 && dy < 24);
                if (near && !bitLastFrame)
                    keys.Add(GameKey.Bite);
                // Bite is never sent two frames in a row, so each bite is a fresh Press.
                bitLastFrame = keys.Contains(GameKey.Bite);
                Run(game, 1, keys.ToArray());
                // _HonksThisPause is private. Its largest value over the fight is kept.
                mostHonks = System.Math.Max(mostHonks, (int)honksThisPause.GetValue(ghoydra));
            }
            Assert.InRange(landedAt, 0, 900); // its own flight brings it down onto the platform
            Assert.InRange(mostHonks, 1, 3); // its volleys in a pause are counted against its cap
            Assert.True(game.GameData.Bosses[0]);
            Assert.Contains(game.NewObjects, o => o is PickupObject p && p.Powerup == PowerupType.HighJump);
            // Runs 200 frames, then confirms popups for up to 100 more frames until the game
            // screen is back.
            TQScreen screen = RunUntil<TQGameScreen>(Run(game, 200), 100);
            Assert.Null(game.Boss);
            Assert.False(game.ActiveGaldelioHealthIsZero);

            // She walks toward the middle for up to 200 frames. Taking the pickup opens a message
            // popup.
            for (int i = 0; i < 200 && !(screen is TQMessagePopup); i++) // to the pickup, which falls over the middle of the lake
                screen = Run(game, 1, galdelio.X < middle ? GameKey.Right : GameKey.Left);
            Assert.IsType<TQMessagePopup>(screen);
            Assert.True(game.GameData.Powerups[PowerupType.HighJump]);
        }

        [Fact]
        public void GhoydrasLakeIsOpenWaterUnderItsWholeSwoop()
        {
            // a swoop ends 96 px either side of Ghoydra's spawn (Ghoydra.UpdateSwoop) and it falls from there, 19 px wide each side
            TQGameScreen game = NewGame();
            // x covers spawnX - 115 to spawnX + 115, which is 231 columns, each checked on tile
            // rows 12 to 14 of segment row 21.
            int spawnX = PixelX(31, 15);
            for (int x = spawnX - 96 - 19; x <= spawnX + 96 + 19; x++)
                for (int tileY = 12; tileY <= 14; tileY++)
                    Assert.Equal(TileProperty.Water, game.Map.GetTilePropertyByPixel(new Microsoft.Xna.Framework.Point(x, PixelY(21, tileY))));
        }

        [Fact]
        public void OnlyHighJumpClearsTheWallBeforeTheTiellet()
        {
            // (33*16+2)*16 = 8480 is the left edge of the wall.
            int wallLeft = (33 * 16 + 2) * 16;
            TQGameScreen game = Warp(NewGame(), 33, 21, 0, 11, quiet: true);
            Run(game, 60, GameKey.Right, GameKey.Jump);
            Assert.True(game.PlayerGaldelio.X < wallLeft);

            game.GameData.Powerups[PowerupType.HighJump] = true;
            Run(game, 2);
            Run(game, 60, GameKey.Right, GameKey.Jump);
            Assert.True(game.PlayerGaldelio.X > wallLeft);
        }

        [Fact]
        public void RescuingTheTielletEndsTheDemoOnTheGameOverScreen()
        {
            TQGameScreen game = NewGame();
            // Warps without Harness.Warp's 90 frames. RunUntil presses MenuConfirm every 32 frames
            // to close the popups on the way.
            game.ApplyWarp(new GaldelioLocation { MapID = MapID(33, 21), X = 10, Y = 11 });
            TQScreen screen = RunUntil<TQGameOverScreen>(game, 1500);
            // Index 1 of Tiellets is Red in TQColor.
            Assert.True(game.GameData.Tiellets[1]);
            Assert.IsType<TQGameOverScreen>(screen);
        }

        [Fact]
        public void LeavingTheWorldLeadsToGameOverThenTheTitle()
        {
            TQGameScreen game = Warp(NewGame(), 30, 21, 10, 11, quiet: true);
            Run(game, 10, GameKey.Right);
            TQScreen screen = RunUntil<TQGameOverScreen>(game, 1500);
            // Leaving the world brings her health to zero.
            Assert.True(game.ActiveGaldelioHealthIsZero);
            Assert.IsType<TQGameOverScreen>(screen);
            // After 30 frames, the game over screen gives way to a menu popup whose parent is the
            // title screen.
            screen = RunUntil<TQMenuPopup>(Run(screen, 30), 200);
            Assert.IsType<TQTitleScreen>(ParentOf(screen));
        }

        [Fact]
        public void BreathRunsOutUnderWaterAndTheSpawnersBigBubblesRestoreIt()
        {
            TQGameScreen game = Warp(NewGame(), 29, 21, 7, 13, quiet: true); // above the bubble spawner
            Assert.True(game.PlayerGaldelio.IsUnderwater);
            Assert.Equal("water", TQAudio.CurrentMusic);
            // Waits up to 200 frames for her breath to reach 0, then 20 more frames.
            for (int i = 0; i < 200 && game.PlayerGaldelio.CurrentBreath > 0; i++)
                Run(game, 1);
            Run(game, 20);
            Assert.Equal(0, game.PlayerGaldelio.CurrentBreath);
            Assert.Equal(TQGameData.INITIAL_HEALTH - 1, game.GameData.GaldelioHealth); // drowning hurts

            // With Swim granted, she waits up to 150 frames for a big bubble to refill her breath
            // to capacity.
            game.GameData.Powerups[PowerupType.Swim] = true; // big bubbles come with swimming
            for (int i = 0; i < 150 && game.PlayerGaldelio.CurrentBreath == 0; i++)
                Run(game, 1);
            Assert.Equal(GaldelioObject.GALDELIO_BREATH_CAPACITY, game.PlayerGaldelio.CurrentBreath);
            Assert.True(game.PlayerGaldelio.IsUnderwater);
        }

        [Fact]
        public void WithoutSwimGaldelioWadesThroughThePoolAndJumpsOutOnItsEastShore()
        {
            TQGameScreen game = Warp(NewGame(), 29, 21, 1, 11, quiet: true);
            int leastBreath = GaldelioObject.GALDELIO_BREATH_CAPACITY;
            for (int i = 0; i < 240 && game.PlayerGaldelio.X < PixelX(29, 13); i++)
            {
                // Right is held the whole way, and Jump is held for the first 10 of every 20
                // frames. The loop stops at PixelX(29, 13) = 7640 or after 240 frames.
                Run(game, 1, i % 20 < 10 ? new[] { GameKey.Right, GameKey.Jump } : new[] { GameKey.Right });
                leastBreath = System.Math.Min(leastBreath, game.PlayerGaldelio.CurrentBreath);
            }
            Run(game, 30);
            Assert.True(game.PlayerGaldelio.X >= PixelX(29, 13));
            Assert.Equal(PixelY(21, 11), game.PlayerGaldelio.Y); // on the ground of the east shore
            // Her breath never ran out and her health is untouched.
            Assert.True(leastBreath > 0);
            Assert.Equal(TQGameData.INITIAL_HEALTH, game.GameData.GaldelioHealth);
        }

        [Fact]
        public void ATutorialsGoalReturnsToTheTutorialMenuWithoutSaving()
        {
            DeleteSave();
            // Tutorial 1 runs for one frame, and then popups are confirmed until the game screen
            // is back.
            TQScreen screen = RunUntil<TQGameScreen>(Run(new TQGameScreen(false, 1), 1), 100);
            TQGameScreen game = Warp((TQGameScreen)screen, 27, 18, 12, 11);
            screen = RunUntil<TQMenuPopup>(Run(game, 12, GameKey.Right), 300);
            // Reaching the goal ends on a menu whose parent is the title screen, and no save file
            // is written.
            Assert.IsType<TQTitleScreen>(ParentOf(screen));
            Assert.False(TQGameData.HasSaveFile);
        }

        [Fact]
        public void AStrongBiteAndAStompBreakCrackedBlocks()
        {
            TQGameScreen game = Warp(NewGame(), 26, 21, 11, 11, quiet: true);
            game.GameData.Powerups[PowerupType.StrongBite] = true;
            int block = TileAt(game, 26, 21, 13, 11);
            // Walks into the block, then bites it once. The block's tile index changes by XOR 16.
            Run(game, 10, GameKey.Right);
            Run(Press(game, GameKey.Bite), 10);
            Assert.Equal(block ^ 16, TileAt(game, 26, 21, 13, 11));

            game = Warp(game, 29, 21, 14, 11, quiet: true);
            game.GameData.Powerups[PowerupType.Stomp] = true;
            block = TileAt(game, 29, 21, 14, 12);
            // Jump for 8 frames, then Down with Bite in the air stomps the block below at tile
            // (14, 12).
            Run(game, 8, GameKey.Jump);
            Run(game, 2, GameKey.Down, GameKey.Bite);
            Run(game, 20);
            Assert.Equal(block ^ 16, TileAt(game, 29, 21, 14, 12));
        }

        [Fact]
        public void TutorialHintsShowAndTheCardElevatorOpensItsStop()
        {
            TQScreen screen = Run(new TQGameScreen(false, 3), 1);
            var game = Assert.IsType<TQGameScreen>(screen);
            // Tutorial 3 starts with the elevator card.
            Assert.True(game.GameData.Powerups[PowerupType.ElevatorCard]);
            game = Warp(game, 32, 18, 3, 11, quiet: true);
            // Walking onto the switch flips flag 155 and shows a hint popup.
            Assert.IsType<TQMessagePopup>(Run(game, 6, GameKey.Right)); // the switch hint
            Assert.True(game.GameData.Switches[155]);

            game = Warp(Assert.IsType<TQGameScreen>(RunUntil<TQGameScreen>(game, 40)), 33, 18, 8, 11, quiet: true);
            // Read before the ride. Arriving must change the stop's tile by XOR 16 and leave her
            // at PixelY(18, 3).
            int stop = TileAt(game, 33, 18, 8, 3);
            Assert.IsType<TQMessagePopup>(RunUntil<TQMessagePopup>(Press(game, GameKey.Up), 200)); // popup 16
            Assert.Equal(stop ^ 16, TileAt(game, 33, 18, 8, 3));
            Assert.Equal(PixelY(18, 3), game.PlayerGaldelio.Y);
        }

        [Fact]
        public void ADestroyedBlockStaysDestroyedAfterSaveAndContinue()
        {
            TQGameScreen game = Warp(NewGame(), 30, 21, 5, 4);
            game.GameData.Powerups[PowerupType.SuperScream] = true;
            Run(game, 2, GameKey.Right);
            // A super scream breaks the tile at (7, 4), which then has no effect.
            Run(Press(game, GameKey.Scream), 20);
            int broken = TileAt(game, 30, 21, 7, 4);
            Assert.Equal(TileProperty.None, TQTileProperties.TileEffect[broken]);

            game.Save();
            // TQGameScreen(true) continues from the save just written, so the tile must still be
            // in its broken form.
            var continued = new TQGameScreen(true);
            Assert.Equal(broken, TileAt(continued, 30, 21, 7, 4));
            DeleteSave();
        }
    }
}
