/*
 * Fixed-layout structs for notifications about threats, scan reports, threat history, tray state,
 * reloads, history resets, scan requests and scan progress. Each struct is sequential with Pack =
 * 1 and Unicode strings. Fields therefore sit back to back with no padding, and string fields are
 * inline UTF-16 buffers of SizeConst characters. MessageId is the first field in every struct, at
 * byte offset 0. Three of the structs also carry a MESSAGE_ID constant taken from
 * NotificationIDs.Id.
 */
using System;
using System.Runtime.InteropServices;
using VelroLor.Utilities;

namespace VelroLor
{
    /// <summary>
    /// Backed by uint, so it takes 4 bytes inside ScanReportUINotification; the values are 0, 1 and
    /// 2 in declared order.
    /// </summary>
    public enum ScanReportStatus : uint
    {
        Aborted,
        Completed,
        CompletedWithReputationFailure,
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ThreatUINotification
    {
        public const UInt32 MESSAGE_ID = (UInt32)NotificationIDs.Id.NOTIFICATION_THREAT_ID;

        public UInt32 MessageId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DosPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string Description;

        /// <summary>
        /// 41 characters hold at most 40 characters plus the terminator; the struct totals
        /// 4+520+100+82+8 = 714 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Hash;

        public UInt64 TimeStamp;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ScanReportUINotification
    {
        public const UInt32 MESSAGE_ID = (UInt32)NotificationIDs.Id.NOTIFICATION_SCAN_REPORT_ID;

        public UInt32 MessageId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string basePath;

        public ScanReportStatus scanReportStatus;

        public UInt64 startTime;

        public UInt64 endTime;

        public UInt64 fileScanned;

        public UInt64 maliciousFiles;

        /// <summary>
        /// The log and CSV paths are inline 260-character buffers like basePath; the struct totals
        /// 4+520+4+4*8+520+520 = 1600 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string logPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string csvPath;

    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ThreatHistoryUINotification
    {
        public const UInt32 MESSAGE_ID = (UInt32)NotificationIDs.Id.NOTIFICATION_THREAT_FROM_HISTORY;

        public UInt32 MessageId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Path;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DosPath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string Description;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Hash;

        public UInt64 TimeStamp;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct TrayStateChangeUINotification
    {
        public UInt32 MessageId;

        /// <summary>
        /// TrayState has an int underlying type, so it takes 4 bytes and the struct is 12 bytes.
        /// </summary>
        public TrayState Code;

        public UInt32 showIcon;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ReloadUINotification
    {
        public UInt32 MessageId;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ResetHistoryNotification
    {
        public UInt32 MessageId;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ScanRequestedUINotification
    {
        public UInt32 MessageId;

        public UInt32 requestStatus;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string basePath;

        public UInt32 reputationEnabled;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct ScanProgressUpdateUINotification
    {
        public UInt32 MessageId;

        /// <summary>
        /// With Pack = 1 this field starts at offset 4, right after MessageId; the struct is 20
        /// bytes.
        /// </summary>
        public UInt64 alreadyScanned;

        public UInt64 totalFiles;
    }
}
