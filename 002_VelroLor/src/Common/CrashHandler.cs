using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Records crashes, with their time and the component that crashed, in a timeline file in the
    /// temporary folder.
    /// </summary>
    public static class CrashHandler
    {
        static string _component = "";

        public static void Initialize(string component)
        {
            _component = component;
        }

        public static void ReportUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), _component + ".TimeLine.log"),
                $"{DateTime.Now:o} {_component} crashed: {args.ExceptionObject}{Environment.NewLine}");
        }
    }
}
