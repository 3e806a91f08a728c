/*
 * The emulator: plays the phone's part for the game and no more. It creates the app, raises
 * Launching and opens the main page; then each command (a tap on a named element or on the screen,
 * a drag and drop, typed text, a key, Back, waiting, quitting) is followed by one frame (queued
 * work, then the started game timers) and a new screen: the page's visible names and texts, or,
 * while XNA shares the device, the frame's draws; then what the phone did since the last screen.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Bye_Bye_Heroes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Emulator
{
    public class Phone
    {
        private App app;

        public bool Closed { get; private set; }

        /// <summary>
        /// Starts the app on its main page and returns the first screen.
        /// </summary>
        public string Start()
        {
            try
            {
                app = new App();
                PhoneApplicationService.Current.RaiseLaunching();
                app.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                return Screen();
            }
            catch (Exception e) when (Application.Current.RaiseUnhandledException(e))
            {
                return "Handled: " + e.Message + "\n";
            }
        }

        /// <summary>
        /// Runs one command, then one frame (or N for "wait N"), and returns the screen, or a
        /// message when the command cannot be done.
        /// </summary>
        public string Run(string line)
        {
            try
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, 2);
                string argument = words.Length > 1 ? words[1] : "";
                string[] numbers = argument.Split(' ');
                float x = 0;
                float y = 0;
                bool point = numbers.Length == 2 && float.TryParse(numbers[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    & float.TryParse(numbers[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                int frames = 1;
                switch (words[0])
                {
                    case "tap":
                        if (point)
                        {
                            TouchPanel.Add(GestureType.Tap, new Vector2(x, y));
                        }
                        else
                        {
                            FrameworkElement element = ((Page)app.RootFrame.Content).FindName(argument) as FrameworkElement;
                            if (!Shown(element))
                            {
                                return "There is no " + argument + " to tap on this page.\n";
                            }
                            element.RaiseTap();
                        }
                        break;
                    case "drag":
                        if (!point)
                        {
                            return "Say where: drag X Y.\n";
                        }
                        TouchPanel.Add(GestureType.FreeDrag, new Vector2(x, y));
                        break;
                    case "drop":
                        TouchPanel.Add(GestureType.DragComplete, Vector2.Zero);
                        break;
                    case "text":
                    case "key":
                        Key key;
                        TextBox box = Control.Focused as TextBox;
                        if (!Shown(box))
                        {
                            return "No text box has the focus.\n";
                        }
                        if (words[0] == "text")
                        {
                            box.Type(argument);
                        }
                        else if (Enum.TryParse(argument, out key))
                        {
                            box.RaiseKeyDown(key);
                        }
                        else
                        {
                            return "There is no key " + argument + ".\n";
                        }
                        break;
                    case "back":
                        CancelEventArgs e = new CancelEventArgs();
                        ((PhoneApplicationPage)app.RootFrame.Content).OnBackKeyPress(e);
                        if (e.Cancel)
                        {
                            break;
                        }
                        if (!app.RootFrame.CanGoBack)
                        {
                            return Close();
                        }
                        app.RootFrame.GoBack();
                        break;
                    case "wait":
                        if (!int.TryParse(argument, out frames) || frames < 0)
                        {
                            return "Say how many frames: wait N.\n";
                        }
                        break;
                    case "quit":
                        return Close();
                    default:
                        return "Commands: tap NAME, tap X Y, drag X Y, drop, text WORDS, key NAME, back, wait N, quit.\n";
                }
                for (int i = 0; i < frames; i++)
                {
                    Dispatcher.RunQueued();
                    GameTimer.RunFrame();
                }
                return Screen();
            }
            catch (Exception e) when (Application.Current.RaiseUnhandledException(e))
            {
                return "Handled: " + e.Message + "\n";
            }
        }

        /// <summary>
        /// The app leaves its page and closes.
        /// </summary>
        private string Close()
        {
            ((Page)app.RootFrame.Content).OnNavigatedFrom(new NavigationEventArgs());
            PhoneApplicationService.Current.RaiseClosing();
            Closed = true;
            return "== closed ==\n" + Log();
        }

        /// <summary>
        /// True for an element that neither it nor a parent collapses.
        /// </summary>
        private static bool Shown(FrameworkElement element)
        {
            for (FrameworkElement e = element; e != null; e = e.Parent)
            {
                if (e.Visibility == Visibility.Collapsed)
                {
                    return false;
                }
            }
            return element != null;
        }

        private string Screen()
        {
            Page page = (Page)app.RootFrame.Content;
            StringBuilder screen = new StringBuilder("== " + page.GetType().Name + " ==\n");
            GraphicsDevice device = SharedGraphicsDeviceManager.Current.GraphicsDevice;
            if (device.Sharing)
            {
                foreach (string draw in device.Screen)
                {
                    screen.Append(draw + "\n");
                }
            }
            else
            {
                Describe(page, screen);
            }
            return screen + Log();
        }

        /// <summary>
        /// A line for each visible element with a name or a text, and one for each list item.
        /// </summary>
        private static void Describe(FrameworkElement parent, StringBuilder screen)
        {
            foreach (FrameworkElement element in parent.Elements)
            {
                if (element.Visibility == Visibility.Collapsed)
                {
                    continue;
                }
                string text = element is TextBlock ? ((TextBlock)element).Text
                    : element is TextBox ? ((TextBox)element).Text
                    : element is ContentControl ? ((ContentControl)element).Content as string
                    : null;
                if (element.Name != null || text != null)
                {
                    screen.Append(element.Name == null ? text : text == null ? element.Name : element.Name + ": " + text);
                    screen.Append("\n");
                }
                ListBox list = element as ListBox;
                if (list != null && list.ItemsSource != null)
                {
                    foreach (object item in list.ItemsSource)
                    {
                        screen.Append("  " + list.ItemTemplate.Describe(item) + "\n");
                    }
                }
                Describe(element, screen);
            }
        }

        /// <summary>
        /// What the phone did since the last screen.
        /// </summary>
        private static string Log()
        {
            StringBuilder log = new StringBuilder();
            foreach (string entry in PhoneShell.Log)
            {
                log.Append("* " + entry + "\n");
            }
            PhoneShell.Log.Clear();
            return log.ToString();
        }
    }
}
