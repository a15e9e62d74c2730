/*
 * Balloon content that reports an on-demand scan: the scanned folder, file counts, start and end
 * times, status, and optional links to a log file and a CSV file. The constructor sets its text
 * arguments as dependency properties. Each property's change callback copies the value into a
 * named element from the XAML. An empty log or CSV path removes the matching link controls, and
 * the click handlers pass a non-empty path to Process.Start. Closing follows a handled-closing
 * pattern: the hosting Popup is shut when the fade-out completes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using H.NotifyIcon;

namespace CustomNotifications
{
    public partial class FancyBalloon_OnDemandScanReport : UserControl
    {
        /// <summary>
        /// Kept for the click handlers; null or empty means the link controls were removed.
        /// </summary>
        private string _logPath;
        private string _csvPath;

        public string BaseScanPathText
        {
            get { return (string)GetValue(BaseScanPathTextProperty); }
            set { SetValue(BaseScanPathTextProperty, value); }
        }
        /// <summary>
        /// The callback writes the new value into the basePath element, and the other text
        /// properties repeat this pattern. The default is an empty string, so setting an empty
        /// string does not change the value. In that case the callback does not run and the element
        /// keeps its XAML text.
        /// </summary>
        public static readonly DependencyProperty BaseScanPathTextProperty =
            DependencyProperty.Register("BaseScanPathText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
                new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).basePath.Text = (string)e.NewValue));

        public string TotalFilesScannedText
        {
            get { return (string)GetValue(TotalFilesScannedTextProperty); }
            set { SetValue(TotalFilesScannedTextProperty, value); }
        }
        public static readonly DependencyProperty TotalFilesScannedTextProperty =
            DependencyProperty.Register("TotalFilesScannedText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
                new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).totalFiles.Text = (string)e.NewValue));

        public string MaliciousFilesText
        {
            get { return (string)GetValue(MaliciousFilesTextProperty); }
            set { SetValue(MaliciousFilesTextProperty, value); }
        }
        public static readonly DependencyProperty MaliciousFilesTextProperty =
            DependencyProperty.Register("MaliciousFilesText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
                new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).malicious.Text = (string)e.NewValue));

        public string ScanStartTimeText
        {
            get { return (string)GetValue(ScanStartTimeTextProperty); }
            set { SetValue(ScanStartTimeTextProperty, value); }
        }
        public static readonly DependencyProperty ScanStartTimeTextProperty =
            DependencyProperty.Register("ScanStartTimeText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
                new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).startTime.Text = (string)e.NewValue));

        public string ScanEndTimeText
        {
            get { return (string)GetValue(ScanEndTimeTextProperty); }
            set { SetValue(ScanEndTimeTextProperty, value); }
        }
        public static readonly DependencyProperty ScanEndTimeTextProperty =
            DependencyProperty.Register("ScanEndTimeText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
                new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).endTime.Text = (string)e.NewValue));

        /// <summary>
        /// Has no CLR wrapper property and is written only through SetValue in the constructor.
        /// </summary>
        public static readonly DependencyProperty ScanStatusTextProperty =
            DependencyProperty.Register("ScanStatusText", typeof(string), typeof(FancyBalloon_OnDemandScanReport),
            new FrameworkPropertyMetadata("", (s, e) => (s as FancyBalloon_OnDemandScanReport).scanStatus.Text = (string)e.NewValue));

        public FancyBalloon_OnDemandScanReport(
            string basePath, string totalFiles, string malicious,
            string scanStartTime, string scanEndTime, string scanStatus,
            string logPath, string csvPath)
        {
            // Must run before the SetValue calls, because their change callbacks write into
            // elements that InitializeComponent creates.
            InitializeComponent();

            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);

            this.SetValue(BaseScanPathTextProperty, basePath);
            this.SetValue(TotalFilesScannedTextProperty, totalFiles);
            this.SetValue(MaliciousFilesTextProperty, malicious);
            this.SetValue(ScanStartTimeTextProperty, scanStartTime);
            this.SetValue(ScanEndTimeTextProperty, scanEndTime);
            this.SetValue(ScanStatusTextProperty, scanStatus);

            _logPath = logPath;
            _csvPath = csvPath;

            // With no log path, the log rectangle and icon are taken out of their panels, so no
            // log link is shown.
            if (string.IsNullOrEmpty(_logPath))
            {
                canvas_nok.Children.Remove(openLogRect);
                grid.Children.Remove(imgLog);
            }

            if (string.IsNullOrEmpty(_csvPath))
            {
                canvas_nok.Children.Remove(openCsvRect);
                grid.Children.Remove(imgCsv);
            }
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // Marks the close as handled so the library does not close the popup itself; unlike
            // FancyBalloon, no closing flag is kept.
            e.Handled = true;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }

        private void openLog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception from Process.Start, for example for a path that no longer exists, is
            // caught and ignored, so the click never throws out of the handler.
            try
            {
                if (!string.IsNullOrEmpty(_logPath))
                {
                    Process.Start(_logPath);
                }
            }
            catch { }
        }

        private void openCsv_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Same empty check and ignored errors as openLog_MouseDown.
                if (!string.IsNullOrEmpty(_csvPath))
                {
                    Process.Start(_csvPath);
                }
            }
            catch { }
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // Assumes the parent is a Popup; the cast throws otherwise.
            Popup pp = (Popup)Parent;
            pp.IsOpen = false;
        }
    }
}
