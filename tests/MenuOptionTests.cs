/*
 * Checks when a TQMenuOption counts as enabled.
 */
using renbezo;
using Xunit;

namespace RenbeZo.Tests
{
    public class MenuOptionTests
    {
        [Fact]
        public void EnabledFollowsActionAndCondition()
        {
            Assert.True(new TQMenuOption("back").Enabled);
            Assert.False(new TQMenuOption("label", false).Enabled);
            Assert.True(new TQMenuOption("go", () => { }).Enabled);

            bool allowed = false;
            // The condition is read each time Enabled is read, not once when the option is built.
            var option = new TQMenuOption("continue", () => { }, () => allowed, TQMenuOptionAftermath.Close);
            Assert.False(option.Enabled);
            allowed = true;
            Assert.True(option.Enabled);
        }
    }
}
