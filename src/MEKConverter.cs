using System;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// Byte layouts of the module: all numbers big-endian, an EKM time the seconds since
    /// 2000-01-01 in 4 bytes, where four zero bytes mean no time.
    /// </summary>
    public static class MEKConverter
    {
        private static readonly DateTime EkmEpoch = new DateTime(2000, 1, 1);

        public static byte[] ConvertTimeToEKM(DateTime time)
        {
            var result = new byte[4];
            ConvertTimeToEKM(time, result, 0);
            return result;
        }

        public static void ConvertTimeToEKM(DateTime time, byte[] buffer, int offset)
        {
            ConvertDurationToEKM((long)(time - EkmEpoch).TotalSeconds, buffer, offset, 4);
        }

        public static DateTime? ParseEKMTime(byte[] buffer, int offset)
        {
            var seconds = ParseDuration(buffer, offset, 4);
            if (seconds == 0)
                return null;
            return EkmEpoch.AddSeconds(seconds);
        }

        public static void ConvertDurationToEKM(long value, byte[] buffer, int offset, int length)
        {
            for (var i = length - 1; i >= 0; i--)
            {
                buffer[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        public static long ParseDuration(byte[] buffer, int offset, int length)
        {
            long result = 0;
            for (var i = 0; i < length; i++)
                result = result * 256 + buffer[offset + i];
            return result;
        }

        public static void WriteIntBytes(int value, byte[] buffer, int offset)
        {
            ConvertDurationToEKM(value, buffer, offset, 4);
        }

        /// <summary>
        /// Byte 0 holds the flags (bit 0 red LED, bit 1 relais), bytes 1-6 the number as 48-bit
        /// two's complement.
        /// </summary>
        public static byte[] ConvertTransponderToTrData(long transponderNr, bool redLed, bool relais)
        {
            var data = new byte[7];
            data[0] = (byte)((redLed ? 0x01 : 0x00) | (relais ? 0x02 : 0x00));
            ConvertDurationToEKM(transponderNr, data, 1, 6);
            return data;
        }
    }
}
