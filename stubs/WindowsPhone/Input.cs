/*
 * Stand-in for Silverlight's System.Windows.Input on the phone: the Tap gesture and key presses.
 */
namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }
    }

    public enum Key
    {
        None,
        Enter
    }
}
