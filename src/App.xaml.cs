/*
 * Application object that sets up the phone frame, a shared Scoreloop client and the XNA services
 * that Silverlight pages need. The constructor runs in a fixed order. InitializeComponent comes
 * first, then InitializePhoneApplication creates the TransitionFrame and builds the client with
 * that frame as its dispatcher. InitializeXnaApplication then registers the graphics device
 * service, creates the ContentManager and starts a GameTimer that pumps FrameworkDispatcher.Update
 * every frame. IsOurBackgroundPlaying is a flag shared between pages about whether the game's own
 * music is playing. AppServiceProvider is a small dictionary-backed IServiceProvider that backs
 * the ContentManager.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Scoreloop.CoreSocial.API;
using Scoreloop.CoreSocial.API.Model;

namespace Bye_Bye_Heroes
{
    public partial class App : Application
    {
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        
        /// <summary>
        /// Static so pages can reach it as App.slClient without casting App.Current; it is set once
        /// in InitializePhoneApplication and stays null until the constructor has run.
        /// </summary>
        public static ScoreloopClient slClient
        {
            get;
            private set;
        }

        /// <summary>
        /// True while background music the game started is playing; it is reset on launch and
        /// cleared by MainPage when the player turns music off.
        /// </summary>
        public bool IsOurBackgroundPlaying
        {
            get;
            set;
        }

        /// <summary>
        /// Resolves asset paths under the "Content" root and finds the graphics device through
        /// Services, so it depends on the registration done just before it is created.
        /// </summary>
        public ContentManager Content
        {
            get;
            private set;
        }

        /// <summary>
        /// Ticks once per frame for the whole lifetime of the app; its only job is to call
        /// FrameworkDispatcher.Update.
        /// </summary>
        public GameTimer FrameworkDispatcherTimer
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Provides easy access to the service provider.
        /// </summary>
        public AppServiceProvider Services
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Runs after InitializeComponent because it walks ApplicationLifetimeObjects, which
            // the application markup fills in.
            InitializeXnaApplication();

            if (Debugger.IsAttached)
            {
                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Fires only on a fresh start, not on reactivation, so a resumed app keeps its
            // previous flag value.
            IsOurBackgroundPlaying = false;
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            // The guard makes repeated calls return early, so only one frame and one Scoreloop
            // client are ever created.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            // The frame is not shown yet; CompleteInitializePhoneApplication assigns RootVisual on
            // the first navigation, so the splash screen stays up until a page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;


            // Scoreloop

            ConfigurationBuilder builder = new ConfigurationBuilder();
            // The game identity, including the id and secret strings and the final argument, is
            // passed to the builder exactly as written.
            builder.SetGame("Bye Bye Heroes", 1, 1, "YOUR_GAME_ID", "YOUR_GAME_SECRET", "DQD");
            // The frame is passed as the client's dispatcher; ScoreloopPage's callbacks set
            // control properties directly, which relies on them arriving on the UI thread.
            builder.SetDispatcher(RootFrame);
            // Built only after RootFrame exists, because the builder was just given that frame as
            // its dispatcher.
            slClient = new ScoreloopClient(builder);
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

        #region XNA Application initialization
        private void InitializeXnaApplication()
        {
            Services = new AppServiceProvider();
            // Only lifetime objects implementing IGraphicsDeviceService are registered. If there
            // are none, Services stays empty and the first content load throws. If there are two,
            // the second AddService throws on the duplicate key.
            foreach (object obj in this.ApplicationLifetimeObjects)
            {
                if (obj is IGraphicsDeviceService)
                {
                    Services.AddService(typeof(IGraphicsDeviceService), obj);
                }
            }
            this.Content = new ContentManager(Services, "Content");

            //Create our Timer for Xna Function calls
            FrameworkDispatcherTimer = new GameTimer();
            FrameworkDispatcherTimer.FrameAction += FrameworkDispatcherFrameAction;
            // Nothing here stops the timer, so Update keeps being pumped on every page, not just
            // game pages.
            FrameworkDispatcherTimer.Start();
        }

        /// <summary>
        /// A dispatcher action that is called when the FrameworkDispatcherTimer ticks, it simply
        /// calls the Update function in the FrameworkDispatcher, this is required for SoundEffect's 
        /// and XNA events and achievements to call their events.
        /// </summary>
        private void FrameworkDispatcherFrameAction(object sender, EventArgs e)
        {
            FrameworkDispatcher.Update();
        }
        #endregion
    }

    /// <summary>
    /// Holds at most one service object per type, keyed by the exact Type it was registered under.
    /// </summary>
    public class AppServiceProvider : IServiceProvider
    {
        #region Fields
        private readonly System.Collections.Generic.Dictionary<Type, object> services = new System.Collections.Generic.Dictionary<Type, object>();
        #endregion

        public void AddService(Type serviceType, object service)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }

            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            // Rejects objects that cannot be cast to the requested type; registering a string
            // under IGraphicsDeviceService, for example, throws here instead of failing later when
            // a caller casts the result.
            if (!serviceType.IsAssignableFrom(service.GetType()))
            {
                throw new ArgumentException("service does not match the specified serviceType");
            }

            // Dictionary.Add throws ArgumentException if the type is already registered, so
            // replacing a service needs RemoveService first.
            services.Add(serviceType, service);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }

            // A type that was never registered gives null, as IServiceProvider callers expect.
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }

        public void RemoveService(Type serviceType)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException("serviceType");
            }

            // Removing a type that is not registered does nothing; the false result of Remove is
            // ignored.
            services.Remove(serviceType);
        }
    }
}
