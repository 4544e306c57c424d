/*
 * Writes a firmware image to a SmartLock through its bootloader, one page at a time. It activates
 * the bootloader, then uses the reported bootloader type to choose the page size and the image. It
 * cuts the image into pages and pads the last one with 0xFF. Each page gets up to three
 * programming attempts, progress is reported every eighth page, and the application starts only
 * after all pages are written.
 */
using System;
using System.Reflection;

using log4net;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class SmartLockFirmware
    {
        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static readonly int PageSizeV1 = 128;
        internal static readonly int PageSizeV2 = 256;

        public event EventHandler<ProgressEventArgs> Progress;

        public void Flash(HybridConnection conn, FirmwareBundle firmwareBundle)
        {
            Log.Info("Flash()");
            conn.ActivateAtMegaBootloader();

            // Only major version 1 selects the 128-byte layout. Any other value selects the
            // 256-byte page and the AtMega1284 image.
            bool smartLockV1 = conn.AtMegaBootloaderGetVersion() == BootloaderType.SMARTLOCK_V1;
            int pageSize = smartLockV1 ? PageSizeV1 : PageSizeV2;
            byte[] currentImage = smartLockV1 ? firmwareBundle.FirmwareSmartLockV1 : firmwareBundle.FirmwareAtMega1284;

            // A missing image for the detected variant stops the flash here, before any page is
            // written.
            if (currentImage == null)
            {
                throw new System.ArgumentException("No matching firmware for SmartLock version given");
            }
            var currentFirmware = new System.IO.MemoryStream(currentImage);

            // The page number is a single byte that counts upward from 0.
            byte pageIndex = 0;
            // Fixed progress total; it does not depend on the image size.
            byte totalPages = 255;
            Byte[] buffer = new byte[pageSize];

            while(true)
            {
                // read one page from stream
                int bufferLength = 0;
                while (bufferLength < pageSize)
                {
                    int bytesRead = currentFirmware.Read(buffer, bufferLength, pageSize - bufferLength);

                    // At end of stream an empty page ends reading, while a partly filled page is
                    // padded with 0xFF. For example, a 300-byte image with 256-byte pages gives a
                    // full page 0, and page 1 holds 44 bytes followed by 212 bytes of 0xFF.
                    if (bytesRead == 0)
                    {
                        if (bufferLength <= 0)
                        {
                            break;
                        }

                        for (int j = bufferLength; j < pageSize; j++)
                        {
                            buffer[j] = 0xFF;
                        }
                        // With bytesRead equal to 0, the next line leaves the length at pageSize,
                        // which ends the loop.
                        bufferLength = pageSize;
                    }

                    bufferLength += bytesRead;
                }

                if (bufferLength == 0)
                {
                    break;
                }

                // Progress is raised for pages 0, 8, 16 and so on.
                if (pageIndex % 8 == 0)
                {
                    Progress?.Invoke(this, new ProgressEventArgs() { Progress = pageIndex, Total = totalPages });
                }

                // flash current page
                Exception retryException = null;
                // The page number advances only on success, so each retry rewrites the same page
                // after a 200 ms pause.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        conn.AtMegaBootloaderProgramPage(pageIndex, buffer, false);
                        pageIndex++;
                        retryException = null;
                        break;
                    }
                    catch (EasykeyIOException e)
                    {
                        Log.WarnFormat("Error flashing page {0}: {1}", pageIndex, e.Message);
                        conn.Sleep(200);
                        retryException = e;
                    }
                }

                // on giving up re-throw the exception
                if (retryException != null)
                {
                    throw retryException;
                }
            }

            Log.InfoFormat("Flashed {0} pages successfully, starting app...", pageIndex);
            conn.AtMegaBootloaderStartApp();
        }
    }
}
