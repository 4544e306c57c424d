/*
 * Activates the hybrid bootloader and uploads the line-based image that matches it. A NEW
 * bootloader takes FirmwareF when FlashTypeF is set and FirmwareDNew otherwise, an OLD one takes
 * FirmwareDOld, and any other type stops with ModuleErrorException. On a serial port, the upload
 * runs at 9600 baud with one stop bit.
 */
using System.Reflection;

using log4net;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class DirectHybridFirmwareFlasher : GalnetorHybridFlasher
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public HybridConnection Connection { get; set; }

        public override void Flash()
        {
            if (this.FirmwareBundle == null)
                throw new System.InvalidOperationException("Have to set firmware bundle first");

            Log.Info("Activate bootloader");
            var type = this.Connection.ActivateHybridBootloader();

            System.Collections.Generic.List<string> firmware;

            switch (type)
            {
                case BootloaderType.NEW:
                    firmware = this.FlashTypeF ? FirmwareBundle.FirmwareF : FirmwareBundle.FirmwareDNew;
                    break;
                case BootloaderType.OLD:
                    firmware = FirmwareBundle.FirmwareDOld;
                    break;
                default:
                    throw new ModuleErrorException("Could not activate supported bootloader", null);
            }

            // Only a cable connection exposes SerialPort. Without one, the rate cannot be set
            // here, so only a warning is logged.
            var hasRealSerialPort = Connection.Stream.SerialPort != null;
            int baudRate = -1;
            double stopBits = -1;

            if (hasRealSerialPort)
            {
                baudRate = Connection.Stream.SerialPort.BaudRate;
                stopBits = Connection.Stream.SerialPort.StopBits;
                Connection.Stream.SerialPort.StopBits = 1;
                Connection.Stream.SerialPort.BaudRate = 9600;
            }
            else
            {
                Log.Warn("Experimental flash over non-cable connection. Make sure the baud rate is 9600.");
            }

            try
            {
                Log.Info("Upload firmware");
                Connection.UploadFirmware(firmware, HandleProgress);
            }
            finally
            {
                // This runs even if the upload throws, so the port always returns to its earlier
                // baud rate and stop bits.
                if (hasRealSerialPort)
                {
                    Connection.Stream.SerialPort.BaudRate = baudRate;
                    Connection.Stream.SerialPort.StopBits = stopBits;
                }
            }
        }
    }
}
