/*
 * WPF control that shows a scan error message, which is set once when the control is built.
 */
using System.Windows.Controls;

namespace CustomNotifications
{
    public partial class FancyBalloon_ScanError : UserControl
    {
        public FancyBalloon_ScanError(string message)
        {
            InitializeComponent();
            txt_message.Text = message;
        }
    }
}
