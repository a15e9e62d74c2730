/*
 * Low values name a tray state and bits 0x100 to 0x800 add flags; Initial is 0x601.
 */
namespace VelroLor
{
    public enum TrayState
    {
        OnlineFlag = 0x100,
        OfflineFlag = 0x200,
        HealthyFlag = 0x400,
        InfectedFlag = 0x800,

        Unknown = 0,
        Running = 1,
        AttentionRequired = 2,
        Quarantined = 3,
        Initial = OfflineFlag | HealthyFlag | Running
    }
}
