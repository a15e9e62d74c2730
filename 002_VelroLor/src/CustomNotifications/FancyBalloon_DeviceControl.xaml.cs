/*
 * Code-behind for a WPF user control. Its two methods set the text of the txt_status and
 * txt_description elements defined in the XAML.
 */
using System.Windows.Controls;

namespace CustomNotifications
{
    public partial class FancyBalloon_DeviceControl : UserControl
    {
        public FancyBalloon_DeviceControl()
        {
            InitializeComponent();
        }

        public void setDeviceControlStatusTextProperty(string text)
        {
            txt_status.Text = text;
        }

        public void setDeviceControlDescriptionTextProperty(string text)
        {
            txt_description.Text = text;
        }
    }
}
