/*
 * WPF control whose code-behind does nothing but load its XAML content.
 */
using System.Windows.Controls;

namespace CustomNotifications
{
    public partial class InstallationNotification : UserControl
    {
        public InstallationNotification()
        {
            InitializeComponent();
        }
    }
}
