/*
 * Adds the FlashTypeF switch, which makes the hybrid flasher choose FirmwareF over FirmwareDNew.
 */
namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public abstract class GalnetorHybridFlasher : HybridFirmwareFlasher
    {
        public bool FlashTypeF { get; set; }
    }
}
