using Common;
using Common.AsyncPipes;
using VelroLor.Utilities;
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using H.NotifyIcon;
using Utilities;

namespace VelroLor
{
    public partial class App : Application
    {
        public delegate void NewMessageDelegate(byte[] NewMessage);

        /// <summary>
        /// Add and remove go through a lock because combining delegates is a read, combine and
        /// write. Two threads subscribing at once could otherwise lose a handler.
        /// </summary>
        public delegate void AgentStateChangedDelegate(TrayState oldState, TrayState newState);
        private AgentStateChangedDelegate AgentStateChanged_Handlers;
        private object AgentStateChanged_Lock = new object();
        public event AgentStateChangedDelegate AgentStateChanged
        {
            add
            {
                lock (AgentStateChanged_Lock)
                {
                    AgentStateChanged_Handlers += value;
                }
            }
            remove
            {
                lock (AgentStateChanged_Lock)
                {
                    AgentStateChanged_Handlers -= value;
                }
            }
        }

        /// <summary>
        /// Invoked when the UI changes its state
        /// </summary>
        /// <param name="oldState">OldState</param>
        /// <param name="newState">New State</param>
        protected virtual void RaiseStateChanged(TrayState oldState, TrayState newState)
        {
            // Handlers run on whichever thread sets currentState. For pipe notifications that is
            // the thread raising MessageReceived, not the UI dispatcher.
            AgentStateChangedDelegate handlers = AgentStateChanged_Handlers;
            if (handlers != null)
            {
                handlers(oldState, newState);
            }
        }

        //This object is this process's end of the pipe from the agent
        private static NamedPipeStreamClient communicatorPipeClient;
        /// <summary>
        /// The Global\ prefix puts the event in the kernel namespace shared by all sessions, so an
        /// event created by the service in another session can be opened here.
        /// </summary>
        private const string QUIT_EVENT_NAME = "Global\\VelroLorClose";
        private Mutex mutex;
        private EventWaitHandle quitEvent;
        public static System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;

        TrayState _currentState = TrayState.Initial;

        /// <summary>
        /// Holds the current state of the program (guarded expression)
        /// </summary>
        public TrayState currentState
        {
            get
            {
                return _currentState;
            }
            set
            {
                // Raises AgentStateChanged on every assignment, even when the new value equals the
                // old one.
                TrayState old = _currentState;
                _currentState = value;
                RaiseStateChanged(old, value);
            }
        }

        /// <summary>
        /// Does this machine keep threat+mitigation history
        /// </summary>
        public bool threatHistoryEnable
        {
            get
            {
                // Read again on every access. A missing key or value, or a value that is not a
                // DWORD, makes this throw, and the getter then returns false.
                try
                {
                    using (var reg = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SentinelAgent\Config"))
                    {
                        return (int)reg.GetValue("EnableThreatHistory") != 0;                        
                    }
                }
                catch 
                {
                    return false;
                }
            }
        }
        
        public static string version
        {
            get
            {
                return ver.ToString();
            }
        }

        /// <summary>
        /// Static field initializers run before this body, so the Language value assigned here is
        /// not overwritten by its declaration below.
        /// </summary>
        static App()
        {
            // Initialize crash handlers - record crash to TimeLine file
            CrashHandler.Initialize("AgentUI");

            //Get language information (if any)
            try
            {
                using (var reg = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SentinelAgent\Config"))
                {
                    // A missing value gives "system". A missing key or a non-string value throws,
                    // and the catch blocks below also fall back to "system".
                    Language = (string)reg.GetValue("UILanguage", DEFAULT_LANGUAGE);
                }
            }
            catch (InvalidCastException) { Language = DEFAULT_LANGUAGE; }
            catch { Language = DEFAULT_LANGUAGE; }

            // The check is case-insensitive, so "System" also falls through to the thread's UI
            // culture name, for example "de-DE".
            if (Language.ToLower() == DEFAULT_LANGUAGE)
            {
                Language = Thread.CurrentThread.CurrentUICulture.Name;
            }
        }

        const string DEFAULT_LANGUAGE = "system";
        static string Language = DEFAULT_LANGUAGE;

        /// <summary>
        /// Only exactly "en-US" skips loading. Any other name maps to a file such as
        /// ..\Localization\StringResources.de-DE.xaml. Only IOException is caught, so other load
        /// failures propagate out of Application_Startup.
        /// </summary>
        private void SetLanguageDictionary()
        {
            // default is already in english
            if (Language == "en-US")
                return;

            // load the required string resource
            ResourceDictionary dict = new ResourceDictionary();
            try
            {
                dict.Source = new Uri("..\\Localization\\StringResources." + Language + ".xaml", UriKind.Relative);

                // the next line may fail, because dict.Source refers to a file that's not eligible
                Application.Current.Resources.MergedDictionaries.Add(dict);
            }
            catch (IOException e)
            {
                System.Diagnostics.Debug.WriteLine(".Xaml processing error: " + e.Message);
            }
        }

        #region Application_Startup
        /// <summary>
        /// Could have low level exceptions thrown
        /// Tested
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Startup runs before the StartupUri window is created, so the merged dictionary is in
            // place when MainWindow resolves its strings.
            SetLanguageDictionary();

            //Handle exit
            Current.Exit += delegate { isExiting = true; };

            //Create unique mutex
            try
            {
                // Created without initial ownership. Ownership is taken by the WaitOne at the end
                // of startup, which blocks while another instance holds it.
                mutex = new Mutex(false, "GarvoToAgentUI");
            }
            catch (UnauthorizedAccessException)
            {
                //Mutex for this program exists (Produced only by a GLOBAL mutex that was created by an administrator - not by the 
                //normal user running this program)
                if (System.Windows.Forms.Application.MessageLoop)
                {
                    System.Windows.Forms.Application.Exit();
                }
                else
                {
                    Environment.Exit(1);
                }
                // Skips the pipe, the listener thread and the crash handler, since this instance
                // is closing.
                return;
            }

            //Create pipe from agent to UI
            communicatorPipeClient = new NamedPipeStreamClient("com_ui_notifications", PipeDirection.In);

            communicatorPipeClient.OnDisconnect += delegate
            {
                //Disconnect event of communicator might be raised if the communicator stops for some reason
                currentState = States.RemoveFlag(currentState, TrayState.OnlineFlag);
                currentState = States.AddFlag(currentState, TrayState.OfflineFlag);
            };

            //Handle notifications from pipe
            communicatorPipeClient.MessageReceived += pipeClient_MessageReceived;

            //Start communication thread
            Core.AfterInitialization += delegate { 
                // Reading starts only after Core.AfterInitialization, because every message
                // handler dereferences Core.CurrentWindow.
                communicatorPipeClient.Start(); 
            };

            // The event can only be opened after the agent has created it. Until then this retries
            // every 3 seconds, and stops if the app is already exiting.
            var quitEventListenerThread = new Thread(delegate()
            {
                while (quitEvent == null)
                {
                    try
                    {
                        // Synchronize is the only right needed to wait on the handle.
                        quitEvent = EventWaitHandle.OpenExisting(QUIT_EVENT_NAME, EventWaitHandleRights.Synchronize);
                    }
                    catch
                    {
                        if (Current != null && ((App)Current).isExiting)
                        {
                            return;
                        }
                        else
                        {
                            Thread.Sleep(3000);        
                        }
                    }
                }

                // Infinite timeout and executeOnlyOnce, so the callback fires once when the event
                // is signalled. The thread then ends without blocking on the wait.
                ThreadPool.RegisterWaitForSingleObject(quitEvent, delegate(object state, bool timedOut)
                {
                    // With an infinite timeout timedOut is always false here.
                    if (!timedOut)
                    {
                        // We can't dispatch this dirrectly, since the Current instance might be disposed by 
                        // this time, and start a thread on is dead object. This is why we use handles
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            Application.Current.Shutdown();
                        }));
                    }
                }, null, -1, true);
            });

            quitEventListenerThread.Start();

            //Write unhandled exceptions to Time Line
            AppDomain.CurrentDomain.UnhandledException += delegate(object sndr, UnhandledExceptionEventArgs args)
            {
                try
                {
                    CrashHandler.ReportUnhandledException(sndr, args);
                }
                catch { }

                // Try Dispose the icon, even if something checked milliseconds ago that NIcon is not null we can't rely on the code to get here, we just do our best efforts :D
                try
                {
                    TaskbarIcon NIcon = Core.CurrentWindow.MyNotifyIcon;
                    if (NIcon != null)
                    {
                        NIcon.Visibility = Visibility.Hidden;
                        NIcon.Dispose();
                        NIcon = null;
                    }  
                }catch(Exception) {}

                // Exits with code 0 after a crash too, so the exit code does not distinguish a
                // crash from a normal close.
                Environment.Exit(0);
            };
            
            //Start UI
            bool acquired;
            try
            {
                acquired = mutex.WaitOne(30000, false); //30 seconds timeout
            }
            catch (AbandonedMutexException)
            {
                // The old UI ended without releasing the mutex, and ownership passed to this one.
                acquired = true;
            }
            if (!acquired)
            {
                //Exit process old UI has neither been closed or crushed in the past 30 seconds
                if (System.Windows.Forms.Application.MessageLoop)
                {
                    System.Windows.Forms.Application.Exit();
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }
        #endregion

        private bool isExiting;
        #region Application_Exit
        /// <summary>
        /// The window is closed before the mutex is released. ReleaseMutex must run on the owning
        /// thread; this and the WaitOne in Application_Startup both run on the UI thread.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            //Ensure window termination
            WindowCommands.CloseWindow();

            //Ensure mutex release
            mutex.ReleaseMutex();
        }
        #endregion

        #region Pipe Client notification receiver
        /// <summary>
        /// Handles notifications from the communicator.
        /// Consists of Nullables (Easier to read) and sanity checks.
        /// Tested, partial sanity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void pipeClient_MessageReceived(object sender, MessageEventArgs args)
        {
            try
            {
                // Parses only the common header to read MessageId, then parses the whole buffer
                // again as the concrete type. Unknown IDs are ignored. Dispatcher.Invoke is
                // synchronous, so this does not return until the window has handled the
                // notification.
                switch (ByteOperations.fromBytes<NotificationBase>(args.Message).MessageId)
                {
                    case (uint)NotificationIDs.Id.NOTIFICATION_THREAT_ID:   //On Incident
                        ThreatUINotification incident_notification = ByteOperations.fromBytes<ThreatUINotification>(args.Message);
                        DispatchThreatEvent(incident_notification, notify: true, fromHistory: false);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_NEW_STATE_ID: // On Traystate Change
                        TrayStateChangeUINotification state_change_notification = ByteOperations.fromBytes<TrayStateChangeUINotification>(args.Message);
                        DispatchChangeTrayStateEvent(state_change_notification);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_RELOAD_UI_ID: // On UI Reload Notification
                        ReloadUINotification reload_notification = ByteOperations.fromBytes<ReloadUINotification>(args.Message);
                        DispatchReloadNotification(reload_notification);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_DC_ID:       // On Device Control Notification
                        var uiDCnotification = ByteOperations.fromBytes<DeviceControlUINotification>(args.Message);
                        // The second argument is always true for notifications arriving from the
                        // pipe.
                        Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<DeviceControlUINotification?, bool>(Core.CurrentWindow.deviceControlUIFound), uiDCnotification, true);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_RESET_HISTORY_ID:    // When we starting to save Threat History
                        Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(Core.CurrentWindow.resetHistory));
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_THREAT_FROM_HISTORY: //On history (regular) incidents
                        ThreatUINotification history_notification = ByteOperations.fromBytes<ThreatUINotification>(args.Message);
                        // History entries are shown without a user popup.
                        DispatchThreatEvent(history_notification, notify: false, fromHistory: true);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_SCAN_REPORT_ID:
                        var reportNotification = ByteOperations.fromBytes<ScanReportUINotification>(args.Message);
                        Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<ScanReportUINotification?>(Core.CurrentWindow.scanReportUIFound), reportNotification);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_SCAN_REQUESTED_ID:
                        var requestNotification = ByteOperations.fromBytes<ScanRequestedUINotification>(args.Message);
                        Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<ScanRequestedUINotification?>(Core.CurrentWindow.scanRequestedUIFound), requestNotification);
                        break;
                    case (uint)NotificationIDs.Id.NOTIFICATION_SCAN_PROGRESS_UPDATE_ID:
                        var scanProgressUpdateNotification = ByteOperations.fromBytes<ScanProgressUpdateUINotification>(args.Message);
                        Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<ScanProgressUpdateUINotification?>(Core.CurrentWindow.scanProgressUpdateUIFound), scanProgressUpdateNotification);
                        break;
                    default:
                        break;
                }
            }
            catch 
            {
                //Don't die on failure
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        /// <summary>
        /// Creates and invokes the Threat notification events
        /// </summary>
        /// <param name="notification">Notification from pipe</param>
        /// <param name="notify">true-->show a notification to the user</param>
        /// <param name="fromHistory">true-->notification is from history</param>
        private static void DispatchThreatEvent(ThreatUINotification notification, bool notify, bool fromHistory)
        {
            try
            {
                // Failures are swallowed here, so a bad threat notification never reaches the
                // outer debugger break.
                Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<ThreatUINotification?, bool, bool>(Core.CurrentWindow.threatFound), notification, notify, fromHistory);
            }
            catch { }
        }


        /// <summary>
        /// Creates and invokes the State change notification events:
        /// 1. Find state icon
        /// 2. Invoke state-state change
        /// 3. Update App Core state
        /// Tested
        /// </summary>
        /// <param name="notification">Notification from pipe</param>
        private static void DispatchChangeTrayStateEvent(TrayStateChangeUINotification notification)
        {
            // The icon is changed before currentState is assigned. If the lookup or dispatch
            // throws, the state stays unchanged. AgentStateChanged is raised on this calling
            // thread.
            try
            {
                //Get icon
                Icon icon = States.GetIconForState(notification.Code);
                //Get display string
                string userString = States.GetUserStringForState(notification.Code);
                //Invoke icon change on API thread
                Core.CurrentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new Action<Icon, string, bool>(Core.CurrentWindow.changeTrayIcon), icon, userString, notification.showIcon != 0);

                //Change state
                ((App)Current).currentState = notification.Code;
            }
            catch { }
        }

        /// <summary>
        /// Returns the path of the VelroLor.exe
        /// </summary>
        /// <returns></returns>
        private static string GetAgentUIPath()
        {
            // Quotes and spaces are trimmed from both ends, e.g. "\"C:\\Agent\\VelroLor.exe\" "
            // becomes C:\Agent\VelroLor.exe. A missing key or value throws, which the caller's
            // catch absorbs.
            using (var reg = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                //Just "Sentinel Agent" registry (can be comaa delimited if executable has parameters, should find something like better way)
                return ((string)reg.GetValue("Sentinel Agent")).Trim(new char[] { '"', ' ' });
            }
        }

        /// <summary>
        /// Tell the UI to restart
        /// </summary>
        private static void DispatchReloadNotification(ReloadUINotification notification)
        {
            string pathOfUI = GetAgentUIPath();
            if (pathOfUI != null && File.Exists(pathOfUI))
            {           
                // Restarts only when the Run entry names a different executable. If it names this
                // one, the notification has no effect. The new process waits on the
                // single-instance mutex until this one releases it in Application_Exit.
                if (!Common.Utils.FileOperations.PathsEquals(pathOfUI, Assembly.GetExecutingAssembly().Location))
                {
                    System.Diagnostics.Process.Start(pathOfUI);
                    new Thread(() => 
                    {
                        // Prevents deadlock when calling app shut down before window loads
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                Application.Current.Shutdown();
                            }));
                    }).Start();
                }
            }
        }

        #endregion
    }
}
