namespace VelroLor
{
    /// <summary>
    /// The explicit values are meant to match numbers carried in device-control messages, so do not
    /// renumber them.
    /// </summary>
    public enum DeviceControlInterfaceType
    {
        Unknown = 0x0,
        Bluetooth = 0x1,
        BluetoothLE = 0x2,
        USB = 0x3,
    }

    /// <summary>
    /// Explicit numeric codes, as for the interface type; keep the values fixed when adding
    /// members.
    /// </summary>
    public enum DeviceControlEventType
    {
        Blocked = 0x0,
        Connected = 0x1,
        Disconnected = 0x2,
        ConfiguredReadOnly = 0x3,
    }
}
