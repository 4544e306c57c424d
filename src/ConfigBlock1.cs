/*
 * Decode two more configuration blocks from raw replies, both reading their data from byte 8.
 * ConfigBlock1 takes seven single bytes, while ConfigBlock2 joins byte pairs, high byte first,
 * into three 16-bit numbers and then adds one byte. Each reply must hold at least 15 bytes or the
 * indexing throws.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public struct ConfigBlock1
    {
        public byte WaitEmergencyTime;
        public byte WaiteBeforeRelais;
        public byte RelaisOnTime;
        public byte V4050Prefix;
        public byte MasterCount;
        public byte Reserved1;
        public byte Reserved2;

        public static ConfigBlock1 FromBytes(byte[] response)
        {
            return new ConfigBlock1
                       {
                           WaitEmergencyTime = response[0 + 8],
                           WaiteBeforeRelais = response[1 + 8],
                           RelaisOnTime = response[2 + 8],
                           V4050Prefix = response[3 + 8],
                           MasterCount = response[4 + 8],
                           Reserved1 = response[5 + 8],
                           Reserved2 = response[6 + 8]
                       };
        }
    }

    public struct ConfigBlock2
    {
        public int HighestTransponderEntry;
        public int LogbookLength;
        public int LogbookPointer;
        public byte EasyIdentConfig;

        /// <summary>
        /// Each pair is the high byte times 256 plus the low byte, so 0x00 and 0xFA at offsets 10
        /// and 11 give a logbook length of 250.
        /// </summary>
        public static ConfigBlock2 FromBytes(byte[] response)
        {
            return new ConfigBlock2
                       {
                           HighestTransponderEntry = response[0 + 8] * 256 + response[1 + 8],
                           LogbookLength = response[2 + 8] * 256 + response[3 + 8],
                           LogbookPointer = response[4 + 8] * 256 + response[5 + 8],
                           EasyIdentConfig = response[6 + 8]
                       };
        }
    }
}
