/*
 * Custom balloon content for an H.NotifyIcon TaskbarIcon that shows one text and lets the user
 * close it or bring the main window back. Its closing handler marks the library's close as handled
 * and sets isClosing. After that, hovering no longer resets the close timer, and
 * OnFadeOutCompleted closes the hosting Popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using H.NotifyIcon;
using VelroLor;

namespace CustomNotifications
{
    public partial class FancyBalloon : UserControl
    {
        /// <summary>
        /// Set when a close starts and never cleared.
        /// </summary>
        private bool isClosing;

        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }

        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register("BalloonText", typeof(string), typeof(FancyBalloon),
                new FrameworkPropertyMetadata(""));

        public FancyBalloon()
        {
            InitializeComponent();
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // Handling the event stops the library from closing the popup itself;
            // OnFadeOutCompleted closes it instead.
            e.Handled = true;
            isClosing = true;
        }

        private void imgClose_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // close entire balloon
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Once closing has begun, hovering must not restart the close timer.
            if (isClosing) return;
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, System.EventArgs e)
        {
            // The cast throws unless the balloon is hosted directly in a Popup.
            Popup pp = (Popup)Parent;
            pp.IsOpen = false;
        }

        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            WindowCommands.RestoreWindow();
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }
    }
}
