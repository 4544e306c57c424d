/*
 * Chooses the flash page size, page count, firmware image and echo flag that an AtMega firmware
 * upload uses for one bootloader type. FromBootloaderType is the only way to build a strategy, and
 * it throws rather than return one without an image.
 */
using System;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    /// <summary>
    /// Page size, page count, image and echo behaviour for an AtMega bootloader type.
    /// </summary>
    public class AtMegaFirmwareStrategy
    {
        public int PageSize { get; private set; }
        public byte[] Firmware { get; private set; }
        public int NumberOfPages { get; private set; }
        public bool HasHardwareEcho { get; private set; }

        public static AtMegaFirmwareStrategy FromBootloaderType(BootloaderType type, FirmwareBundle bundle)
        {
            // Only SMARTLOCK_V1 gets the V1 page size, the V1 image and 256 pages. Every other
            // type, MEK_HYBRID included, gets the AtMega1284 values and 512 pages, and only
            // MEK_HYBRID sets HasHardwareEcho.
            var firstSmartLock = type == BootloaderType.SMARTLOCK_V1;
            var strategy = new AtMegaFirmwareStrategy
            {
                PageSize = firstSmartLock ? AtMegaFirmware.PageSizeV1 : AtMegaFirmware.PageSizeAtMega1284,
                Firmware = firstSmartLock ? bundle.FirmwareSmartLockV1 : bundle.FirmwareAtMega1284,
                NumberOfPages = firstSmartLock ? 256 : 512,
                HasHardwareEcho = type == BootloaderType.MEK_HYBRID
            };
            if (strategy.Firmware == null)
                throw new ArgumentException("No matching firmware for hardware type found");
            return strategy;
        }
    }
}
