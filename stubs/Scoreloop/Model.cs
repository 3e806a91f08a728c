/*
 * Stand-in for the Scoreloop client's model: the users, scores, ranges, search lists and errors
 * that requests take and answer with. Only the members the game reads are public; the rest are
 * what the stand-in's store needs.
 */
using System;
using System.Net;

namespace Scoreloop.CoreSocial.API.Model
{
    /// <summary>
    /// A player of the game. Every phone has one, found by the device id kept on the phone.
    /// </summary>
    public class User
    {
        internal readonly string DeviceId;

        internal User(string deviceId, string login, string email)
        {
            DeviceId = deviceId;
            Login = login;
            Email = email;
        }

        /// <summary>
        /// The name shown on the leaderboards, unique among all users.
        /// </summary>
        public string Login { get; internal set; }

        /// <summary>
        /// The user's email; empty until an update sets one.
        /// </summary>
        public string Email { get; internal set; }
    }

    /// <summary>
    /// A result in a mode; once stored it also has its user and its time (UTC).
    /// </summary>
    public class Score
    {
        internal readonly int Mode;
        internal readonly DateTime Time;

        internal Score(User user, int mode, double result, DateTime time)
        {
            User = user;
            Mode = mode;
            Result = result;
            Time = time;
        }

        public double Result { get; private set; }

        /// <summary>
        /// The user who made the score; null for a score that is only created, not stored.
        /// </summary>
        public User User { get; private set; }
    }

    /// <summary>
    /// A slice of a list: Length entries from Offset (0 is the first).
    /// </summary>
    public class Range
    {
        public Range(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; private set; }

        public int Length { get; private set; }
    }

    /// <summary>
    /// Which scores a list counts: all of them, or those of the last 24 hours.
    /// </summary>
    public class SearchList
    {
        internal static readonly SearchList Global = new SearchList(TimeSpan.Zero);
        internal static readonly SearchList Last24h = new SearchList(TimeSpan.FromHours(24));

        private readonly TimeSpan period;

        private SearchList(TimeSpan period)
        {
            this.period = period;
        }

        /// <summary>
        /// The earliest time (UTC) of a counted score.
        /// </summary>
        internal DateTime Since()
        {
            return period == TimeSpan.Zero ? DateTime.MinValue : DateTime.UtcNow - period;
        }
    }

    /// <summary>
    /// Why a request failed: an HTTP status and a detail code (0 when there is none). The codes
    /// are listed on RequestController.
    /// </summary>
    public class Error
    {
        internal Error(HttpStatusCode status, uint errorDetail)
        {
            Status = status;
            ErrorDetail = errorDetail;
        }

        public HttpStatusCode Status { get; private set; }

        public uint ErrorDetail { get; private set; }
    }
}
