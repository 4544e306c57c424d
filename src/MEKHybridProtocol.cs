/*
 * Builds the request frames that write or read config byte 1 of Mod+ and VDI modules through
 * EasykeyProtocol.CreateCommand. Each builder only picks the command and passes the module
 * address, plus the single config byte as payload for a write.
 */
using System;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// Frame builders for the config bytes of Mod+ and VDI modules, one byte each way.
    /// </summary>
    public class MEKHybridProtocol : EasykeyProtocol
    {
        [Flags]
        public enum ModPlusConfigByte1 : byte { None = 0x0 };

        [Flags]
        public enum VdiConfigByte1Bits : byte { None = 0x0 };

        public static byte[] BuildWriteModPlusConfigByte1Command(uint moduleAddress, ModPlusConfigByte1 configByte)
        {
            // The length 0x06 is 5 plus the one config byte sent here.
            return CreateCommand(MEKCommand.WriteModPlusConfigByte1, 0x06, moduleAddress, new[] { (byte)configByte });
        }

        public static byte[] BuildReadModPlusConfigByte1Command(uint moduleAddress)
        {
            // The same 0x06 with no payload leaves room for the one config byte that the reply
            // carries.
            return CreateCommand(MEKCommand.ReadModPlusConfigByte1, 0x06, moduleAddress);
        }

        public static byte[] BuildWriteVdiConfigByte1Command(uint moduleAddress, VdiConfigByte1Bits configByte)
        {
            return CreateCommand(MEKCommand.WriteVdiConfigByte1, 0x06, moduleAddress, new[] { (byte)configByte });
        }

        public static byte[] BuildReadVdiConfigByte1Command(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.ReadVdiConfigByte1, 0x06, moduleAddress);
        }
    }
}
