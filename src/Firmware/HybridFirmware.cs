using log4net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    /// <summary>
    /// Firmware related methods for Hybrid modules.
    /// </summary>
    public class HybridFirmware
    {
        /// <summary>
        /// Global logger.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // use firmware F instead of firmware D when the new bootloader is active
        public bool flashTypeF = false;

        /// <summary>
        /// Event raised as a progress indicator while firmware flashing is running.
        /// </summary>
        public event EventHandler progress;
        private FirmwareBundle firmwareBundle;
        private int tryagain = 3;

        /// <summary>
        /// Registers firmware files to flash into the module.
        /// </summary>
        /// <param name="firmwareBundle">Firmware files to <see cref="HybridFirmware">flash</see> to the module..</param>
        public void RegisterFirmwareFiles(FirmwareBundle firmwareBundle)
        {
            this.firmwareBundle = firmwareBundle;
        }

        /// <summary>
        /// Flash in the registered firmware files into the module (bring your own connection).
        /// </summary>
        /// <param name="conn">Already opened serial connection to the module with its native baudrate.</param>
        /// <param name="fortschritt">Returns count of already flashed lines for use as a progress indicator.</param>
        /// <param name="total">Returns total count of lines in the firmware.</param>
        /// <exception cref="ArgumentNullException">When parameters are null or not initialized.</exception>
        /// <exception cref="ModuleErrorException">On connection error, module not ready or other known issues.</exception>
        public void Flash(HybridConnection conn, out int fortschritt, out int total)
        {
            if (conn?.Stream.SerialPort == null)
            {
                throw new ArgumentNullException("Firmware flasher requires connection with SerialPort set");
            }

            if (firmwareBundle == null)
            {
                throw new ArgumentNullException("Firmware bundle must be set");
            }

            // The buffer holds the echo plus the reply code, so tx.Length + 1 must not exceed 256.
            byte[] resp = new byte[256];
            List<string> firmware;

            // The bootloader type decides which firmware list is sent. Only NEW uses flashTypeF to
            // choose F over D.
            switch (conn.ActivateHybridBootloader())
            {
                case BootloaderType.NEW:
                    if (flashTypeF)
                    {
                        firmware = firmwareBundle.FirmwareF;
                    }
                    else
                    {
                        firmware = firmwareBundle.FirmwareDNew;
                    }
                    break;
                case BootloaderType.OLD:
                    firmware = firmwareBundle.FirmwareDOld;
                    break;
                default:
                    throw new ModuleErrorException("Could not activate supported bootloader", null);
            }

            total = firmware.Count;
            // Assigned before the loop so the out parameter has a value even when the firmware
            // list is empty.
            fortschritt = 0; // in case of empty file
            tryagain = 3;
            progress?.Invoke(this, EventArgs.Empty);

            var wasBaud = conn.Stream.SerialPort.BaudRate;
            var wasStopBits = conn.Stream.SerialPort.StopBits;
            try
            {
                // The transfer runs at 9600 baud with one stop bit. The finally block restores the
                // caller's settings even when an exception is thrown.
                conn.Stream.SerialPort.StopBits = 1;
                conn.Stream.SerialPort.BaudRate = 9600;

                for (int i = 0; i < firmware.Count; i++)
                {
                    fortschritt = i;
                    // Progress is raised every 8 lines, for example at lines 0, 8 and 16. It is
                    // checked before the blank-line skip, so blank lines count toward progress
                    // too.
                    if (fortschritt % 8 == 0)
                    {
                        progress?.Invoke(this, EventArgs.Empty);
                    }

                    if (firmware[i].Trim().Length == 0)
                    {
                        continue; // skip empty (or whitespaces) lines
                    }

                    byte[] tx = Encoding.ASCII.GetBytes(firmware[i]);
                    bool success = false;

                    // Each line gets up to six attempts. A timeout, an echo mismatch, or a reply
                    // other than e, i or u uses up one attempt.
                    for (int retry = 1; retry <= 6; retry++)
                    {
                        conn.Stream.Write(tx, 0, tx.Length);
                        try
                        {
                            // Immediately received echo and response code
                            conn.Stream.ReadExact(resp, 0, tx.Length + 1);

                            // The simultaneously contained identify string that was sent after CC_EN leaves the device, must get removed.
                            string echo = Encoding.ASCII.GetString(resp, 0, tx.Length + 1);
                            int removedBtLoaderResponse = 0;
                            // Any leading "a32" or "a18" blocks are stripped from the front of the
                            // reply, three characters per block. The count of stripped characters
                            // is how far the real echo was shifted.
                            while (echo.StartsWith("a32") || echo.StartsWith("a18"))
                            {
                                removedBtLoaderResponse += 3;
                                echo = echo.Substring(3);
                            }

                            if (removedBtLoaderResponse > 0)
                            {
                                log.Debug("Purging bootloader identify string");
                                // Shifts the echo and code back to index 0, then reads the same
                                // number of bytes again to fill the tail. After this, resp again
                                // holds exactly tx.Length + 1 bytes of echo plus reply code.
                                Array.Copy(resp, removedBtLoaderResponse, resp, 0, tx.Length + 1 - removedBtLoaderResponse);
                                conn.Stream.ReadExact(resp, tx.Length + 1 - removedBtLoaderResponse, removedBtLoaderResponse);
                            }
                        }
                        catch
                        {
                            log.Info("Response timeout");
                            continue;
                        }

                        // Validate echo
                        bool echoValid = true;
                        for (int j = 0; j < tx.Length; j++)
                        {
                            if (resp[j] != tx[j])
                            {
                                echoValid = false;
                                break;
                            }
                        }

                        if (!echoValid)
                        {
                            log.Warn("Echo mismatch");
                            conn.Stream.ClearInBuffer();
                            continue;
                        }

                        // The reply code is the byte right after the echoed line. 'u' counts as
                        // success like 'e' and 'i', and is only logged specially.
                        char code = (char)resp[tx.Length];
                        switch (code)
                        {
                            case 'e':
                            case 'i':
                            case 'u':
                                success = true;
                                break;
                            case 'o':
                                log.Warn("Error in line (Received o).");
                                break;
                            default:
                                log.Warn("Unknown response code: " + code);
                                break;
                        }

                        if (code == 'u')
                        {
                            log.Debug("Last line signal received");
                        }

                        if (success)
                        {
                            break; // Go to next line
                        }

                        // Clears leftover input after a failed attempt so the next read lines up
                        // with the resent line.
                        conn.Stream.ClearInBuffer();
                    }

                    if (!success)
                    {
                        Thread.Sleep(1500);
                        // When a line fails all six attempts, the whole firmware is restarted at
                        // line 0 (the loop increment follows).
                        i = -1;
                        tryagain--;
                        if (tryagain == 0)
                        {
                            throw new ModuleErrorException(string.Format("Error transferring firmware at cell {0}/{1}", fortschritt, firmware.Count), null);
                        }
                    }
                }

            }
            finally
            {
                conn.Stream.SerialPort.BaudRate = wasBaud;
                conn.Stream.SerialPort.StopBits = wasStopBits;
            }
        }

    }
}
