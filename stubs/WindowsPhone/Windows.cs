/*
 * Stand-in for Silverlight's System.Windows core on the phone: the application object, elements
 * with names, visibility and the Tap, KeyDown and Loaded events, and data templates. Markup is
 * read by XamlLoader; the emulator raises the events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Filled from the application markup (the phone service, the shared graphics).
        /// </summary>
        public IList ApplicationLifetimeObjects { get; private set; }

        public UIElement RootVisual { get; set; }

        /// <summary>
        /// A new application starts on a fresh phone: no queued work, timers, gestures, music,
        /// shell log or loaded settings are left from an earlier one.
        /// </summary>
        public Application()
        {
            Current = this;
            ApplicationLifetimeObjects = new List<object>();
            Dispatcher.Queue.Clear();
            GameTimer.Started.Clear();
            TouchPanel.Reset();
            MediaPlayer.Reset();
            PhoneShell.Log.Clear();
            System.IO.IsolatedStorage.IsolatedStorageSettings.Reset();
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>
        /// Tells the application of an exception nothing caught; true when a handler handled it.
        /// </summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs();
            if (UnhandledException != null)
            {
                UnhandledException(this, e);
            }
            return e.Handled;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class DependencyObject
    {
        private static readonly Dispatcher dispatcher = new Dispatcher();

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> Tap;

        public event EventHandler<KeyEventArgs> KeyDown;

        internal void RaiseTap()
        {
            if (Tap != null)
            {
                Tap(this, new GestureEventArgs());
            }
        }

        internal void RaiseKeyDown(Key key)
        {
            if (KeyDown != null)
            {
                KeyDown(this, new KeyEventArgs(key));
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>
        /// The elements the markup put inside this one, and the names its markup registered.
        /// </summary>
        internal readonly List<FrameworkElement> Elements = new List<FrameworkElement>();
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public string Name { get; set; }

        public FrameworkElement Parent { get; internal set; }

        public event EventHandler<RoutedEventArgs> Loaded;

        public object FindName(string name)
        {
            object element;
            Names.TryGetValue(name, out element);
            return element;
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
        }
    }

    /// <summary>
    /// Keeps its markup; an item shows as the values that the template's bindings take from it.
    /// </summary>
    public class DataTemplate
    {
        internal XElement Content;

        internal string Describe(object item)
        {
            IEnumerable<string> values = Content.DescendantsAndSelf().Attributes()
                .Where(a => a.Value.StartsWith("{Binding "))
                .Select(a => Bind(item, a.Value.Substring(9).TrimEnd('}').Trim()));
            return string.Join(" ", values);
        }

        private static string Bind(object item, string path)
        {
            foreach (string part in path.Split('.'))
            {
                if (item == null)
                {
                    break;
                }
                item = item.GetType().GetProperty(part).GetValue(item);
            }
            return Convert.ToString(item);
        }
    }
}
