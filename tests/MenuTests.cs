/*
 * The main menu's jobs, as a user does them from the emulator, and the app's service provider.
 */
using System;
using System.Windows;
using Bye_Bye_Heroes;
using Emulator;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        [Fact]
        public void StartShowsTheMenuWithItsDefaults()
        {
            string screen;
            // A plain Start gives the defaults: best score 0, sound on, music off and the trial's
            // Buy button.
            Phones.Start(out screen);
            Assert.StartsWith("== MainPage ==\n", screen);
            Assert.Contains("tbHighscore: 0\n", screen);
            Assert.Contains("imgSoundOn\n", screen);
            Assert.Contains("imgMusicOff\n", screen);
            Assert.Contains("btnBuy: Buy\n", screen);
        }

        [Fact]
        public void SoundChoiceSwapsTheIconsAndSurvivesARestart()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            screen = phone.Run("tap btnSound");
            Assert.Contains("imgSoundOff\n", screen);
            Assert.DoesNotContain("imgSoundOn", screen);
            // Quitting and starting again with false keeps what the first run saved, so the icon
            // reflects the stored choice.
            phone.Run("quit");

            Phones.Start(out screen, false);
            Assert.Contains("imgSoundOff\n", screen);
        }

        [Fact]
        public void MusicChoiceSurvivesARestartAndSwitchingItOffStopsTheGamesMusic()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            Assert.Contains("imgMusicOn\n", phone.Run("tap btnMusic"));
            phone.Run("quit");

            phone = Phones.Start(out screen, false);
            Assert.Contains("imgMusicOn\n", screen);
            // With music on, opening the game starts the song.
            Assert.Contains("* music: SpringWeather started\n", phone.Run("tap btnPlay"));
            phone.Run("back");
            // Switching music off from the menu stops the song that the game had already started.
            screen = phone.Run("tap btnMusic");
            Assert.Contains("imgMusicOff\n", screen);
            Assert.Contains("* music: SpringWeather stopped\n", screen);
        }

        [Fact]
        public void BuyRateFeedbackAndShareShowTheirTasks()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            Assert.Contains("* task: Marketplace detail\n", phone.Run("tap btnBuy"));
            Assert.Contains("* task: Marketplace review\n", phone.Run("tap btnRate"));
            Assert.Contains("* task: e-mail to feedback@studio.example, subject: Feedback on Bye Bye Heroes\n", phone.Run("tap btnFeedback"));
            // Only the start of the shared status is checked; the text after it is not asserted.
            Assert.Contains("* task: share status: I'm playing Bye Bye Heroes", phone.Run("tap btnShare"));
        }

        [Fact]
        public void HowToShowsTheRulesAndBackReturnsThenCloses()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            screen = phone.Run("tap btnHowTo");
            Assert.StartsWith("== HowTo ==\n", screen);
            Assert.Contains("Three or more alike", screen);
            Assert.StartsWith("== MainPage ==\n", phone.Run("back"));
            // Back on the menu closes the app, and the phone reports it as closed.
            Assert.StartsWith("== closed ==", phone.Run("back"));
            Assert.True(phone.Closed);
        }

        [Fact]
        public void NamesThePageDoesNotShowAreRefusedAndTheEmulatorGoesOn()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            // An unknown name is refused with a message instead of an exception.
            Assert.Equal("There is no btnPlai to tap on this page.\n", phone.Run("tap btnPlai"));
            // imgSoundOff exists but is not shown while sound is on, so it is refused too. The
            // next tap shows that the phone still responds.
            Assert.Equal("There is no imgSoundOff to tap on this page.\n", phone.Run("tap imgSoundOff"));
            Assert.StartsWith("== HowTo ==\n", phone.Run("tap btnHowTo"));
        }

        [Fact]
        public void ServiceProviderRefusesBadServicesAndServesTheGraphicsDevice()
        {
            string screen;
            Phones.Start(out screen);
            // The running app's provider hands out the shared graphics device manager as the
            // graphics device service.
            AppServiceProvider services = ((App)Application.Current).Services;
            Assert.Same(SharedGraphicsDeviceManager.Current, services.GetService(typeof(IGraphicsDeviceService)));

            AppServiceProvider provider = new AppServiceProvider();
            Assert.Throws<ArgumentNullException>(() => provider.AddService(null, "service"));
            Assert.Throws<ArgumentNullException>(() => provider.AddService(typeof(string), null));
            Assert.Throws<ArgumentNullException>(() => provider.GetService(null));
            // A newly made provider already rejects IGraphicsDeviceService with ArgumentException
            // before anything has been added to it.
            Assert.Throws<ArgumentException>(() => provider.AddService(typeof(IGraphicsDeviceService), "service"));
            provider.AddService(typeof(string), "service");
            // A second service for the same type is refused, and the first one stays.
            Assert.Throws<ArgumentException>(() => provider.AddService(typeof(string), "again"));
            // A type with no service gives null rather than an exception.
            Assert.Null(provider.GetService(typeof(int)));
        }
    }
}
