using System;
using System.Reflection;
using log4net;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class AtMegaFirmware
    {
        private static readonly ILog Log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
        
        internal static readonly int PageSizeV1 = 128;
        internal static readonly int PageSizeAtMega1284 = 256;

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// The port speed is restored only after the app starts; if anything throws first, the port
        /// stays at 115200.
        /// </summary>
        public void Flash(HybridConnection conn, FirmwareBundle firmwareBundle)
        {
            Log.Info( "Flash()" );
            conn.ActivateAtMegaBootloader();

            //increase the serial port speed, if it is serial & usb
            var serialBaud = -1;
            // A null SerialPort means the link has no baud rate to change; serialBaud then stays
            // -1 and is never written back.
            if (conn.Stream.SerialPort != null)
            {
                serialBaud = conn.Stream.SerialPort.BaudRate;
                conn.Stream.SerialPort.BaudRate = 115200;
            }

            // The bootloader version decides page size, page count and image; only MEK_HYBRID
            // pages are sent double-buffered.
            BootloaderType type = conn.AtMegaBootloaderGetVersion();
            bool bootDoubleBuffered = type == BootloaderType.MEK_HYBRID;
            int pageSize;
            int highestPage;
            System.IO.Stream firmwareStream;
            if (type == BootloaderType.SMARTLOCK_V1)
            {
                //flashing first gen hardware
                pageSize = PageSizeV1;
                firmwareStream = firmwareBundle.FirmwareSmartLockV1 == null ? null : new System.IO.MemoryStream(firmwareBundle.FirmwareSmartLockV1);
                // Highest page index for Total, e.g. 256 pages of 128 bytes cover 32 KiB, and 512
                // pages of 256 bytes cover 128 KiB.
                highestPage = 255;
            }
            else
            {
                //flashing atmega1284
                pageSize = PageSizeAtMega1284;
                firmwareStream = firmwareBundle.FirmwareAtMega1284 == null ? null : new System.IO.MemoryStream(firmwareBundle.FirmwareAtMega1284);
                highestPage = 511;
            }
            if (firmwareStream == null)
                throw new ArgumentException("No matching firmware for hardware type found");
            
            //read and flash the firmware
            int pageNo = 0;
            var dataToFlash = new byte[pageSize];
            while (true)
            {
                int dataBytesMax;
                int dataBytesRead = 0;
                // Stream.Read may return fewer bytes than asked for, so reading repeats until a
                // full page or end of stream.
                for (dataBytesMax = 0; dataBytesMax < pageSize; dataBytesMax += dataBytesRead)
                {
                    dataBytesRead = firmwareStream.Read( dataToFlash, dataBytesMax, pageSize - dataBytesMax );
                    if (dataBytesRead == 0)
                    {
                        // End of stream on an empty buffer means no page is left, and the outer
                        // loop stops.
                        if (dataBytesMax <= 0)
                            break;

                        // A partial last page is padded with 0xff, e.g. 100 bytes read leave 156
                        // padded bytes on a 256-byte page.
                        for (int j = dataBytesMax; j < pageSize; j++)
                            dataToFlash[j] = 0xff;

                        dataBytesMax = pageSize;
                    }
                }
                if (dataBytesMax == 0)
                    break;

                //output show some info
                if (pageNo % 8 == 0)
                {
                    // Reported every 8th page, measured in pages against highestPage rather than
                    // in bytes.
                    Progress?.Invoke(this, new ProgressEventArgs()
                    {
                        Progress = pageNo,
                        Total = highestPage
                    });
                }

                //retry writing page here
                Exception rethrowException = null;
                const int maxRetries = 3;
                // Each page gets up to three tries; pageNo only advances on success, so a
                // retry rewrites the same page.
                for (int retries = 0; retries < maxRetries; retries++)
                {
                    try
                    {
                        //write page to device
                        conn.AtMegaBootloaderProgramPage( pageNo, dataToFlash, bootDoubleBuffered );
                        //move to next page after successful write
                        pageNo++;
                        rethrowException = null;
                    }
                    catch( EasykeyIOException e )
                    {
                        //device went bonkers, page not writen -> these seem to occur intermittently
                        //on first gen hardware, when the page is erased, but not programmed in those cases
                        Log.Warn( $"Error flashing page {pageNo}: {e.Message}" );
                        // A 200 ms pause before retrying gives the device time to recover.
                        conn.Sleep( 200 );

                        //will try to flash again, page was not written
                        rethrowException = e;
                        continue;
                    }
                    //page sucessfully written
                    break;
                }

                //all failed
                if( rethrowException != null )
                    throw rethrowException;
            }

            //all pages written, execute sketch
            Log.Info( $"Flashed {pageNo} pages successfully, starting app..." );
            conn.AtMegaBootloaderStartApp();

            //reset the serial port speed, if it is serial & usb
            if( conn.Stream.SerialPort != null )
                conn.Stream.SerialPort.BaudRate = serialBaud;
        }
    }
}
