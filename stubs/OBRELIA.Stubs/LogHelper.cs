// Stand-in for the maker's OBRELIA.Util.Logging library: only the hex dump the library calls.
using System;

namespace OBRELIA.Util.Logging
{
    public static class LogHelper
    {
        public static string BytesToHexString(byte[] bytes)
        {
            return BytesToHexString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The bytes as two-digit uppercase hex, separated by spaces.
        /// </summary>
        public static string BytesToHexString(byte[] bytes, int offset, int length)
        {
            return BitConverter.ToString(bytes, offset, length).Replace('-', ' ');
        }
    }
}
