/*
 * Unit tests that pin the byte frames, range checks, time and number encodings, CRC,
 * version-dependent capabilities, status parsing and firmware loading of the Easykey hybrid
 * protocol classes to fixed expected values. Each test builds inputs directly and compares
 * results, so the tests share no state and can run in any order.
 */
using System;
using System.IO;
using System.Text;
using OBRELIA.Easykey.Hybrid;
using OBRELIA.Easykey.Hybrid.Firmware;
using OBRELIA.Easykey.Hybrid.Util.Crypto;
using Xunit;

namespace OBRELIA.Easykey.Hybrid.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void BuildersFrameCommandsWithChecksum()
        {
            // Checksum takes a buffer, a start index and a count, so here only the single byte
            // 0x01 at index 1 is summed into the expected 0x03.
            Assert.Equal(0x03, EasykeyProtocol.Checksum(new byte[] { 0x00, 0x01 }, 1, 1));
            // In these frames the address 0x1234 appears as 0x12, 0x34 right after the two leading
            // bytes, most significant byte first.
            Assert.Equal(new byte[] { 0x2A, 0x07, 0x12, 0x34, 0x00, 0x3F }, HybridProtocol.BuildGetVersionCommand(0x1234));
            Assert.Equal(new byte[] { 0x4A, 0x00, 0x05, 0x01, 0x11 }, AtMegaProtocol.BuildBootloaderGetVersionCommand());
            // 'é' is 0x82 in code page 850
            Assert.Equal(new byte[] { 0x2A, 0x07, 0x12, 0x34, 0x55, 0x82, 0x2F }, AccProtocol.CreateAccCommand(0x1234, "é"));
            Assert.Equal(new byte[] { 0x2A, 0x0A, 0x12, 0x34, 0xFE, 0x08, 0x35 }, SmartLockProtocol.BuildReadSerialNumberCommand(0x1234));
            Assert.Equal(new byte[] { 0x2A, 0x05, 0x00, 0x00, 0x8D, 0x44 }, SmartLockProtocol.BuildActivateBootloaderCommand());
            Assert.Equal(new byte[] { 0x2A, 0x06, 0x12, 0x34, 0x1A, 0x05, 0x3D },
                MEKHybridProtocol.BuildWriteVdiConfigByte1Command(0x1234, (MEKHybridProtocol.VdiConfigByte1Bits)0x05));

            // The three CrashLevelConfig arguments come back as 0x01, 0x00 and 0x10 in bytes 18 to
            // 20 (the range 18..21 excludes its end), in argument order.
            var relaisAndLed = HybridProtocol.BuildSetRelaisAndLedCommand(0x1234, new ModuleStatus(0x44), CrashAndLedStatus.RedLedBlink,
                BatteryState.LoginPossible, true, CrashLevelConfig.LogPassiveCrash, CrashLevelConfig.None, CrashLevelConfig.LogActiveCrash);
            Assert.Equal(22, relaisAndLed.Length);
            // ModuleStatus 0x44 is copied as is into byte 5, ahead of the LED, battery and flag
            // bytes.
            Assert.Equal(new byte[] { 0x44, 0x10, 0x04, 0, 0, 0x01 }, relaisAndLed[5..11]);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x10 }, relaisAndLed[18..21]);
        }

        [Fact]
        public void RangeChecksThrow()
        {
            // Both calls fail on a single argument: 51 in the third position, then 0 in the last.
            Assert.Throws<ArgumentOutOfRangeException>(() => HybridProtocol.BuildSetOfflineTimerCommand(1, 0, 51, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => HybridProtocol.BuildSetOfflineTimerCommand(1, 0, 1, 0));
            // The 7-byte and 12-byte EEPROM writes reject data one byte shorter than their names.
            Assert.Throws<ArgumentOutOfRangeException>(() => HybridProtocol.BuildWriteEEPromData7ByteCommand(1, 0, new byte[6]));
            Assert.Throws<ArgumentOutOfRangeException>(() => HybridProtocol.BuildWriteEEPromData12ByteCommand(1, 0, new byte[11]));
            Assert.Throws<ArgumentOutOfRangeException>(() => AtMegaProtocol.BuildBootloaderProgramPageCommand(0, new byte[100]));
            Assert.Throws<ArgumentOutOfRangeException>(() => AccProtocol.CreateAkTextStartReceive("1234567", 1, 1, 1));
        }

        [Fact]
        public void MEKConverterRoundTripsAtTheRangeEnds()
        {
            // One second after 2000-01-01 midnight encodes as 0, 0, 0, 1, so the time is a
            // big-endian count of seconds from that start.
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, MEKConverter.ConvertTimeToEKM(new DateTime(2000, 1, 1, 0, 0, 1)));
            var max = HybridCapabilities.ForVersion(0x46, 0x72).MaxExpirationDate;
            Assert.Equal(max, MEKConverter.ParseEKMTime(MEKConverter.ConvertTimeToEKM(max), 0));
            // Four zero bytes parse to null, not to the start instant.
            Assert.Null(MEKConverter.ParseEKMTime(new byte[4], 0));

            var duration = new byte[6];
            // 1099511627775 is 2^40 - 1, which fills exactly five bytes with 0xFF; they are
            // written from offset 1, so byte 0 stays 0.
            MEKConverter.ConvertDurationToEKM(1099511627775L, duration, 1, 5);
            Assert.Equal(new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, duration);
            Assert.Equal(1099511627775L, MEKConverter.ParseDuration(duration, 1, 5));

            var ints = new byte[4];
            // -2 is written as its two's complement, most significant byte first.
            MEKConverter.WriteIntBytes(-2, ints, 0);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, ints);
            // With both flags false the first byte is 0, and -1 shows up as six 0xFF bytes, its
            // low 48 bits.
            Assert.Equal(new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, MEKConverter.ConvertTransponderToTrData(-1, false, false));
            // Both flags set give 0x03 in the first byte, followed by the 48-bit number in
            // big-endian order.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, MEKConverter.ConvertTransponderToTrData(0x0123456789AB, true, true));
        }

        [Fact]
        public void Crc32OfTextsFollowsTheirOrder()
        {
            // CBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9; the
            // result is an eight-character uppercase hex string.
            Assert.Equal("CBF43926", ObreliaCrc32.Calculate(Encoding.ASCII.GetBytes("123456789")));

            var first = new AkLanguage();
            first.AkTextData.Add(new AkTextData { MekmTextId = 1, QuestionText = "Brakes ok?", NoText = "No", YesText = "Yes" });
            var second = new AkLanguage();
            second.AkTextData.Add(new AkTextData { MekmTextId = 2, QuestionText = "Bremsen ok?", NoText = "Nein", YesText = "Ja" });
            var texts = new AkTextCollection();
            texts.Languages.Add(first);
            texts.Languages.Add(second);
            var crc = texts.CalculateCrc();
            Assert.Equal(8, crc.Length);
            // Reversing the language list must change the CRC, so the order of the languages is
            // part of the checksum.
            texts.Languages.Reverse();
            Assert.NotEqual(crc, texts.CalculateCrc());
        }

        [Fact]
        public void CapabilitiesFollowTypeAndVersion()
        {
            // For module type 0x44 the special function starts at version 0x59, and the two-relay
            // commands end after 0x7F.
            Assert.False(HybridCapabilities.ForVersion(0x44, 0x58).SupportsSpecialFunction());
            Assert.True(HybridCapabilities.ForVersion(0x44, 0x59).SupportsSpecialFunction());
            Assert.True(HybridCapabilities.ForVersion(0x44, 0x7F).SupportsTwoRelaisCommands());
            Assert.False(HybridCapabilities.ForVersion(0x44, 0x80).SupportsTwoRelaisCommands());
            Assert.False(HybridCapabilities.ForVersion(0x44, 0x80).NeedsSpecialVersionForSetBtr());
            // For type 0x46 the special version for SetBtr is needed only at 0x10 here, the same
            // version that first enables the F10 commands.
            Assert.True(HybridCapabilities.ForVersion(0x46, 0x10).NeedsSpecialVersionForSetBtr());
            Assert.False(HybridCapabilities.ForVersion(0x46, 0x11).NeedsSpecialVersionForSetBtr());
            Assert.False(HybridCapabilities.ForVersion(0x46, 0x0F).SupportsF10Commands());
            Assert.True(HybridCapabilities.ForVersion(0x46, 0x10).SupportsF10Commands());
            Assert.False(HybridCapabilities.ForVersion(0x46, 0x4F).IsMEKHybrid());
            Assert.True(HybridCapabilities.ForVersion(0x46, 0x50).SupportsThreeLevelCrashLogic());
            Assert.True(HybridCapabilities.ForVersion(0x33, 0x07).SupportsSmartLockElektrolytSensor());
            Assert.False(HybridCapabilities.ForVersion(0x31, 0x07).SupportsSmartLockSerialNumber());
            // Type 0x45 caps expiration at the end of 2031, and its fixed-transponder count
            // differs from type 0x31.
            Assert.Equal(new DateTime(2031, 12, 31), HybridCapabilities.ForVersion(0x45, 0x20).MaxExpirationDate);
            Assert.Equal(2, HybridCapabilities.ForVersion(0x45, 0x20).GetNumberOfFixedTransponders());
            Assert.Equal(4, HybridCapabilities.ForVersion(0x31, 0x01).GetNumberOfFixedTransponders());
            Assert.False(HybridCapabilities.ForVersion(0x45, 0x20).UsesMasterFlags());
            Assert.True(HybridCapabilities.ForVersion(0x32, 0x01).UsesMasterFlags());
            // For type 0x44 UsesMasterFlags throws rather than answering.
            Assert.Throws<NotImplementedException>(() => HybridCapabilities.ForVersion(0x44, 0x60).UsesMasterFlags());
        }

        [Fact]
        public void ExtendedStatusReadsShortAndLongBodies()
        {
            // This ten-byte frame carries the short body: 0x80 in byte 4 sets the crash flag and
            // byte 7 gives StatusAddress 0x02.
            var shortStatus = new GetExtendedModuleStatusResponse(new byte[] { 0x2A, 0x08, 0x12, 0x34, 0x80, 0x00, 0x20, 0x02, 0x11, 0xCC });
            Assert.True(shortStatus.ModuleStatus.IsCrash);
            Assert.Equal(0x02, shortStatus.StatusAddress);
            Assert.Equal(CrashAndLedStatus.ActiveFlash | CrashAndLedStatus.RedLedBlink, shortStatus.CrashAndLedStatus);
            // The short body has no module type or time, so both come back null.
            Assert.Null(shortStatus.ModuleType);
            Assert.Null(shortStatus.CurrentTime);

            var frame = new byte[23];
            // The 16 bytes land at offsets 6 to 21 of a 23-byte frame, which puts module type 0x46
            // at offset 9 and the time bytes 0, 0, 0, 61 at offsets 18 to 21.
            new byte[] { 0x44, 0x01, 0x00, 0x46, 0x72, 0x01, 0, 0, 0x04, 0x01, 0x02, 0x04, 0, 0, 0, 61 }.CopyTo(frame, 6);
            var longStatus = new GetExtendedModuleStatusResponse(frame);
            Assert.True(longStatus.ModuleStatus.IsLoggedOn);
            Assert.Equal((byte)0x46, longStatus.ModuleType);
            Assert.True(longStatus.RepairMode);
            Assert.Equal(BatteryState.LoginPossible, longStatus.Battery);
            Assert.Equal(MaintenanceTimerState.DueActive, longStatus.MaintenanceTimerDue);
            // 61 seconds after the 2000 start reads as 00:01:01.
            Assert.Equal(new DateTime(2000, 1, 1, 0, 1, 1), longStatus.CurrentTime);
        }

        [Fact]
        public void FirmwareBundleChecksTheStartSequence()
        {
            var bundle = new FirmwareBundle();
            // A file that begins with the Intel HEX end-of-file record is rejected with
            // IOException.
            Assert.Throws<IOException>(() => bundle.LoadFirmwareF(new MemoryStream(Encoding.ASCII.GetBytes(":00000001FF\n"))));
            // After an extended linear address record it loads, and the stored lines lose their CR
            // and LF.
            bundle.LoadFirmwareF(new MemoryStream(Encoding.ASCII.GetBytes(":020000040000FA\r\n:00000001FF\r\n")));
            Assert.Equal(new[] { ":020000040000FA", ":00000001FF" }, bundle.FirmwareF);
        }

        [Fact]
        public void AtMegaStrategyFollowsTheBootloaderType()
        {
            var bundle = new FirmwareBundle();
            // Only the SmartLock V1 image is loaded at this point, so asking for MEK_HYBRID fails
            // below.
            bundle.LoadFirmwareSmartLockV1(new MemoryStream(new byte[] { 1 }));
            var v1 = AtMegaFirmwareStrategy.FromBootloaderType(BootloaderType.SMARTLOCK_V1, bundle);
            // V1 uses 128-byte pages times 256 pages, which is 32768 bytes, and no hardware echo.
            Assert.Equal((128, 256, false), (v1.PageSize, v1.NumberOfPages, v1.HasHardwareEcho));
            // The strategy keeps the bundle's own firmware instance rather than a copy.
            Assert.Same(bundle.FirmwareSmartLockV1, v1.Firmware);
            Assert.Throws<ArgumentException>(() => AtMegaFirmwareStrategy.FromBootloaderType(BootloaderType.MEK_HYBRID, bundle));

            bundle.LoadFirmwareAtMega1284(new MemoryStream(new byte[] { 2 }));
            var mek = AtMegaFirmwareStrategy.FromBootloaderType(BootloaderType.MEK_HYBRID, bundle);
            // MEK_HYBRID uses 256-byte pages times 512 pages, which is 131072 bytes, with a
            // hardware echo.
            Assert.Equal((256, 512, true), (mek.PageSize, mek.NumberOfPages, mek.HasHardwareEcho));
            Assert.Same(bundle.FirmwareAtMega1284, mek.Firmware);
            // MEK_HYBRID_V2 uses the same loaded firmware but turns off the hardware echo.
            Assert.False(AtMegaFirmwareStrategy.FromBootloaderType(BootloaderType.MEK_HYBRID_V2, bundle).HasHardwareEcho);
        }
    }
}
