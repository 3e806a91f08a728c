/*
 * Code-behind for the instructions page opened from the main menu; it only builds the page from
 * its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Bye_Bye_Heroes
{
    public partial class HowTo : PhoneApplicationPage
    {
        public HowTo()
        {
            InitializeComponent();
        }
    }
}
