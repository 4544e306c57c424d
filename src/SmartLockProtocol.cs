using System.Collections.Generic;
using System.Net.NetworkInformation;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// Frame builders for the smart-lock commands; the length byte is 5 + payload bytes + reply
    /// data bytes, as in HybridProtocol.
    /// </summary>
    public class SmartLockProtocol : EasykeyProtocol
    {
        public static byte[] BuildActivateBootloaderCommand()
        {
            return CreateCommand(MEKCommand.ActivateBootloader, 0x05, 0);
        }

        /// <summary>
        /// The payload is the 6 bytes of each address in order.
        /// </summary>
        public static byte[] BuildWriteElektrolytSensorBatteryMacCommand(uint moduleAddress, List<PhysicalAddress> macAddresses)
        {
            var payload = new List<byte>();
            foreach (var macAddress in macAddresses)
                payload.AddRange(macAddress.GetAddressBytes());
            return CreateCommand(MEKCommand.WriteElektrolytSensorBatteryMac, (byte)(5 + payload.Count), moduleAddress, payload.ToArray());
        }

        public static byte[] BuildWriteConfigByte1Command(uint moduleAddress, ConfigByte1Bits config)
        {
            return CreateCommand(MEKCommand.SmartLockWriteConfigByte1, 0x06, moduleAddress, new[] { (byte)config });
        }

        public static byte[] BuildReadConfigByte1Command(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.SmartLockReadConfigByte1, 0x06, moduleAddress);
        }

        /// <summary>
        /// The reply carries the serial number in 4 data bytes.
        /// </summary>
        public static byte[] BuildReadSerialNumberCommand(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.SmartLockInternalDebuggingTest, 0x0A, moduleAddress,
                new[] { (byte)SmartLockDebugSubCommand.ReadSerialNumber });
        }
    }
}
