/*
 * Shows a file scan's progress in a taskbar balloon and lets the user cancel it. The constructor
 * sets the starting texts from application resources. Callers then call updateProgress repeatedly
 * with counts. Each value goes through a dependency property whose change callback copies it into
 * a named text element. closeProgressBar closes the balloon through its parent TaskbarIcon and
 * sets IsClosed. Both the close image and the cancel button reach closeProgressBar, and the cancel
 * button first starts an external process with an abort argument.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using H.NotifyIcon;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Input;

namespace CustomNotifications
{
    public partial class FancyBalloon_ProgressBar : UserControl, INotifyPropertyChanged
    {
        #region Events like this are for binding, you shouldn't need to change them
        /// <summary>
        /// Raised after the constructor and updateProgress set values, passing the names of the
        /// dependency property fields.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Dependency Properties
        /// <summary>
        /// Each property's callback writes the new string straight into a named text element of the
        /// XAML, so SetValue is how the visible text changes. The callback only runs when the value
        /// actually changes.
        /// </summary>
        public static readonly DependencyProperty BaseScanPathTextProperty = DependencyProperty.Register("BaseScanPathText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).basePath.Text = (string)e.NewValue;
                                  })));
        public static readonly DependencyProperty ScanPercentageTextProperty = DependencyProperty.Register("ScanPercentageText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).ScanStatePercentage.Text = (string)e.NewValue; })));
        public static readonly DependencyProperty AlreadyScannedTextProperty = DependencyProperty.Register("AlreadyScannedText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).alreadyScanned.Text = (string)e.NewValue; })));
        public static readonly DependencyProperty TotalToScanTextProperty = DependencyProperty.Register("TotalToScanText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).totalFilesToScan.Text = (string)e.NewValue; })));
        public static readonly DependencyProperty ProgressStatusTextProperty = DependencyProperty.Register("ProgressStatusText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).progressStatus.Text = (string)e.NewValue; })));
        public static readonly DependencyProperty AbortScanButtonTextProperty = DependencyProperty.Register("AbortScanButtonText", typeof(string), typeof(FancyBalloon_ProgressBar),
                                  new FrameworkPropertyMetadata("", new PropertyChangedCallback(
                                      delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as FancyBalloon_ProgressBar).cancelText.Text = (string)e.NewValue; })));
        #endregion
        #endregion

        #region Dependency Property Backups
        /// <summary>
        /// Set to true by closeProgressBar so callers can tell the balloon has already been closed.
        /// </summary>
        public bool IsClosed { get; private set; }
        #endregion


        
        /// <summary>
        /// basePath is shown as the scanned location. reputationEnabled picks the stepped status
        /// texts and makes a finished count lead to a reputation phase instead of completion.
        /// </summary>
        public FancyBalloon_ProgressBar(string basePath, bool reputationEnabled)
        {
            InitializeComponent();

            // Subscribe to the closing event of the TaskbarIcon,
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
            
            // Set our own properties
            ReputationEnabled = reputationEnabled;
            // Stored so updateProgress can compare it with the status text currently shown.
            ScanningText = ReputationEnabled ? Application.Current.Resources["SCAN_PROGRESS_STEPPED_SCANNING"].ToString() : Application.Current.Resources["SCAN_PROGRESS_SCANNING"].ToString();
            SetValue(BaseScanPathTextProperty, basePath);
            SetValue(ProgressStatusTextProperty, Application.Current.Resources["SCAN_PROGRESS_PREPARING"].ToString());
            SetValue(AbortScanButtonTextProperty, Application.Current.Resources["SCAN_PROGRESS_ABORT_SCAN"].ToString());
            
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("BaseScanPathTextProperty"));
        }

        /// <summary>
        /// Fixed in the constructor and read by updateProgress when the count reaches 100 percent.
        /// </summary>
        private bool ReputationEnabled { get; set; }
        private string ScanningText { get; set; }
        /// <summary>
        /// The percentage is scanned/toScan*100, with toScan 0 giving 0 to avoid dividing by zero.
        /// For example, 25 of 200 gives 12.5, so the text shows "12%" and the bar value is 12.5.
        /// While scanned is 0 the bar stays indeterminate.
        /// </summary>
        public void updateProgress(ulong scanned, ulong toScan)
        {
            SetValue(AlreadyScannedTextProperty, scanned.ToString());
            SetValue(TotalToScanTextProperty, toScan.ToString());
            double percentage = toScan > 0 ? ((double)scanned / (double)toScan) * 100 : 0;
            SetValue(ScanPercentageTextProperty, string.Format("{0}%", (int)percentage));
            bool indeterminateValueToSet = scanned == 0;
            
            // Exactly 100 when scanned equals a nonzero toScan, because the ratio is then exactly
            // 1.0.
            if (percentage == 100)
            {
                if (ReputationEnabled)
                {
                    // In the reputation phase the file counts are finished, so the percentage is
                    // cleared, the scanned count shows "...", and the bar goes back to
                    // indeterminate.
                    SetValue(ProgressStatusTextProperty, Application.Current.Resources["SCAN_PROGRESS_STEPPED_REPUTATION"].ToString());
                    SetValue(ScanPercentageTextProperty, "");
                    SetValue(AlreadyScannedTextProperty, "...");
                    indeterminateValueToSet = true;
                }
                else
                {
                    // The scan is finished, so the cancel button is disabled and dimmed along with
                    // its text.
                    SetValue(ProgressStatusTextProperty, Application.Current.Resources["SCAN_PROGRESS_COMPLETED"].ToString());
                    cancelButton.IsEnabled = false;
                    cancelButton.Opacity = 0.5;
                    cancelText.Opacity = 0.5;
                }
            }
            else if (scanned > 0 && progressStatus.Text != ScanningText)
            {
                // Switches from the preparing text once the first file is counted. The check skips
                // setting the same text again on later updates.
                SetValue(ProgressStatusTextProperty, ScanningText);
            }

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("AlreadyScannedTextProperty"));
                PropertyChanged(this, new PropertyChangedEventArgs("TotalToScanTextProperty"));
                PropertyChanged(this, new PropertyChangedEventArgs("ScanPercentageTextProperty"));
            }
            // Invoke runs the bar update on the dispatcher's thread and waits for it to finish.
            scanProgressBar.Dispatcher.Invoke(new Action(() =>
            {
                scanProgressBar.IsIndeterminate = indeterminateValueToSet;
                scanProgressBar.Value = percentage;
            }));
        }

        public void closeProgressBar()
        {
            // Finds the TaskbarIcon that hosts this control as its balloon.
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
            this.IsClosed = true;
        }

        #region Event Handlers
        /// <summary>
        /// Marking the event handled stops the immediate close.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            //suppress the popup from closing and let it fade out
            e.Handled = true;
        }

        /// <summary>
        /// Assumes the control's parent is the Popup that holds the balloon. Closing that Popup
        /// hides it.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            ((System.Windows.Controls.Primitives.Popup)Parent).IsOpen = false;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            closeProgressBar();
        }

        private void cancelButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The executable is expected in the same directory as the running assembly.
            string sentinelCTLFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\SentinelCtl.exe";
            Process sentinelCTL = new Process();
            sentinelCTL.StartInfo.FileName = sentinelCTLFullPath;
            sentinelCTL.StartInfo.Arguments = "abort_scan";
            sentinelCTL.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // If the process cannot start, the exception is caught and closeProgressBar is
            // skipped, so the balloon stays open.
            try
            {
                sentinelCTL.Start();
                closeProgressBar();

            }
            catch (Exception)
            {

            }
            finally
            {
                // Releases the Process object whether or not it started. This does not stop the
                // started process.
                sentinelCTL.Dispose();
            }
        }
        #endregion
    }
}
