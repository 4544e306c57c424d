/*
 * Gives each SmartLock bootloader command a one-byte code, kept within 0 to 255.
 */
namespace OBRELIA.Easykey.Hybrid.CommandSets
{
    public enum SmartLockBootloaderCommand : byte
    {
        GetVersion          = 0x01,
        ProgramPage         = 0x02,
        SetLed              = 0x03,
        StartApp            = 0x04,
        GetSerialNumber     = 0x06,
    }
}
