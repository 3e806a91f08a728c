/*
 * The game page's rules, played from the emulator as a user plays them. Each test writes its board
 * as the game's snapshot before Play, since pieces are random, and reads the snapshot the game
 * writes on Back. Boards are written as text: rows top to bottom between '/', one character a
 * cell ('.' Ground, '0'-'8' Dragon0-8, 'd' Dead0, 'D' Dead1, 'h' Hero, 'H' HeroSuper, 'f' Flash,
 * 'a' Anything), cells and rows left out at the end are Ground. A cell (x, y) is tapped at
 * 80x+40, 80y+260 and drawn at 80x, 80y+180.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text;
using Bye_Bye_Heroes;
using Emulator;
using Xunit;

namespace Tests
{
    public class GameTests
    {
        /// <summary>
        /// The board characters, in the order of Brick.Name.
        /// </summary>
        private const string Codes = "adD012345678fhH.";

        [Fact]
        public void PlacingAPieceScoresItAndBringsANewOne()
        {
            string screen;
            Phone phone = Open(out screen, "1..", 0, "..3");
            StringBuilder frame = new StringBuilder("== GamePage ==\nBackground 0,0\n80x120\\Dragon-1 0,60\n80x120\\Ground 400,60\n80x120\\Buy 320,60\n");
            for (int y = 0; y < 6; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    frame.Append(x == 2 && y == 0 ? "80x120\\Dragon-3 " : "80x120\\Ground ").Append(80 * x).Append(',').Append(80 * y + 180).Append('\n');
                }
            }
            frame.Append("\"0\" 10,710\n\"0\" 40,750\n80x120\\Ball 390,670\nForeground 0,0\n");
            Assert.Equal(frame.ToString(), screen);
            // A cell that holds a piece takes nothing.
            Assert.Equal(screen, phone.Run("tap 200 260"));

            screen = phone.Run("tap 100 300");
            Assert.Contains("80x120\\Dragon-1 80,260\n", screen);
            Assert.Contains("\n\"4 (+4)\" 10,710\n", screen);
            Assert.EndsWith("* sound: Sound\\Default\n", screen);
            phone.Run("back");
            Assert.Equal("1 4 [..3.../.1]", Saved(out _));
        }

        [Fact]
        public void ThreeAlikeMergeInThePlacedCellAndCascade()
        {
            // Dragon0 (1) makes three Dragon0: Dragon1 (4), then three Dragon1: Dragon2 (15).
            string saved;
            string screen = TapOnce("0..", 0, "00.11.", "tap 200 260", out saved);
            Assert.Contains("\"20 (+20)\" 10,710\n", screen);
            Assert.EndsWith("* sound: Sound\\Default\n* sound: Sound\\Upgrade\n", screen);
            Assert.Equal("1 20 [..2]", saved);
        }

        [Fact]
        public void AnythingTakesTheBestMatch()
        {
            string saved;
            // Dead names come before dragons: Dead0 (10), whose three then merge to Dead1 (40).
            TapOnce("a..", 0, "dd.22.", "tap 200 260", out saved);
            Assert.Equal("1 50 [..D22]", saved);
            // Dragons are tried from Dragon7 down; from the first match (Dragon2) the piece steps
            // down while three still form, so it is a Dragon1 (4), which cascades to Dragon2 (15)
            // and Dragon3 (60).
            TapOnce("a..", 0, "22.11.", "tap 200 260", out saved);
            Assert.Equal("1 79 [..3]", saved);
            // With no match the piece is lost, and the step counts.
            TapOnce("a..", 0, ".1.2..", "tap 200 260", out saved);
            Assert.Equal("1 0 [.1.2]", saved);
        }

        [Fact]
        public void FlashKillsAHeroOrClearsAPiece()
        {
            string saved;
            string screen = TapOnce("f..", 100, "h", "tap 40 260", out saved);
            Assert.Contains("\"110 (+10)\" 10,710\n", screen);
            Assert.EndsWith("* sound: Sound\\Flash\n", screen);
            Assert.Equal("1 110 [d]", saved);

            screen = TapOnce("f..", 100, "2", "tap 40 260", out saved);
            Assert.Contains("\"85 (-15)\" 10,710\n", screen);
            Assert.EndsWith("* sound: Sound\\Flash\n", screen);
            Assert.Equal("1 85 []", saved);
        }

        [Fact]
        public void AHeroGroupWithNoWayOutDies()
        {
            // The Dragon1 closes the heroes on the left in; of the heroes on the right one has
            // Ground beside it, so both live and walk on.
            string saved;
            string screen = TapOnce("1..", 0, "hh23hh/.3..2.", "tap 40 300", out saved);
            Assert.Contains("\"24 (+24)\" 10,710\n", screen);
            Assert.EndsWith("* sound: Sound\\Default\n* sound: Sound\\Dead\n", screen);
            Assert.StartsWith("1 24 [dd23", saved);
            Assert.Contains("/13..2", saved);
            Assert.Equal(2, saved.Count(c => c == 'h'));
        }

        [Fact]
        public void ThreeDeadMergeAndThreeDeadOnesGiveMana()
        {
            // The trapped hero dies beside two Dead0: Dead1 (40), beside two Dead1: Ground, mana.
            string saved;
            string screen = TapOnce("1..", 0, ".hdd/.D/.D", "tap 40 260", out saved);
            Assert.Contains("\"54 (+54)\" 10,710\n\"10 (+10)\" 40,750\n", screen);
            Assert.EndsWith("* sound: Sound\\Default\n* sound: Sound\\Dead\n* sound: Sound\\Upgrade\n", screen);
            Assert.Equal("1 54 [1]", saved);
            Assert.Equal(10, (int)IsolatedStorageSettings.ApplicationSettings["mana"]);
        }

        [Fact]
        public void TheMagicBallSellsAnythingOrFlashForFiftyMana()
        {
            Phone phone = Open(out _, "2..", 0, "", "mana", 60);
            string screen = phone.Run("tap 420 740");
            Assert.Matches("\n80x120\\\\(Anything|Flash) 0,60\n", screen);
            Assert.Contains("\"10 (-50)\" 40,750\n", screen);
            Assert.EndsWith("* sound: Sound\\Ball\n", screen);
            // With too little mana the ball does nothing.
            screen = phone.Run("tap 420 740");
            Assert.Contains("\"10\" 40,750\n", screen);
            Assert.EndsWith("Foreground 0,0\n", screen);
            phone.Run("back");
            string pieces;
            Assert.Equal("0 0 []", Saved(out pieces));
            Assert.Contains(pieces.Substring(0, 1), "af");
            Assert.Equal(10, (int)IsolatedStorageSettings.ApplicationSettings["mana"]);
        }

        [Fact]
        public void TheReserveStoresTheHandThenSwapsWithIt()
        {
            Phone phone = Open(out _, "2..", 0, "");
            Assert.EndsWith("* sound: Sound\\Ball\n", phone.Run("tap 440 120"));
            Assert.Contains("80x120\\Dragon-2 400,60\n", phone.Run("wait 20"));
            phone.Run("back");
            string pieces;
            Assert.Equal("0 0 []", Saved(out pieces));
            Assert.Equal("2.", pieces.Substring(1));

            phone.Run("tap btnPlay");
            phone.Run("tap 440 120");
            phone.Run("back");
            string swapped;
            Assert.Equal("0 0 []", Saved(out swapped));
            Assert.Equal("2" + pieces[0] + ".", swapped);
        }

        [Fact]
        public void TheSecondSlotSellsTheGameInTrialAndStoresWhenPaid()
        {
            Phone phone = Open(out _, "2..", 0, "");
            Assert.EndsWith("Foreground 0,0\n* task: Marketplace detail\n", phone.Run("tap 360 120"));
            phone.Run("back");
            string pieces;
            Assert.Equal("0 0 []", Saved(out pieces));
            Assert.Equal("2..", pieces);

            Phones.SetTrial(false);
            string screen = phone.Run("tap btnPlay");
            Assert.DoesNotContain("Buy", screen);
            Assert.Contains("80x120\\Ground 320,60\n", screen);
            Assert.EndsWith("* sound: Sound\\Ball\n", phone.Run("tap 360 120"));
            phone.Run("back");
            Assert.Equal("0 0 []", Saved(out pieces));
            Assert.Equal(".2", pieces.Substring(1));
        }

        [Fact]
        public void AFullBoardWithNoWayOutEndsTheGame()
        {
            FieldInfo rolls = typeof(Brick).GetField("random", BindingFlags.NonPublic | BindingFlags.Static);
            object random = rolls.GetValue(null);
            // A Flash coming to the hand would keep the game going: here every new piece is a
            // Dragon0.
            rolls.SetValue(null, new HighRolls());
            try
            {
                Phone phone = Open(out _, "03.", 500, "234523/345234/452345/523452/234523/34523.");
                string screen = phone.Run("tap 440 620");
                Assert.Contains("Background-Over 0,0\n\"501\" 240,100\n", screen);
                // The eight Dragon5 on the board pay their 5 mana each.
                Assert.Contains("\"501 (+1)\" 10,710\n\"40 (+40)\" 40,750\n", screen);
                Assert.EndsWith("* sound: Sound\\Default\n* sound: Sound\\Over\n", screen);
                // Any gesture goes back to the menu.
                Assert.Contains("tbHighscore: 501\n", phone.Run("drag 10 10"));
                Assert.False(IsolatedStorageFile.GetUserStoreForApplication().FileExists("game-snapshot"));
                Assert.Equal(1, (int)IsolatedStorageSettings.ApplicationSettings["played"]);

                screen = phone.Run("tap btnPlay");
                Assert.Contains("\"0\" 10,710\n\"40\" 40,750\n", screen);
                Assert.EndsWith("Foreground 0,0\nAdControl 0,0\n", screen);
                phone.Run("back");
                Assert.Equal("0 0 []", Saved(out _));
            }
            finally
            {
                rolls.SetValue(null, random);
            }
        }

        [Fact]
        public void BackSavesTheGameAndPlayResumesIt()
        {
            Phone phone = Open(out _, "12.", 70, "3");
            phone.Run("tap 200 260");
            string screen = phone.Run("wait 20");
            Assert.Contains("tbHighscore: 74\n", phone.Run("back"));
            Assert.Equal(screen.Replace("\"74 (+4)\"", "\"74\""), phone.Run("tap btnPlay"));
        }

        [Fact]
        public void SoundOffIsSilentAndMusicStartsOnce()
        {
            string screen;
            Phone phone = Open(out screen, "1..", 0, "", "sfx", false, "bgm", true);
            Assert.EndsWith("* music: SpringWeather started\n* music: repeats\n", screen);
            screen = phone.Run("tap 200 260");
            Assert.Contains("80x120\\Dragon-1 160,180\n", screen);
            Assert.EndsWith("Foreground 0,0\n", screen);
        }

        [Fact]
        public void DragShowsTheFingerAndDropPlacesThePieceThere()
        {
            Phone phone = Open(out _, "2..", 0, "");
            Assert.EndsWith("Foreground 0,0\n80x120\\Finger-Position 160,340\n", phone.Run("drag 180 400"));
            Assert.EndsWith("Foreground 0,0\n80x120\\Finger-Position 400,60\n", phone.Run("drag 440 100"));
            phone.Run("drag 260 400");
            string screen = phone.Run("drop");
            Assert.Contains("80x120\\Dragon-2 240,340\n", screen);
            Assert.EndsWith("Foreground 0,0\n* sound: Sound\\Default\n", screen);
            phone.Run("back");
            Assert.Equal("1 15 [....../....../...2]", Saved(out _));
        }

        [Fact]
        public void BrickChainsAndEarlyPieces()
        {
            for (Brick.Name name = Brick.Name.Dragon0; name < Brick.Name.Dragon8; name++)
            {
                Assert.Equal(name + 1, Brick.NameToUpgrade(name, true));
                Assert.Equal(name, Brick.NameToDowngrade(name + 1));
            }
            Assert.Equal(Brick.Name.Dragon0, Brick.NameToUpgrade(Brick.Name.Ground, true));
            Assert.Equal(Brick.Name.Ground, Brick.NameToUpgrade(Brick.Name.Dragon8, true));
            Assert.Equal(Brick.Name.Ground, Brick.NameToUpgrade(Brick.Name.Dead0, true));
            Assert.Equal(Brick.Name.Dead0, Brick.NameToUpgrade(Brick.Name.Ground, false));
            Assert.Equal(Brick.Name.Dead1, Brick.NameToUpgrade(Brick.Name.Dead0, false));
            Assert.Equal(Brick.Name.Ground, Brick.NameToUpgrade(Brick.Name.Dead1, false));
            Assert.Equal(Brick.Name.Ground, Brick.NameToUpgrade(Brick.Name.Dragon0, false));
            Assert.Equal(Brick.Name.Dead0, Brick.NameToDowngrade(Brick.Name.Dead1));
            Assert.Equal(Brick.Name.Ground, Brick.NameToDowngrade(Brick.Name.Dead0));
            Assert.Equal(Brick.Name.Ground, Brick.NameToDowngrade(Brick.Name.Dragon0));
            Assert.Equal(Brick.Name.Ground, Brick.NameToDowngrade(Brick.Name.Hero));

            // No hero before step 50, no super hero before step 200; after that both come.
            Assert.DoesNotContain(Brick.Name.Hero, Draws(0, 50));
            Assert.DoesNotContain(Brick.Name.HeroSuper, Draws(0, 50));
            HashSet<Brick.Name> names = Draws(50, 150);
            Assert.Contains(Brick.Name.Hero, names);
            Assert.DoesNotContain(Brick.Name.HeroSuper, names);
            Assert.Contains(Brick.Name.HeroSuper, Draws(200, 100));
        }

        /// <summary>
        /// Starts a new phone with the game's snapshot (step 0; pieces: hand, reserve, second
        /// slot) and the settings given as name, value pairs, then opens the game page.
        /// </summary>
        private static Phone Open(out string screen, string pieces, int score, string board, params object[] settings)
        {
            Phone phone = Phones.Start(out screen);
            Brick.Name[,] grid = new Brick.Name[6, 6];
            string[] rows = board.Split('/');
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 6; y++)
                {
                    grid[x, y] = (Brick.Name)Codes.IndexOf(y < rows.Length && x < rows[y].Length ? rows[y][x] : '.');
                }
            }
            Phones.WriteSnapshot(0, (Brick.Name)Codes.IndexOf(pieces[0]), (Brick.Name)Codes.IndexOf(pieces[1]), (Brick.Name)Codes.IndexOf(pieces[2]), score, grid);
            for (int i = 0; i < settings.Length; i += 2)
            {
                IsolatedStorageSettings.ApplicationSettings[(string)settings[i]] = settings[i + 1];
            }
            screen = phone.Run("tap btnPlay");
            return phone;
        }

        /// <summary>
        /// Opens the game, taps once and goes back: the tap's screen, and the saved game.
        /// </summary>
        private static string TapOnce(string pieces, int score, string board, string tap, out string saved)
        {
            Phone phone = Open(out _, pieces, score, board);
            string screen = phone.Run(tap);
            phone.Run("back");
            saved = Saved(out _);
            return screen;
        }

        /// <summary>
        /// The snapshot the game wrote on leaving, as "step score [board]"; pieces gets the hand,
        /// the reserve and the second slot.
        /// </summary>
        private static string Saved(out string pieces)
        {
            List<string> lines = new List<string>();
            using (StreamReader reader = new StreamReader(IsolatedStorageFile.GetUserStoreForApplication().OpenFile("game-snapshot", FileMode.Open)))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    lines.Add(line);
                }
            }
            pieces = "" + Codes[int.Parse(lines[1])] + Codes[int.Parse(lines[2])] + Codes[int.Parse(lines[3])];
            StringBuilder board = new StringBuilder();
            for (int y = 0; y < 6; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    board.Append(Codes[int.Parse(lines[5 + 6 * x + y])]);
                }
                board.Append('/');
            }
            return lines[0] + " " + lines[4] + " [" + board.ToString().TrimEnd('.', '/') + "]";
        }

        /// <summary>
        /// The names Brick.Next gives in 2000 draws over the steps from firstStep on.
        /// </summary>
        private static HashSet<Brick.Name> Draws(int firstStep, int steps)
        {
            HashSet<Brick.Name> names = new HashSet<Brick.Name>();
            for (int i = 0; i < 2000; i++)
            {
                names.Add(Brick.Next(firstStep + i % steps));
            }
            return names;
        }

        /// <summary>
        /// Rolls the highest number each time: Brick.Next gives Dragon0.
        /// </summary>
        private class HighRolls : Random
        {
            public override int Next(int maxValue)
            {
                return maxValue - 1;
            }
        }
    }
}
