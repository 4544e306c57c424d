using OBRELIA.Easykey.Hybrid.CommandSets;
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public abstract class EasykeyProtocol
    {
        /// <summary>
        /// Frame layout: start byte 0x2A, a length byte, a 16-bit big-endian module address, the
        /// command, the payload, and a checksum. Addresses above 0xFFFF lose their upper bits.
        /// </summary>
        public static byte[] CreateCommand(MEKCommand command, byte lengthByte, uint moduleAddress, byte[] payload = null)
        {
            if (lengthByte == 0)
                throw new ArgumentOutOfRangeException("lengthByte");

            if (payload == null)
                payload = new byte[0];

            // bytes to send = 5 header bytes + payload + 1 checksum byte
            var buff = new byte[
                5 +
                payload.Length +
                1
            ];

            buff[0] = 0x2A;
            buff[1] = lengthByte;
            buff[2] = (byte)(moduleAddress / 256);
            buff[3] = (byte)(moduleAddress % 256);
            buff[4] = (byte)command;
            payload.CopyTo(buff, 5);
            buff[buff.Length - 1] = Checksum(buff, 1, buff.Length - 2);
            return buff;
        }

        public static byte Checksum(byte[] buff, int firstByte, int lastByte)
        {
            byte result = 0;

            for (int i = firstByte; i <= lastByte; i++)
            {
                result ^= buff[i];
                // After XOR-ing each byte, the result is rotated left by one bit, and the inverted
                // top bit becomes the new bit 0. For example, 0x01 becomes 0x03.
                result = (byte)((result << 1) | ((result ^ 0xFF) >> 7));
            }

            return result;
        }
    }
}
