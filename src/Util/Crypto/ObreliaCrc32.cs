using System.IO.Hashing;

namespace OBRELIA.Easykey.Hybrid.Util.Crypto
{
    public static class ObreliaCrc32
    {
        /// <summary>
        /// CRC-32 (polynomial 0xEDB88320) as 8 uppercase hex digits.
        /// </summary>
        public static string Calculate(byte[] data)
        {
            return Crc32.HashToUInt32(data).ToString("X8");
        }
    }
}
