/*
 * Keeps one shared main window and lets other code subscribe to a callback that runs when a window
 * is first set. SetWnd stores the window and raises AfterInitialization only when it goes from
 * none to a window, running the handlers synchronously on the caller's thread.
 */
using System;
using VelroLor.Properties;
using System.IO;
using System.IO.Pipes;
using System.Windows;

using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;
using Path = System.IO.Path;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace VelroLor
{
	public static class Core
	{
        internal static MainWindow m_Wnd = null;
        public delegate void InitializationDoneCallback();

        public static byte bRetryTimes = 0;

        public static void SetWnd(MainWindow wnd)
        {
            // True only for a null-to-window change: SetWnd(a) raises, then SetWnd(b) doesn't,
            // while SetWnd(null) followed by SetWnd(c) raises again.
            bool bInitialized = (m_Wnd == null) && (wnd != null);
            m_Wnd = wnd;
            if (bInitialized)
                RaiseAfterInitialization();
        }

        public static MainWindow CurrentWindow
        {
            get {return m_Wnd;}
        }

        private static object AfterInitialization_Lock = new Object();
        public static event InitializationDoneCallback AfterInitialization
        {
            add
            {
                lock (AfterInitialization_Lock)
                {
                    AfterInitialization_Handlers += value;
                }
            }
            remove
            {
                lock (AfterInitialization_Lock)
                {
                    AfterInitialization_Handlers -= value;
                }
            }
        }

        private static void RaiseAfterInitialization()
        {
            // Copying to a local keeps a concurrent remove from nulling the delegate between the
            // check and the call.
            InitializationDoneCallback handlers = AfterInitialization_Handlers;
            if (handlers != null)
                handlers();
        }

        private static InitializationDoneCallback AfterInitialization_Handlers;
	}
}
