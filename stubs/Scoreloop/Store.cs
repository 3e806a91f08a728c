/*
 * Stand-in for the Scoreloop server's records: the users and scores of every phone, kept in one
 * plain text file, so that two phones share one leaderboard. The environment variable
 * SCORELOOP_STORE gives its path and is read at each request; by default it is
 * scoreloop-store.txt in the temp folder. A missing file in an existing folder is an empty store;
 * a folder that does not exist makes every request fail. Each line is tab-separated:
 *     user    device id   login   email
 *     score   device id   mode    result  time (UTC, round-trip format)
 * A request opens the file locked against the other phone, reads it whole, and writes it whole
 * again when it changed something.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Scoreloop.CoreSocial.API.Model;

namespace Scoreloop.CoreSocial.API
{
    internal class Store
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public readonly List<User> Users = new List<User>();
        public readonly List<Score> Scores = new List<Score>();

        /// <summary>
        /// Set by the work that changes the store, so that Use writes it back.
        /// </summary>
        public bool Changed;

        /// <summary>
        /// Reads the store, runs work on it, and writes it back if the work changed it. Returns what
        /// the work returns. Throws an IOException when the store cannot be read or written.
        /// </summary>
        public static Error Use(Func<Store, Error> work)
        {
            string path = Environment.GetEnvironmentVariable("SCORELOOP_STORE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetTempPath(), "scoreloop-store.txt");
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException("The store's folder does not exist: " + folder);
            }

            using (FileStream stream = Open(path))
            {
                Store store = new Store();
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
                {
                    store.Read(reader);
                }
                Error error = work(store);
                if (store.Changed)
                {
                    stream.Position = 0;
                    stream.SetLength(0);
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                    {
                        store.Write(writer);
                    }
                }
                return error;
            }
        }

        /// <summary>
        /// Opens the file for this phone alone, waiting up to a second while the other phone has it.
        /// </summary>
        private static FileStream Open(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (attempt == 20)
                    {
                        throw;
                    }
                    Thread.Sleep(50);
                }
            }
        }

        private void Read(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');
                if (fields[0] == "user" && fields.Length == 4)
                {
                    Users.Add(new User(fields[1], fields[2], fields[3]));
                }
                else if (fields[0] == "score" && fields.Length == 5 && FindDevice(fields[1]) != null)
                {
                    Scores.Add(new Score(FindDevice(fields[1]), int.Parse(fields[2], Invariant),
                        double.Parse(fields[3], Invariant),
                        DateTime.Parse(fields[4], Invariant, DateTimeStyles.RoundtripKind)));
                }
            }
        }

        private void Write(TextWriter writer)
        {
            foreach (User user in Users)
            {
                writer.WriteLine("user\t" + user.DeviceId + "\t" + user.Login + "\t" + user.Email);
            }
            foreach (Score score in Scores)
            {
                writer.WriteLine("score\t" + score.User.DeviceId + "\t" + score.Mode.ToString(Invariant) + "\t"
                    + score.Result.ToString("R", Invariant) + "\t" + score.Time.ToString("o", Invariant));
            }
        }

        public User FindDevice(string deviceId)
        {
            foreach (User user in Users)
            {
                if (user.DeviceId == deviceId)
                {
                    return user;
                }
            }
            return null;
        }

        public User FindLogin(string login)
        {
            foreach (User user in Users)
            {
                if (user.Login == login)
                {
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// Each user's best score in the mode among those made since the given time, highest first
        /// (an equal score made earlier comes first).
        /// </summary>
        public List<Score> Best(int mode, DateTime since)
        {
            Dictionary<User, Score> best = new Dictionary<User, Score>();
            foreach (Score score in Scores)
            {
                Score kept;
                if (score.Mode == mode && score.Time >= since
                    && (!best.TryGetValue(score.User, out kept) || score.Result > kept.Result))
                {
                    best[score.User] = score;
                }
            }

            List<Score> list = new List<Score>(best.Values);
            list.Sort(delegate(Score a, Score b)
            {
                int order = b.Result.CompareTo(a.Result);
                return order != 0 ? order : a.Time.CompareTo(b.Time);
            });
            return list;
        }
    }
}
