/*
 * The leaderboard page's jobs, as a user does them from the emulator: sign-in, score, rank and the
 * two lists; renaming; a second phone on the same leaderboard; a failed sign-in and its retry; a
 * failed rank load and its retry; Back on the rename panel; a best score on the server above the
 * phone's own.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Emulator;
using Xunit;

namespace Tests
{
    public class LeaderboardTests
    {
        [Fact]
        public void PageSignsInAndShowsScoreRankAndBothLists()
        {
            // Each test starts its own phone, and the leaderboard tests read the screen only after
            // a wait. The assertions that follow expect the page's sign-in, score submission, rank
            // and lists to be on that screen.
            string screen;
            Phone phone = Phones.Start(out screen);
            // The best score is written after Start but before the page opens, so the page submits
            // and shows 8.
            IsolatedStorageSettings.ApplicationSettings["highscore"] = 8;
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            string name = Text(screen, "tbName");
            // The player name is "Player" followed by six lowercase hexadecimal digits.
            Assert.Matches("^Player[0-9a-f]{6}$", name);
            Assert.Contains("tbScore: Score: 8\ntbRank: Rank: 1\n", screen);
            // Each list is printed as its name followed by one line per entry, indented by two
            // spaces and written as name and score. With a single player, the 24-hour list and the
            // all-time list hold the same line.
            Assert.Contains("lb24\n  " + name + " 8\nAll time\nlbAll\n  " + name + " 8\ntbStatus1", screen);
            // The two status lines are sorted before comparison, so the test does not depend on
            // which list reports first.
            string[] loaded = new string[] { Text(screen, "tbStatus1"), Text(screen, "tbStatus2") };
            Array.Sort(loaded);
            Assert.Equal(new string[] { "24-hour leaderboard loaded.", "All-time leaderboard loaded." }, loaded);
        }

        [Fact]
        public void RenameShowsTheNewNameThenInTheListsOnTheNextVisit()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            phone.Run("tap btnHiScore");
            phone.Run("wait 8");
            // Tapping the name opens the rename panel; Enter sends the typed name.
            phone.Run("tap tbName");
            phone.Run("text Dragonslayer");
            phone.Run("key Enter");
            screen = phone.Run("wait 2");
            Assert.Equal("Name updated.", Text(screen, "tbStatus1"));
            Assert.Equal("Dragonslayer", Text(screen, "tbName"));
            // Back and a fresh visit reload both lists from the server, which now lists the new
            // name. The score is 0 because no best score was set.
            phone.Run("back");
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            Assert.Contains("lb24\n  Dragonslayer 0\nAll time\nlbAll\n  Dragonslayer 0\n", screen);
        }

        [Fact]
        public void SecondPhoneRanksBelowAndCannotTakeTheFirstPhonesName()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            IsolatedStorageSettings.ApplicationSettings["highscore"] = 200;
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            string first = Text(screen, "tbName");
            // The first phone holds 200, so it ranks 1 on its own.
            Assert.Contains("tbRank: Rank: 1\n", screen);

            // The store is emptied but the server store is shared, so the second phone signs in as
            // a new player on the same leaderboard.
            phone = StartSecondPhone(out screen);
            // The best score is set after the second start, because emptying the store also drops
            // the first phone's settings.
            IsolatedStorageSettings.ApplicationSettings["highscore"] = 100;
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            string second = Text(screen, "tbName");
            Assert.NotEqual(first, second);
            Assert.Contains("tbRank: Rank: 2\n", screen);
            // Entries are listed highest score first, 200 above 100, in both lists.
            string list = "\n  " + first + " 200\n  " + second + " 100\n";
            Assert.Contains("lb24" + list + "All time\nlbAll" + list, screen);

            phone.Run("tap tbName");
            phone.Run("text " + first);
            phone.Run("key Enter");
            screen = phone.Run("wait 2");
            // Asking for a name that another player holds fails. tbStatus2 gives the reason, and
            // the shown name stays the second phone's own.
            Assert.Equal("Name update failed.", Text(screen, "tbStatus1"));
            Assert.Equal("Name has been taken by another user.", Text(screen, "tbStatus2"));
            Assert.Equal(second, Text(screen, "tbName"));
        }

        [Fact]
        public void FailedSignInOffersARetryThatFinishesTheChain()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            // The server store is pointed into a folder that does not exist, after Start and
            // before the page opens, so the page's sign-in fails.
            Environment.SetEnvironmentVariable("SCORELOOP_STORE", "/nonexistent-folder-xyz/store.txt");
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            Assert.Equal("Authentication failed.", Text(screen, "tbName"));
            Assert.Equal("Invalid Internet connection.", Text(screen, "tbStatus1"));
            Assert.Equal("Authentication failed.", Text(screen, "tbStatus2"));
            Assert.Contains("btnAuth: Retry sign-in\n", screen);

            // A new empty temporary folder makes the retry succeed. The phone is then the only
            // player, at rank 1.
            Environment.SetEnvironmentVariable("SCORELOOP_STORE", Path.Combine(Directory.CreateTempSubdirectory("game-scores").FullName, "store.txt"));
            phone.Run("tap btnAuth");
            screen = phone.Run("wait 8");
            Assert.DoesNotContain("btnAuth", screen);
            Assert.StartsWith("Player", Text(screen, "tbName"));
            Assert.Contains("tbRank: Rank: 1\n", screen);
        }

        [Fact]
        public void FailedRankLoadOffersARetryThatLoadsTheRankAndBothLists()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            // The folder of the store in use is remembered so that it can be moved away and back.
            string folder = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SCORELOOP_STORE"));
            phone.Run("tap btnHiScore");
            // One wait is enough for the score to be submitted; the rank load comes on the next
            // wait.
            screen = phone.Run("wait 1");
            Assert.Equal("Score submitted.", Text(screen, "tbStatus2"));
            // Moving the folder away between submission and rank load makes only the rank load
            // fail.
            Directory.Move(folder, folder + "-away");
            screen = phone.Run("wait 1");
            Assert.Equal("Rank loading failed.", Text(screen, "tbStatus1"));
            Assert.Contains("btnRank: Retry loading rank\n", screen);

            // Once the folder is restored, the retry loads the rank and both lists with the score
            // 0 submitted earlier.
            Directory.Move(folder + "-away", folder);
            phone.Run("tap btnRank");
            screen = phone.Run("wait 1");
            Assert.DoesNotContain("btnRank", screen);
            Assert.Contains("tbRank: Rank: 1\n", screen);
            string name = Text(screen, "tbName");
            Assert.Contains("lb24\n  " + name + " 0\nAll time\nlbAll\n  " + name + " 0\n", screen);
        }

        [Fact]
        public void BackClosesTheRenamePanelBeforeLeavingThePage()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            phone.Run("tap btnHiScore");
            phone.Run("wait 8");
            phone.Run("tap tbName");
            // The first Back only closes the rename panel and stays on the page; the second leaves
            // for the menu.
            screen = phone.Run("back");
            Assert.StartsWith("== ScoreloopPage ==\ncvNormal\n", screen);
            Assert.DoesNotContain("tbNewName", screen);
            screen = phone.Run("back");
            Assert.StartsWith("== MainPage ==\n", screen);
        }

        [Fact]
        public void HigherScoreOnTheServerRaisesTheLocalBest()
        {
            string screen;
            Phone phone = Phones.Start(out screen);
            IsolatedStorageSettings.ApplicationSettings["highscore"] = 150;
            phone.Run("tap btnHiScore");
            phone.Run("wait 8");
            phone.Run("back");
            // The local best is lowered below the 150 already on the server. The page then shows
            // the server's 150 and writes it back, so the menu also shows 150.
            IsolatedStorageSettings.ApplicationSettings["highscore"] = 120;
            phone.Run("tap btnHiScore");
            screen = phone.Run("wait 8");
            Assert.Contains("tbScore: Score: 150\n", screen);
            screen = phone.Run("back");
            Assert.Contains("tbHighscore: 150\n", screen);
        }

        /// <summary>
        /// A new device on the same leaderboard: the phone's store is emptied, SCORELOOP_STORE kept.
        /// </summary>
        private static Phone StartSecondPhone(out string screen)
        {
            // Emptying the store before Start with false leaves no trace of the first phone on
            // this one.
            Phones.EmptyStore();
            return Phones.Start(out screen, false);
        }

        /// <summary>
        /// The text the screen shows for a named element; null when it is not shown.
        /// </summary>
        private static string Text(string screen, string name)
        {
            foreach (string line in screen.Split('\n'))
            {
                // The prefix includes ": ", so a name that begins another name, such as tbName and
                // tbNewName, does not match the wrong line.
                if (line.StartsWith(name + ": "))
                {
                    return line.Substring(name.Length + 2);
                }
            }
            // A missing element gives null, so an Assert.Equal against text fails instead of
            // throwing here.
            return null;
        }
    }
}
