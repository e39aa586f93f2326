/*
 * Checks the game's static data through the same loaders the game uses: texts by key, sprite banks
 * by name, font measuring, the song table against every map segment, the help pages and the start
 * position. Harness loads this data once before any test runs. Private tables are read through
 * reflection.
 */
using System.Collections;
using System.Reflection;
using renbezo;
using Xunit;

namespace RenbeZo.Tests
{
    // tq.bin as the game's own loaders read it
    public class DataTests
    {
        [Fact]
        public void TextFoundByKeyLongerThan16Chars()
        {
            var texts = new TQTexts();
            // The key has 26 characters. The lowercase key below is still found, so lookup does
            // not depend on case.
            Assert.Equal("Music", texts["AUDIO_OPTIONS_MUSIC_VOLUME"]);
            Assert.True(texts.TextExists("tutorial_popup_16"));
            // Popup 16 exists and 17 does not, so 16 is the last popup text.
            Assert.False(texts.TextExists("TUTORIAL_POPUP_17"));
        }

        [Fact]
        public void AMissingBitmapOrFileIsAnErrorNotAHang()
        {
            // Each load runs on a task. If it throws, Wait throws too and the assertion passes. If
            // it hangs, Wait returns false after 5 seconds without throwing, and the test fails.
            foreach (System.Action load in new System.Action[] { () => new TQBmp("nosuch"), () => TQData.GetFile("nosuch") })
                Assert.ThrowsAny<System.Exception>(() => System.Threading.Tasks.Task.Run(load).Wait(5000));
        }

        [Fact]
        public void SpriteBankFoundByNameLongerThan20Chars()
        {
            TQSpriteBank bank = SpriteBanks.GetBank("GALDELIO_SCREAM_AERIAL");
            // The bank keeps only the last 20 of the 22 characters of its name, yet the full name
            // still finds it.
            Assert.Equal("LDELIO_SCREAM_AERIAL", bank.Name);
            Assert.Equal(11, bank.Width);
            Assert.Equal(-1, SpriteBanks.GetBankIndexNumber("NO_SUCH_BANK"));
        }

        [Fact]
        public void FontMeasuresTextWithItsKerning()
        {
            // 'I' is 3 pixels wide with a 1-pixel gap; a space adds 4
            Assert.Equal(7, TQFont.GetTextWidth("II"));
            // The widths add up with no gap after the last letter: 3+1+3 = 7, and 3+1+4+3 = 11.
            Assert.Equal(11, TQFont.GetTextWidth("I I"));
            Assert.Equal(0, TQFont.GetTextWidth(""));

            // a '.' after a descender does not tuck under it: the measured width covers every drawn letter
            var drawn = new TQBmp(40, 12);
            TQFont.DrawText("map.", drawn, new Microsoft.Xna.Framework.Point(0, 0));
            // extent ends as one more than the rightmost column holding any non-zero pixel.
            int extent = 0;
            for (int y = 0; y < drawn.Height; y++)
                for (int x = 0; x < drawn.Width; x++)
                    if (drawn[x, y] != 0) extent = System.Math.Max(extent, x + 1);
            Assert.True(TQFont.GetTextWidth("map.") >= extent);
        }

        [Fact]
        public void MusicDataHoldsEverySongTheGamePlays()
        {
            // _MusicData is a private static dictionary keyed by song name.
            var songs = (IDictionary)typeof(TQAudio).GetField("_MusicData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(songs.Contains("tielmod"));
            Assert.True(songs.Contains("mrguy"));
            for (int i = 0; i < TQMapSegment.SegmentCount; i++)
            {
                string music = new TQMapSegment(new MapIdentity(TQMapLoadParam.ByIndex, i), null, null).Music;
                // A segment whose music is "*" is accepted without an entry in the table.
                Assert.True(music == "*" || songs.Contains(music), music);
            }
        }

        [Fact]
        public void HelpPagesGiveTheirMenu()
        {
            Assert.Equal(new[] { "Controls", "Moves", "Enemies" }, TQHelpPages.MenuPages.ConvertAll(p => p.Name));
            TQHelpPage enemies = TQHelpPages.GetPage(TQHelpPages.MenuPages[2].PageIndex);
            Assert.True(enemies.CannotGoBack);
            Assert.Contains(enemies.Images, image => image.BestiaryID == 1);
        }

        [Fact]
        public void StartPositionLiesInTheDemoArea()
        {
            GaldelioLocation start = TQMapSegment.GaldelioStartPosition;
            var segment = new TQMapSegment(new MapIdentity(TQMapLoadParam.ByIdentifier, start.MapID), null, null);
            Assert.True(segment.Location.X >= 26 && segment.Location.Y <= 21);
            // The tile under the start position must be a Perch.
            Assert.Equal(TileProperty.Perch, TQTileProperties.TileEffect[segment.TileData[start.X, start.Y + 1].TileIndex]);
        }
    }
}
