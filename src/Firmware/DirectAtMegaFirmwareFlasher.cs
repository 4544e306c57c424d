/*
 * Flashes an AtMega image page by page. After the bootloader is activated, any serial port is
 * switched to 115200 baud, and the bootloader version then picks a strategy that gives the page
 * size, image, page count and echo handling. Each page gets up to three tries. On success, the app
 * is started and the old baud rate is restored.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class DirectAtMegaFirmwareFlasher : HybridFirmwareFlasher
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public HybridConnection Connection { get; set; }

        public override void Flash()
        {
            if (this.FirmwareBundle == null)
                throw new InvalidOperationException("Have to set firmware bundle first");

            Log.Info("Flash()");
            Connection.ActivateAtMegaBootloader();

            int baudRate = -1;
            if (Connection.Stream.SerialPort != null)
            {
                baudRate = Connection.Stream.SerialPort.BaudRate;
                Connection.Stream.SerialPort.BaudRate = 115200;
            }

            var version = Connection.AtMegaBootloaderGetVersion();
            var strategy = AtMegaFirmwareStrategy.FromBootloaderType(version, this.FirmwareBundle);

            var pageSize = strategy.PageSize;
            var firmwareMemory = new MemoryStream(strategy.Firmware);
            var pageCount = strategy.NumberOfPages;
            var hasHardwareEcho = strategy.HasHardwareEcho;
            var i = 0;

            var page = new byte[pageSize];

            while (true)
            {
                var filled = 0;
                // Read may return fewer bytes than asked, so this loops until the page is full.
                // With a 256-byte page and 100 bytes left, bytes 100 to 255 become 0xff and filled
                // ends at 256.
                while (filled < pageSize)
                {
                    var read = firmwareMemory.Read(page, filled, pageSize - filled);
                    if (read == 0)
                    {
                        if (filled > 0)
                        {
                            for (int j = filled; j < pageSize; j++)
                                page[j] = 0xff;
                            filled = pageSize;
                        }
                        else
                        {
                            break;
                        }
                    }
                    filled += read;
                }

                // Zero only when the image ended exactly on a page boundary, which ends the loop.
                if (filled == 0)
                {
                    break;
                }

                // Reports at pages 0, 8, 16 and so on. Total is the last page index, pageCount
                // minus 1.
                if (i % 8 == 0)
                {
                    HandleProgress(this, new ProgressEventArgs { Progress = i, Total = pageCount - 1 });
                }

                Exception lastException = null;
                for (var tries = 0; tries < 3; tries++)
                {
                    try
                    {
                        Connection.AtMegaBootloaderProgramPage(i, page, hasHardwareEcho);
                        // The page index advances only after a successful write, so a retry
                        // resends the same page number.
                        i++;
                        lastException = null;
                        break;
                    }
                    catch (EasykeyIOException e)
                    {
                        Log.Warn($"Error flashing page {i}: {e.Message}");
                        Connection.Sleep(200);
                        lastException = e;
                    }
                }
                // Still set only when all three tries failed, in which case the last IO error ends
                // flashing.
                if (lastException != null)
                    throw lastException;
            }

            Log.Info($"Flashed {i} pages successfully, starting app...");
            Connection.AtMegaBootloaderStartApp();

            if (Connection.Stream.SerialPort != null)
            {
                Connection.Stream.SerialPort.BaudRate = baudRate;
            }
        }
    }
}
