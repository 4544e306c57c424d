// Stand-in for an Easykey hybrid module, not a real device: it keeps a module's state in memory
// and answers the library's frames as a module would, in app mode (0x2A frames), in the AtMega
// bootloader (0x4A frames) and in the hybrid bootloader (Intel HEX lines). Every reply is built
// from what it was sent or from its state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OBRELIA.Easykey.Hybrid;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace ModuleStandIn
{
    public enum ModuleMode { App, AtMegaBootloader, HybridBootloader }

    public class Module
    {
        private static readonly Encoding Cp850 = CodePagesEncodingProvider.Instance.GetEncoding(850);
        private static readonly byte[] Empty = new byte[0];

        private readonly object _writeLock = new object();
        private Stream _stream;
        private Action _afterReply;
        private volatile bool _uploading;
        private volatile int _bootloaderSession;
        private DateTime _clockSetTo = DateTime.UtcNow;
        private DateTime _clockSetAt = DateTime.UtcNow;

        public Module(byte type = 0x46, byte version = 0x72)
        {
            Type = type;
            Version = version;
        }

        public uint Address = 0x1234;
        public byte Type;
        public byte Version;
        public volatile ModuleMode Mode;
        /// <summary>Identify as the old hybrid bootloader (a18) instead of the new one (a32).</summary>
        public bool OldHybridBootloader;
        /// <summary>AtMega bootloader major version of a MEK hybrid: 0x32, or 0xC2.</summary>
        public byte AtMegaMajorVersion = 0x32;
        /// <summary>Status the AtMega bootloader answers to ProgramPage; a page is stored only with 0.</summary>
        public byte ProgramPageStatus;
        public uint SerialNumber = 0x00012345;
        public uint IpStatus;

        public byte Status = 0x60;
        public byte StatusAddress, CrashAndLed, Battery, Repair, D6, D7, Leds, AtMegaLeds;
        public byte ModPlusConfig, VdiConfig, SmartLockConfig;
        public readonly byte[] MaintenanceStates = new byte[3];
        public byte[] CrashLevels, DmTimes, OfflineTimer, BaudrateSetting, BeladungsSensorMac, ElektrolytSensorMacs;
        public byte[] EventsTimer = new byte[12];
        public long UsageTime, EffUsageTime;

        public readonly Dictionary<int, byte[]> Cells7 = new Dictionary<int, byte[]>();
        public readonly Dictionary<int, byte[]> Cells12 = new Dictionary<int, byte[]>();
        public readonly Dictionary<byte, byte[]> MaintenanceTimers = new Dictionary<byte, byte[]>();
        /// <summary>64-byte flash blocks by block address (a multiple of 4); missing blocks read 0xFF.</summary>
        public readonly Dictionary<int, byte[]> Flash = new Dictionary<int, byte[]>();
        public readonly Dictionary<int, byte[]> AtMegaPages = new Dictionary<int, byte[]>();
        public readonly List<string> AccTexts = new List<string>();
        public readonly List<string> HexLines = new List<string>();
        /// <summary>Every frame with a valid checksum, 0x2A and 0x4A alike.</summary>
        public readonly List<byte[]> Received = new List<byte[]>();

        public DateTime Clock
        {
            get { return _clockSetTo + (DateTime.UtcNow - _clockSetAt); }
            set
            {
                _clockSetTo = value;
                _clockSetAt = DateTime.UtcNow;
            }
        }

        private HybridCapabilities Capabilities
        {
            get { return HybridCapabilities.ForVersion(Type, Version); }
        }

        public List<byte[]> ReceivedFrames(MEKCommand command)
        {
            lock (Received)
                return Received.Where(f => f[0] == 0x2A && f[4] == (byte)command).ToList();
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves one client at a time; port 0 picks a free port, which
        /// is returned.
        /// </summary>
        public int Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                            Serve(client.GetStream());
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Closes the current connection, as a module that is unplugged.
        /// </summary>
        public void DropClient()
        {
            _stream?.Dispose();
        }

        /// <summary>
        /// Answers what arrives on the stream until it ends.
        /// </summary>
        public void Serve(Stream stream)
        {
            _stream = stream;
            var input = new BufferedStream(stream);
            try
            {
                while (true)
                {
                    var b = input.ReadByte();
                    if (b < 0)
                        return;
                    if (Mode == ModuleMode.App && b == 0x2A)
                        HandleAppFrame(input);
                    else if (Mode == ModuleMode.AtMegaBootloader && b == 0x4A)
                        HandleAtMegaFrame(input);
                    else if (Mode == ModuleMode.HybridBootloader && b == ':')
                        HandleHexRecord(input);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is NotSupportedException)
            {
                // the connection was closed
            }
        }

        private void HandleAppFrame(Stream input)
        {
            var header = ReadBytes(input, 4);
            var length = header[0];
            var command = (MEKCommand)header[3];
            var payloadSize = PayloadSize(command, length);
            if (payloadSize < 0)
                return;
            var frame = new byte[] { 0x2A }.Concat(header).Concat(ReadBytes(input, payloadSize + 1)).ToArray();
            if (EasykeyProtocol.Checksum(frame, 1, frame.Length - 2) != frame[frame.Length - 1])
                return;
            var address = (uint)(header[1] * 256 + header[2]);
            if (address != Address && address != 0)
                return;
            lock (Received)
                Received.Add(frame);

            _afterReply = null;
            var data = Answer(command, frame.Skip(5).Take(payloadSize).ToArray());
            if (data == null)
                return;
            var dataLength = command == MEKCommand.WriteDmTime && length == 0x12 ? 0 : length - 5 - payloadSize;
            Reply(frame, data, dataLength);
            _afterReply?.Invoke();
        }

        /// <summary>
        /// Request payload sizes as the library's builders make them; -1 for a command this module
        /// does not know.
        /// </summary>
        private static int PayloadSize(MEKCommand command, byte length)
        {
            switch (command)
            {
                case MEKCommand.GetVersion:
                case MEKCommand.GetModuleAddress:
                case MEKCommand.GetModuleStatus:
                case MEKCommand.ModuleReset:
                case MEKCommand.ReadClock:
                case MEKCommand.ReadUsageTime:
                case MEKCommand.ReadEffUsageTime:
                case MEKCommand.ReadEventsTimer:
                case MEKCommand.ReadModPlusConfigByte1:
                case MEKCommand.ReadVdiConfigByte1:
                case MEKCommand.SmartLockReadConfigByte1:
                    return 0;
                case MEKCommand.ReadMaintenanceTimer:
                case MEKCommand.SmartLockInternalDebuggingTest:
                    return 1;
                case MEKCommand.ReadEEProm7Byte:
                case MEKCommand.ReadEEProm12Byte:
                case MEKCommand.ReadFlash:
                case MEKCommand.EraseFlash:
                    return 2;
                case MEKCommand.AccCommand:
                    return length - 6;
                case MEKCommand.ActivateBootloader:
                    return length == 0x05 ? 0 : 7;
                case MEKCommand.WriteDmTime:
                    return length == 0x12 ? 12 : length - 5;
                case MEKCommand.SpecialFunction:
                case MEKCommand.SetStatusAddress:
                case MEKCommand.SetOfflineTimer:
                case MEKCommand.SetRelaisAnsLed:
                case MEKCommand.WriteEEProm7Byte:
                case MEKCommand.WriteEEProm12Byte:
                case MEKCommand.SetClock:
                case MEKCommand.WriteUsageTime:
                case MEKCommand.WriteEffUsageTime:
                case MEKCommand.ClearCrash:
                case MEKCommand.Baudrate:
                case MEKCommand.WriteBeladungsSensorMac:
                case MEKCommand.WriteElektrolytSensorBatteryMac:
                case MEKCommand.ProgramModuleAddress:
                case MEKCommand.WriteEventsTimer:
                case MEKCommand.WriteMaintenanceTimer:
                case MEKCommand.WriteModPlusConfigByte1:
                case MEKCommand.WriteVdiConfigByte1:
                case MEKCommand.SmartLockWriteConfigByte1:
                    return length - 5;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// The reply's data bytes, or null for no reply.
        /// </summary>
        private byte[] Answer(MEKCommand command, byte[] p)
        {
            switch (command)
            {
                case MEKCommand.GetVersion:
                    return new[] { Type, Version };
                case MEKCommand.GetModuleAddress:
                    return BigEndian(Address, 2);
                case MEKCommand.ProgramModuleAddress:
                    Address = (uint)(p[0] * 256 + p[1]);
                    return Empty;
                case MEKCommand.ReadEEProm7Byte:
                    return Cell(Cells7, p, 7);
                case MEKCommand.WriteEEProm7Byte:
                    Cells7[p[0] * 256 + p[1]] = p.Skip(2).ToArray();
                    return Empty;
                case MEKCommand.ReadEEProm12Byte:
                    return Cell(Cells12, p, 12);
                case MEKCommand.WriteEEProm12Byte:
                    Cells12[p[0] * 256 + p[1]] = p.Skip(2).ToArray();
                    return Empty;
                case MEKCommand.SetClock:
                    Clock = MEKConverter.ParseEKMTime(p, 0) ?? DateTime.UtcNow;
                    return Empty;
                case MEKCommand.ReadClock:
                    return MEKConverter.ConvertTimeToEKM(Clock);
                case MEKCommand.GetModuleStatus:
                    var status = new byte[] { Status, StatusAddress, CrashAndLed, Type, Version, Repair, D6, D7, Battery,
                        MaintenanceStates[0], MaintenanceStates[1], MaintenanceStates[2], 0, 0, 0, 0 };
                    MEKConverter.ConvertTimeToEKM(Clock, status, 12);
                    return status;
                case MEKCommand.SetRelaisAnsLed:
                    Status = p[0];
                    CrashAndLed = p[1];
                    if (p.Length == 16)
                    {
                        Battery = p[2];
                        Repair = p[5];
                        CrashLevels = p.Skip(13).ToArray();
                    }
                    return Empty;
                case MEKCommand.SpecialFunction:
                    Leds = p[0];
                    return Empty;
                case MEKCommand.SetStatusAddress:
                    StatusAddress = p[0];
                    return Empty;
                case MEKCommand.ModuleReset:
                    return Empty;
                case MEKCommand.WriteDmTime:
                    DmTimes = p;
                    return Empty;
                case MEKCommand.SetOfflineTimer:
                    OfflineTimer = p;
                    return Empty;
                case MEKCommand.Baudrate:
                    BaudrateSetting = p;
                    return Empty;
                case MEKCommand.WriteBeladungsSensorMac:
                    BeladungsSensorMac = p;
                    return Empty;
                case MEKCommand.WriteElektrolytSensorBatteryMac:
                    ElektrolytSensorMacs = p;
                    return Empty;
                case MEKCommand.WriteUsageTime:
                    UsageTime = MEKConverter.ParseDuration(p, 0, 5);
                    return Empty;
                case MEKCommand.ReadUsageTime:
                    return BigEndian(UsageTime, 5);
                case MEKCommand.WriteEffUsageTime:
                    EffUsageTime = MEKConverter.ParseDuration(p, 0, 5);
                    return Empty;
                case MEKCommand.ReadEffUsageTime:
                    return BigEndian(EffUsageTime, 5);
                case MEKCommand.WriteEventsTimer:
                    EventsTimer = p;
                    return Empty;
                case MEKCommand.ReadEventsTimer:
                    return EventsTimer;
                case MEKCommand.WriteMaintenanceTimer:
                    MaintenanceTimers[p[0]] = p.Skip(1).ToArray();
                    return Empty;
                case MEKCommand.ReadMaintenanceTimer:
                    // the 15 bytes last written for this timer type, then its state byte 0
                    return MaintenanceTimers.TryGetValue(p[0], out var timer) ? timer : Empty;
                case MEKCommand.ReadFlash:
                    return Flash.TryGetValue(p[0] * 256 + p[1], out var block) ? block : Enumerable.Repeat((byte)0xFF, 64).ToArray();
                case MEKCommand.EraseFlash:
                    Flash.Clear();
                    return new byte[] { 0 };
                case MEKCommand.ClearCrash:
                    if (p.SequenceEqual(Cell(Cells7, new byte[2], 7)))
                    {
                        CrashAndLed &= (byte)(CrashAndLedStatus.RedLedBlink | CrashAndLedStatus.ReservedBit7);
                        Status |= (byte)StatusBits.NotCrash;
                    }
                    return Empty;
                case MEKCommand.WriteModPlusConfigByte1:
                    ModPlusConfig = p[0];
                    return Empty;
                case MEKCommand.ReadModPlusConfigByte1:
                    return new[] { ModPlusConfig };
                case MEKCommand.WriteVdiConfigByte1:
                    VdiConfig = p[0];
                    return Empty;
                case MEKCommand.ReadVdiConfigByte1:
                    return new[] { VdiConfig };
                case MEKCommand.SmartLockWriteConfigByte1:
                    SmartLockConfig = p[0];
                    return Empty;
                case MEKCommand.SmartLockReadConfigByte1:
                    return new[] { SmartLockConfig };
                case MEKCommand.SmartLockInternalDebuggingTest:
                    return p[0] == (byte)SmartLockDebugSubCommand.ReadSerialNumber ? BigEndian(SerialNumber, 4) : null;
                case MEKCommand.AccCommand:
                    _afterReply = () => AccReply(Cp850.GetString(p));
                    return new byte[] { 0x00 };
                case MEKCommand.ActivateBootloader:
                    if (p.Length == 7)
                    {
                        EnterHybridBootloader();
                        return null;
                    }
                    if (Capabilities.IsSmartLock() || Capabilities.IsMEKHybrid())
                        Mode = ModuleMode.AtMegaBootloader;
                    return Empty;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sends the detached AccStatus frame that answers an ACC text command.
        /// </summary>
        private void AccReply(string command)
        {
            string text;
            if (command == "HoldON;")
            {
                var version = new GetVersionResponse { ModuleType = Type, ModuleVersion = Version };
                text = $"Ver:{version.ReadableModuleTypeVersion};EkNr:{Address:X4};EkSt:{Status:X2};Sn:{SerialNumber};IpS:{IpStatus:X};";
            }
            else if (command.StartsWith("AkTextStartReceive") || command.StartsWith("AkTextData") || command.StartsWith("AkTextEndReceive"))
            {
                AccTexts.Add(command);
                text = "OK:";
            }
            else
            {
                text = "ERR:" + command;
            }
            if (Capabilities.IsSmartLock())
                return;

            var textBytes = Encoding.ASCII.GetBytes(text).Take(250).ToArray();
            var frame = new byte[] { 0x2A, (byte)(textBytes.Length + 4), (byte)(Address / 256), (byte)(Address % 256), (byte)MEKCommand.AccStatus };
            Reply(frame.Concat(textBytes).ToArray(), Empty, 0);
        }

        private void EnterHybridBootloader()
        {
            Mode = ModuleMode.HybridBootloader;
            _uploading = false;
            var identify = Encoding.ASCII.GetBytes(OldHybridBootloader ? "a18" : "a32");
            var session = ++_bootloaderSession;
            new Thread(() =>
            {
                try
                {
                    while (Mode == ModuleMode.HybridBootloader && session == _bootloaderSession)
                    {
                        lock (_writeLock)
                        {
                            if (!_uploading)
                                _stream.Write(identify, 0, identify.Length);
                        }
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads one Intel HEX record after its ':' (its length follows from its byte count) and
        /// echoes it followed by e, by u for the end-of-file record, or by o for a bad record.
        /// </summary>
        private void HandleHexRecord(Stream input)
        {
            _uploading = true;
            var line = ":" + Encoding.ASCII.GetString(ReadBytes(input, 2));
            var code = 'o';
            if (int.TryParse(line.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var count))
            {
                line += Encoding.ASCII.GetString(ReadBytes(input, 8 + 2 * count));
                try
                {
                    var record = Convert.FromHexString(line.Substring(1));
                    if (record.Sum(b => b) % 256 == 0)
                        code = record[3] == 0x01 ? 'u' : 'e';
                }
                catch (FormatException)
                {
                }
            }
            if (code != 'o')
                HexLines.Add(line);
            if (code == 'u')
                Mode = ModuleMode.App;
            Send(Encoding.ASCII.GetBytes(line + code));
        }

        private void HandleAtMegaFrame(Stream input)
        {
            var header = ReadBytes(input, 3);
            var length = header[0] * 256 + header[1];
            var command = (AtMegaBootloaderCommand)header[2];
            byte[] payload;
            switch (command)
            {
                case AtMegaBootloaderCommand.GetVersion:
                case AtMegaBootloaderCommand.StartApp:
                case AtMegaBootloaderCommand.GetSerialNumber:
                    payload = Empty;
                    break;
                case AtMegaBootloaderCommand.SetLed:
                    payload = ReadBytes(input, 1);
                    break;
                case AtMegaBootloaderCommand.ProgramPage:
                    payload = ReadBytes(input, 4);
                    payload = payload.Concat(ReadBytes(input, payload[2] * 256 + payload[3])).ToArray();
                    break;
                default:
                    return;
            }
            var frame = new byte[] { 0x4A }.Concat(header).Concat(payload).Concat(ReadBytes(input, 1)).ToArray();
            if (EasykeyProtocol.Checksum(frame, 1, frame.Length - 2) != frame[frame.Length - 1])
                return;
            lock (Received)
                Received.Add(frame);

            var major = Capabilities.IsSmartLock() ? (byte)(Type - 0x30) : AtMegaMajorVersion;
            var dataLength = length + 3 - frame.Length - 1;
            switch (command)
            {
                case AtMegaBootloaderCommand.GetVersion:
                    Reply(frame, new[] { major, Version }, dataLength);
                    break;
                case AtMegaBootloaderCommand.GetSerialNumber:
                    Reply(frame, BigEndian(SerialNumber, 2), dataLength);
                    break;
                case AtMegaBootloaderCommand.SetLed:
                    AtMegaLeds = payload[0];
                    Reply(frame, Empty, dataLength);
                    break;
                case AtMegaBootloaderCommand.StartApp:
                    Mode = ModuleMode.App;
                    Reply(frame, Empty, dataLength);
                    break;
                case AtMegaBootloaderCommand.ProgramPage:
                    if (ProgramPageStatus == 0)
                        AtMegaPages[payload[0] * 256 + payload[1]] = payload.Skip(4).ToArray();
                    if (major == 0x32)
                        Reply(frame, new[] { ProgramPageStatus }, dataLength);
                    else
                        // the echo without the page data: header, page number, size, checksum
                        Reply(frame.Take(8).Append(frame[frame.Length - 1]).ToArray(), new[] { ProgramPageStatus }, 1);
                    break;
            }
        }

        /// <summary>
        /// Sends the echoed frame, dataLength data bytes (zero where data is shorter) and the
        /// checksum over all but the first byte.
        /// </summary>
        private void Reply(byte[] frame, byte[] data, int dataLength)
        {
            var reply = new byte[frame.Length + dataLength + 1];
            frame.CopyTo(reply, 0);
            Array.Copy(data, 0, reply, frame.Length, Math.Min(data.Length, dataLength));
            reply[reply.Length - 1] = EasykeyProtocol.Checksum(reply, 1, reply.Length - 2);
            Send(reply);
        }

        private void Send(byte[] bytes)
        {
            lock (_writeLock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        private static byte[] Cell(Dictionary<int, byte[]> cells, byte[] p, int size)
        {
            return cells.TryGetValue(p[0] * 256 + p[1], out var cell) ? cell : new byte[size];
        }

        private static byte[] BigEndian(long value, int length)
        {
            var bytes = new byte[length];
            MEKConverter.ConvertDurationToEKM(value, bytes, 0, length);
            return bytes;
        }

        private static byte[] ReadBytes(Stream input, int count)
        {
            var bytes = new byte[count];
            var total = 0;
            while (total < count)
            {
                var read = input.Read(bytes, total, count - total);
                if (read == 0)
                    throw new IOException("Stream ended");
                total += read;
            }
            return bytes;
        }
    }
}
