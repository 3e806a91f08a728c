/*
 * Stand-in for the Scoreloop client and its server: the configuration, the client that makes
 * request controllers, and the session of the phone's user. Every answer comes later through the
 * dispatcher given to SetDispatcher, never inside the call; the store (Store.cs) plays the server.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Scoreloop.CoreSocial.API.Model;

namespace Scoreloop.CoreSocial.API
{
    /// <summary>
    /// Collects the dispatcher that a ScoreloopClient is built from.
    /// </summary>
    public class ConfigurationBuilder
    {
        internal DependencyObject Owner;

        /// <summary>
        /// The one store here serves only this game, so its identity is not needed. Nothing is
        /// checked.
        /// </summary>
        public void SetGame(string name, int major, int minor, string id, string secret, string currency)
        {
        }

        /// <summary>
        /// The object whose Dispatcher delivers every answer.
        /// </summary>
        public void SetDispatcher(DependencyObject owner)
        {
            Owner = owner;
        }
    }

    public class ScoreloopClient
    {
        private readonly DependencyObject owner;

        public ScoreloopClient(ConfigurationBuilder builder)
        {
            owner = builder.Owner;
            Session = new Session();
        }

        /// <summary>
        /// The phone user's session, shared by every controller of this client.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Raised for an exception that a request met other than an unreachable store (for
        /// example a store line that cannot be read).
        /// </summary>
        public event EventHandler<UnexpectedExceptionEventArgs> UnexpectedExceptionUnhandled;

        public ISessionController CreateSessionController()
        {
            return new SessionController(this);
        }

        public IScoreController CreateScoreController()
        {
            return new ScoreController(this);
        }

        public IRankingController CreateRankingController()
        {
            return new RankingController(this);
        }

        public IScoresController CreateScoresController()
        {
            return new ScoresController(this);
        }

        public IUserController CreateUserController()
        {
            return new UserController(this);
        }

        internal Dispatcher Dispatcher
        {
            get { return owner.Dispatcher; }
        }

        /// <summary>
        /// False when nothing handles the exception, so that it goes on.
        /// </summary>
        internal bool RaiseUnexpected(Exception exception)
        {
            if (UnexpectedExceptionUnhandled == null)
            {
                return false;
            }
            UnexpectedExceptionUnhandled(this, new UnexpectedExceptionEventArgs(exception));
            return true;
        }
    }

    /// <summary>
    /// The phone user's sign-in. Only ISessionController.Authenticate signs in.
    /// </summary>
    public class Session
    {
        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// The signed-in user; null before the first sign-in.
        /// </summary>
        public User User { get; private set; }

        /// <summary>
        /// Raised, through the dispatcher, when a sign-in succeeds.
        /// </summary>
        public event EventHandler<SessionEventArgs> Authenticated;

        internal void SignIn(User user)
        {
            User = user;
            IsAuthenticated = true;
            EventHandler<SessionEventArgs> handler = Authenticated;
            if (handler != null)
            {
                handler(this, new SessionEventArgs());
            }
        }
    }

    public class SessionEventArgs : EventArgs
    {
    }

    public class UnexpectedExceptionEventArgs : EventArgs
    {
        public UnexpectedExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
