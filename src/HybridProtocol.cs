/*
 * Builds command frames for the module protocol as byte arrays. Each public method packs its
 * arguments, if any, into a payload. It ends in a call to the inherited CreateCommand with a
 * command code, a length byte, the module address and that payload. Numbers split here are packed
 * high byte first. The class keeps no state except a static logger, so the builders can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace OBRELIA.Easykey.Hybrid
{
    public class HybridProtocol : EasykeyProtocol
    {
        /// <summary>
        /// Static logger for the class; only the seven-value BuildWriteDmTimesCommand overload
        /// writes to it.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Static Methods

        /// <summary>
        /// Builds the command that queries the version of the module.
        /// </summary>
        /// <returns>Command bytes</returns>
        public static byte[] BuildGetVersionCommand(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.GetVersion, 0x07, moduleAddress);
        }

        public static byte[] BuildSpecialFunctionCommand(uint moduleAddress, SpecialFunctionRequest leds)
        {
            // In the builders that send data, the length byte is mostly the payload length plus 5.
            // One status byte here gives 0x06, three timer bytes give 0x08 and the sixteen relay
            // bytes of the long SetRelaisAndLed overload give 0x15.
            return CreateCommand(MEKCommand.SpecialFunction, 0x06, moduleAddress, new[] { (byte)leds });
        }

        public static byte[] BuildResetModuleCommand(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.ModuleReset, 0x05, moduleAddress);
        }

        public static byte[] BuildGetModuleAddressCommand()
        {
            // Sent to address 0 rather than to a given module, as BuildProgramModuleAddressCommand
            // also does.
            return CreateCommand(MEKCommand.GetModuleAddress, 0x07, 0);
        }

        public static byte[] BuildSetOfflineTimerCommand(uint moduleAddress, byte deadTime, byte pauseTime, byte relaisTime)
        {
            // pauseTime must be 1 to 50 and relaisTime 1 to 250, while deadTime is passed on
            // without a range check. The payload order is dead, pause, relais time.
            if (pauseTime < 0x01 || pauseTime > 50)
            {
                throw new ArgumentOutOfRangeException("pauseTime: " + pauseTime);
            }

            if (relaisTime < 0x01 || relaisTime > 250)
            {
                throw new ArgumentOutOfRangeException("relaisTime " + relaisTime);
            }

            return CreateCommand(MEKCommand.SetOfflineTimer, 0x08, moduleAddress, new[] { deadTime, pauseTime, relaisTime });
        }

        /// <summary>
        /// The length byte defaults to 0x07, but the caller may pass another value, which goes
        /// straight to CreateCommand.
        /// </summary>
        public static byte[] BuildGetStatusCommand(uint moduleAddress, byte lengthByte = 0x07)
        {
            return CreateCommand(MEKCommand.GetModuleStatus, lengthByte, moduleAddress);
        }

        public static byte[] BuildSetRelaisAndLedCommand(uint moduleAddress, ModuleStatus status, CrashAndLedStatus crashAndLedConfig)
        {
            // The status goes out as the raw StatusBits byte of the given ModuleStatus. Only
            // status and crash/LED flags are set; the longer overload adds battery, repair mode
            // and crash levels.
            return CreateCommand(MEKCommand.SetRelaisAnsLed, 0x07, moduleAddress, new[]
                                                                                            {
                                                                                                (byte)status.RawStatus,
                                                                                                (byte)crashAndLedConfig
                                                                                            });
        }

        public static byte[] BuildSetRelaisAndLedCommand(uint moduleAddress, ModuleStatus status, CrashAndLedStatus crashAndLedConfig, BatteryState batteryConfig, bool repairMode, CrashLevelConfig crashLevel1Config = CrashLevelConfig.None, CrashLevelConfig crashLevel2Config = CrashLevelConfig.None, CrashLevelConfig crashLevel3Config = CrashLevelConfig.None)
        {
            // Sixteen payload bytes give length 0x15 (21). The layout is status at 0, crash/LED at
            // 1, battery at 2, repair flag at 5 (bit 0 only) and crash levels at 13 to 15. Every
            // other byte is sent as zero, and the three crash-level arguments default to
            // CrashLevelConfig.None.
            return CreateCommand(MEKCommand.SetRelaisAnsLed, 0x15, moduleAddress, new byte[]
                                                                                            {
                                                                                                (byte)status.RawStatus,
                                                                                                (byte)crashAndLedConfig,
                                                                                                (byte)batteryConfig,
                                                                                                0x00, // unused
                                                                                                0x00, // unused
                                                                                                (byte)(repairMode ? 0x01 : 0x00),
                                                                                                0x00, // d6Data unused
                                                                                                0x00, // d7Data unused
                                                                                                0x00, // maintenance timer bhz unused
                                                                                                0x00, // maintenance timer effbhz unused
                                                                                                0x00, // maintenance timer due unused
                                                                                                0x00, // current time unused
                                                                                                0x00, // unused
                                                                                                (byte)crashLevel1Config,
                                                                                                (byte)crashLevel2Config,
                                                                                                (byte)crashLevel3Config
                                                                                            });
        }

        public static byte[] BuildActivateGalnetorBootloaderCommand(uint moduleAddress, byte[] payload)
        {
            // The payload is passed through unchanged with length 0x0E; any length other than 7 is
            // rejected.
            if (payload.Length != 7)
            {
                throw new ArgumentOutOfRangeException("Payload must be 7 byte");
            }
            return CreateCommand(MEKCommand.ActivateBootloader, 0x0E, moduleAddress, payload);
        }

        public static byte[] BuildWriteEEPromData7ByteCommand(uint moduleAddress, int cellNr, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // 7 byte for software transponder data
            if (data.Length != 7)
            {
                throw new ArgumentOutOfRangeException();
            }

            // The payload is the two-byte cell number, high byte first, followed by the 7 data
            // bytes, 9 bytes in all. For cell 300 the prefix is 0x01, 0x2C. Cell numbers above
            // 65535 wrap, because the byte cast keeps only the low eight bits of cellNr / 256.
            var payload = new byte[2 + data.Length];
            payload[0] = (byte)(cellNr / 256);
            payload[1] = (byte)(cellNr % 256);
            data.CopyTo(payload, 2);

            return CreateCommand(MEKCommand.WriteEEProm7Byte, 0x0E, moduleAddress, payload);
        }

        public static byte[] BuildReadEEPromData7ByteCommand(uint moduleAddress, int cellNr)
        {
            // Only the cell number is sent, split as in the write. The length byte 0x0E is the
            // same value the 7-byte write uses.
            var payload = new byte[2];
            payload[0] = (byte)(cellNr / 256);
            payload[1] = (byte)(cellNr % 256);
            return CreateCommand(MEKCommand.ReadEEProm7Byte, 0x0E, moduleAddress, payload);
        }

        public static byte[] BuildSetClockCommand(uint moduleAddress, DateTime newTime)
        {
            byte[] convTime = MEKConverter.ConvertTimeToEKM(newTime);
            return CreateCommand(MEKCommand.SetClock, 0x09, moduleAddress, convTime);
        }

        public static byte[] BuildReadClockCommand(uint moduleAddress)
        {
            // Uses the same length byte 0x09 as the SetClock builder but sends no payload.
            return CreateCommand(MEKCommand.ReadClock, 0x09, moduleAddress);
        }

        public static byte[] BuildWriteEEPromData12ByteCommand(uint moduleAddress, int cellNr, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // 12 byte for software transponder data
            if (data.Length != 12)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Same cell-number prefix as the 7-byte write, here followed by 12 bytes for 14 in
            // all, giving length 0x13 (19).
            var payload = new byte[2 + data.Length];
            payload[0] = (byte)(cellNr / 256);
            payload[1] = (byte)(cellNr % 256);
            data.CopyTo(payload, 2);

            return CreateCommand(MEKCommand.WriteEEProm12Byte, 0x13, moduleAddress, payload);
        }

        public static byte[] BuildWriteEEPromData12ByteCommand(uint moduleAddress, int cellNr, long transponderNr, bool redLed, bool relais, UserType userType, DateTime expirationDate)
        {
            // The transponder bytes are copied in from offset 0. Byte 7 is then set to userType,
            // overwriting any transponder byte there, and the converted expiry date is copied from
            // offset 8. CopyTo throws if either converted array runs past the 12-byte buffer. The
            // checked 12-byte overload then adds the cell number.
            byte[] convTransponderData = MEKConverter.ConvertTransponderToTrData(transponderNr, redLed, relais);
            byte[] convTime = MEKConverter.ConvertTimeToEKM(expirationDate);

            var data = new byte[12];
            convTransponderData.CopyTo(data, 0);
            data[7] = (byte)userType;
            convTime.CopyTo(data, 8);

            return BuildWriteEEPromData12ByteCommand(moduleAddress, cellNr, data);
        }

        public static byte[] BuildWriteEEPromMekmMasterCommand(uint moduleAddress, int cellNr, int dbId, int updateNr, DateTime? lastChange)
        {
            // Builds a fixed 12-byte layout: dbId from offset 0, updateNr from offset 4 and, when
            // lastChange is set, its converted time from offset 8. With a null lastChange, bytes 8
            // to 11 stay zero, since a new array starts zeroed.
            var payload = new byte[12];

            MEKConverter.WriteIntBytes(dbId, payload, 0);
            MEKConverter.WriteIntBytes(updateNr, payload, 4);

            if (lastChange != null)
            {
                MEKConverter.ConvertTimeToEKM(lastChange.Value, payload, 8);
            }

            return BuildWriteEEPromData12ByteCommand(moduleAddress, cellNr, payload);
        }

        public static byte[] BuildReadEEPromData12ByteCommand(uint moduleAddress, int cellNr)
        {
            var payload = new byte[2];
            payload[0] = (byte)(cellNr / 256);
            payload[1] = (byte)(cellNr % 256);
            // Same cell-number prefix as the writes; the length byte 0x13 is the one the 12-byte
            // write uses.
            return CreateCommand(MEKCommand.ReadEEProm12Byte, 0x13, moduleAddress, payload);
        }

        public static byte[] BuildWriteDmTimesCommand(uint moduleAddress, int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais, int delaySeatLogoff)
        {
            // Five values, in argument order, fill 10 bytes at offsets 0, 2, 4, 6 and 8, giving
            // length 0x0F.
            var payload = new byte[10];
            SerializeInts(payload, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais, delaySeatLogoff);

            return CreateCommand(MEKCommand.WriteDmTime, 0x0F, moduleAddress, payload);
        }

        public static byte[] BuildWriteDmTimesCommand(uint moduleAddress, int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais, int delaySeatLogoff, int delayRebootLogin, bool isMekHybridOrSmartLock)
        {
            var payload = new byte[12];
            SerializeInts(payload, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais, delaySeatLogoff, delayRebootLogin);

            // Six values give 12 payload bytes and length 0x11. When isMekHybridOrSmartLock is
            // false, the length byte is raised to 0x12 and a warning is logged, while the payload
            // stays the same.
            byte length = 0x11;
            if (!isMekHybridOrSmartLock)
            {
                Log.Warn("Workaround for FS-Hybrid: Write DM timer with length byte 0x12 although 0x11 would be correct");
                length = 0x12;
            }

            return CreateCommand(MEKCommand.WriteDmTime, length, moduleAddress, payload);
        }

        public static byte[] BuildWriteDmTimesCommand(uint moduleAddress, int delayCrashBlitz, int delayBlitzRelais, int t3Unused, int t4Unused, int delaySeatLogoff, int delayRebootLogin, int delayFlashCrashLevel1, int delayFlashCrashLevel2, int delayFlashCrashLevel3)
        {
            // Nine values in 18 bytes give length 0x17. t3Unused and t4Unused still take their
            // two-byte slots, which keeps the later values at fixed offsets, e.g.
            // delayFlashCrashLevel1 at offset 12.
            var payload = new byte[18];
            SerializeInts(payload, delayCrashBlitz, delayBlitzRelais, t3Unused, t4Unused, delaySeatLogoff, delayRebootLogin, delayFlashCrashLevel1, delayFlashCrashLevel2, delayFlashCrashLevel3);
            return CreateCommand(MEKCommand.WriteDmTime, 0x17, moduleAddress, payload);
        }

        public static byte[] BuildWriteDmTimesCommand(uint moduleAddress, int delayCrashBlitz, int delayBlitzRelais, int t3Unused, int t4Unused, int delaySeatLogoff, int delayRebootLogin, int delayFlashCrashLevel1, int delayFlashCrashLevel2, int delayFlashCrashLevel3, int departureControlMaxInterval)
        {
            // Adds departureControlMaxInterval as the tenth value at offset 18, giving 20 bytes
            // and length 0x19.
            var payload = new byte[20];
            SerializeInts(payload, delayCrashBlitz, delayBlitzRelais, t3Unused, t4Unused, delaySeatLogoff, delayRebootLogin, delayFlashCrashLevel1, delayFlashCrashLevel2, delayFlashCrashLevel3, departureControlMaxInterval);
            return CreateCommand(MEKCommand.WriteDmTime, 0x19, moduleAddress, payload);
        }

        public static byte[] BuildReadBtrCountCommand(uint moduleAddress)
        {
            // The read sends no payload; 10 here is decimal, the same value as 0x0A in the
            // matching write.
            return CreateCommand(MEKCommand.ReadUsageTime, 10, moduleAddress);
        }

        public static byte[] BuildSetBtrCommand(uint moduleAddress, long newValue)
        {
            // MEKConverter writes the value into the payload from offset 0 with a width of 5, and
            // 5 + 5 gives the length 0x0A.
            var payload = new byte[5];
            MEKConverter.ConvertDurationToEKM(newValue, payload, 0, 5);

            return CreateCommand(MEKCommand.WriteUsageTime, 0x0A, moduleAddress, payload);
        }

        public static byte[] BuildReadEffBtrCountCommand(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.ReadEffUsageTime, 10, moduleAddress);
        }

        public static byte[] BuildSetEffectiveBtrCommand(uint moduleAddress, long newValue)
        {
            // Same 5-byte encoding as BuildSetBtrCommand, only with the effective usage-time
            // command.
            var payload = new byte[5];
            MEKConverter.ConvertDurationToEKM(newValue, payload, 0, 5);

            return CreateCommand(MEKCommand.WriteEffUsageTime, 10, moduleAddress, payload);
        }

        public static byte[] BuildClearCrashCommand(uint moduleAddress, byte[] deleteCrashTransponder)
        {
            // deleteCrashTransponder is passed on as the payload just as given, with no length
            // check here.
            return CreateCommand(MEKCommand.ClearCrash, 0x0C, moduleAddress, deleteCrashTransponder);
        }

        public static byte[] BuildSetStatusAddressCommand(uint moduleAddress, DataOutputFormat dof)
        {
            var payload = (byte)dof;
            return CreateCommand(MEKCommand.SetStatusAddress, 0x06, moduleAddress, new[] { payload });
        }

        public static byte[] BuildBaudrate9600Command(uint moduleAddress)
        {
            // Fixed four-byte payloads; the two baud-rate builders differ only in these bytes.
            return CreateCommand(MEKCommand.Baudrate, 0x09, moduleAddress, new byte[] { 0x03, 0xC0, 0xFC, 0x3F });
        }

        public static byte[] BuildBaudrate115200Command(uint moduleAddress)
        {
            return CreateCommand(MEKCommand.Baudrate, 0x09, moduleAddress, new byte[] { 0x2D, 0x00, 0xD2, 0xFF });
        }

        public static byte[] BuildWriteBeladungsSensorMacCommand(uint moduleAddress, byte[] macAddressBytes, uint thresholdInMm)
        {
            if (macAddressBytes.Length != 6)
            {
                throw new ArgumentOutOfRangeException("macAddressBytes");
            }

            // The six MAC bytes come first, then the threshold, high byte first, at offsets 6 and
            // 7, so 1500 mm gives 0x05, 0xDC. Thresholds above 65535 lose their upper bits.
            var payload = new byte[macAddressBytes.Length + 2];
            Array.Copy(macAddressBytes, 0, payload, 0, macAddressBytes.Length);
            payload[6] = (byte)(thresholdInMm / 0x100);
            payload[7] = (byte)(thresholdInMm % 0x100);

            return CreateCommand(MEKCommand.WriteBeladungsSensorMac, 0x0D, moduleAddress, payload);
        }

        public static byte[] BuildProgramModuleAddressCommand(uint newAddress)
        {
            // The address is sent twice: as high and low byte, then as 256 minus each byte, so
            // each pair sums to 0 modulo 256. Address 0x0102 gives 01 02 FF FE. A zero byte stays
            // 0, because 256 wraps to 0 in the byte cast. The command goes to module address 0.
            var payload = new byte[4];
            payload[0] = (byte)(newAddress / 256);
            payload[1] = (byte)(newAddress % 256);
            payload[2] = (byte)(256 - payload[0]);
            payload[3] = (byte)(256 - payload[1]);

            return CreateCommand(MEKCommand.ProgramModuleAddress, 0x09, 0, payload);
        }

        public static byte[] BuildWriteEventsTimerCommand(uint moduleAddress, EventsTimerConfiguration eventsTimerConfig)
        {
            if (eventsTimerConfig == null)
            {
                throw new ArgumentNullException("eventsTimerConfig");
            }

            // The configuration's own array is passed on, not copied. Its constructors ensure it
            // holds 12 bytes, and 12 + 5 gives length 0x11.
            var payload = eventsTimerConfig.Payload;
            return CreateCommand(MEKCommand.WriteEventsTimer, 0x11, moduleAddress, payload);
        }

        public static byte[] BuildReadEventsTimerCommand(uint moduleAddress)
        {
            // The read sends no payload but uses the same length byte 0x11 as the write.
            return CreateCommand(MEKCommand.ReadEventsTimer, 0x11, moduleAddress);
        }

        public static byte[] BuildReadLogFromFlashCommand(uint moduleAddress, int blockAddress)
        {
            var payload = new byte[2];
            // The block address is split high byte first, like the EEPROM cell numbers.
            payload[0] = (byte)(blockAddress / 256);
            payload[1] = (byte)(blockAddress % 256);

            return CreateCommand(MEKCommand.ReadFlash, 0x47, moduleAddress, payload);
        }

        public static byte[] BuildEraseFlashCommand(uint moduleAddress, byte moduleType, byte moduleVersion)
        {
            var payload = new byte[2];
            // The payload is the module type byte, then the version byte.
            payload[0] = moduleType;
            payload[1] = moduleVersion;

            return CreateCommand(MEKCommand.EraseFlash, 0x08, moduleAddress, payload);
        }

        public static byte[] BuildWriteMaintenanceTimerCommand(uint moduleAddress, MaintenanceTimerType timer,
            long warningDuration, long alarmDuration, long dueDuration)
        {
            // MaintenanceTimerType.Time is rejected here; the DateTime overload takes time values.
            // The layout is the timer type at 0, then three 5-byte durations at offsets 1, 6 and
            // 11, filling all 16 bytes.
            if (timer == MaintenanceTimerType.Time)
            {
                throw new ArgumentOutOfRangeException("timer time must not be used with this function");
            }
            var payload = new byte[16];
            payload[0] = (byte) timer;
            MEKConverter.ConvertDurationToEKM(warningDuration, payload, 1, 5);
            MEKConverter.ConvertDurationToEKM(alarmDuration, payload, 6, 5);
            MEKConverter.ConvertDurationToEKM(dueDuration, payload, 11, 5);

            return CreateCommand(MEKCommand.WriteMaintenanceTimer, 0x15, moduleAddress, payload);
        }

        public static byte[] BuildWriteMaintenanceTimerCommand(uint moduleAddress, MaintenanceTimerType timer,
            DateTime warningTime, DateTime alarmTime, DateTime dueTime)
        {
            // Same 16-byte buffer and length as the duration overload, but the times are written
            // from offsets 1, 5 and 9, and any timer type is accepted. Bytes after the last
            // converted time stay zero.
            var payload = new byte[16];
            payload[0] = (byte)timer;
            MEKConverter.ConvertTimeToEKM(warningTime, payload, 1);
            MEKConverter.ConvertTimeToEKM(alarmTime, payload, 5);
            MEKConverter.ConvertTimeToEKM(dueTime, payload, 9);

            return CreateCommand(MEKCommand.WriteMaintenanceTimer, 0x15, moduleAddress, payload);
        }

        public static byte[] BuildReadMaintenanceTimerCommand(uint moduleAddress, MaintenanceTimerType timer)
        {
            var payload = new byte[1];
            // Only the timer type is sent; the length byte 0x16 is one more than the write's 0x15.
            payload[0] = (byte)timer;

            return CreateCommand(MEKCommand.ReadMaintenanceTimer, 0x16, moduleAddress, payload);
        }

        private static void SerializeInt(IList<byte> payload, int offset, int value)
        {
            // Writes the value as two bytes, high byte first, so 600 gives 0x02, 0x58. The byte
            // casts wrap, so only values from 0 to 65535 come out intact.
            payload[offset] = (byte) (value/256);
            payload[offset + 1] = (byte) (value%256);

        }

        private static void SerializeInts(IList<byte> payload, params int[] values)
        {
            // Value i goes to offset 2 * i, so the payload needs room for two bytes per value.
            // With less room the indexer throws partway, and the bytes already written stay in
            // place.
            var cellCount = 0;
            foreach(int value in values)
            {
                SerializeInt(payload, cellCount*2, value);
                cellCount++;
            }
        }

        #endregion Static Methods
    }
}
