/*
 * Decodes a raw reply into three settings, reading from byte 8 on. It forms two big-endian 16-bit
 * values and one count byte, so bytes 0x01 and 0x20 at offsets 8 and 9 give an address of 288.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public struct ConfigBlock0
    {
        public int ConfigBlock1Address;
        public byte NumberOfConfigBlocks;
        public int LastMemoryPosForLog;

        public static ConfigBlock0 FromBytes(byte[] response)
        {
            return new ConfigBlock0
                       {
                           ConfigBlock1Address = response[0 + 8] * 256 + response[1 + 8],
                           NumberOfConfigBlocks = response[2 + 8],
                           LastMemoryPosForLog = response[3 + 8] * 256 + response[4 + 8]
                       };
        }
    }
}
