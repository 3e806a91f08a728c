/*
 * Stand-in for Silverlight's System.Windows.Controls: the controls that the game's markup uses,
 * with the members that its pages and the emulator call.
 */
using System.Collections;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        /// <summary>
        /// The control that takes typed text and keys.
        /// </summary>
        internal static Control Focused;

        public bool Focus()
        {
            Focused = this;
            return true;
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class Button : ContentControl
    {
    }

    public class UserControl : Control
    {
    }

    public class Page : UserControl
    {
        public System.Windows.Navigation.NavigationService NavigationService { get; internal set; }

        protected internal virtual void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
        }
    }

    public class Panel : FrameworkElement
    {
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Canvas : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        /// <summary>
        /// The picture's path in the app.
        /// </summary>
        public string Source { get; set; }
    }

    public class TextBox : Control
    {
        private bool selected;

        public string Text { get; set; }

        public void SelectAll()
        {
            selected = true;
        }

        /// <summary>
        /// Typed text replaces a selection, else it goes at the end.
        /// </summary>
        internal void Type(string text)
        {
            Text = selected ? text : Text + text;
            selected = false;
        }
    }

    public class ListBox : Control
    {
        public IEnumerable ItemsSource { get; set; }

        public DataTemplate ItemTemplate { get; set; }
    }
}
