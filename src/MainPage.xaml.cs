/*
 * Main menu page that loads saved preferences, shows them, and routes each button to a page or a
 * phone task. Every time the page is navigated to, it reads the best score and the sound and music
 * flags from the application settings. Missing values get defaults (0, on, off), which are written
 * back. It then shows the score, picks the matching on/off icons and reveals the buy button in
 * trial mode. The toggle handlers flip a field, store it under the same key, and redraw the icons.
 * The "highscore" key is shared with the leaderboard page, which may raise the stored value.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace Bye_Bye_Heroes
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// These keys must match the strings used elsewhere; ScoreloopPage reads and rewrites the
        /// same "highscore" entry, so a score raised there shows here on the next visit.
        /// </summary>
        private const string FHighscore = "highscore";
        private const string FSound = "sfx";
        private const string FMusic = "bgm";

        private int highscore;
        private bool sound;
        private bool music;

        public MainPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

            // Load highscore
            if (!settings.TryGetValue<int>(FHighscore, out highscore))
            {
                // On first run there is no stored score, so 0 is shown and also stored, creating
                // the key for later reads.
                highscore = 0;
                settings[FHighscore] = 0;
            }
            tbHighscore.Text = highscore.ToString();

            // Load sound settings
            if (!settings.TryGetValue<bool>(FSound, out sound))
            {
                // Sound defaults to on and music to off; storing the defaults means a later toggle
                // always flips a value that exists.
                sound = true;
                settings[FSound] = sound;
            }
            SetSoundImageVisibility(sound);
            if (!settings.TryGetValue<bool>(FMusic, out music))
            {
                music = false;
                settings[FMusic] = music;
            }
            SetMusicImageVisibility(music);

            // Only trial mode makes imgBuy and btnBuy visible; nothing here collapses them again.
            bool trialMode = Guide.IsTrialMode;
            if (trialMode)
            {
                imgBuy.Visibility = btnBuy.Visibility = System.Windows.Visibility.Visible;
            }

            base.OnNavigatedTo(e);
        }

        private void btnSound_Tap(object sender, RoutedEventArgs e)
        {
            sound = !sound;

            // Save setting
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // Storing on every tap keeps the setting in step with the field, so OnNavigatedTo
            // restores the same state later.
            settings[FSound] = sound;

            SetSoundImageVisibility(sound);
        }

        private void btnMusic_Tap(object sender, GestureEventArgs e)
        {
            music = !music;

            // Save setting
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[FMusic] = music;

            SetMusicImageVisibility(music);
            // Stopping is limited to when the game owns the media player, so music the user
            // started elsewhere is left alone; the App flag is cleared so other code knows the
            // game's track no longer plays.
            if (!music && MediaPlayer.GameHasControl)
            {
                MediaPlayer.Stop();
                (App.Current as App).IsOurBackgroundPlaying = false;
            }
        }

        private void btnBuy_Tap(object sender, RoutedEventArgs e)
        {
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            marketplaceDetailTask.Show();
        }

        private void btnPlay_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/GamePage.xaml", UriKind.Relative));
        }

        private void btnHowTo_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/HowTo.xaml", UriKind.Relative));
        }

        private void btnRate_Tap(object sender, GestureEventArgs e)
        {
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        private void btnFeedback_Tap(object sender, GestureEventArgs e)
        {
            // Opens a mail composer with subject and recipient filled in; the user still edits and
            // sends it.
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.Subject = "Feedback on Bye Bye Heroes";
            emailComposeTask.To = "feedback@studio.example";
            emailComposeTask.Show();
        }

        private void btnShare_Tap(object sender, GestureEventArgs e)
        {
            ShareStatusTask statusTask = new ShareStatusTask();
            statusTask.Status = "I'm playing Bye Bye Heroes on my Windows Phone. It is fantastic. You should definitely try it in Marketplace.";
            statusTask.Show();
        }

        /// <summary>
        /// Exactly one of the two images is visible for each state; Collapsed also removes the
        /// hidden image from layout.
        /// </summary>
        private void SetSoundImageVisibility(bool sound)
        {
            if (sound)
            {
                imgSoundOn.Visibility = System.Windows.Visibility.Visible;
                imgSoundOff.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                imgSoundOn.Visibility = System.Windows.Visibility.Collapsed;
                imgSoundOff.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void SetMusicImageVisibility(bool music)
        {
            if (music)
            {
                imgMusicOn.Visibility = System.Windows.Visibility.Visible;
                imgMusicOff.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                imgMusicOn.Visibility = System.Windows.Visibility.Collapsed;
                imgMusicOff.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void btnHiScore_Tap(object sender, GestureEventArgs e)
        {
            // The leaderboard page reads the stored score itself, so nothing is passed in the URI.
            NavigationService.Navigate(new Uri("/ScoreloopPage.xaml", UriKind.Relative));
        }
    }
}
