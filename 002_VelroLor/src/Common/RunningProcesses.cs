using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace Common
{
    /// <summary>
    /// Counts of what runs on this machine, as of the last UpdateRunningProcessesObject.
    /// </summary>
    public static class RunningProcesses
    {
        public static int ProcCount { get; private set; }

        /// <summary>
        /// Processes that show a main window.
        /// </summary>
        public static int AppCount { get; private set; }

        /// <summary>
        /// Services that are running.
        /// </summary>
        public static int SrvsCount { get; private set; }

        public static void UpdateRunningProcessesObject(bool currentSessionOnly)
        {
            int session = Process.GetCurrentProcess().SessionId;
            Process[] processes = Process.GetProcesses();
            try
            {
                var counted = processes.Where(p => !currentSessionOnly || p.SessionId == session).ToList();
                ProcCount = counted.Count;
                AppCount = counted.Count(HasMainWindow);
            }
            finally
            {
                foreach (var process in processes)
                    process.Dispose();
            }

            ServiceController[] services = ServiceController.GetServices();
            SrvsCount = services.Count(s => s.Status == ServiceControllerStatus.Running);
            foreach (var service in services)
                service.Dispose();
        }

        static bool HasMainWindow(Process process)
        {
            try
            {
                return process.MainWindowHandle != IntPtr.Zero;
            }
            catch (InvalidOperationException)
            {
                // The process has ended since it was listed.
                return false;
            }
        }
    }
}
