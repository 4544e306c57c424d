using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using ModuleStandIn;
using OBRELIA.Easykey.Hybrid.CommandSets;
using Xunit;

namespace OBRELIA.Easykey.Hybrid.Tests
{
    public class HybridConnectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh default
        /// module.
        /// </summary>
        private readonly Module _module = new Module();

        private static byte[] Bytes(int count, int first = 1)
        {
            // Counting bytes: Bytes(7, 10) gives 10 to 16.
            return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void EasykeyInitIdentifiesTheModule()
        {
            using (var connection = StandIn.Connect(_module))
            {
                // A connection from StandIn.Connect already knows the address, version string and
                // capabilities without any further call.
                Assert.Equal(0x1234u, connection.ModuleAddress);
                Assert.Equal("F-72", connection.ReadableVersion);
                Assert.True(connection.Capabilities.IsVdiHybrid());
            }
            // Over a bare NetworkStream, EasykeyInit is called explicitly before the address is
            // read; passing true makes disposing the stream also close the socket.
            using (var overStream = new HybridConnection(new NetworkStream(StandIn.Open(_module), true)))
            {
                overStream.EasykeyInit();
                Assert.Equal(0x1234u, overStream.ModuleAddress);
            }
            var unknownType = new Module(0x47, 0x01);
            // Type 0x47 makes connecting fail with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => StandIn.Connect(unknownType));
        }

        [Fact]
        public void StatusAndOutputs()
        {
            using var connection = StandIn.Connect(_module);
            // The crash levels LogPassiveCrash, None and LogActiveCrash reach the module as 01, 00
            // and 10 hex, in argument order.
            connection.SetRelaisAndLed(new ModuleStatus(0x45), CrashAndLedStatus.RedLedBlink, BatteryState.LoginPossible, true,
                CrashLevelConfig.LogPassiveCrash, CrashLevelConfig.None, CrashLevelConfig.LogActiveCrash);
            var status = connection.GetExtendedModuleStatus();
            Assert.Equal((StatusBits)0x45, status.ModuleStatus.RawStatus);
            Assert.Equal(CrashAndLedStatus.RedLedBlink, status.CrashAndLedStatus);
            Assert.Equal(BatteryState.LoginPossible, status.Battery);
            Assert.True(status.RepairMode);
            Assert.Equal((byte)0x72, status.ModuleVersion);
            Assert.InRange(status.CurrentTime.Value, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
            Assert.Equal(new byte[] { 0x01, 0x00, 0x10 }, _module.CrashLevels);
            // Raw status 0x45 counts as logged on.
            Assert.True(connection.GetModuleStatus().IsLoggedOn);
            // The overload without crash levels is refused with NotSupportedException on the
            // default module.
            Assert.Throws<NotSupportedException>(() =>
                connection.SetRelaisAndLed(new ModuleStatus(0x45), CrashAndLedStatus.RedLedBlink, BatteryState.LoginPossible));

            connection.SpecialFunction(SpecialFunctionRequest.Led1 | SpecialFunctionRequest.Led2);
            // Led1 and Led2 together set the module's LED byte to 0x03.
            Assert.Equal(0x03, _module.Leds);
            connection.SetStatusAddress(DataOutputFormat.Format2);
            // Format2 appears as status address 2 in the extended status.
            Assert.Equal(0x02, connection.GetExtendedModuleStatus().StatusAddress);
            connection.ResetHybrid();
            Assert.Single(_module.ReceivedFrames(MEKCommand.ModuleReset));
        }

        [Fact]
        public void ClockIsSetAndRead()
        {
            using var connection = StandIn.Connect(_module);
            var time = new DateTime(2030, 5, 6, 7, 8, 9);
            connection.SetClock(time);
            // The module clock keeps running between the set and the read, so up to 2 seconds
            // later is accepted.
            Assert.InRange(connection.ReadClock(), time, time.AddSeconds(2));
            // Compared with a time 10 seconds earlier, the difference comes out as 10 to 12, which
            // allows for the clock running on.
            Assert.InRange(connection.ReadClockTimeDiff(time.AddSeconds(-10)), 10, 12);
        }

        [Fact]
        public void UserTableCellsAreWrittenAndRead()
        {
            using var connection = StandIn.Connect(_module);
            var expiration = new DateTime(2040, 1, 2, 3, 4, 5);
            connection.WriteEEPromData12ByteTransponder(10, 0x0123456789AB, true, false, UserType.Master, expiration);
            // Bytes 1 to 6 hold the 48-bit transponder number 0x0123456789AB, high byte first.
            Assert.Equal(new byte[] { 0x01, 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0x02 }, connection.ReadEEPromData12Byte(10)[..8]);
            // The log entry parser reads the same cell back into number, flags, user type and
            // expiration.
            var entry = connection.ReadLogEntryFromEEProm(10);
            Assert.Equal((0x0123456789ABL, true, false, UserType.Master, (DateTime?)expiration),
                (entry.TransponderNr, entry.RedLed, entry.Relais, entry.UserType, entry.Time));

            connection.WriteEEPromData12ByteEndmarker(11, expiration);
            var endMarker = connection.ReadLogEntryFromEEProm(11);
            // An end marker cell reads back as transponder number -1.
            Assert.Equal((-1L, UserType.EndMarker), (endMarker.TransponderNr, endMarker.UserType));
            // An expiration one day past Capabilities.MaxExpirationDate is rejected.
            Assert.Throws<NotSupportedException>(() =>
                connection.WriteEEPromData12ByteTransponder(12, 1, false, false, UserType.User, connection.Capabilities.MaxExpirationDate.AddDays(1)));

            connection.WriteEEPromData12ByteRaw(12, Bytes(12));
            Assert.Equal(Bytes(12), _module.Cells12[12]);
            connection.WriteEEPromData7Byte(300, Bytes(7, 10));
            Assert.Equal(Bytes(7, 10), connection.ReadEEPromData7Byte(300));
            // ReadConfigData at 300 returns the same 7 bytes as ReadEEPromData7Byte, so both read
            // the one cell.
            Assert.Equal(Bytes(7, 10), connection.ReadConfigData(300));
        }

        [Fact]
        public void MekmMasterEntryRoundTrips()
        {
            using var connection = StandIn.Connect(_module);
            // The second entry covers a negative first value and a missing date; both must
            // round-trip unchanged.
            foreach (var entry in new[] { new MekmMasterEntry(7, 9, new DateTime(2031, 1, 1)), new MekmMasterEntry(-3, 1, null) })
            {
                connection.WriteMekmMaster(entry);
                Assert.Equal(entry, connection.ReadMekmMaster());
            }
        }

        [Fact]
        public void ConfigBlocksGiveTheMemoryPartition()
        {
            foreach (var module in new[] { _module, new Module(0x44, 0x60) })
            {
                using var connection = StandIn.Connect(module);
                // Cell 0xFFFF is config block 0. Bytes 01 00 give ConfigBlock1Address 0x100, 03
                // the number of blocks, and 20 00 give LastMemoryPosForLog 0x2000, as asserted
                // below.
                connection.WriteEEPromData7Byte(0xFFFF, new byte[] { 0x01, 0x00, 0x03, 0x20, 0x00, 0, 0 });
                connection.WriteConfigBlock1(0x100, new ConfigBlock1 { RelaisOnTime = 9, MasterCount = 5 });
                // Block 2, written at the same address 0x100, uses cell 0xFF, the one just before
                // it: EasyIdentConfig shows up as byte 6 of that cell.
                connection.WriteConfigBlock2(0x100, new ConfigBlock2 { HighestTransponderEntry = 0x123, LogbookLength = 0x456, LogbookPointer = 0x78, EasyIdentConfig = 1 });
                module.Flash[0] = new byte[64];
                // Byte 1 of flash block 0 is where the default module's partition gets its logbook
                // pointer, 0x99 below.
                module.Flash[0][1] = 0x99;

                var block0 = connection.ReadConfigBlock0();
                Assert.Equal((0x100, (byte)3, 0x2000), (block0.ConfigBlock1Address, block0.NumberOfConfigBlocks, block0.LastMemoryPosForLog));
                Assert.Equal(9, connection.ReadConfigBlock1(0x100).RelaisOnTime);
                Assert.Equal(0x456, connection.ReadConfigBlock2(0x100).LogbookLength);
                Assert.Equal(9, module.Cells7[0x100][2]);
                Assert.Equal(1, module.Cells7[0xFF][6]);

                var partition = connection.ReadMemoryPartiton();
                Assert.Equal((0x123, 0x456), (partition.HighestTransponderEntry, partition.LogbookLength));
                // The default module takes its logbook pointer from flash and reports no master
                // count, last position 0 and 4 fixed transponders. Type 0x44 version 0x60 takes
                // the master count, pointer and last position from the config blocks.
                if (module == _module)
                    Assert.Equal((null, 0x99, 0, 4), (partition.MasterCount, partition.LogbookPointer, partition.LastMemoryPosForLog, partition.NumberOfFixedTransponders));
                else
                    Assert.Equal((5, 0x78, 0x2000), (partition.MasterCount, partition.LogbookPointer, partition.LastMemoryPosForLog));
            }
        }

        [Fact]
        public void LogbookIsReadFromFlash()
        {
            using var connection = StandIn.Connect(_module);
            _module.Flash[0] = new byte[64];
            _module.Flash[0][0] = 0x01;
            _module.Flash[0][1] = 0x06;
            // Bytes 01 06 of flash block 0 read as 0x0106.
            Assert.Equal(0x0106, connection.ReadConfigFromFlash());

            var block = Enumerable.Repeat((byte)0xFF, 64).ToArray();
            var start = new DateTime(2026, 3, 4, 5, 6, 7);
            // Builds a 64-byte block of 0xFF with an entry from offset 32: transponder data, user
            // type at 39, start time at 40 and end time at 44.
            MEKConverter.ConvertTransponderToTrData(4711, false, true).CopyTo(block, 32);
            block[39] = (byte)UserType.User;
            MEKConverter.ConvertTimeToEKM(start, block, 40);
            MEKConverter.ConvertTimeToEKM(start.AddMinutes(5), block, 44);
            _module.Flash[0x0104] = block;
            // Log address 0x0106 is served from the block stored under key 0x0104, starting at
            // offset 32.
            var entry = connection.ReadLogEntryFromFlash(0x0106);
            Assert.Equal((4711L, true, UserType.User, (DateTime?)start, (DateTime?)start.AddMinutes(5)),
                (entry.TransponderNr, entry.Relais, entry.UserType, entry.Time, entry.EndTime));

            _module.Flash[0x0104] = new byte[64];
            // The zeroed block still reads 0xFF because ReadRawFromFlash returns the earlier read
            // again; only one ReadFlash frame with byte 5 equal to 01 was sent.
            Assert.Equal(0xFF, connection.ReadRawFromFlash(0x0104)[8]);
            Assert.Single(_module.ReceivedFrames(MEKCommand.ReadFlash), f => f[5] == 0x01);
            // Passing true forces a new read, which sees the zeroed block.
            Assert.Equal(0x00, connection.ReadRawFromFlash(0x0104, true)[8]);

            Assert.True(connection.EraseFlash());
            // After EraseFlash the block reads back as 0xFF again.
            Assert.Equal(0xFF, connection.ReadRawFromFlash(0x0104, true)[8]);
        }

        [Fact]
        public void DmTimesAreWritten()
        {
            using var connection = StandIn.Connect(_module);
            connection.WriteDmTimes(1, 2, 3, 4, 5);
            // Each time goes out as a 16-bit value, high byte first, so five times give 10 bytes.
            Assert.Equal(new byte[] { 0, 1, 0, 2, 0, 3, 0, 4, 0, 5 }, _module.DmTimes);
            // An optional sixth value, 0x0106, appends bytes 01 06.
            connection.WriteDmTimes(1, 2, 3, 4, 5, 0x0106);
            Assert.Equal(new byte[] { 1, 6 }, _module.DmTimes[10..]);
            connection.WriteDmTimes(1, 2, 3, 4, 5, 6, 7, 8, 9);
            // Nine times give 18 bytes and ten give 20, with the tenth in bytes 18 and 19.
            Assert.Equal(18, _module.DmTimes.Length);
            connection.WriteDmTimes(1, 2, 3, 4, 5, 6, 7, 8, 9, 10);
            Assert.Equal(new byte[] { 0, 10 }, _module.DmTimes[18..]);

            // an FS hybrid gets the length byte 0x12 and answers 19 bytes
            var fsModule = new Module(0x45, 0x20);
            using var fsConnection = StandIn.Connect(fsModule);
            // The FS hybrid accepts six times, 12 bytes, but refuses nine.
            fsConnection.WriteDmTimes(1, 2, 3, 4, 5, 6);
            Assert.Equal(0x12, fsModule.ReceivedFrames(MEKCommand.WriteDmTime).Single()[1]);
            Assert.Equal(12, fsModule.DmTimes.Length);
            Assert.Throws<NotSupportedException>(() => fsConnection.WriteDmTimes(1, 2, 3, 4, 5, 6, 7, 8, 9));
        }

        [Fact]
        public void OperatingHourCounters()
        {
            using var connection = StandIn.Connect(_module);
            connection.WriteBtrCount(123456789012);
            // The counter round-trips a value above 32 bits.
            Assert.Equal(123456789012, connection.ReadBtrCount());
            connection.WriteEffBtrCount(42);
            Assert.Equal(42, connection.ReadEffBtrCount());
            // Writing the counters on the default module sends no ProgramModuleAddress command.
            Assert.Empty(_module.ReceivedFrames(MEKCommand.ProgramModuleAddress));

            var fsModule = new Module(0x45, 0x20);
            using var fsConnection = StandIn.Connect(fsModule);
            fsConnection.WriteBtrCount(77);
            // On the FS hybrid, WriteBtrCount(77) puts 0xFFAE, high byte first, into bytes 2 and 3
            // of the WriteUsageTime frame, and the module address stays 0x1234.
            Assert.Equal(0xFFAE, fsModule.ReceivedFrames(MEKCommand.WriteUsageTime).Single()[2] * 256 + fsModule.ReceivedFrames(MEKCommand.WriteUsageTime).Single()[3]);
            Assert.Equal((0x1234u, 0x1234u), (fsModule.Address, fsConnection.ModuleAddress));
            Assert.Equal(77, fsConnection.ReadBtrCount());
        }

        [Fact]
        public void MaintenanceTimers()
        {
            using var connection = StandIn.Connect(_module);
            connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.Bhz, 1, 2, 3);
            connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.EffBhz, 4, 5, 1099511627775);
            var bhz = connection.ReadMaintenanceTimerDuration(MaintenanceTimerType.Bhz);
            Assert.Equal((1L, 2L, 3L), (bhz.WarningDuration, bhz.AlarmDuration, bhz.DueDuration));
            // 1099511627775 is 2^40 - 1 and round-trips; a negative value or 2^40 throws
            // ArgumentOutOfRangeException below.
            Assert.Equal(1099511627775, connection.ReadMaintenanceTimerDuration(MaintenanceTimerType.EffBhz).DueDuration);

            var time = new DateTime(2027, 1, 1);
            connection.WriteMaintenanceTimerTime(time, time.AddDays(1), time.AddDays(2));
            var times = connection.ReadMaintenanceTimerTime();
            Assert.Equal(((DateTime?)time, (DateTime?)time.AddDays(1), (DateTime?)time.AddDays(2), (MaintenanceTimerState)0),
                (times.WarningTime, times.AlarmTime, times.DueTime, times.State));

            Assert.Throws<ArgumentOutOfRangeException>(() => connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.Bhz, -1, 2, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => connection.WriteMaintenanceTimerDuration(MaintenanceTimerType.Bhz, 1, 2, 1099511627776));
        }

        [Fact]
        public void EventsAndOfflineTimers()
        {
            using var connection = StandIn.Connect(_module);
            var config = new EventsTimerConfiguration { EventMode = EventsTimerMode.RecordUsageOn, Event1HystOn = 3, Event2HystOff = 7 };
            connection.WriteEventsTimer(config);
            // Only the Payload bytes are compared, so the configuration must round-trip through
            // its encoded form.
            Assert.Equal(config.Payload, connection.ReadEventsTimer().Payload);

            connection.SetOfflineTimer(1, 2, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, _module.OfflineTimer);
            // A third value of 251 is out of range, while 3 is accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => connection.SetOfflineTimer(1, 2, 251));
        }

        [Fact]
        public void ClearCrashSendsCellZero()
        {
            using var connection = StandIn.Connect(_module);
            _module.Cells7[0] = Bytes(7);
            _module.CrashAndLed = 0x7F;
            _module.Status = 0x20;
            // ClearCrash changes CrashAndLed from 0x7F to 0x10, and afterwards the status no
            // longer reports a crash.
            connection.ClearCrash();
            Assert.Equal(0x10, _module.CrashAndLed);
            Assert.False(connection.GetModuleStatus().IsCrash);
        }

        [Fact]
        public void ModuleAddressAndBaudrate()
        {
            using var connection = StandIn.Connect(_module);
            connection.ProgramModuleAddress(0x4321);
            // The connection takes on the new address, so later commands such as GetVersion still
            // reach the module.
            Assert.Equal((0x4321u, 0x4321u), (_module.Address, connection.ModuleAddress));
            Assert.Equal(0x46, connection.GetVersion().ModuleType);
            connection.SetBaudrate(HybridBaudrate.BR115200);
            // 115200 is sent as 2D 00 followed by its bitwise complement D2 FF.
            Assert.Equal(new byte[] { 0x2D, 0x00, 0xD2, 0xFF }, _module.BaudrateSetting);
        }

        [Fact]
        public void SensorMacsAndConfigBytes()
        {
            using (var connection = StandIn.Connect(_module))
            {
                connection.WriteBeladungsSensorMac(PhysicalAddress.Parse("01-02-03-04-05-06"), 300);
                // The six MAC bytes are followed by 300 as 01 2C, high byte first.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0x01, 0x2C }, _module.BeladungsSensorMac);
                connection.WriteModPlusConfigByte1((MEKHybridProtocol.ModPlusConfigByte1)0x21);
                Assert.Equal(0x21, (byte)connection.ReadModPlusConfigByte1());
                connection.WriteVdiConfigByte1((MEKHybridProtocol.VdiConfigByte1Bits)0x42);
                Assert.Equal(0x42, (byte)connection.ReadVdiConfigByte1());
            }

            var smartLock = new Module(0x33, 0x08);
            using var lockConnection = StandIn.Connect(smartLock);
            lockConnection.SmartLockWriteConfigByte1(ConfigByte1Bits.BluetoothActive | ConfigByte1Bits.SleepModeOff);
            Assert.Equal(ConfigByte1Bits.BluetoothActive | ConfigByte1Bits.SleepModeOff, lockConnection.SmartLockReadConfigByte1());
            lockConnection.SmartLockWriteElektrolytSensorBatteryMac(new List<PhysicalAddress>
                { PhysicalAddress.Parse("01-02-03-04-05-06"), PhysicalAddress.Parse("0A-0B-0C-0D-0E-0F") });
            // The two MACs are stored back to back, 12 bytes in all.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 10, 11, 12, 13, 14, 15 }, smartLock.ElektrolytSensorMacs);
            Assert.Equal(0x2345u, lockConnection.SmartLockReadSerialNumber());
        }

        [Fact]
        public void AutoHoldSendsHoldCommandsUntilTheModuleIsLost()
        {
            using var connection = StandIn.Connect(_module);
            // With HoldAfter 200 and HoldCommandFrequency 50, 800 ms of idle time must bring more
            // than two extra GetModuleAddress queries.
            connection.HoldAfter = 200;
            connection.HoldCommandFrequency = 50;
            var lost = new ManualResetEventSlim();
            connection.ModuleLost += (sender, args) => lost.Set();

            var addressQueries = _module.ReceivedFrames(MEKCommand.GetModuleAddress).Count;
            connection.AutoHoldMode = HoldMode.GetModuleAddress;
            Thread.Sleep(800);
            Assert.True(_module.ReceivedFrames(MEKCommand.GetModuleAddress).Count > addressQueries + 2);

            connection.AutoHoldMode = HoldMode.BlinkAlternating;
            Thread.Sleep(800);
            // BlinkAlternating sends SpecialFunction frames whose byte 5 takes both 0x01 and 0x02.
            var leds = _module.ReceivedFrames(MEKCommand.SpecialFunction).Select(f => f[5]).ToList();
            Assert.Contains((byte)0x01, leds);
            Assert.Contains((byte)0x02, leds);
            Assert.False(lost.IsSet);

            connection.AutoHoldMode = HoldMode.GetModuleAddress;
            // Once the module's address changes, the hold queries must raise ModuleLost within 3
            // seconds; the mode is then turned off so that no more hold commands follow.
            _module.Address = 0x9999;
            Assert.True(lost.Wait(3000));
            connection.AutoHoldMode = HoldMode.Off;
        }

        [Fact]
        public void LostOrChangedModule()
        {
            using var connection = StandIn.Connect(_module);
            connection.Stream.ReadTimeout = 300;
            // One try per command and a 300 ms read timeout make each failure below quick.
            connection.MaxCommandTries = 1;
            var lost = 0;
            // ModuleLost is counted once in total across the three failures below.
            connection.ModuleLost += (sender, args) => lost++;

            Assert.Throws<CommandNotSupportedException>(() =>
                connection.SendRawCommand(EasykeyProtocol.CreateCommand(MEKCommand.ReadBeladungsSensorMac, 0x0D, connection.ModuleAddress)));
            _module.Address = 0x5555;
            // A module answering from another address gives ModuleChangedException, and a dropped
            // client gives ConnectionClosedException.
            Assert.Throws<ModuleChangedException>(() => connection.GetVersion());
            _module.DropClient();
            Assert.Throws<ConnectionClosedException>(() => connection.GetVersion());
            Assert.Equal(1, lost);
        }

        [Fact]
        public void UnsolicitedFrameIsRead()
        {
            using var connection = StandIn.Connect(_module);
            // After the raw HoldON; command, ReadEasykeyResponse picks up an AccStatus frame whose
            // text carries EkNr:1234;, matching the module address 0x1234.
            connection.SendRawCommand(AccProtocol.CreateAccCommand(connection.ModuleAddress, "HoldON;"));
            var response = connection.ReadEasykeyResponse();
            Assert.Equal(MEKCommand.AccStatus, response.Command);
            Assert.Contains("EkNr:1234;", System.Text.Encoding.ASCII.GetString(response.RawData));
        }
    }
}
