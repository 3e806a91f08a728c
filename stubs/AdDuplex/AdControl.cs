/*
 * Stand-in for AdDuplex's ad control: a plain element that the game page shows and renders.
 */
using System.Windows.Controls;

namespace AdDuplex
{
    public class AdControl : Control
    {
    }
}
