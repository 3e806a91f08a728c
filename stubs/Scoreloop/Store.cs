/*
 * Stand-in for the Scoreloop server's records: the users and scores of every phone, kept in one
 * plain text file, so that two phones share one leaderboard. The environment variable
 * SCORELOOP_STORE gives its path and is read at each request; by default it is
 * scoreloop-store.txt in the temp folder. A missing file is an empty store; a folder that does not
 * exist makes every request fail. Each line is tab-separated:
 *     user    device id   login   email
 *     score   device id   mode    result  time (UTC, round-trip format)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Scoreloop.CoreSocial.API.Model;

namespace Scoreloop.CoreSocial.API
{
    internal class Store
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public readonly List<User> Users = new List<User>();
        public readonly List<Score> Scores = new List<Score>();

        /// <summary>
        /// Reads the store, runs work on it, writes it back and returns what the work returns.
        /// Throws an IOException when the store cannot be read or written, before the work runs
        /// when its folder does not exist.
        /// </summary>
        public static Error Use(Func<Store, Error> work)
        {
            string path = Environment.GetEnvironmentVariable("SCORELOOP_STORE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetTempPath(), "scoreloop-store.txt");
            }
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
            {
                throw new DirectoryNotFoundException(path);
            }
            Store store = new Store();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split('\t');
                    if (fields[0] == "user")
                    {
                        store.Users.Add(new User(fields[1], fields[2], fields[3]));
                    }
                    else
                    {
                        store.Scores.Add(new Score(store.FindDevice(fields[1]), int.Parse(fields[2], Invariant),
                            double.Parse(fields[3], Invariant), DateTime.Parse(fields[4], Invariant, DateTimeStyles.RoundtripKind)));
                    }
                }
            }
            Error error = work(store);
            File.WriteAllLines(path, store.Users.Select(u => "user\t" + u.DeviceId + "\t" + u.Login + "\t" + u.Email)
                .Concat(store.Scores.Select(s => "score\t" + s.User.DeviceId + "\t" + s.Mode.ToString(Invariant) + "\t"
                    + s.Result.ToString("R", Invariant) + "\t" + s.Time.ToString("o", Invariant))));
            return error;
        }

        public User FindDevice(string deviceId)
        {
            return Users.FirstOrDefault(u => u.DeviceId == deviceId);
        }

        /// <summary>
        /// Each user's best score in the mode among those made since the given time, highest first
        /// (an equal score made earlier comes first).
        /// </summary>
        public List<Score> Best(int mode, DateTime since)
        {
            return Scores.Where(s => s.Mode == mode && s.Time >= since)
                .GroupBy(s => s.User)
                .Select(g => g.OrderByDescending(s => s.Result).First())
                .OrderByDescending(s => s.Result).ThenBy(s => s.Time)
                .ToList();
        }
    }
}
