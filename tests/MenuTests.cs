/*
 * The main menu's jobs, as a user does them from the emulator.
 */
using Emulator;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        [Fact]
        public void StartShowsTheMenuWithItsDefaults()
        {
            string screen;
            Phones.Start(out screen);
            Assert.Contains("tbHighscore: 0\n", screen);
            Assert.Contains("imgSoundOn\n", screen);
            Assert.Contains("imgMusicOff\n", screen);
            Assert.Contains("btnBuy: Buy\n", screen);
        }
    }
}
