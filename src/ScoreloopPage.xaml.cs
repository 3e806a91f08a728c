/*
 * Leaderboard page that signs the player in to Scoreloop, submits the stored best score, then
 * shows the player's rank and two top-score lists. OnNavigatedTo loads the local score, and the
 * Loaded handler hooks client events and starts authentication. Each step is started from the
 * success callback of the one before it: authenticate, then OnAuthentication, then
 * SubmitHighscore, then Rank, and finally both leaderboard loads. A failure reveals a retry button
 * (btnAuth, btnSubmit or btnRank) that restarts the chain from that step. Progress messages scroll
 * through three status lines. Tapping the name opens a rename panel that Enter submits and Back
 * closes. When the page is left, the possibly raised score is saved and the client events are
 * unhooked.
 */
using System;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Scoreloop.CoreSocial.API;
using Scoreloop.CoreSocial.API.Model;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace Bye_Bye_Heroes
{
    public partial class ScoreloopPage : PhoneApplicationPage
    {
        #region Fields
        /// <summary>
        /// Same settings key as MainPage, so both pages share one stored best score.
        /// </summary>
        private const string FHighscore = "highscore";
        /// <summary>
        /// Every submit, rank query and leaderboard load passes this same mode, so they all address
        /// one leaderboard.
        /// </summary>
        private const int mode = 0;
        /// <summary>
        /// Compared with the ErrorDetail of a failed user update to single out a name that is
        /// already in use.
        /// </summary>
        private const uint LoginAlreadyTaken = 4;
        /// <summary>
        /// Local copy of the best score, loaded on arrival, possibly raised by Rank, and written
        /// back on leaving.
        /// </summary>
        int highscore;
        #endregion Fields

        #region Constructors (1)

        public ScoreloopPage()
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Methods

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Always writes the field back, so a higher server score picked up in Rank replaces
            // the local one. For example, a local 120 and a server 150 mean MainPage shows 150
            // next time.
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[FHighscore] = highscore;
            App.slClient.UnexpectedExceptionUnhandled -= slClient_UnexpectedExceptionUnhandled;
            App.slClient.Session.Authenticated -= Session_Authenticated;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // Same first-run default as MainPage: a missing key becomes 0 and is stored.
            if (!settings.TryGetValue<int>(FHighscore, out highscore))
            {
                highscore = 0;
                settings[FHighscore] = highscore;
            }

            tbScore.Text = "Score: " + highscore;

            base.OnNavigatedTo(e);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception the client does not handle is shown as the newest status line instead
            // of going further.
            App.slClient.UnexpectedExceptionUnhandled += slClient_UnexpectedExceptionUnhandled;

            // Successful sign-in reaches OnAuthentication through this session event; Authenticate
            // itself only calls it directly when the session was already signed in. Both handlers
            // are removed in OnNavigatedFrom, so a later visit hooks the shared client only once.
            App.slClient.Session.Authenticated += Session_Authenticated;

            // Loaded comes after OnNavigatedTo, so highscore is already loaded when submission can
            // start.
            Authenticate();
        }

        void slClient_UnexpectedExceptionUnhandled(object sender, UnexpectedExceptionEventArgs e)
        {
            UpdateStatus(e.Exception.Message);
        }

        void Session_Authenticated(object sender, SessionEventArgs e)
        {
            OnAuthentication();
        }

        /// <summary>
        /// Keeps a three-line log with the newest line on top. After messages A, B, C and D, the
        /// lines read D, C, B and A is dropped. The copies run oldest first, because copying in the
        /// other order would overwrite lines before they move down.
        /// </summary>
        void UpdateStatus(string s)
        {
            tbStatus3.Text = tbStatus2.Text;
            tbStatus2.Text = tbStatus1.Text;
            tbStatus1.Text = s;
        }

        private void Authenticate()
        {
            // On a return visit with a live session, the network call is skipped and the chain
            // continues straight to submission.
            if (App.slClient.Session.IsAuthenticated)
            {
                OnAuthentication();
                return;
            }

            // A new controller is made for each attempt; its failure and cancel handlers show
            // btnAuth so the player can retry.
            ISessionController controller = App.slClient.CreateSessionController();

            controller.RequestFailed += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                tbName.Text = "Authentication failed.";
                btnAuth.Visibility = System.Windows.Visibility.Visible;

                UpdateStatus("Authentication failed.");
                // A NotFound HTTP status adds a connection hint on top of the general failure
                // line.
                if (e.Error.Status == HttpStatusCode.NotFound)
                {
                    UpdateStatus("Invalid Internet connection.");
                }
            };

            controller.RequestCancelled += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                tbName.Text = "Authentication cancelled.";
                btnAuth.Visibility = System.Windows.Visibility.Visible;

                UpdateStatus("Authentication cancelled.");
            };

            // Success is not handled on this controller; it arrives through the session's
            // Authenticated event hooked in the Loaded handler.
            controller.Authenticate();

            // Written after the request starts, so callback messages that come later appear above
            // it.
            UpdateStatus("Authenticating...");
        }

        void OnAuthentication()
        {
            // Submission follows every authentication, including retries and re-visits, so the
            // same score may be sent more than once.
            tbName.Text = App.slClient.Session.User.Login;
            btnAuth.Visibility = System.Windows.Visibility.Collapsed;

            UpdateStatus("Authenticated.");

            SubmitHighscore();
        }

        /// <summary>
        /// Visible only after a failed or cancelled sign-in; it restarts the chain from
        /// authentication.
        /// </summary>
        private void btnAuth_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Authenticate();
        }

        void SubmitHighscore()
        {
            IScoreController controller = App.slClient.CreateScoreController();

            // Uses the locally stored score, so a first-run 0 is submitted as well.
            Score score = controller.CreateScore(highscore, mode);

            controller.RequestFailed += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                btnSubmit.Visibility = System.Windows.Visibility.Visible;
                UpdateStatus("Submission failed.");
            };

            // Success hides the retry button and moves on to loading the rank; on failure
            // btnSubmit stays visible for a manual retry.
            controller.ScoreSubmitted += delegate(object s, RequestControllerEventArgs<IScoreController> e)
            {
                btnSubmit.Visibility = System.Windows.Visibility.Collapsed;
                UpdateStatus("Score submitted.");
                Rank();
            };

            controller.Submit(score);
            UpdateStatus("Submitting...");
        }

        private void btnSubmit_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            SubmitHighscore();
        }

        void Rank()
        {
            // Queries the player's global rank for the same mode; on failure btnRank is shown so
            // the step can be retried.
            IRankingController controller = App.slClient.CreateRankingController();

            controller.RequestFailed += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                btnRank.Visibility = System.Windows.Visibility.Visible;
                UpdateStatus("Rank loading failed.");
            };

            controller.RankingLoaded += delegate(object s, RequestControllerEventArgs<IRankingController> e)
            {
                btnRank.Visibility = System.Windows.Visibility.Collapsed;
                // A higher server result for this player raises the local best. For example,
                // server 150 against local 120 shows "Score: 150", and OnNavigatedFrom saves it.
                if (e.Controller.Score.Result > highscore)
                {
                    highscore = (int)e.Controller.Score.Result;
                    tbScore.Text = "Score: " + highscore;
                }
                tbRank.Text = "Rank: " + e.Controller.Rank;
                UpdateStatus("Rank loaded.");

                // Both lists load only after the rank succeeds; they run side by side on separate
                // controllers, so their status lines can arrive in either order.
                LoadHighscore24();
                LoadHighscoreAll();
            };

            controller.LoadRanking(controller.GlobalSearchList, mode);

            UpdateStatus("Loading rank...");
        }

        private void btnRank_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Rank();
        }

        void LoadHighscore24()
        {
            IScoresController controller = App.slClient.CreateScoresController();
            controller.RequestFailed += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                UpdateStatus("24-hour leaderboard loading failed.");
            };
            controller.ScoresLoaded += delegate(object s, RequestControllerEventArgs<IScoresController> e)
            {
                // Each success replaces the list's ItemsSource with the returned scores rather
                // than adding to it.
                lb24.ItemsSource = e.Controller.Scores;
                UpdateStatus("24-hour leaderboard loaded.");
            };
            // Asks for the last-24-hours list with Range(0, 50) in the shared mode.
            controller.LoadScores(controller.Last24hTimeSearchList, new Range(0, 50), mode);
            UpdateStatus("Loading 24-hour leaderboard...");
        }

        void LoadHighscoreAll()
        {
            IScoresController controller = App.slClient.CreateScoresController();
            controller.RequestFailed += delegate(object s, RequestControllerEventArgs<IRequestController> e)
            {
                UpdateStatus("All-time leaderboard loading failed.");
            };
            controller.ScoresLoaded += delegate(object s, RequestControllerEventArgs<IScoresController> e)
            {
                lbAll.ItemsSource = e.Controller.Scores;
                UpdateStatus("All-time leaderboard loaded.");
            };
            // Same range and mode as the 24-hour list, but over the global list.
            controller.LoadScores(controller.GlobalSearchList, new Range(0, 50), mode);

            UpdateStatus("Loading all-time leaderboard...");
        }

        private void tbName_Tap(object sender, GestureEventArgs e)
        {
            // The rename panel opens only with a signed-in session, because it is pre-filled from
            // Session.User.Login. The text is selected so typing replaces it.
            if (App.slClient.Session.IsAuthenticated)
            {
                cvNormal.Visibility = System.Windows.Visibility.Collapsed;
                cvChangeLogin.Visibility = System.Windows.Visibility.Visible;
                tbNewName.Text = App.slClient.Session.User.Login;
                tbNewName.SelectAll();
                tbNewName.Focus();
            }
        }

        private void tbNewName_KeyDown(object sender1, System.Windows.Input.KeyEventArgs e1)
        {
            // Only Enter submits. The panel closes at once, before the server answers, and the
            // result appears in the status lines.
            if (e1.Key == Key.Enter)
            {
                cvChangeLogin.Visibility = System.Windows.Visibility.Collapsed;
                cvNormal.Visibility = System.Windows.Visibility.Visible;

                IUserController controller = App.slClient.CreateUserController();

                // A name already in use adds a specific line first. The general failure line
                // always follows, so it ends up on top.
                controller.RequestFailed += delegate(object sender, RequestControllerEventArgs<IRequestController> e)
                {
                    /* Check whether the user name has been taken by another user */
                    if (e.Error.ErrorDetail == LoginAlreadyTaken)
                    {
                        UpdateStatus("Name has been taken by another user.");
                    }

                    UpdateStatus("Name update failed.");
                };

                /* Update the user object, in case the user name changed, when the server reports a successful user object update */
                controller.UserUpdated += delegate(object sender, RequestControllerEventArgs<IUserController> e)
                {
                    // The name is read back from the session rather than from the typed text, so
                    // it shows what the server accepted.
                    tbName.Text = App.slClient.Session.User.Login;
                    UpdateStatus("Name updated.");
                };

                // The current email is passed back unchanged, so only the login changes.
                controller.Update(tbNewName.Text, App.slClient.Session.User.Email);
                UpdateStatus("Updating...");
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // With the rename panel open, Back only closes it and cancels navigation. Otherwise
            // Back leaves the page normally, and OnNavigatedFrom saves the score.
            if (cvChangeLogin.Visibility == System.Windows.Visibility.Visible)
            {
                cvChangeLogin.Visibility = System.Windows.Visibility.Collapsed;
                cvNormal.Visibility = System.Windows.Visibility.Visible;
                e.Cancel = true;
            }
            base.OnBackKeyPress(e);
        }
        #endregion
    }
}
