using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleStandIn;
using OBRELIA.Easykey.Hybrid.CommandSets;
using OBRELIA.Easykey.Hybrid.Firmware;
using OBRELIA.SerialPort;
using Xunit;

namespace OBRELIA.Easykey.Hybrid.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// Bytes 0 to 299; the byte cast wraps, so 256 becomes 0 again.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        private static Stream Hex(params string[] records)
        {
            // Wraps the records in an Intel HEX file: an extended linear address record for zero
            // comes first and an end-of-file record comes last, one line each.
            return new MemoryStream(Encoding.ASCII.GetBytes(":020000040000FA\n" + string.Join("\n", records) + "\n:00000001FF\n"));
        }

        /// <summary>
        /// The default F record is valid: 04+00+00+00+01+02+03+04 sums to 0x0E, and F2 is that
        /// sum's two's complement. Tests pass an F3 record to get a line whose checksum does not
        /// match.
        /// </summary>
        private static FirmwareBundle Bundle(string firmwareF = ":0400000001020304F2")
        {
            var bundle = new FirmwareBundle();
            bundle.LoadFirmwareF(Hex(firmwareF));
            bundle.LoadFirmwareDNew(Hex(":0400040005060708DE"));
            bundle.LoadFirmwareDOld(Hex(":02000800AABB91"));
            bundle.LoadFirmwareSmartLockV1(new MemoryStream(Image));
            bundle.LoadFirmwareAtMega1284(new MemoryStream(Image));
            return bundle;
        }

        private static byte[] Padded(int pageSize)
        {
            // Pads the image with 0xFF up to whole pages. With 256-byte pages, 300 bytes round up
            // to 2 pages, which is 512 bytes with 212 bytes of 0xFF; with 128-byte pages they need
            // 3 pages and 84 bytes of padding.
            var pages = (Image.Length + pageSize - 1) / pageSize;
            return Image.Concat(Enumerable.Repeat((byte)0xFF, pages * pageSize - Image.Length)).ToArray();
        }

        private static byte[] Pages(Module module)
        {
            // Joins the pages the module stored in address order, for comparison with Padded.
            return module.AtMegaPages.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray();
        }

        [Fact]
        public void HybridBootloaderTakesTheImageOverASocket()
        {
            var module = new Module();
            using var connection = StandIn.Connect(module);
            // A short read timeout stops reads that get no answer from stalling the test.
            connection.Stream.ReadTimeout = 300;
            Assert.Equal(BootloaderType.NOT_DETECTED, connection.DetectActivatedBootloader());
            var flasher = new DirectHybridFirmwareFlasher { Connection = connection };
            Assert.Throws<InvalidOperationException>(() => flasher.Flash());

            var bundle = Bundle();
            var progress = new List<ProgressEventArgs>();
            flasher.FirmwareBundle = bundle;
            flasher.Progress += (sender, args) => progress.Add(args);
            // Each pass picks the image by bootloader and type: an old hybrid bootloader gets
            // FirmwareDOld, a newer one FirmwareDNew, and FlashTypeF selects FirmwareF. The module
            // must end up with exactly those lines and in App mode.
            foreach (var (typeF, oldBootloader, image) in new[] { (false, true, bundle.FirmwareDOld), (false, false, bundle.FirmwareDNew), (true, false, bundle.FirmwareF) })
            {
                module.HexLines.Clear();
                module.OldHybridBootloader = oldBootloader;
                flasher.FlashTypeF = typeF;
                flasher.Flash();
                Assert.Equal(image, module.HexLines);
                Assert.Equal(ModuleMode.App, module.Mode);
            }
            Assert.Equal((2, 3), (progress.Last().Progress, progress.Last().Total));
        }

        [Fact]
        public void FailedHybridUploadRestartsAtLineZeroAndNamesTheFailingLine()
        {
            var module = new Module();
            using var connection = StandIn.Connect(module);
            connection.Stream.ReadTimeout = 300;
            var flasher = new DirectHybridFirmwareFlasher { Connection = connection, FlashTypeF = true };
            // The second data record carries F3 instead of F2. The four-line file therefore fails
            // at cell 2, the bad record, counting the address record as cell 0.
            flasher.FirmwareBundle = Bundle(":0400000001020304F2\n:0400000001020304F3");
            var error = Assert.Throws<ModuleErrorException>(() => flasher.Flash());
            Assert.Equal("Error transferring firmware at cell 2/4", error.Message);
            // The address record, line zero, reaches the module three times, so after a failure
            // the upload starts again from the first line rather than from the failing one.
            Assert.Equal(3, module.HexLines.Count(line => line == ":020000040000FA"));
        }

        /// <summary>
        /// Serves the module on one end of a socat pty pair and opens the other end at 19200 baud.
        /// </summary>
        private static Process Pty(Module module, out SerialPortBase hostPort)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/module pty,raw,echo=0,link={dir}/host");
            // Waits up to 50 × 100 ms, 5 seconds in all, for socat to create both links before
            // they are opened.
            for (var wait = 0; wait < 50 && !(File.Exists($"{dir}/module") && File.Exists($"{dir}/host")); wait++)
                Thread.Sleep(100);
            var modulePort = new SerialPortBase($"{dir}/module", 9600);
            modulePort.Open();
            // A background thread does not keep the test process alive once the test ends.
            new Thread(() => module.Serve(modulePort.BaseStream)) { IsBackground = true }.Start();
            hostPort = new SerialPortBase($"{dir}/host", 19200);
            hostPort.Open();
            return socat;
        }

        [Fact]
        public void HybridFirmwareFlashesOverASerialPort()
        {
            var module = new Module();
            using var socat = Pty(module, out var hostPort);
            try
            {
                // Two stop bits and 19200 baud are set before flashing, so the last assert can
                // check that Flash leaves the port settings as it found them.
                hostPort.StopBits = 2;

                using var connection = new HybridConnection(hostPort);
                connection.Stream.ReadTimeout = 300;
                var firmware = new HybridFirmware { flashTypeF = true };
                var bundle = Bundle();
                firmware.RegisterFirmwareFiles(bundle);
                firmware.Flash(connection, out var done, out var total);
                Assert.Equal(bundle.FirmwareF, module.HexLines);
                Assert.Equal((2, 3), (done, total));
                Assert.Equal((19200, 2.0), (hostPort.BaudRate, hostPort.StopBits));

                using var socketConnection = StandIn.Connect(module, false);
                // A connection over a socket, with no serial port behind it, makes
                // HybridFirmware.Flash throw ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => firmware.Flash(socketConnection, out _, out _));
            }
            finally
            {
                // socat is killed in finally so that a failed assert does not leave it running;
                // disposing the Process object alone does not stop the process.
                socat.Kill();
            }
        }

        [Fact]
        public async Task ReusedHybridFirmwareFailsAgainOnASecondModule()
        {
            // One HybridFirmware instance is registered once with the file holding the F3 record
            // and then used on two modules; the second flash must fail the same way as the first.
            var firmware = new HybridFirmware { flashTypeF = true };
            firmware.RegisterFirmwareFiles(Bundle(":0400000001020304F3"));
            foreach (var module in new[] { new Module(), new Module() })
            {
                using var socat = Pty(module, out var hostPort);
                try
                {
                    using var connection = new HybridConnection(hostPort);
                    connection.Stream.ReadTimeout = 300;
                    var flash = Task.Run(() => firmware.Flash(connection, out _, out _));
                    // WaitAsync limits each attempt to 30 seconds. A hang shows up as
                    // TimeoutException, which ThrowsAsync does not accept in place of
                    // ModuleErrorException.
                    await Assert.ThrowsAsync<ModuleErrorException>(() => flash.WaitAsync(TimeSpan.FromSeconds(30)));
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void AtMegaBootloaderTakesTheImage()
        {
            // The default module takes 256-byte pages and type 0x31 version 0x05 takes 128-byte
            // pages; each flash raises a single progress event (0, total).
            foreach (var (module, pageSize, total) in new[] { (new Module(), 256, 511), (new Module(0x31, 0x05), 128, 255) })
            {
                using var connection = StandIn.Connect(module, false);
                var flasher = new DirectAtMegaFirmwareFlasher { Connection = connection, FirmwareBundle = Bundle() };
                var progress = new List<ProgressEventArgs>();
                flasher.Progress += (sender, args) => progress.Add(args);
                flasher.Flash();
                Assert.Equal(Padded(pageSize), Pages(module));
                Assert.Equal((0, total), (progress.Single().Progress, progress.Single().Total));
                Assert.Equal(ModuleMode.App, module.Mode);
            }

            // With ProgramPageStatus 2 the module does not accept pages, and the flash ends with
            // Verify failed; both refused flashes below share this one connection.
            var refusing = new Module { ProgramPageStatus = 2 };
            using var refusingConnection = StandIn.Connect(refusing, false);
            var noImage = new DirectAtMegaFirmwareFlasher { Connection = refusingConnection, FirmwareBundle = new FirmwareBundle() };
            // A bundle without the AtMega image is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => noImage.Flash());
            var refused = new DirectAtMegaFirmwareFlasher { Connection = refusingConnection, FirmwareBundle = Bundle() };
            Assert.Equal("Verify failed", Assert.Throws<ModuleErrorException>(() => refused.Flash()).Message);
            // Exactly three ProgramPage frames, the ones starting with 0x4A, reach this module
            // across both flashes.
            lock (refusing.Received)
                Assert.Equal(3, refusing.Received.Count(f => f[0] == 0x4A && f[3] == (byte)AtMegaBootloaderCommand.ProgramPage));
        }

        [Fact]
        public void OlderFlashersTakeTheSmartLockImage()
        {
            var first = new Module(0x31, 0x05);
            using (var connection = StandIn.Connect(first, false))
                new AtMegaFirmware().Flash(connection, Bundle());
            Assert.Equal(Padded(128), Pages(first));

            var second = new Module(0x32, 0x05);
            var progress = new List<ProgressEventArgs>();
            var smartLockFirmware = new SmartLockFirmware();
            smartLockFirmware.Progress += (sender, args) => progress.Add(args);
            using (var connection = StandIn.Connect(second, false))
                smartLockFirmware.Flash(connection, Bundle());
            // SmartLockFirmware on type 0x32 writes 256-byte pages, returns the module to App mode
            // and raises one progress event.
            Assert.Equal(Padded(256), Pages(second));
            Assert.Equal(ModuleMode.App, second.Mode);
            Assert.Single(progress);
        }

        [Fact]
        public void AtMegaBootloaderCalls()
        {
            var module = new Module { Mode = ModuleMode.AtMegaBootloader };
            using var connection = StandIn.Connect(module, false);
            connection.ActivateAtMegaBootloader();
            // A module already in the AtMega bootloader needs no ActivateBootloader command.
            Assert.Empty(module.ReceivedFrames(MEKCommand.ActivateBootloader));
            connection.AtMegaBootloaderSetLed(true, false, true);
            // The three LED arguments map to bits 0, 1 and 2, so true, false, true gives 0x05.
            Assert.Equal(0x05, module.AtMegaLeds);
            Assert.Equal(0x2345u, connection.AtMegaBootloaderReadSerialNumber());
            module.AtMegaMajorVersion = 0xC2;
            // Major version 0xC2 is reported as MEK_HYBRID_V2, while 0x40 gives no bootloader type
            // and throws.
            Assert.Equal(BootloaderType.MEK_HYBRID_V2, connection.AtMegaBootloaderGetVersion());
            module.AtMegaMajorVersion = 0x40;
            Assert.Throws<ModuleErrorException>(() => connection.AtMegaBootloaderGetVersion());
        }
    }
}
