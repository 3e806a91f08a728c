/*
 * Stand-in for the phone's page navigation (System.Windows.Navigation and the frames of
 * Microsoft.Phone.Controls and its toolkit). Navigate creates the page class of the app named by
 * "/Name.xaml"; GoBack returns to the same instance of the previous page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<Page> backStack = new Stack<Page>();

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            // Here the page is created and shown before Navigate returns, whereas the phone
            // navigates asynchronously; a URI with folders or a query string matches no page
            // class, since the trimmed string is compared with bare class names.
            string name = source.OriginalString.TrimStart('/').Replace(".xaml", "");
            Type type = Application.Current.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Page).IsAssignableFrom(t));
            if (type == null)
            {
                if (NavigationFailed != null)
                {
                    NavigationFailed(this, new NavigationFailedEventArgs());
                }
                return false;
            }
            Page page = (Page)Activator.CreateInstance(type);
            page.NavigationService = new NavigationService(this);
            Page old = Content as Page;
            if (old != null)
            {
                backStack.Push(old);
            }
            Show(old, page);
            return true;
        }

        public void GoBack()
        {
            Page page = backStack.Pop();
            Show(Content as Page, page);
        }

        private void Show(Page old, Page page)
        {
            NavigationEventArgs e = new NavigationEventArgs();
            if (old != null)
            {
                old.OnNavigatedFrom(e);
            }
            Content = page;
            if (Navigated != null)
            {
                Navigated(this, e);
            }
            page.OnNavigatedTo(e);
            page.RaiseLoaded();
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }
}
