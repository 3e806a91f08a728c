/*
 * What the tests share: each test starts the game on a phone as the emulator does, with an empty
 * isolated store (a new phone) unless it keeps the last one, and a leaderboard store of its own.
 * Boards come from a snapshot written in the game's own format, since pieces are random.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using Bye_Bye_Heroes;
using Emulator;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Phones
    {
        static Phones()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("game-phone").FullName);
        }

        /// <summary>
        /// Starts the app; a new phone has an empty store and an empty leaderboard.
        /// </summary>
        internal static Phone Start(out string screen, bool newPhone = true)
        {
            if (newPhone)
            {
                EmptyStore();
                Environment.SetEnvironmentVariable("SCORELOOP_STORE", Path.Combine(Directory.CreateTempSubdirectory("game-scores").FullName, "store.txt"));
                SetTrial(true);
            }
            Phone phone = new Phone();
            screen = phone.Start();
            return phone;
        }

        /// <summary>
        /// Empties the phone's isolated store: a new device to the leaderboard.
        /// </summary>
        internal static void EmptyStore()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            foreach (string file in store.GetFileNames())
            {
                store.DeleteFile(file);
            }
        }

        /// <summary>
        /// Writes the game's snapshot: step, hand, reserve, second slot, score, then the cells
        /// column by column (grid[x, y]).
        /// </summary>
        internal static void WriteSnapshot(int step, Brick.Name next, Brick.Name skip, Brick.Name skip2, int score, Brick.Name[,] grid)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            using (StreamWriter writer = new StreamWriter(store.OpenFile("game-snapshot", FileMode.Create)))
            {
                writer.WriteLine(step);
                writer.WriteLine((int)next);
                writer.WriteLine((int)skip);
                writer.WriteLine((int)skip2);
                writer.WriteLine(score);
                foreach (Brick.Name name in grid)
                {
                    writer.WriteLine((int)name);
                }
            }
        }

        /// <summary>
        /// The store answers unpaid; only the tests make the game paid.
        /// </summary>
        internal static void SetTrial(bool trial)
        {
            typeof(Guide).GetField("isTrialMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, trial);
        }
    }
}
