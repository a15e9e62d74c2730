/*
 * A WPF window that stays mostly hidden behind a tray icon: it shows a clean or infected status
 * banner, a threat history list and process counts, and it raises tray balloons for threat,
 * device-control and on-demand scan events. Outside callers pass notifications into the public
 * *Found methods, which check for null and pick the matching balloon or progress bar. The
 * constructor must run first: it subscribes to agent state changes, creates the tray icon and
 * registers the window with Core, which WindowCommands use to reach it. Shared state is
 * dtLastThreat, the settings popup, and the single scan progress bar guarded by progressBarLock.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using H.NotifyIcon;
using CustomNotifications;
using System.Windows.Threading;
using CustomPopupGrid;
using Common;

namespace VelroLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor. OpenSettings toggles it, deactivation and lost focus
        /// close it, and a window move reopens it.
        /// </summary>
        EditablePopup settingsPop;
        private DispatcherTimer timer;
        /// <summary>
        /// Cap on stack_history. When the list is full, the oldest record at the bottom is dropped
        /// before a new one is inserted at the top.
        /// </summary>
        public static int maxHistorySize = 200;
        /// <summary>
        /// Read from the App on every access, so a change to the setting takes effect at the next
        /// threat.
        /// </summary>
        public bool historyEnabled
        {
            get
            {
                return ((App)Application.Current).threatHistoryEnable;
            }
        }
        /// <summary>
        /// ClosingWindow cancels every close request while this is false. Only
        /// WindowCommands.CloseWindow sets it.
        /// </summary>
        public bool bClosing;

        /// <summary>
        /// All steps share one try block, so an exception from any step silently skips the steps
        /// after it, for example starting the timer or registering with Core.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
                App currentApp = (App)Application.Current;
                // The handler marshals its UI work onto the dispatcher, so the event may be raised
                // from a non-UI thread.
                currentApp.AgentStateChanged += OnAgentStateChange;
                // Starts with the icon for whatever state the agent is already in; later changes
                // arrive through the tray-icon methods.
                MyNotifyIcon.Icon = States.GetIconForState(currentApp.currentState);
                // The window starts hidden and never loads, so the tray icon is created here.
                MyNotifyIcon.ForceCreate(false);
                settingsPop = new EditablePopup();
                settingsPop.VerticalOffset = 0;
                settingsPop.HorizontalOffset = -20;
                // Fills the counts once at startup, because the timer only refreshes them while
                // the window is visible.
                GetSystemStats();
                StartTimer();
                this.Visibility = Visibility.Hidden;
                // With explicit shutdown, hiding or closing this window does not end the process.
                // Current_Exit runs only when shutdown is requested.
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Application.Current.Exit += Current_Exit;
                // Registers this window with Core. WindowCommands, clearThreat and changeTrayIcon
                // reach the window through Core.CurrentWindow.
                Core.SetWnd(this);
            }
            catch { }
        }

        /// <summary>
        /// Reacts only to changes in the InfectedFlag bit. Infected to not infected clears the
        /// banner; not infected to infected shows it. If the bit has the same value in both states,
        /// nothing happens.
        /// </summary>
        private void OnAgentStateChange(TrayState oldState, TrayState newState)
        {
            if ((oldState & TrayState.InfectedFlag) == TrayState.InfectedFlag && (newState & TrayState.InfectedFlag) != TrayState.InfectedFlag)
            {
                Action a = () => clearThreat();
                // Dispatcher.Invoke is synchronous, so the thread raising the event waits until
                // the banner has been updated.
                Dispatcher.Invoke(DispatcherPriority.Normal, a);
            }
            else if ((oldState & TrayState.InfectedFlag) != TrayState.InfectedFlag && (newState & TrayState.InfectedFlag) == TrayState.InfectedFlag)
            {
                // Passing a null notification switches the banner to infected without adding a
                // history record or showing a balloon. The isShowingInfected check keeps details
                // from a real detection from being overwritten; it reads the window, so it runs on
                // the dispatcher too.
                Action a = () =>
                {
                    if (!isShowingInfected)
                        threatFound(null, false, false);
                };
                Dispatcher.Invoke(DispatcherPriority.Normal, a);
            }
        }

        /// <summary>
        /// Disposes the tray icon and both scan notification icons. They share one try block, so a
        /// failure in the first Dispose skips the others.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                MyNotifyIcon.Dispose();
                fileScanNotifications.Dispose();
                fileScanErrorsNotifications.Dispose();
            }
            catch { }
        }

        void StartTimer()
        {
            try
            {
                timer = new DispatcherTimer();
                // Refresh period for the process and service counts.
                timer.Interval = TimeSpan.FromSeconds(10);
                timer.Tick += timer_Tick;
                timer.Start();
            }
            catch { }
        }

        void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Skips the refresh while hidden. After a restore, the counts shown come from the
                // last refresh until the next tick.
                if (this.Visibility == Visibility.Visible)
                {
                    GetSystemStats();
                }
            }
            catch { }
        }

        void GetSystemStats()
        {
            try
            {
                RunningProcesses.UpdateRunningProcessesObject(false);
                // Copies the counts RunningProcesses just computed into the stats control.
                uc_stats.AppCount = RunningProcesses.AppCount;
                uc_stats.ProcessCount = RunningProcesses.ProcCount;
                uc_stats.ServiceCount = RunningProcesses.SrvsCount;
            }
            catch { }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Returns the banner to the clean state, empties the detail fields and resets dtLastThreat
        /// to DateTime.MinValue, which marks that there is no current threat. The history list is
        /// left alone; resetHistory clears it separately.
        /// </summary>
        public void clearThreat()
        {
            try
            {
                // Hiding this canvas also makes isShowingInfected false, so the next infected
                // state change will redraw the banner.
                canvas_detection_details.Visibility = Visibility.Hidden;
                status_border.Style = this.Resources["BannerBorderOK"] as Style;
                status_subtitle.Style = this.Resources["BannerTextBlockOK"] as Style;
                status_subtitle.Text = Application.Current.Resources["STATUS_CLEAN"] as String;
                icon_nok.Visibility = Visibility.Hidden;
                icon_ok.Visibility = Visibility.Visible;
                txt_filelocation.Text = string.Empty;
                txt_timestamp.Text = string.Empty;
                txt_trtsource.Text = string.Empty;
                // Writes the same dtLastThreat field through the window registered with Core, not
                // through this.
                Core.CurrentWindow.dtLastThreat = DateTime.MinValue;
            }
            catch { }
        }

        /// <summary>
        /// Removes the registration overlay and its loading indicator.
        /// </summary>
        public void hideLoading()
        {
            try
            {
                bd_register.Visibility = Visibility.Hidden;
                loading.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
        /// <summary>
        /// Core.bRetryTimes counts failures across calls. The first failure gives 1 and the button
        /// keeps its text; the second gives 2, the text becomes "Try later", and retry_btn_Click
        /// then just hides the overlay.
        /// </summary>
        public void showRegisterError()
        {
            try
            {
                Core.bRetryTimes++;
                retry_btn.Visibility = Visibility.Visible;
                if (Core.bRetryTimes >= 2)
                {
                    retry_btn.Content = "Try later";
                }
                txt_deviceregister.Text = "Failed registering your device";
                loading.Visibility = Visibility.Collapsed;
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Hides the history view and drops every record. Like the other methods here it touches
        /// WPF elements, so it must run on the UI thread.
        /// </summary>
        public void resetHistory()
        {
            scrl_history.Visibility = Visibility.Hidden;
            stack_history.Children.Clear();
        }

        /// <summary>
        /// Has three modes. A null notification only switches the banner to infected, unless
        /// fromHistory is set. A replay from history adds a record but leaves the banner and detail
        /// fields as they are. A balloon appears only when shouldNotify is set and the window is
        /// not visible.
        /// </summary>
        public void threatFound(ThreatUINotification? notification, bool shouldNotify, bool fromHistory)
        {
            try
            {
                if ((this.Visibility != Visibility.Visible) && shouldNotify)
                {
                    OpenThreatNotification();
                }

                // DateTime.FromFileTime returns a local-kind time, so ToLocalTime below leaves it
                // unchanged. The null-notification path keeps this UTC value.
                DateTime dt = DateTime.UtcNow;
                if (notification != null)
                {
                    ThreatUINotification threat = (ThreatUINotification)notification;
                    // The timestamp is read as a Windows FILETIME: 100-nanosecond ticks counted
                    // from the year 1601.
                    dt = DateTime.FromFileTime((long)threat.TimeStamp);

                    // Set the status only if the notification doesn't come from history
                    if (!fromHistory)
                    {
                        txt_filelocation.Text = threat.DosPath;
                        txt_timestamp.Text = dt.ToLocalTime().ToString();
                        txt_trtsource.Text = threat.Description;
                        txt_notrts.Visibility = Visibility.Hidden;
                    }

                    // The flag only controls whether the history view is visible. Records are
                    // inserted whether or not it is enabled.
                    if (historyEnabled)
                    {
                        // Set threat history if enabled
                        scrl_history.Visibility = Visibility.Visible;
                    }

                    HistoryRecord record = new HistoryRecord();
                    record.txt_path_event.Text = threat.DosPath;
                    record.txt_timestamp_event.Text = dt.ToLocalTime().ToString();
                    record.txt_hash_event.Text = threat.Hash;
                    // Example: with 200 records, index 199 is removed, leaving 199, and the insert
                    // brings the count back to 200. The check uses ==, so it depends on the count
                    // never going past the cap.
                    if (stack_history.Children.Count == maxHistorySize)
                    {
                        stack_history.Children.RemoveAt(maxHistorySize - 1);
                    }
                    stack_history.Children.Insert(0, record);
                }

                // Set UI Information only if the notification doesn't come from history
                if (!fromHistory)
                {
                    canvas_detection_details.Visibility = Visibility.Visible;
                    status_border.Style = this.Resources["BannerBorderNOK"] as Style;
                    status_subtitle.Style = this.Resources["BannerTextBlockNOK"] as Style;
                    status_subtitle.Text = Application.Current.Resources["STATUS_INFECTED"] as String;
                    icon_nok.Visibility = Visibility.Visible;
                    icon_ok.Visibility = Visibility.Hidden;
                }

                // Also updated for history replays and null notifications, so it holds the time of
                // the most recent call.
                dtLastThreat = dt;
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Ignores null. Otherwise the balloon is shown whether or not the window is visible.
        /// </summary>
        public void deviceControlUIFound(DeviceControlUINotification? notification, bool shouldNotify)
        {
            if(notification == null)
            {
                return;
            }

            OpenDeviceControlNotification((DeviceControlUINotification)notification);
        }

        public void scanReportUIFound(ScanReportUINotification? notification)
        {
            if (notification == null)
            {
                return;
            }
            openScanReportNotification((ScanReportUINotification)notification);
        }

        /// <summary>
        /// A requestStatus of 0 means the scan was accepted and opens the progress bar; any other
        /// value shows the error balloon.
        /// </summary>
        public void scanRequestedUIFound(ScanRequestedUINotification? notification)
        {
            if (notification == null)
            {
                return;
            }
            // Both branches cast the same notification again; the null check above guarantees it
            // has a value.
            if (((ScanRequestedUINotification)notification).requestStatus == 0)
            {
                openScanProgressBar((ScanRequestedUINotification)notification);
            }
            else
            {
                openScanErrorNotification((ScanRequestedUINotification)notification);
            }
        }

        public void scanProgressUpdateUIFound(ScanProgressUpdateUINotification? notification)
        {
            if (notification == null)
            {
                return;
            }
            updateScanProgressBar((ScanProgressUpdateUINotification)notification);
        }

        /// <summary>
        /// Visibility is applied even when newIcon is null. The tooltip changes only together with
        /// a new icon and only when it is non-empty. For example, (null, "text", true) just shows
        /// the current icon.
        /// </summary>
        public void changeTrayIcon(System.Drawing.Icon newIcon, string tooltip, bool showIcon)
        {
            try
            {
                TaskbarIcon icon = Core.CurrentWindow.MyNotifyIcon;
                if (icon == null)
                {
                    return;
                }
                icon.Visibility = showIcon ? Visibility.Visible : Visibility.Hidden;
                if (newIcon != null)
                {
                    icon.Icon = newIcon;
                    if (tooltip != null && tooltip != "")
                    {
                        icon.ToolTipText = tooltip;
                    }
                }
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// The close button hides the window instead of closing it. A real close only happens
        /// through CloseWindow.
        /// </summary>
        private void CloseApplication(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowCommands.MinimizeWindow();
            }
            catch { }
        }

        /// <summary>
        /// Moves the window by the drag offset reported by the thumb.
        /// </summary>
        private void onDragDelta(object sender, DragDeltaEventArgs e)
        {
            try
            {
                Left += e.HorizontalChange;
                Top += e.VerticalChange;
            }
            catch { }
        }

        private void MinimizeApplication(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowCommands.MinimizeWindow();
            }
            catch { }
        }

        /// <summary>
        /// Toggles the settings popup on each click.
        /// </summary>
        private void OpenSettings(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (settingsPop.IsOpen)
                {
                    settingsPop.IsOpen = false;
                }
                else
                {
                    settingsPop.IsOpen = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Closing and reopening the popup makes WPF place it again next to the moved window.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            try
            {
                if (settingsPop.IsOpen)
                {
                    settingsPop.IsOpen = false;
                    settingsPop.IsOpen = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// A WPF popup is a separate top-level window, so it would stay on screen after the main
        /// window loses focus unless it is closed here.
        /// </summary>
        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settingsPop.IsOpen)
                {
                    settingsPop.IsOpen = false;
                }
            }
            catch { }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                if (settingsPop.IsOpen)
                {
                    settingsPop.IsOpen = false;
                }
            }
            catch { }
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowCommands.RestoreWindow();
            }
            catch { }
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowCommands.CloseWindow();
            }
            catch { }
        }

        /// <summary>
        /// Cancels the close unless bClosing was set first, so system close commands leave the
        /// window open.
        /// </summary>
        private void ClosingWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (!bClosing)
                {
                    e.Cancel = true;
                }
            }
            catch { }
        }

        public void InstallationCompleteRebootRequired()
        {
            InstallationNotification installationNotif = new InstallationNotification();
            // The balloon closes automatically after 10000 ms.
            this.MyNotifyIcon.ShowCustomBalloon(installationNotif, PopupAnimation.Slide, 10000);
        }

        /// <summary>
        /// Shows the infected text in a balloon. threatFound calls this only while the window is
        /// hidden.
        /// </summary>
        private void OpenThreatNotification()
        {
            try
            {
                FancyBalloon customBallon = new FancyBalloon();
                customBallon.BalloonText = Application.Current.Resources["STATUS_INFECTED"] as String;
                this.MyNotifyIcon.ShowCustomBalloon(customBallon, PopupAnimation.Slide, 10000);
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Both the event type and the interface type must be recognised; for any other value the
        /// method returns without a balloon.
        /// </summary>
        private void OpenDeviceControlNotification(DeviceControlUINotification notification)
        {
            try
            {
                FancyBalloon_DeviceControl customBallon = new FancyBalloon_DeviceControl();
                String eventTypeString = "";
                String instructions = "";
                String interfaceTypeString = "";

                switch (notification.eventType)
                {
                    case DeviceControlEventType.Blocked:
                        // A missing resource key makes ToString throw. The catch below swallows
                        // it, so no balloon appears.
                        eventTypeString = Application.Current.Resources["STATUS_DEVICE_CONTROL_BLOCKED_PAST"].ToString();
                        instructions = Application.Current.Resources["DESCRIPTION_DEVICE_CONTROL_BLOCKED_PAST"].ToString();
                        break;
                    case DeviceControlEventType.Connected:
                        eventTypeString = Application.Current.Resources["STATUS_DEVICE_CONTROL_CONNECTED_PAST"].ToString();
                        instructions = Application.Current.Resources["DESCRIPTION_DEVICE_CONNECTED_PAST"].ToString();
                        break;
                    case DeviceControlEventType.ConfiguredReadOnly:
                        eventTypeString = Application.Current.Resources["STATUS_DEVICE_CONTROL_WRITE_PROTECTED_PAST"].ToString();
                        instructions = Application.Current.Resources["DESCRIPTION_DEVICE_CONTROL_WRITE_PROTECTED_PRESENT"].ToString();
                        break;
                    case DeviceControlEventType.Disconnected:
                        eventTypeString = Application.Current.Resources["STATUS_DEVICE_CONTROL_DISCONNECTED_PAST"].ToString();
                        instructions = Application.Current.Resources["DESCRIPTION_DEVICE_CONTROL_DISCONNECTED_PAST"].ToString();
                        break;
                    default:
                        return;
                }

                // Bluetooth and BluetoothLE share one display name.
                switch (notification.interfaceType)
                {
                    case DeviceControlInterfaceType.Bluetooth:
                    case DeviceControlInterfaceType.BluetoothLE:
                        interfaceTypeString = Application.Current.Resources["DEVICE_CONTROL_BLUETOOTH_NAME"].ToString();
                        break;
                    case DeviceControlInterfaceType.USB:
                        interfaceTypeString = Application.Current.Resources["DEVICE_CONTROL_USB_NAME"].ToString();
                        break;
                    default:
                        return;
                }

                customBallon.setDeviceControlStatusTextProperty(String.Format(Application.Current.Resources["STATUS_DEVICE_CONTROL"].ToString(), eventTypeString));
                // The description format receives, in order, the interface name, the device name
                // and the instruction text.
                customBallon.setDeviceControlDescriptionTextProperty(String.Format(Application.Current.Resources["DESCRIPTION_DEVICE_CONTROL_EVENT"].ToString(), interfaceTypeString, notification.deviceName, instructions));

                this.MyNotifyIcon.ShowCustomBalloon(customBallon, PopupAnimation.Slide, 10000);
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Turns a report status into its display text. Unknown values fall back to the completed
        /// text.
        /// </summary>
        private String getScanReportStatusString(ScanReportStatus status)
        {
            String requestStatus;
            switch (status)
            {
                case ScanReportStatus.Completed:
                    requestStatus = Application.Current.Resources["SCAN_STATUS_COMPLETED"].ToString();
                    break;
                case ScanReportStatus.Aborted:
                    requestStatus = Application.Current.Resources["SCAN_STATUS_ABORTED"].ToString();
                    break;
                case ScanReportStatus.CompletedWithReputationFailure:
                    requestStatus = Application.Current.Resources["SCAN_STATUS_COMPLETED_WITH_REPUTATION_FAILURE"].ToString();
                    break;
                default:
                    requestStatus = Application.Current.Resources["SCAN_STATUS_COMPLETED"].ToString();
                    break;
            }
            return requestStatus;
        }

        private void openScanReportNotification(ScanReportUINotification notification)
        {
            // This code can re-enter both by the event reader and by the ui, we have to lock
            lock (progressBarLock)
            {
                // destroy any existing scan progress bar as they only make sense for a single request
                if (currentProgressBar != null && !currentProgressBar.IsClosed)
                {
                    currentProgressBar.closeProgressBar();
                }
            }

            // Converts the FILETIME values to local time and formats them as 24-hour clock text.
            String startTime = DateTime.FromFileTime((long)notification.startTime).ToString("HH:mm:ss");
            String endTime = DateTime.FromFileTime((long)notification.endTime).ToString("HH:mm:ss");
            String requestStatus = getScanReportStatusString(notification.scanReportStatus);

            FancyBalloon_OnDemandScanReport report = new FancyBalloon_OnDemandScanReport(notification.basePath,
                notification.fileScanned.ToString(), notification.maliciousFiles.ToString(),
                startTime, endTime, requestStatus,notification.logPath, notification.csvPath);

            // A null timeout keeps the report open until it is closed.
            this.fileScanNotifications.ShowCustomBalloon(report, PopupAnimation.Slide, null);
        }

        /// <summary>
        /// Shows the already-in-progress message for every non-zero status.
        /// </summary>
        private void openScanErrorNotification(ScanRequestedUINotification notification)
        {
            // there are multiple reasons the scan might have not been accepted
            // for simplicity just pick the first
            FancyBalloon_ScanError customBallon = new FancyBalloon_ScanError(Application.Current.Resources["SCAN_ERROR_ALREADY_IN_PROGRESS"].ToString());

            this.fileScanErrorsNotifications.ShowCustomBalloon(customBallon, PopupAnimation.Slide, 10000);
        }

        /// <summary>
        /// The single active progress bar. It is replaced when a new scan starts and closed when
        /// its report arrives.
        /// </summary>
        FancyBalloon_ProgressBar currentProgressBar = null;
        /// <summary>
        /// Guards currentProgressBar for every read and write.
        /// </summary>
        Object progressBarLock = new Object();
        /// <summary>
        /// Written by threatFound and reset to MinValue by clearThreat.
        /// </summary>
        public DateTime dtLastThreat = DateTime.MinValue;

        /// <summary>
        /// Uses the visibility of the detail canvas as the infected indicator: threatFound shows it
        /// unless replaying history, and clearThreat hides it.
        /// </summary>
        bool isShowingInfected
        {
            get
            {
                return canvas_detection_details.Visibility == Visibility.Visible;
            }
        }

        private void openScanProgressBar(ScanRequestedUINotification notification)
        {
            try
            {
                // This code can re-enter both by the event reader and by the ui, we have to lock
                lock (progressBarLock)
                {
                    // destroy any existing scan progress bar as they only make sense for a single request
                    if (currentProgressBar != null && !currentProgressBar.IsClosed)
                    {
                        currentProgressBar.closeProgressBar();
                    }
                    // A non-zero reputationEnabled value becomes true.
                    currentProgressBar = new FancyBalloon_ProgressBar(notification.basePath, notification.reputationEnabled != 0);
                    this.fileScanNotifications.ShowCustomBalloon(currentProgressBar, PopupAnimation.Slide, null);
                }
            }
            catch { }
        }

        private void updateScanProgressBar(ScanProgressUpdateUINotification notification)
        {
            try
            {
                lock (progressBarLock)
                {
                    // Drops progress updates when no scan bar is open, for example after a report
                    // has already closed it.
                    if (currentProgressBar == null || currentProgressBar.IsClosed)
                    {
                        return;
                    }

                    currentProgressBar.updateProgress(notification.alreadyScanned, notification.totalFiles);
                }
            }
            catch { }
        }

        /// <summary>
        /// After two failed attempts, the click just hides the overlay. Before that, it puts the
        /// overlay back into its registering state with the loading indicator.
        /// </summary>
        private void retry_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Core.bRetryTimes >= 2)
                {
                    hideLoading();
                    return;
                }
                txt_deviceregister.Text = "Registering your device...";
                retry_btn.Visibility = Visibility.Collapsed;
                loading.Visibility = Visibility.Visible;
            }
            catch { }
        }
    }

    /// <summary>
    /// Helpers that act on the window registered with Core rather than on a passed instance.
    /// </summary>
    public static class WindowCommands
    {

        /// <summary>
        /// Makes the window visible, then activates and focuses it so it comes to the front.
        /// </summary>
        public static void RestoreWindow()
        {
            try
            {
                if (Core.CurrentWindow.Visibility != Visibility.Visible)
                {
                    Core.CurrentWindow.Visibility = Visibility.Visible;
                }
                Core.CurrentWindow.Activate();
                Core.CurrentWindow.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Hides the window rather than changing its WindowState, so it can only be brought back
        /// through RestoreWindow.
        /// </summary>
        public static void MinimizeWindow()
        {
            try
            {
                if (Core.CurrentWindow.Visibility != Visibility.Hidden)
                {
                    Core.CurrentWindow.Visibility = Visibility.Hidden;
                }
            }
            catch { }
        }

        /// <summary>
        /// bClosing must be set before Close so that ClosingWindow does not cancel. Because
        /// shutdown is explicit, closing the window does not end the application.
        /// </summary>
        public static void CloseWindow()
        {
            try
            {
                Core.CurrentWindow.bClosing = true;
                Core.CurrentWindow.Close();
            }
            catch { }
        }
    }
}
