/*
 * Checks the per-frame key states of TQInput, and how it treats Left and Right held together. Each
 * Update is one frame, with the held keys given through a delegate in the same way that
 * Harness.Run gives them.
 */
using renbezo;
using Xunit;

namespace RenbeZo.Tests
{
    public class InputTests
    {
        [Fact]
        public void KeyGoesThroughPressHoldReleaseOff()
        {
            var held = new[] { GameKey.Jump };
            var none = new GameKey[0];

            TQInput.Update(() => held);
            Assert.Equal(GameKeyState.Press, TQInput.State[GameKey.Jump]);
            TQInput.Update(() => held);
            Assert.Equal(GameKeyState.Hold, TQInput.State[GameKey.Jump]);
            TQInput.Update(() => none);
            Assert.Equal(GameKeyState.Release, TQInput.State[GameKey.Jump]);
            TQInput.Update(() => none);
            Assert.Equal(GameKeyState.Off, TQInput.State[GameKey.Jump]);
        }

        [Fact]
        public void OppositeDirectionsCancel()
        {
            // Two empty frames take any key left over from an earlier test through Release to Off,
            // because the input state is static.
            TQInput.Update(() => new GameKey[0]);
            TQInput.Update(() => new GameKey[0]);

            // both pressed at once from nothing: neither counts
            TQInput.Update(() => new[] { GameKey.Left, GameKey.Right });
            Assert.False(TQInput.IsButtonDown(GameKey.Left));
            Assert.False(TQInput.IsButtonDown(GameKey.Right));

            // the one already down wins over the one added
            TQInput.Update(() => new[] { GameKey.Left });
            // Left was already down on the frame before, so it keeps counting and the added Right
            // is ignored.
            TQInput.Update(() => new[] { GameKey.Left, GameKey.Right });
            Assert.True(TQInput.IsButtonDown(GameKey.Left));
            Assert.False(TQInput.IsButtonDown(GameKey.Right));
        }
    }
}
