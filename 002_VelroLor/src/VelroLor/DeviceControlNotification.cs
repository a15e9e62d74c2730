/*
 * Enums and a packed Unicode struct that describe a device-control event: what happened, over
 * which interface, and the device name.
 */
using System;
using System.Runtime.InteropServices;

namespace VelroLor
{
    public enum DeviceControlInterfaceType
    {
        Unknown = 0x0,
        Bluetooth = 0x1,
        BluetoothLE = 0x2,
        USB = 0x3,
    }

    public enum DeviceControlEventType
    {
        Blocked = 0x0,
        Connected = 0x1,
        Disconnected = 0x2,
        ConfiguredReadOnly = 0x3,
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public struct DeviceControlUINotification
    {
        public UInt32 MessageId;

        public DeviceControlEventType eventType;

        public DeviceControlInterfaceType interfaceType;

        /// <summary>
        /// An inline 260-character buffer (520 bytes), so names longer than 259 characters are cut
        /// off; the struct totals 4+4+4+520 = 532 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string deviceName;
    }
}
