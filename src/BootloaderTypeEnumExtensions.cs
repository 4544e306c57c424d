/*
 * Groups bootloader types into families: the three SMARTLOCK values, the two MEK_HYBRID values,
 * and the AtMega family, which is exactly those five together. Any other value returns false from
 * all three checks.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public static class BootloaderTypeEnumExtensions
    {
        public static bool IsSmartLock(this BootloaderType type)
        {
            return type == BootloaderType.SMARTLOCK_V1 ||
                   type == BootloaderType.SMARTLOCK_V2 ||
                   type == BootloaderType.SMARTLOCK_V3;
        }

        public static bool IsMekHybrid(this BootloaderType type)
        {
            return type == BootloaderType.MEK_HYBRID ||
                   type == BootloaderType.MEK_HYBRID_V2;
        }

        public static bool IsAtMega(this BootloaderType type)
        {
            return type.IsSmartLock() ||
                   type.IsMekHybrid();
        }
    }
}
