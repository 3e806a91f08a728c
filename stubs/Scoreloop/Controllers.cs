/*
 * Stand-in for the Scoreloop client's request controllers: sign-in, score submission, the user's
 * rank, the leaderboards and renaming. Each request queues its work on the client's dispatcher;
 * there the work reads (and may write) the store, and then the controller raises its success
 * event or RequestFailed. Nothing cancels a request, so RequestCancelled is never raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using Scoreloop.CoreSocial.API.Model;
// System.Range has the same name; the game's project file has the same alias.
using Range = Scoreloop.CoreSocial.API.Model.Range;

namespace Scoreloop.CoreSocial.API
{
    public interface IRequestController
    {
        event EventHandler<RequestControllerEventArgs<IRequestController>> RequestFailed;
        event EventHandler<RequestControllerEventArgs<IRequestController>> RequestCancelled;
    }

    public interface ISessionController : IRequestController
    {
        /// <summary>
        /// Signs the phone's user in, making the user at the phone's first sign-in; success raises
        /// Session.Authenticated.
        /// </summary>
        void Authenticate();
    }

    public interface IScoreController : IRequestController
    {
        event EventHandler<RequestControllerEventArgs<IScoreController>> ScoreSubmitted;

        /// <summary>
        /// Makes a score to submit; nothing is sent.
        /// </summary>
        Score CreateScore(int result, int mode);

        /// <summary>
        /// Stores the score for the signed-in user, with the time (UTC).
        /// </summary>
        void Submit(Score score);
    }

    public interface IRankingController : IRequestController
    {
        event EventHandler<RequestControllerEventArgs<IRankingController>> RankingLoaded;

        SearchList GlobalSearchList { get; }

        /// <summary>
        /// The user's best score in the mode.
        /// </summary>
        Score Score { get; }

        /// <summary>
        /// The place of that score among all users' best scores (1 is the top).
        /// </summary>
        int Rank { get; }

        void LoadRanking(SearchList list, int mode);
    }

    public interface IScoresController : IRequestController
    {
        event EventHandler<RequestControllerEventArgs<IScoresController>> ScoresLoaded;

        SearchList Last24hTimeSearchList { get; }

        SearchList GlobalSearchList { get; }

        /// <summary>
        /// Each user's best score in the mode, highest first, within the range asked for.
        /// </summary>
        IList<Score> Scores { get; }

        void LoadScores(SearchList list, Range range, int mode);
    }

    public interface IUserController : IRequestController
    {
        event EventHandler<RequestControllerEventArgs<IUserController>> UserUpdated;

        /// <summary>
        /// Gives the signed-in user a new login and email.
        /// </summary>
        void Update(string login, string email);
    }

    public class RequestControllerEventArgs<T> : EventArgs
    {
        public RequestControllerEventArgs(T controller, Error error)
        {
            Controller = controller;
            Error = error;
        }

        public T Controller { get; private set; }

        /// <summary>
        /// Why the request failed; null on success.
        /// </summary>
        public Error Error { get; private set; }
    }

    /// <summary>
    /// What the controllers share: the queue of work on the dispatcher and RequestFailed. Failures:
    /// NotFound when the store cannot be read or written (its folder does not exist);
    /// UnprocessableEntity with detail 4 when another user holds the login, 5 when it is empty.
    /// </summary>
    internal abstract class RequestController : IRequestController
    {
        internal const uint LoginTaken = 4;
        internal const uint LoginEmpty = 5;

        protected readonly ScoreloopClient client;

        protected RequestController(ScoreloopClient client)
        {
            this.client = client;
        }

        public event EventHandler<RequestControllerEventArgs<IRequestController>> RequestFailed;

        /// <summary>
        /// Nothing cancels a request, so this is never raised.
        /// </summary>
        public event EventHandler<RequestControllerEventArgs<IRequestController>> RequestCancelled
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Queues the request on the dispatcher. There, work runs on the store and returns null for
        /// success, then done runs, or the Error that refuses the request. Any other exception goes
        /// to the client's UnexpectedExceptionUnhandled.
        /// </summary>
        protected void Send(Func<Store, Error> work, Action done)
        {
            client.Dispatcher.BeginInvoke(delegate
            {
                Error error;
                try
                {
                    error = Store.Use(work);
                }
                catch (IOException)
                {
                    error = new Error(HttpStatusCode.NotFound, 0);
                }
                catch (Exception exception) when (client.RaiseUnexpected(exception))
                {
                    return;
                }
                if (error == null)
                {
                    done();
                }
                else if (RequestFailed != null)
                {
                    RequestFailed(this, new RequestControllerEventArgs<IRequestController>(this, error));
                }
            });
        }

        /// <summary>
        /// Raises a success event, whose arguments carry the controller and no error.
        /// </summary>
        protected void Raise<T>(EventHandler<RequestControllerEventArgs<T>> handler, T controller)
        {
            if (handler != null)
            {
                handler(this, new RequestControllerEventArgs<T>(controller, null));
            }
        }
    }

    internal class SessionController : RequestController, ISessionController
    {
        /// <summary>
        /// The file in the phone's isolated store that keeps the phone's device id.
        /// </summary>
        private const string DeviceFile = "scoreloop-device";

        public SessionController(ScoreloopClient client) : base(client)
        {
        }

        /// <summary>
        /// Finds the phone's user, or makes it at the first sign-in, named "Player" and the start
        /// of the device id.
        /// </summary>
        public void Authenticate()
        {
            User user = null;
            Send(delegate(Store store)
            {
                string deviceId = DeviceId();
                user = store.FindDevice(deviceId);
                if (user == null)
                {
                    user = new User(deviceId, "Player" + deviceId.Substring(0, 6), "");
                    store.Users.Add(user);
                }
                return null;
            }, delegate
            {
                client.Session.SignIn(user);
            });
        }

        /// <summary>
        /// The phone's device id, made and kept in the phone's isolated store the first time.
        /// </summary>
        private static string DeviceId()
        {
            IsolatedStorageFile phone = IsolatedStorageFile.GetUserStoreForApplication();
            if (!phone.FileExists(DeviceFile))
            {
                using (StreamWriter writer = new StreamWriter(phone.OpenFile(DeviceFile, FileMode.Create)))
                {
                    writer.Write(Guid.NewGuid().ToString("N"));
                }
            }
            using (StreamReader reader = new StreamReader(phone.OpenFile(DeviceFile, FileMode.Open)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    internal class ScoreController : RequestController, IScoreController
    {
        public ScoreController(ScoreloopClient client) : base(client)
        {
        }

        public event EventHandler<RequestControllerEventArgs<IScoreController>> ScoreSubmitted;

        public Score CreateScore(int result, int mode)
        {
            return new Score(null, mode, result, DateTime.MinValue);
        }

        public void Submit(Score score)
        {
            Send(delegate(Store store)
            {
                store.Scores.Add(new Score(store.FindDevice(client.Session.User.DeviceId), score.Mode, score.Result, DateTime.UtcNow));
                return null;
            }, delegate
            {
                Raise(ScoreSubmitted, this);
            });
        }
    }

    internal class RankingController : RequestController, IRankingController
    {
        public RankingController(ScoreloopClient client) : base(client)
        {
        }

        public event EventHandler<RequestControllerEventArgs<IRankingController>> RankingLoaded;

        public SearchList GlobalSearchList
        {
            get { return SearchList.Global; }
        }

        public Score Score { get; private set; }

        public int Rank { get; private set; }

        /// <summary>
        /// The user's best score and its place: one more than the users whose best is higher.
        /// </summary>
        public void LoadRanking(SearchList list, int mode)
        {
            Send(delegate(Store store)
            {
                List<Score> best = store.Best(mode, list.Since());
                Score = best.First(s => s.User.DeviceId == client.Session.User.DeviceId);
                Rank = 1 + best.Count(s => s.Result > Score.Result);
                return null;
            }, delegate
            {
                Raise(RankingLoaded, this);
            });
        }
    }

    internal class ScoresController : RequestController, IScoresController
    {
        public ScoresController(ScoreloopClient client) : base(client)
        {
        }

        public event EventHandler<RequestControllerEventArgs<IScoresController>> ScoresLoaded;

        public SearchList Last24hTimeSearchList
        {
            get { return SearchList.Last24h; }
        }

        public SearchList GlobalSearchList
        {
            get { return SearchList.Global; }
        }

        public IList<Score> Scores { get; private set; }

        public void LoadScores(SearchList list, Range range, int mode)
        {
            Send(delegate(Store store)
            {
                Scores = store.Best(mode, list.Since()).Skip(range.Offset).Take(range.Length).ToList();
                return null;
            }, delegate
            {
                Raise(ScoresLoaded, this);
            });
        }
    }

    internal class UserController : RequestController, IUserController
    {
        public UserController(ScoreloopClient client) : base(client)
        {
        }

        public event EventHandler<RequestControllerEventArgs<IUserController>> UserUpdated;

        public void Update(string login, string email)
        {
            Send(delegate(Store store)
            {
                if (string.IsNullOrWhiteSpace(login))
                {
                    return new Error(HttpStatusCode.UnprocessableEntity, LoginEmpty);
                }
                User user = store.FindDevice(client.Session.User.DeviceId);
                if (store.Users.Any(u => u.Login == login && u != user))
                {
                    return new Error(HttpStatusCode.UnprocessableEntity, LoginTaken);
                }
                user.Login = login;
                user.Email = email;
                return null;
            }, delegate
            {
                client.Session.User.Login = login;
                client.Session.User.Email = email;
                Raise(UserUpdated, this);
            });
        }
    }
}
