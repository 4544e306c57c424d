/*
 * Builds bootloader command frames for AtMega-based modules. Each public builder picks a command,
 * a length value and an optional payload. CreateBootloaderCommand wraps them in a frame whose
 * checksum comes from EasykeyProtocol.Checksum.
 */
using System;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace OBRELIA.Easykey.Hybrid
{
    public class AtMegaProtocol : EasykeyProtocol
    {
        public static byte[] BuildBootloaderGetVersionCommand()
        {
            return CreateBootloaderCommand(AtMegaBootloaderCommand.GetVersion, 5);
        }

        public static byte[] BuildBootloaderProgramPageCommand(int pageNo, byte[] pageData)
        {
            // The page number must fit in 16 bits and the page must hold exactly 128 or 256 bytes;
            // null or empty data throws ArgumentNullException.
            if (pageNo < 0 || pageNo > 0xFFFF)
                throw new ArgumentOutOfRangeException("pageNo");
            if (pageData == null || pageData.Length == 0)
                throw new ArgumentNullException("pageData");
            if (pageData.Length != 128 && pageData.Length != 256)
                throw new ArgumentOutOfRangeException("pageData");

            var payload = new byte[4 + pageData.Length];
            // Page number and data size are written big-endian: page 300 gives 0x01, 0x2C, and a
            // 128-byte page gives 0x00, 0x80.
            payload[0] = (byte) (pageNo / 256);
            payload[1] = (byte) (pageNo % 256);
            payload[2] = (byte) (pageData.Length / 256);
            payload[3] = (byte) (pageData.Length % 256);
            pageData.CopyTo(payload, 4);
            // The length value counts 2 + 4 + 2 bytes beyond the page data, so a 128-byte page
            // gives 136.
            var length = 2 + 4 + 2 + pageData.Length;
            return CreateBootloaderCommand(AtMegaBootloaderCommand.ProgramPage, length, payload);
        }

        public static byte[] BuildBootloaderSetLedCommand(bool ledYellow, bool ledGreen, bool ledBlue,
            bool ledRed = false)
        {
            var payload = new byte[1];
            // Each LED is one bit: yellow 1, green 2, blue 4, red 8, so yellow plus blue gives 5.
            if (ledYellow)
                payload[0] |= 1;
            if (ledGreen)
                payload[0] |= 2;
            if (ledBlue)
                payload[0] |= 4;
            if (ledRed)
                payload[0] |= 8;
            return CreateBootloaderCommand(AtMegaBootloaderCommand.SetLed, 4, payload);
        }

        public static byte[] BuildBootloaderStartAppCommand()
        {
            return CreateBootloaderCommand(AtMegaBootloaderCommand.StartApp, 3);
        }

        public static byte[] BuildBootloaderReadSerialNumberCommand()
        {
            return CreateBootloaderCommand(AtMegaBootloaderCommand.GetSerialNumber, 5);
        }

        /// <summary>
        /// Frame layout: start byte 0x4A, a 16-bit big-endian length, the command byte, the payload,
        /// and a checksum over everything after the start byte. The length is set by the caller and
        /// not derived from the payload.
        /// </summary>
        private static byte[] CreateBootloaderCommand(AtMegaBootloaderCommand command, int length,
            byte[] payload = null)
        {
            if (length == 0)
                throw new ArgumentOutOfRangeException("length");

            if (payload == null)
                payload = new byte[0];

            // bytes to send = 4 header bytes + payload + 1 checksum byte
            var buff = new byte[
                4 +
                payload.Length +
                1
            ];

            buff[0] = 0x4A;
            buff[1] = (byte) (length / 256);
            buff[2] = (byte) (length % 256);
            buff[3] = (byte) command;
            payload.CopyTo(buff, 4);
            // The checksum covers index 1 through the byte before it, so the start byte is left
            // out.
            buff[buff.Length - 1] = Checksum(buff, 1, buff.Length - 2);
            return buff;
        }
    }
}
