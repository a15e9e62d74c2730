using System;
using System.Runtime.InteropServices;

namespace VelroLor.Utilities
{
    /// <summary>
    /// The header that every notification from the agent starts with.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct NotificationBase
    {
        public UInt32 MessageId;
    }

    public static class NotificationIDs
    {
        /// <summary>
        /// The MessageId of each notification; the MESSAGE_ID constants of the notification structs
        /// take their values from here.
        /// </summary>
        public enum Id : uint
        {
            NOTIFICATION_THREAT_ID = 1,
            NOTIFICATION_NEW_STATE_ID = 2,
            NOTIFICATION_RELOAD_UI_ID = 3,
            NOTIFICATION_DC_ID = 4,
            NOTIFICATION_THREAT_FROM_HISTORY = 5,
            NOTIFICATION_RESET_HISTORY_ID = 6,
            NOTIFICATION_SCAN_REPORT_ID = 7,
            NOTIFICATION_SCAN_REQUESTED_ID = 8,
            NOTIFICATION_SCAN_PROGRESS_UPDATE_ID = 9,
        }
    }
}
