/*
 * Talks to a hybrid module over a stream, socket or serial port by building command frames with
 * the protocol helper classes and exchanging them through SendRawCommand. SendRawCommand writes
 * the frame, reads back the echo plus the reply at a length taken from the frame, checks the echo
 * and the checksum, and retries. _holdLock serializes every exchange between callers and a
 * background hold thread, and _lastCommandTime, refreshed by DelayHold, tells that thread when the
 * link has been idle for HoldAfter ms. EasykeyInit must run first: it sets ModuleAddress, type,
 * version, Capabilities and the master entry, and it turns on timeout analysis. Bootloader
 * detection and activation change the baud rate and read timeout for a while and restore them in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using OBRELIA.Easykey.Hybrid.CommandSets;
using OBRELIA.Easykey.Hybrid.Firmware;
using OBRELIA.SerialPort;
using OBRELIA.Util.Logging;

namespace OBRELIA.Easykey.Hybrid
{
	/// <summary>
	/// The hold thread keeps running until AutoHoldMode is set to Off. Dispose only disposes Stream
	/// and does not touch AutoHoldMode.
	/// </summary>
	public class HybridConnection : IDisposable
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// EEPROM cell that holds the 12-byte master entry. ReadMekmMaster and WriteMekmMaster both
		/// use it, so a change here moves both the reads and the writes.
		/// </summary>
		private static readonly int _mekmMasterMemoryPosition = 1;

		/// <summary>
		/// Changing this through the AutoHoldMode property, not the field, is what starts or joins
		/// the hold thread.
		/// </summary>
		private HoldMode _autoHoldMode = HoldMode.Off;
		/// <summary>
		/// True while the hold thread is actively sending hold commands. SendRawCommand does not
		/// raise ModuleLost while it is set.
		/// </summary>
		private bool _currentlyHolding;
		/// <summary>
		/// Set only at the end of a successful EasykeyInit. Until then SendRawCommand skips timeout
		/// analysis, and the hold thread sends no hold command except in CheckBootloaderActive
		/// mode.
		/// </summary>
		private bool _easykeyInited;
		/// <summary>
		/// Time of the last bus traffic. DelayHold can place it in the future to postpone holding.
		/// The hold thread starts holding once this time plus HoldAfter has passed.
		/// </summary>
		private DateTime _lastCommandTime = DateTime.MinValue;
		private Thread? _holdThread;
		
		/// <summary>
		/// One-block cache used by ReadRawFromFlash. -1 means nothing is cached, and the content is
		/// reused while the same block address is requested without forceRead.
		/// </summary>
		private int _lastFlashBlockPos = -1;
		private byte[]? _lastFlashBlockContent;
		/// <summary>
		/// Guards every exchange on Stream. Monitor locks are reentrant, so SendRawCommand can call
		/// Sleep, which takes the same lock again, without deadlocking.
		/// </summary>
		private readonly object _holdLock = new object();
		/// <summary>
		/// While true, SendRawCommand makes only 2 tries, raises no ModuleLost and starts no nested
		/// AnalyzeTimeout. AnalyzeTimeout and SendRawAtMegaBootloaderCommand set it and reset it in
		/// finally.
		/// </summary>
		private bool _inTimeoutAnalysis;

		private bool IsAtMegaBootloaderType(BootloaderType bootloaderType)
		{
			return bootloaderType.IsSmartLock() || bootloaderType.IsMekHybrid();
		}
		
		public virtual byte[] SendRawAtMegaBootloaderCommand(byte[] commandBytes)
		{
			if (commandBytes[0] != 0x4a)
				throw new NotSupportedException("Wrong start byte");

			// Payload length is big-endian in bytes 1 and 2, and the reply is expected to be
			// payload plus 3 bytes long. For example, bytes 0x00 0x05 give 5 + 3 = 8 bytes.
			var payloadLength = commandBytes[1] * 256 + commandBytes[2];
			var expectedLength = payloadLength + 3;

			// The private overload reads this flag, so bootloader frames get just 2 tries and a
			// failure does not raise ModuleLost or trigger module-change analysis.
			_inTimeoutAnalysis = true;
			try
			{
				return SendRawCommand(commandBytes, expectedLength, false, false, false);
			}
			finally
			{
				_inTimeoutAnalysis = false;
			}
		}
		
		public virtual void ActivateAtMegaBootloader()
		{
			// A quick probe with the 1 s window returns at once when the ATmega bootloader is
			// already running, so the activate command is not sent again.
			var bootloaderType = DetectActivatedAtMegaBootloader(false);
			
			if (IsAtMegaBootloaderType(bootloaderType))
				return;

			const int maxTries = 4;
			// Each of the 4 tries sends the activate frame through the normal command path, then
			// probes for up to 8 s. An exception from the send ends the method instead of moving
			// on to the next try.
			for (var activateTry = 0; activateTry < maxTries; activateTry++)
			{
				Log.Debug("Activate ATmega bootloader try " + (activateTry + 1));

				var activateBootloaderCommand = SmartLockProtocol.BuildActivateBootloaderCommand();
				SendRawCommand(activateBootloaderCommand, false, false, false);

				bootloaderType = DetectActivatedAtMegaBootloader(true);
				if (IsAtMegaBootloaderType(bootloaderType))
					return;
			}

			throw new ModuleErrorException("Could not activate bootloader", null);
		}

		public virtual BootloaderType DetectActivatedAtMegaBootloader(bool isJustActivated = false)
		{
			// Right after activation the bootloader gets 8 s to answer. A plain check waits only 1
			// s.
			var endTime = DateTime.Now.AddSeconds(isJustActivated ? 8 : 1);
			var stdTimeout = Stream.ReadTimeout;
			// With the short 100 ms read timeout each version request fails fast, so the loop can
			// try many times before endTime.
			Stream.ReadTimeout = 100;

			//ensure RS232 baud rate
			var oldBaudrate = -1;
			// On a serial link the probe runs at 115200 baud. The previous rate is saved here and
			// put back in the finally block even when a probe succeeds.
			if (Stream.SerialPort != null)
			{
				oldBaudrate = Stream.SerialPort.BaudRate;
				Stream.SerialPort.BaudRate = 115200;
			}
			
			try
			{
				while (DateTime.Now < endTime)
				{
					try
					{
						// The first version reply ends the probe. Only EasykeyIOException is
						// caught and retried. Other exceptions, such as the ModuleErrorException
						// for an unknown major version, leave the method after the finally block
						// has restored the settings.
						return AtMegaBootloaderGetVersion();
					}
					catch (EasykeyIOException ex)
					{
						// Only failures that carry received bytes are logged. Plain timeouts
						// without data stay silent.
						if (ex.Buffer != null)
							Log.Info(ex.ToString());
					}
				}
			}
			finally 
			{
				Stream.ReadTimeout = stdTimeout;
				if (Stream.SerialPort != null)
				{
					Stream.SerialPort.BaudRate = oldBaudrate;
				}
			}
			// Reached only when the time window runs out without any version reply.
			return BootloaderType.NOT_DETECTED;
		}
		
		public virtual BootloaderType AtMegaBootloaderGetVersion()
		{
			var commandBytes = AtMegaProtocol.BuildBootloaderGetVersionCommand();
			var responseBytes = SendRawAtMegaBootloaderCommand(commandBytes);
			// Major and minor version sit at offsets 5 and 6 of the reply. Only the major byte
			// decides the type in BootloaderVersionToType.
			var majorVersion = responseBytes[5];
			var minorVersion = responseBytes[6];
			Log.InfoFormat("ATmega bootloader version {0}.{1} detected", majorVersion, minorVersion);
			return BootloaderVersionToType(majorVersion, minorVersion);
		}
		
		public virtual void AtMegaBootloaderProgramPage(int pageNo, byte[] data, bool hasHardwareEcho)
		{
			Log.Debug($"AtMegaBootloaderProgramPage pageNo={pageNo}");

			var commandBytes = AtMegaProtocol.BuildBootloaderProgramPageCommand(pageNo, data);
			// The previous timeout is saved so the finally block can restore it whatever path the
			// write takes.
			var oldTimeout = Stream.ReadTimeout; //erhoehen, da programmieren von Flash-Seiten etwas dauert
			Stream.ReadTimeout = 500;
			
			byte[] responseBytes;
			try
			{
				// With a hardware echo, the frame goes through the normal bootloader command path
				// with retries. Without one, the reply is read once here with no retry and checked
				// by hand.
				if (hasHardwareEcho)
				{
					//programmiere Page und prüfe Echo
					responseBytes = SendRawAtMegaBootloaderCommand(commandBytes);
				}
				else
				{
					//programmiere Page, Hardware-Echo wird simuliert
					responseBytes = new byte[11];
					// Stale input is dropped so the fixed 11-byte read starts at this reply.
					Stream.ClearInBuffer();
					Stream.Write(commandBytes, 0, commandBytes.Length);
					Stream.ReadExact(responseBytes, 0, responseBytes.Length);
					// The reply repeats page number and data size as big-endian pairs at offsets
					// 4-5 and 6-7. For example, page 3 with 128 bytes must read 00 03 00 80, or
					// EchoMismatch is thrown.
					var recPageNo = responseBytes[4] * 256 + responseBytes[5];
					var recSize = responseBytes[6] * 256 + responseBytes[7];
					if (recPageNo != pageNo || recSize != data.Length)
						throw new EasykeyProtocolException(EasykeyProtocolExceptionType.EchoMismatch)
							.WithBuffer(responseBytes, 0, responseBytes.Length);
				}
			}
			finally
			{
				Stream.ReadTimeout = oldTimeout;
			}

			// The status code is the second-to-last byte in both paths, which is index 9 in the
			// 11-byte simulated reply. Only 0 counts as success, and every other value becomes a
			// ModuleErrorException.
			var errorCode = responseBytes[responseBytes.Length - 2];
			switch (errorCode)
			{
				case 0:
					//Sector erfolgreich geschrieben
					break;
				case 1:
					throw new ModuleErrorException("Wrong page size", null);
				case 2:
					throw new ModuleErrorException("Verify failed", null);
				default:
					throw new ModuleErrorException("Unknown error code #" + errorCode, null);
			}
		}

		public virtual void AtMegaBootloaderStartApp()
		{
			var commandBytes = AtMegaProtocol.BuildBootloaderStartAppCommand();
			SendRawAtMegaBootloaderCommand(commandBytes);
		}

		public virtual void AtMegaBootloaderSetLed(bool ledY, bool ledG, bool ledB)
		{
			var commandBytes = AtMegaProtocol.BuildBootloaderSetLedCommand(ledY, ledG, ledB, false);
			SendRawAtMegaBootloaderCommand(commandBytes);
		}

		public virtual uint AtMegaBootloaderReadSerialNumber()
		{
			var commandBytes = AtMegaProtocol.BuildBootloaderReadSerialNumberCommand();
			var responseBytes = SendRawAtMegaBootloaderCommand(commandBytes);
			// The serial number is built big-endian from bytes 5 and 6, so it never exceeds 65535.
			return (uint)(responseBytes[5] * 256u + responseBytes[6]);
		}

		private BootloaderType BootloaderVersionToType(byte majorVersion, byte minorVersion)
		{
			// The minor version is ignored here. Any major byte not listed throws, and the probe
			// loops do not catch that exception.
			switch (majorVersion)
			{
				case 0x01:
					return BootloaderType.SMARTLOCK_V1;
				case 0x02:
					return BootloaderType.SMARTLOCK_V2;
				case 0x03:
					return BootloaderType.SMARTLOCK_V3;
				case 0x32:
					return BootloaderType.MEK_HYBRID; //CT_F_Bootloader.Arch 9.51
				case 0xC2:
					return BootloaderType.MEK_HYBRID_V2; //Tuersicherungs-Mod_M-Plus.HEX
				default:
					throw new ModuleErrorException("Unsupported ATmega bootloader type", null);
			}
		}
		
		public virtual void SmartLockWriteElektrolytSensorBatteryMac(List<PhysicalAddress> macAddresses)
		{
			var commandBytes = SmartLockProtocol.BuildWriteElektrolytSensorBatteryMacCommand(ModuleAddress, macAddresses);
			SendRawCommand(commandBytes, false, false, false);
		}

		public virtual void SmartLockWriteConfigByte1(ConfigByte1Bits config)
		{
			var commandBytes = SmartLockProtocol.BuildWriteConfigByte1Command(ModuleAddress, config);
			SendRawCommand(commandBytes, false, false, false);
		}

		public virtual ConfigByte1Bits SmartLockReadConfigByte1()
		{
			var commandBytes = SmartLockProtocol.BuildReadConfigByte1Command(ModuleAddress);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			// The config byte is read from offset 6 of the reply and cast straight to the flags
			// enum.
			return (ConfigByte1Bits)responseBytes[6];
		}
		
		public virtual uint SmartLockReadSerialNumber()
		{
			var commandBytes = SmartLockProtocol.BuildReadSerialNumberCommand(ModuleAddress);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			// The serial number comes from bytes 9 and 10, big-endian, so it is at most 65535.
			return (uint)(responseBytes[9] * 256 + responseBytes[10]);
		}

		/// <summary>
		/// Each public constructor wraps its transport in a StreamConnection and then applies
		/// SetDefaults, which sets read timeout, retries, hold timing and address 0.
		/// </summary>
		public HybridConnection(Stream stream)
		{
			Stream = new StreamConnection(stream, null);
			SetDefaults();
		}

		public HybridConnection(Socket socket)
		{
			Stream = new StreamConnection(socket, null);
			SetDefaults();
		}

		public HybridConnection(SerialPortBase serialPort)
		{
			Stream = new StreamConnection(serialPort, null);
			SetDefaults();
		}

		/// <summary>
		/// Takes an existing IStreamConnection as it is, still applying the same defaults.
		/// </summary>
		internal HybridConnection(IStreamConnection streamConn)
		{
			Stream = streamConn;
			SetDefaults();
		}

		/// <summary>
		/// In CheckBootloaderActive hold mode this chooses the ATmega probe instead of
		/// DetectActivatedBootloader.
		/// </summary>
		public virtual bool ExpectAtMegaBootloader { get; set; }

		public IStreamConnection Stream { get; set; }

		public HoldMode AutoHoldMode
		{
			get { return _autoHoldMode; }
			set
			{
				// Nothing happens when the value is unchanged. Switching between two non-Off modes
				// only updates the field, which the running thread reads on every loop.
				if (value != _autoHoldMode)
				{
					Log.Debug("Setting AutoHoldMode to " + value);
					_autoHoldMode = value;

					if (_autoHoldMode != HoldMode.Off && _holdThread == null)
					{
						// DelayHold runs before the thread starts, so the first hold command comes
						// no earlier than HoldAfter ms from now.
						DelayHold();
						_holdThread = new Thread(HoldThread);
						_holdThread.Start();
					}
					else if (_autoHoldMode == HoldMode.Off && _holdThread != null)
					{
						Log.Debug("Waiting for hold thread to join");
						// stop and join hold
						_holdThread.Join();
						_holdThread = null;
					}
				}
			}
		}

		/// <summary>
		/// Idle time in ms before holding starts. The hold thread also sleeps HoldAfter/2 between
		/// idle checks.
		/// </summary>
		public int HoldAfter { get; set; }

		/// <summary>
		/// Pause in ms between hold commands. It is also the retry wait for hold commands in
		/// SendRawCommand.
		/// </summary>
		public int HoldCommandFrequency { get; set; }

		/// <summary>
		/// Every command builder that takes an address uses this value. It is 0 after construction
		/// and changes in EasykeyInit, ProgramModuleAddress and AnalyzeTimeout.
		/// </summary>
		public uint ModuleAddress { get; set; }

		public byte HybridType { get; private set; }

		public byte HybridVersion { get; private set; }

		/// <summary>
		/// Null until EasykeyInit or a bootloader detection fills it. Many methods dereference it
		/// without a null check, so they need one of those calls first.
		/// </summary>
		public virtual HybridCapabilities? Capabilities { get; private set; }

		public virtual MekmMasterEntry? MekmMasterEntry { get; private set; }

		/// <summary>
		/// Formatted from the current type and version. Before EasykeyInit both are 0.
		/// </summary>
		public string ReadableVersion
		{
			get
			{
				var versionResponse = new GetVersionResponse { ModuleType = HybridType, ModuleVersion = HybridVersion };
				return versionResponse.ReadableModuleTypeVersion;
			}
		}

		/// <summary>
		/// Default is 3. The private SendRawCommand replaces it with 2 during timeout analysis and
		/// with 3 for hold commands.
		/// </summary>
		public int MaxCommandTries { get; set; }

		/// <summary>
		/// Number of retries the last successful command needed, so 0 means the first try worked.
		/// Failed commands leave it unchanged.
		/// </summary>
		public int RetriesNeededForLastCommand { get; private set; }

		/// <summary>
		/// Set only on success and measured inside the lock, including retry sleeps.
		/// </summary>
		public TimeSpan DurationOfLastCommand { get; private set; }

		public void Dispose()
		{
			if (Stream != null) Stream.Dispose();
		}


		/// <summary>
		/// Raised when a command runs out of tries outside analysis and holding, and by the hold
		/// thread when it gives up. The hold thread passes null event args.
		/// </summary>
		public event EventHandler? ModuleLost;

		public virtual BootloaderType DetectActivatedBootloader()
		{
			Log.Debug("DetectActivatedBootloader()");
			// A plain address query with 3 tries comes first. skipValidation suppresses timeout
			// analysis and ModuleLost, and any valid answer means regular firmware is running.
			try
			{
				var oldMaxTries = MaxCommandTries;
				MaxCommandTries = 3;
				try
				{
					SendRawCommand(HybridProtocol.BuildGetModuleAddressCommand(), false, false, true);
				}
				finally
				{
					MaxCommandTries = oldMaxTries;
				}
				Log.Debug("Regular connection / no bootloader");
				return BootloaderType.NOT_DETECTED;
			}
			catch (ConnectionClosedException)
			{
				throw;
			}
			catch (EasykeyIOException)
			{
			}

			Log.Info("Easykey connection does not work, check for activated bootloader");
			var oldBaudrate = -1;
			try
			{
				if (Stream.SerialPort != null)
				{
					oldBaudrate = Stream.SerialPort.BaudRate;
					// The passive listen runs at 9600 baud. The old rate goes back in finally, and
					// -1 is never written because the same SerialPort check guards both places.
					Stream.SerialPort.BaudRate = 9600;
				}
				
				// After the input buffer is cleared, up to 32 bytes are collected for at most 5 s
				// without sending anything.
				Stream.ClearInBuffer();
				var buffer = new byte[32];
				var timeout = DateTime.Now.AddSeconds(5);
				var totalReceived = 0;
				while (totalReceived < buffer.Length && DateTime.Now < timeout)
				{
					try
					{
						// Read timeouts are ignored, so the loop runs until the buffer is full or
						// 5 s have passed, checking the bytes gathered so far after every read.
						totalReceived += Stream.Read(buffer, totalReceived, buffer.Length - totalReceived);
					}
					catch (ResponseTimeoutException)
					{
					}
					var checkString = System.Text.Encoding.ASCII.GetString(buffer, 0, totalReceived);
					Log.Debug("checkString: " + checkString);
					// The marker must occur twice in the text received so far before it counts.
					// The first match wins, so a18 is checked before a32.
					if (ContainsTwoTimes(checkString, "a18"))
					{
						Log.Info("Old bootloader detected (a18)");
						// Capabilities is filled only when still null, using a fixed type and
						// version for the bootloader found, so an earlier EasykeyInit result is
						// kept.
						if (Capabilities == null) Capabilities = HybridCapabilities.ForVersion(0x44, 0x65);
						return BootloaderType.OLD;
					}
					if (ContainsTwoTimes(checkString, "a32"))
					{
						Log.Info("New bootloader detected (a32)");
						if (Capabilities == null) Capabilities = HybridCapabilities.ForVersion(0x46, 0x10);
						return BootloaderType.NEW;
					}
				}
			}
			finally
			{
				if (Stream.SerialPort != null)
					Stream.SerialPort.BaudRate = oldBaudrate;
			}
			Log.Info("No FS-Hybrid bootloader detected, checking for ATmega");
			// If neither marker shows up, the ATmega probe runs with its short 1 s window.
			return DetectActivatedAtMegaBootloader(false);
		}
		
		public void EasykeyInit()
		{
			// The address must be read first because every following command frame carries
			// ModuleAddress.
			ModuleAddress = GetModuleAddress();
			var response = GetVersion();
			HybridType = response.ModuleType;
			HybridVersion = response.ModuleVersion;
         // The master entry is stored so AnalyzeTimeout can later tell whether a different module
         // answered.
         MekmMasterEntry = ReadMekmMaster();
			Capabilities = HybridCapabilities.ForVersion(HybridType, HybridVersion);
			// Only SmartLock capabilities or types 0x44 to 0x46 are accepted. On rejection the
			// fields above stay set, but _easykeyInited remains false.
			if (!Capabilities.IsSmartLock() && (HybridType < 0x44 || HybridType > 0x46))
				throw new NotSupportedException(string.Format("Hybrid type not supported: {0:X2}", HybridType));
			_easykeyInited = true;
		}

		public virtual GetVersionResponse GetVersion()
		{
			var commandBytes = HybridProtocol.BuildGetVersionCommand(ModuleAddress);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			// Type and version sit at offsets 6 and 7 of the reply.
			var moduleType = responseBytes[6];
			var moduleVersion = responseBytes[7];
			var responseObj = new GetVersionResponse { ModuleType = moduleType, ModuleVersion = moduleVersion };
			Log.DebugFormat("GetVersion: " + responseObj.ReadableModuleTypeVersion);
			return responseObj;
		}

		public virtual void RepeatAnswer()
		{
			if (!Capabilities!.SupportsRepeatAnswer())
				throw new NotSupportedException();
			throw new NotImplementedException();
		}

		public virtual void SpecialFunction(SpecialFunctionRequest leds)
		{
			if (!Capabilities!.SupportsSpecialFunction())
				throw new NotSupportedException();
			var requestBytes = HybridProtocol.BuildSpecialFunctionCommand(ModuleAddress, leds);
			SendRawCommand(requestBytes, false, false, false);
		}

		/// <summary>
		/// Uses holdCommand=true, so it gets 3 tries spaced by HoldCommandFrequency, does not
		/// refresh the idle timer and is exempt from timeout analysis.
		/// </summary>
		public void SpecialFunctionToHold(SpecialFunctionRequest leds)
		{
			if (!Capabilities!.SupportsSpecialFunction())
				throw new NotSupportedException();
			var requestBytes = HybridProtocol.BuildSpecialFunctionCommand(ModuleAddress, leds);
			SendRawCommand(requestBytes, false, true, false);
		}

		public void SetStatusAddress(DataOutputFormat dof)
		{
			var requestBytes = HybridProtocol.BuildSetStatusAddressCommand(ModuleAddress, dof);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void ResetHybrid()
		{
			var requestBytes = HybridProtocol.BuildResetModuleCommand(ModuleAddress);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual BootloaderType ActivateHybridBootloader()
		{
			// Returns early when an OLD or NEW bootloader already answers. An ATmega result does
			// not count here, so activation still goes ahead.
			var bootloaderType = DetectActivatedBootloader();
			if (bootloaderType == BootloaderType.OLD || bootloaderType == BootloaderType.NEW)
				return bootloaderType;

			const int maxTries = 4;
			for (var activateTry = 0; activateTry < maxTries; activateTry++) {

				Log.Debug("Activate Hybrid bootloader try " + (activateTry + 1));
				
				// Workaround fuer BUG 817
				var clock = ReadClock();
				// The module clock's second is used as the EEPROM cell for the 7-byte read whose
				// data goes into the activation frame. Even tries add one: at 12:00:41, try 0
				// reads cell 42 and try 1 reads cell 41.
				var relativeSec = clock.Second;
				if (activateTry % 2 == 0)
					relativeSec++;

				var byte7 = ReadEEPromData7Byte(relativeSec);

				var requestBytes = HybridProtocol.BuildActivateGalnetorBootloaderCommand(ModuleAddress, byte7);

				// The frame is written straight to Stream, bypassing SendRawCommand, so no echo,
				// checksum or retry applies. After 2 s the input is discarded before probing
				// again.
				Stream.Write(requestBytes, 0, requestBytes.Length);
				Thread.Sleep(2000);
				Stream.ClearInBuffer();
				bootloaderType = DetectActivatedBootloader();
				if (bootloaderType == BootloaderType.OLD || bootloaderType == BootloaderType.NEW)
					return bootloaderType;
			}
			// Thrown after 4 activation attempts found no OLD or NEW bootloader.
			throw new ModuleErrorException("Konnte Bootloader nicht aktivieren", null);
		}

		private static bool ContainsTwoTimes(string haystack, string needle)
		{
			// Ordinal search, so the match is exact byte text with no culture rules.
			var firstIndex = haystack.IndexOf(needle, StringComparison.Ordinal);
			if (firstIndex <= -1) return false;

			// The second search starts one character after the first match, so overlapping matches
			// count. For example, aaa contains aa twice.
			var secondIndex = haystack.IndexOf(needle, firstIndex + 1, StringComparison.Ordinal);
			if (secondIndex <= -1) return false;
			return firstIndex != secondIndex;
		}

		public virtual void WriteBeladungsSensorMac(PhysicalAddress macAddress, uint thresholdInMm)
		{
			var macAddressBytes = macAddress.GetAddressBytes(); // Cached by Framework, i.e. no performance loss
			var commandBytes = HybridProtocol.BuildWriteBeladungsSensorMacCommand(ModuleAddress, macAddressBytes, thresholdInMm);
			SendRawCommand(commandBytes, false, false, false);
		}

      public virtual void WriteModPlusConfigByte1(MEKHybridProtocol.ModPlusConfigByte1 configByte)
		{
			var commandBytes = MEKHybridProtocol.BuildWriteModPlusConfigByte1Command(ModuleAddress, configByte);
			SendRawCommand(commandBytes, false, false, false);
		}

		public MEKHybridProtocol.ModPlusConfigByte1 ReadModPlusConfigByte1()
		{
			var commandBytes = MEKHybridProtocol.BuildReadModPlusConfigByte1Command(ModuleAddress);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			return (MEKHybridProtocol.ModPlusConfigByte1)responseBytes[6];
		}

		/// <summary>
		/// Only sends the command to the module. The local port's baud rate is left unchanged.
		/// </summary>
		public void SetBaudrate(HybridBaudrate newBaudrate)
		{
			switch (newBaudrate)
			{
				case HybridBaudrate.BR9600:
					var commandBytes96 = HybridProtocol.BuildBaudrate9600Command(ModuleAddress);
					SendRawCommand(commandBytes96, false, false, false);
					break;
				case HybridBaudrate.BR115200:
					var commandBytes = HybridProtocol.BuildBaudrate115200Command(ModuleAddress);
					SendRawCommand(commandBytes, false, false, false);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(newBaudrate));
			}
		}

		public virtual void WriteVdiConfigByte1(MEKHybridProtocol.VdiConfigByte1Bits configByte)
		{
			var commandBytes = MEKHybridProtocol.BuildWriteVdiConfigByte1Command(ModuleAddress, configByte);
			SendRawCommand(commandBytes, false, false, false);
		}

		public virtual MEKHybridProtocol.VdiConfigByte1Bits ReadVdiConfigByte1()
		{
			var commandBytes = MEKHybridProtocol.BuildReadVdiConfigByte1Command(ModuleAddress);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			return (MEKHybridProtocol.VdiConfigByte1Bits)responseBytes[6];
		}
		
		public virtual uint GetModuleAddress()
		{
			var requestBytes = HybridProtocol.BuildGetModuleAddressCommand();
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			// The address is big-endian in bytes 6 and 7. For example, 0x12 0x34 gives 0x1234.
			return responseBytes[6] * 0x100u + responseBytes[7];
		}

		/// <summary>
		/// Hold variant: gets 3 tries, leaves the idle timer alone and skips timeout analysis. The
		/// hold thread compares its result with the address captured when holding started.
		/// </summary>
		private uint GetModuleAddressToHold()
		{
			var requestBytes = HybridProtocol.BuildGetModuleAddressCommand();
			var responseBytes = SendRawCommand(requestBytes, false, true, false);
			return responseBytes[6] * 0x100u + responseBytes[7];
		}

		public virtual void SetOfflineTimer(byte deadTime, byte pauseTime, byte relaisTime)
		{
			Log.Info($"Setze Offline-Timer Totzeit={deadTime}, Pause={pauseTime}, Relais={relaisTime}");
			var requestBytes = HybridProtocol.BuildSetOfflineTimerCommand(ModuleAddress, deadTime, pauseTime, relaisTime);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual ModuleStatus GetModuleStatus()
		{
			var resp = GetExtendedModuleStatus();
			return resp.ModuleStatus;
		}

		public virtual GetExtendedModuleStatusResponse GetExtendedModuleStatus()
		{
			if (Capabilities == null)
				throw new InvalidOperationException("Connection not ready");
			byte[] responseBytes;
			// The argument passed to BuildGetStatusCommand depends on the capability and version.
			// F10 modules get 0x15. Type 0x44 from version 0x59 and any type from 0x45 get 0x08,
			// since && binds tighter than ||. Everything else gets 0x07, for example type 0x44
			// version 0x58.
			if (Capabilities.SupportsF10Commands())
				responseBytes = SendRawCommand(HybridProtocol.BuildGetStatusCommand(ModuleAddress, 0x15), false, false, false);
			else if (HybridType == 0x44 && HybridVersion >= 0x59 || HybridType >= 0x45)
				responseBytes = SendRawCommand(HybridProtocol.BuildGetStatusCommand(ModuleAddress, 0x08), false, false, false);
			else
				responseBytes = SendRawCommand(HybridProtocol.BuildGetStatusCommand(ModuleAddress, 0x07), false, false, false);

			var resp = new GetExtendedModuleStatusResponse(responseBytes);
			Log.Debug("GetModuleStatus: " + resp);
			return resp;
		}

		public virtual void SetRelaisAndLed(ModuleStatus status, CrashAndLedStatus crashAndLedConfig,
			BatteryState? batteryConfig = null, bool? repairMode = null, CrashLevelConfig crashLevel1Config = CrashLevelConfig.None,
         CrashLevelConfig crashLevel2Config = CrashLevelConfig.None, CrashLevelConfig crashLevel3Config = CrashLevelConfig.None)
		{
			// XOR makes giving exactly one of the two optional values an error. Both or neither
			// pass.
			if (batteryConfig.HasValue ^ repairMode.HasValue)
				throw new NotSupportedException("Must specifiy both battery config and repair mode or none");
			if (!Capabilities.SupportsTwoRelaisCommands())
				throw new NotSupportedException("Hybrid version does not support SetAnsAndLed command");
			if (!Capabilities.SupportsF10Commands() && (batteryConfig.HasValue || repairMode.HasValue))
				throw new NotSupportedException(
					"Hybrid version does not support SetAnsAndLed with batteryConfig or repairMode");

			// Any crash level other than None needs three-level crash logic.
			if (!Capabilities.SupportsThreeLevelCrashLogic() &&
			    ((crashLevel1Config != CrashLevelConfig.None) || (crashLevel2Config != CrashLevelConfig.None) || (crashLevel3Config != CrashLevelConfig.None)))
				throw new NotSupportedException(
					"Hybrid version does nut support crash level config");

			var needsToSetBatteryConfig = batteryConfig.HasValue && repairMode.HasValue;
         if (needsToSetBatteryConfig && !Capabilities.SupportsF10Commands())
				Log.Warn("Hardware does not support battery config and repair Mode");
			else if (!needsToSetBatteryConfig && Capabilities.SupportsF10Commands())
				throw new ArgumentNullException("Must provide battery config and repair mode for >= F-10 module");

			if (Capabilities.SupportsF10Commands())
			{
				Log.DebugFormat("SetRelaisAndLed (>= F-10) {0} {1} {2} {3}", status, crashAndLedConfig, batteryConfig, repairMode);
				
				// Both nullable values are set here, because the checks above throw for F10
				// modules without them.
				var requestBytes = HybridProtocol.BuildSetRelaisAndLedCommand(ModuleAddress, status, crashAndLedConfig,
					batteryConfig!.Value, repairMode!.Value, crashLevel1Config, crashLevel2Config, crashLevel3Config);
				SendRawCommand(requestBytes, false, false, false);
			}
			else
			{
				Log.DebugFormat("SetRelaisAndLed (< F-10) {0} {1}", status, crashAndLedConfig);
				var requestBytes = HybridProtocol.BuildSetRelaisAndLedCommand(ModuleAddress, status, crashAndLedConfig);
				SendRawCommand(requestBytes, false, false, false);
			}
		}

		public virtual void WriteEventsTimer(EventsTimerConfiguration eventsTimerConfig)
		{
			Log.Info($"Write events timer: {eventsTimerConfig}");

			if (!Capabilities.SupportsEventsTimer())
				throw new NotSupportedException();

			var requestBytes = HybridProtocol.BuildWriteEventsTimerCommand(ModuleAddress, eventsTimerConfig);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual EventsTimerConfiguration ReadEventsTimer()
		{
			Log.Info("Read events timer");

			if (!Capabilities.SupportsEventsTimer())
				throw new NotSupportedException();

			var requestBytes = HybridProtocol.BuildReadEventsTimerCommand(ModuleAddress);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			// The 12 configuration bytes are copied from offset 6 of the reply.
			var eventsTimerConfigBytes = new byte[12];
			Array.Copy(responseBytes, 6, eventsTimerConfigBytes, 0, 12);
			var eventsTimerConfiguration = new EventsTimerConfiguration(eventsTimerConfigBytes);
			Log.Debug($"Read events timer: {eventsTimerConfiguration}");

			return eventsTimerConfiguration;
		}
		
		public virtual byte[] ReadRawFromFlash(int blockAddress, bool forceRead = false, bool verifyRead = false)
		{
			if (!Capabilities.UsesLargeMemory())
				throw new NotSupportedException();
			// Valid block addresses run from 0 to 0xfffc. Callers pass a multiple of 4;
			// ReadLogEntryFromFlash rounds down to one.
			if (blockAddress < 0 || blockAddress > 0xfffc)
			{
				Log.ErrorFormat("Invalid block address {0:X4}", blockAddress);
				throw new ArgumentOutOfRangeException(nameof(blockAddress));
			}

			// The cached block is reused only when the same address is requested and forceRead is
			// false. verifyRead has no effect on a cache hit.
			if (blockAddress != _lastFlashBlockPos || forceRead)
			{
				if (blockAddress == 0)
				{
					Log.DebugFormat("Fetching log system parameters");
				}
				else
				{
					Log.DebugFormat("Fetching flash block [{0:X4},{1:X4}]", blockAddress, blockAddress + 3);
				}

				var readFromFlashCommand = HybridProtocol.BuildReadLogFromFlashCommand(ModuleAddress, blockAddress);
				var response = SendRawCommand(readFromFlashCommand, false, false, false);
				// Verification reads the block again until two consecutive replies match byte for
				// byte. On a mismatch the newer reply becomes the baseline.
				if (verifyRead)
				{
					while (true)
					{
						var verifyResponse = SendRawCommand(readFromFlashCommand, false, false, false);
						var equal = true;
						for (var i = 0; i < response.Length; i++)
						{
							if (response[i] != verifyResponse[i])
							{
								equal = false;
								break;
							}
						}
						if (equal)
						{
							break;
						}
						Log.WarnFormat("Verify read got different result at block address {0:X4}. A = {1} B = {2}", blockAddress, LogHelper.BytesToHexString(response), LogHelper.BytesToHexString(verifyResponse));
						response = verifyResponse;
					}
				}
				_lastFlashBlockContent = response;
				_lastFlashBlockPos = blockAddress;
			}
			// Returns the cached array itself, so a caller that changes it also changes what later
			// cache hits return.
			return _lastFlashBlockContent;
		}

		public virtual LogEntry ReadLogEntryFromFlash(int logPos, bool forceRead = false, bool verifyRead = false)
		{
			// A block holds 4 entries of 16 bytes after an 8-byte header. For example, logPos 0x13
			// reads block 0x10 and parses at offset 8 + 3*16 = 56.
			var blockLogPos = logPos % 4;
			var blockAddress = logPos - blockLogPos;

			var flashBlock = ReadRawFromFlash(blockAddress, forceRead, verifyRead);

			var result = LogEntry.ParseFromFlash(flashBlock, 8 + blockLogPos * 16);
			Log.DebugFormat("Read log entry @ {0:X4}: {1}", logPos, result);
			return result;
		}

		public virtual int ReadConfigFromFlash(bool forceRead = false, bool verifyRead = false)
		{
			var cfgBlockAddress = 0x0000;
			
			var flashBlock = ReadRawFromFlash(cfgBlockAddress, forceRead, verifyRead);
			// The current log pointer is the big-endian pair at bytes 8 and 9 of flash block 0.
			var currentLogPointer = flashBlock[8] * 256 + flashBlock[9];
			Log.DebugFormat("ReadConfigFromFlash LogPointer={0:X4}", currentLogPointer);
			return currentLogPointer;
		}

		public virtual bool EraseFlash()
		{
			var oldTimeout = Stream.ReadTimeout;
			// Erasing can take long, so the read timeout is raised for this one command and
			// restored in finally.
			Stream.ReadTimeout = 20000; //timeout for erase flash
			try
			{
				var commandBytes = HybridProtocol.BuildEraseFlashCommand(ModuleAddress, HybridType, HybridVersion);
				var responseBytes = SendRawCommand(commandBytes, false, false, false);
				var flashEraseReturn = responseBytes[8];
				Log.DebugFormat("EraseFlash returned {0:X2}", flashEraseReturn);
				//wait for _saved_ signal
				Sleep(300);
				// Reply byte 8 equal to 0 counts as success. Any other value returns false, not an
				// exception.
				return flashEraseReturn == 0;
			}
			finally
			{
				Stream.ReadTimeout = oldTimeout;
			}
		}
		
		public void ProgramModuleAddress(uint newAddress)
		{
			var requestBytes = HybridProtocol.BuildProgramModuleAddressCommand(newAddress);
			SendRawCommand(requestBytes, false, false, false);
			// The local address changes only after the command succeeds, so later frames are
			// addressed to the new value.
			ModuleAddress = newAddress;
		}

		public void WriteEEPromData7Byte(int cellNr, byte[] data)
		{
			var requestBytes = HybridProtocol.BuildWriteEEPromData7ByteCommand(ModuleAddress, cellNr, data);
			SendRawCommand(requestBytes, false, false, false);
		}

		/// <summary>
		/// Packs the block fields into the 7 bytes in this fixed order and writes them to the cell
		/// given by the caller.
		/// </summary>
		public void WriteConfigBlock1(int configBlock1Address, ConfigBlock1 block1)
		{
			var byte7 = new byte[7];
			byte7[0] = block1.WaitEmergencyTime;
			byte7[1] = block1.WaiteBeforeRelais;
			byte7[2] = block1.RelaisOnTime;
			byte7[3] = block1.V4050Prefix;
			byte7[4] = block1.MasterCount;
			byte7[5] = block1.Reserved1;
			byte7[6] = block1.Reserved2;
			
			WriteEEPromData7Byte(configBlock1Address, byte7);
		}

		public virtual void WriteConfigBlock2(int configBlock1Address, ConfigBlock2 block2)
		{
			Log.DebugFormat("Writing highest user {0:X4}, logCount {1:X4}, logEntry: {2:X4}, configByte: {3:X2}",
				block2.HighestTransponderEntry, block2.LogbookLength, block2.LogbookPointer, block2.EasyIdentConfig);
			
			// Block 2 always sits one cell below block 1. ReadConfigBlock2 uses the same rule.
			var configBlock2Address = configBlock1Address - 1;

			var byte7 = new byte[7];
			// Each 16-bit value is written high byte first. For example, 300 becomes 0x01 0x2C.
			byte7[0] = (byte)(block2.HighestTransponderEntry / 256);
			byte7[1] = (byte)(block2.HighestTransponderEntry % 256);
			byte7[2] = (byte)(block2.LogbookLength / 256);
			byte7[3] = (byte)(block2.LogbookLength % 256);
			byte7[4] = (byte)(block2.LogbookPointer / 256);
			byte7[5] = (byte)(block2.LogbookPointer % 256);
			byte7[6] = block2.EasyIdentConfig;
			
			WriteEEPromData7Byte(configBlock2Address, byte7);
		}

		public void WriteMaintenanceTimerDuration(MaintenanceTimerType timer, long warningDuration, long alarmDuration, long dueDuration)
		{
			if (!Capabilities.SupportsF10Commands())
				throw new NotSupportedException();
			if (warningDuration < 0)
				throw new ArgumentOutOfRangeException("warningDuration must not be negative");
			// 1099511627775 is 0xFFFFFFFFFF, the largest value that fits in 5 bytes. That matches
			// the 5-byte durations read back by ReadMaintenanceTimerDuration.
			if (dueDuration > 1099511627775L)
				throw new ArgumentOutOfRangeException("dueDuration over hardware limit specified");

			Log.DebugFormat("WriteMaintenanceTimerDuration {0}: {1}, {2}, {3}", timer, warningDuration, alarmDuration, dueDuration);

			var commandBytes = HybridProtocol.BuildWriteMaintenanceTimerCommand(ModuleAddress, timer, warningDuration, alarmDuration, dueDuration);
			SendRawCommand(commandBytes, false, false, false);
		}

		public void WriteMaintenanceTimerTime(DateTime warningTime, DateTime alarmTime, DateTime dueTime)
		{
			Log.DebugFormat("WriteMaintenanceTimerTime {0}, {1}, {2}", warningTime, alarmTime, dueTime);
			
			var commandBytes = HybridProtocol.BuildWriteMaintenanceTimerCommand(ModuleAddress, MaintenanceTimerType.Time, warningTime, alarmTime, dueTime);
			SendRawCommand(commandBytes, false, false, false);
		}

		public virtual MaintenanceTimerDurationConfig ReadMaintenanceTimerDuration(MaintenanceTimerType timer)
		{
			// The Time timer stores dates, not durations, so it is read with
			// ReadMaintenanceTimerTime instead.
			if (timer == MaintenanceTimerType.Time)
				throw new ArgumentOutOfRangeException("timer 'time' must not be used with this function");

			var commandBytes = HybridProtocol.BuildReadMaintenanceTimerCommand(ModuleAddress, timer);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);
			
			// Three 5-byte durations sit at offsets 7, 12 and 17, followed by the state byte at
			// 22.
			var cfg = new MaintenanceTimerDurationConfig
			{
				WarningDuration = MEKConverter.ParseDuration(responseBytes, 7, 5),
				AlarmDuration = MEKConverter.ParseDuration(responseBytes, 12, 5),
				DueDuration = MEKConverter.ParseDuration(responseBytes, 17, 5),
				State = (MaintenanceTimerState)responseBytes[22]
			};
			
			Log.DebugFormat("ReadMaintenanceTimerDuration {0}: {1}", timer, cfg);

			return cfg;
		}

		public MaintenanceTimerTimeConfig ReadMaintenanceTimerTime()
		{
			var commandBytes = HybridProtocol.BuildReadMaintenanceTimerCommand(ModuleAddress, MaintenanceTimerType.Time);
			var responseBytes = SendRawCommand(commandBytes, false, false, false);

			// Three 4-byte times sit at offsets 7, 11 and 15, followed by the state byte at 19.
			var cfg = new MaintenanceTimerTimeConfig
			{
				WarningTime = MEKConverter.ParseEKMTime(responseBytes, 7),
				AlarmTime = MEKConverter.ParseEKMTime(responseBytes, 11),
				DueTime = MEKConverter.ParseEKMTime(responseBytes, 15),
				State = (MaintenanceTimerState)responseBytes[19]
			};
			
			return cfg;
		}

		public virtual void SetClock(DateTime newTime)
		{
			var requestBytes = HybridProtocol.BuildSetClockCommand(ModuleAddress, newTime);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual DateTime ReadClock()
		{
			var requestBytes = HybridProtocol.BuildReadClockCommand(ModuleAddress);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			var result = MEKConverter.ParseEKMTime(responseBytes, 6);
			// The parser returns null for an invalid time, and that becomes a FormatException
			// here.
			if (!result.HasValue) throw new FormatException("Hybrid time");
			return result.Value;
		}

		public virtual long ReadClockTimeDiff(DateTime? comparisonTime = null)
		{
			// Compares against UtcNow by default. A positive result means the module clock is
			// ahead, and the cast to long drops fractional seconds toward zero.
			if (!comparisonTime.HasValue) comparisonTime = DateTime.UtcNow;
			var hybridTime = ReadClock();
			return (long)(hybridTime - comparisonTime.Value).TotalSeconds;
		}

		public virtual void WriteEEPromData12ByteRaw(int cellNr, byte[] data)
		{
			var requestBytes = HybridProtocol.BuildWriteEEPromData12ByteCommand(ModuleAddress, cellNr, data);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void WriteEEPromData12ByteTransponder(int cellNr, long transponderNr, bool redLed, bool relais, UserType userType,
			DateTime expirationDate)
		{
			// Dates after the module's MaxExpirationDate are rejected before anything is sent.
			if (expirationDate > Capabilities.MaxExpirationDate)
				throw new NotSupportedException("Hybrid version does not support expiration date");

			var requestBytes = HybridProtocol.BuildWriteEEPromData12ByteCommand(ModuleAddress, cellNr, transponderNr, redLed, relais,
				userType, expirationDate);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void WriteEEPromData12ByteEndmarker(int cellNr, DateTime writeDate)
		{
			// An end marker is written as transponder number -1 with user type EndMarker and the
			// write date as its date.
			WriteEEPromData12ByteTransponder(cellNr, -1, false, false, UserType.EndMarker, writeDate);
		}

		public virtual void WriteMekmMaster(MekmMasterEntry entry)
		{
			Log.DebugFormat("WriteMekmMaster");
			var requestBytes = HybridProtocol.BuildWriteEEPromMekmMasterCommand(ModuleAddress, _mekmMasterMemoryPosition
				, entry.MekmDbId, entry.UpdateNr, entry.UpdateTimestamp);
			SendRawCommand(requestBytes, false, false, false);
			// The cached entry is replaced only after a successful write, so AnalyzeTimeout does
			// not mistake this write for a module change.
			MekmMasterEntry = entry;
		}
		
		public virtual byte[] ReadEEPromData12Byte(int cellNr)
		{
			var requestBytes = HybridProtocol.BuildReadEEPromData12ByteCommand(ModuleAddress, cellNr);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			var responseData = new byte[12];
			Array.Copy(responseBytes, 8, responseData, 0, 12);
			return responseData;
		}

		public virtual LogEntry ReadLogEntryFromEEProm(int cellNr)
		{
			var responseData = ReadEEPromData12Byte(cellNr);
			return LogEntry.ParseFromEEPROM(responseData, 0);
		}

		public virtual MekmMasterEntry ReadMekmMaster()
		{
			var responseData = ReadEEPromData12Byte(_mekmMasterMemoryPosition);

			// The id and the update number are each 4 bytes big-endian at offsets 0 and 4, and the
			// timestamp starts at offset 8.
			var mekmDbId = responseData[0] * 0x1000000 + responseData[1] * 0x10000 + responseData[2]*0x100 + responseData[3];
			var updateNr = responseData[4] * 0x1000000 + responseData[5] * 0x10000 + responseData[6]*0x100 + responseData[7];
			var updateTimestamp = MEKConverter.ParseEKMTime(responseData, 8);

			var result = new MekmMasterEntry(mekmDbId, updateNr, updateTimestamp);
			Log.Debug($"ReadMekmMaster DbId={result.MekmDbId}, UpdateNr={result.UpdateNr}, UpdateTimestamp={result.UpdateTimestamp}");
			return result;
		}

		public virtual void WriteDmTimes(int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais, int delaySeatLogoff)
		{
			var requestBytes = HybridProtocol.BuildWriteDmTimesCommand(ModuleAddress, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais,
				delaySeatLogoff);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void WriteDmTimes(int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais, int delaySeatLogoff, int delayRebootLogin)
		{
			if (!Capabilities.SupportsSixDmTimes())
				throw new NotSupportedException();
         
			// MEK-hybrid and SmartLock modules get this extra flag set in the six-value frame.
			var removeMasterNumbersAfterRelayToggle = Capabilities.IsMEKHybrid() || Capabilities.IsSmartLock();

			var requestBytes = HybridProtocol.BuildWriteDmTimesCommand(ModuleAddress, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais,
				delaySeatLogoff, delayRebootLogin, removeMasterNumbersAfterRelayToggle);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void WriteDmTimes(int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais,
			int delaySeatLogoff, int delayRebootLogin, int delayFlashCrashLevel1, int delayFlashCrashLevel2, int delayFlashCrashLevel3)
		{
			if (!Capabilities.SupportsThreeLevelCrashLogic())
				throw new NotSupportedException();

			var requestBytes = HybridProtocol.BuildWriteDmTimesCommand(ModuleAddress, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais,
				delaySeatLogoff, delayRebootLogin, delayFlashCrashLevel1, delayFlashCrashLevel2, delayFlashCrashLevel3);
			SendRawCommand(requestBytes, false, false, false);
		}

		public virtual void WriteDmTimes(int delayCrashBlitz, int delayBlitzRelais, int masterUnlock, int userLoginRelais,
			int delaySeatLogoff, int delayRebootLogin, int delayFlashCrashLevel1, int delayFlashCrashLevel2, int delayFlashCrashLevel3, int departureControlMaxInterval)
		{
			if (!Capabilities.SupportsThreeLevelCrashLogic())
				throw new NotSupportedException();

			var requestBytes = HybridProtocol.BuildWriteDmTimesCommand(ModuleAddress, delayCrashBlitz, delayBlitzRelais, masterUnlock, userLoginRelais,
				delaySeatLogoff, delayRebootLogin, delayFlashCrashLevel1, delayFlashCrashLevel2, delayFlashCrashLevel3, departureControlMaxInterval);
			SendRawCommand(requestBytes, false, false, false);
		}
		
		public void ClearCrash()
		{
			// The lock keeps the read of cell 0 and the clear command together, so no hold command
			// runs between them. The 7 bytes read are sent back in the clear frame.
			lock (_holdLock)
			{
				var crashClearRequest = HybridProtocol.BuildReadEEPromData7ByteCommand(ModuleAddress, 0);
				var crashClearResponse = SendRawCommand(crashClearRequest, false, false, false);
				var byte7 = new byte[7];
				Array.Copy(crashClearResponse, 8, byte7, 0, 7);

				var clearCrashRequest = HybridProtocol.BuildClearCrashCommand(ModuleAddress, byte7);
				SendRawCommand(clearCrashRequest, false, false, false);
			}
		}

		public virtual void WriteBtrCount(long newValue)
		{
			Log.DebugFormat("WriteBtrCount {0}", newValue);
			var oldAdr = ModuleAddress;
			// Where the capability requires it, the module is given address 65454 for the set
			// command, and its old address is restored in finally even when the set fails.
			if (Capabilities.NeedsSpecialVersionForSetBtr())
				ProgramModuleAddress(65454);
			try
			{
				var requestBytes = HybridProtocol.BuildSetBtrCommand(ModuleAddress, newValue);
				SendRawCommand(requestBytes, false, false, false);
			}
			finally
			{
				if (Capabilities.NeedsSpecialVersionForSetBtr())
					ProgramModuleAddress(oldAdr);
			}
		}

		public virtual long ReadBtrCount()
		{
			Log.Debug("ReadBtr");
			var requestBytes = HybridProtocol.BuildReadBtrCountCommand(ModuleAddress);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			// The count is a 5-byte value at offset 6 of the reply.
			var btrCount = MEKConverter.ParseDuration(responseBytes, 6, 5);
			Log.Debug("ReadBtr " + btrCount);
			return btrCount;
		}

		public virtual void WriteEffBtrCount(long newValue)
		{
			var oldAdr = ModuleAddress;
			// Same temporary address switch as in WriteBtrCount, restored in finally.
			if (Capabilities.NeedsSpecialVersionForSetBtr())
				ProgramModuleAddress(65454);
			try
			{
				var requestBytes = HybridProtocol.BuildSetEffectiveBtrCommand(ModuleAddress, newValue);
				SendRawCommand(requestBytes, false, false, false);
			}
			finally
			{
				if (Capabilities.NeedsSpecialVersionForSetBtr())
					ProgramModuleAddress(oldAdr);
			}
		}

		public virtual long ReadEffBtrCount()
		{
			var requestBytes = HybridProtocol.BuildReadEffBtrCountCommand(ModuleAddress);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			return MEKConverter.ParseDuration(responseBytes, 6, 5);
		}

		public MemoryPartition ReadMemoryPartiton()
		{
			var cfg0 = ReadConfigBlock0();

			// Config block 0 supplies the block 1 address, and block 2 is read one cell below it.
			var cfg1 = ReadConfigBlock1(cfg0.ConfigBlock1Address);
			var cfg2 = ReadConfigBlock2(cfg0.ConfigBlock1Address);
			if (Capabilities.UsesLargeMemory())
			{
				// Large-memory modules also force a fresh read of flash block 0 to get the current
				// log pointer.
				var currentLogPointer = ReadConfigFromFlash(true);
				return MemoryPartition.CreateForLargeMemHybrid(Capabilities, cfg1, cfg2, currentLogPointer);
			}
			return MemoryPartition.CreateForRegularHybrid(cfg0, cfg1, cfg2);
		}

		public virtual void Sleep(int millisecondsTimeout)
		{
			// Sleeping inside the lock keeps the hold thread off the bus for the whole pause.
			// DelayHold then restarts the idle timer. SendRawCommand calls this between retries
			// while it already holds the lock.
			lock (_holdLock)
			{
				Log.DebugFormat("Sleeping for {0} ms", millisecondsTimeout);
				Thread.Sleep(millisecondsTimeout);
				DelayHold();
			}
		}

		public virtual void UploadFirmware(List<string> firmwareLines, EventHandler<ProgressEventArgs>? progress)
		{
			var rpt = 3;
			var response = new byte[256];
			var p = 0;
			var maxP = firmwareLines.Count;
			for (var i = 0; i < firmwareLines.Count; i++)
			{
				p = i;
				// Progress is reported every 8 lines, counting empty lines that are skipped.
				if (p % 8 == 0 && progress != null)
				{
					progress(this, new ProgressEventArgs {Progress = p, Total = maxP});
				}
				
				//skip empty lines
				if (firmwareLines[i].Trim().Length == 0)
					continue;

				var requestBytes = System.Text.Encoding.ASCII.GetBytes(firmwareLines[i]);

				var ack = false;
				
				for (var lineTry = 1; lineTry <= 6; lineTry++) //Up to 6 tries
				{
					Stream.Write(requestBytes, 0, requestBytes.Length);

					try
					{
						//Read the echo of the line plus the follow-up character
						Stream.ReadExact(response, 0, requestBytes.Length + 1);
						var echo = System.Text.Encoding.ASCII.GetString(response, 0, requestBytes.Length + 1);
						
						var identifyLength = 0;
						// Leading bootloader identify strings are stripped. For a 10-byte line
						// with a reply starting a32, the last 8 bytes move to the front and 3 more
						// bytes are read in at offset 8.
						while (echo.StartsWith("a32") || echo.StartsWith("a18"))
						{
							echo = echo.Substring(3);
							identifyLength += 3;
						}
						if (identifyLength > 0)
						{
							Log.Debug("Purging bootloader identify string");
							Array.Copy(response, identifyLength, response, 0, requestBytes.Length + 1 - identifyLength);
							Stream.ReadExact(response, requestBytes.Length + 1 - identifyLength, identifyLength);
						}
					}
					catch (ResponseTimeoutException ex)
					{
						Log.Info($"Response timeout {ex}");
						// After a timeout the same line is sent again without clearing the input
						// buffer.
						continue;
					}
					catch (Exception ex)
					{
						Log.Error("Unexpected error during upload", ex);
						throw;
					}

					var echoOk = true;
					for (var j = 0; j < requestBytes.Length; j++)
						if (response[j] != requestBytes[j])
						{
							echoOk = false;
							break;
						}

					// On an echo mismatch, leftover input is discarded before the next try.
					if (!echoOk)
					{
						Log.Warn("Echo mismatch");
						Stream.ClearInBuffer();
						continue;
					}

					var receivedFollowUpChar = (char)response[requestBytes.Length];
					// i, e and u acknowledge the line. o and unknown characters count as a failed
					// try.
					switch (receivedFollowUpChar)
					{
						case 'i':
						case 'e':
						case 'u':
							ack = true;
							break;
						case 'o':
							Log.Warn("Error in line (Received o).");
							break;
						default:
							Log.Warn("Unknown response code: " + receivedFollowUpChar);
							break;
					}

					if (receivedFollowUpChar == 'u')
						Log.Debug("Last line signal received");
					
					if (ack)
						//All done for this line
						break;

					Stream.ClearInBuffer();
				}

				if (!ack)
				{
					Thread.Sleep(1500);
					if (--rpt == 0) //Abort
						throw new ModuleErrorException(String.Format("Error transferring firmware at cell {0}/{1}", i,
							firmwareLines.Count), null);
					i = -1; //Restart at line 0 after the loop increment
				}
			}
			// The final report uses the last line index, not the line count. For 100 lines it
			// reports 99 of 100.
			if (progress != null)
			{
				progress(this, new ProgressEventArgs {Progress = p, Total = maxP});
			}
			
		}

		public virtual byte[] SendRawCommand(byte[] commandBytes, bool simulateEcho = false, bool holdCommand = false, bool skipValidation = false)
		{
			// Normal frames start with 0x2a. ATmega bootloader frames, with their other start
			// byte, must go through SendRawAtMegaBootloaderCommand.
			if (commandBytes[0] != 0x2a)
				throw new NotSupportedException("Wrong start byte");

			// Byte 1 is the payload length and byte 4 the command number. The reply is expected to
			// be payload + 2 bytes, so 0x08 gives 10.
			var payloadLength = commandBytes[1];
			var commandNr = (MEKCommand)commandBytes[4];

			int expectedLength;
			// For WriteDmTime with length byte 18, 19 bytes are expected instead of 20.
			if (commandNr == MEKCommand.WriteDmTime && payloadLength == 18)
			{
				// Workaround: FW < 91 uses this different length
				Log.Debug("Hybrid workaround: Expecting 0x13 bytes although length byte sent was 0x12");
				expectedLength = 19;
			}
			else
			{
				expectedLength = payloadLength + 2;
			}

			return SendRawCommand(commandBytes, expectedLength, simulateEcho, holdCommand, skipValidation);
		}
		private byte[] SendRawCommand(byte[] commandBytes, int expectedLength, bool simulateEcho, bool holdCommand, bool noAnalysis = false)
		{
			var maxTries = MaxCommandTries;
			// Analysis mode takes priority with 2 tries, then hold commands with 3. Otherwise
			// MaxCommandTries applies.
			if (_inTimeoutAnalysis)
				maxTries = 2;
			else if (holdCommand)
				maxTries = 3;

			EasykeyIOException? lastException = null;
			
			lock (_holdLock)
			{
				var stopwatch = Stopwatch.StartNew();
				for (var commandTry = 0; commandTry < maxTries; commandTry++)
				{
					if (commandTry > 0)
					{
						Log.Debug("Retry " + commandTry);
						int millisecondsTimeout;
						// Hold retries wait HoldCommandFrequency. Other retries wait 400 ms, or
						// 2000 ms on retry 3, 6 and so on. With the default 3 tries that gives two
						// 400 ms waits.
						if (holdCommand)
							millisecondsTimeout = HoldCommandFrequency;
						else
							millisecondsTimeout = (commandTry % 3 == 0) ? 2000 : 400;
						Log.Debug($"Sleep {millisecondsTimeout} ms");
						// Sleep re-enters _holdLock and refreshes the idle timer. The buffer is
						// then cleared so late bytes from the failed try are not read as this
						// reply.
						Sleep(millisecondsTimeout);
						Stream.ClearInBuffer();
					}

                Stream.Write(commandBytes, 0, commandBytes.Length);
					
					var totalReceived = 0;
					// The reply buffer holds the echoed request followed by the module's answer,
					// so the request must be a prefix of it.
					var responseBytes = new byte[expectedLength];

					// When the link does not echo, the request is copied into the buffer and only
					// the rest is read from the stream.
					if (simulateEcho)
					{
						Log.DebugFormat("Simulate Echo");
						Array.Copy(commandBytes, responseBytes, commandBytes.Length);
						totalReceived = commandBytes.Length;
					}

					try
					{
						Stream.ReadExact(responseBytes, totalReceived, expectedLength - totalReceived);
					}
					catch (ConnectionClosedException cce)
					{
						Log.Debug("Connection closed");
						lastException = cce;
						// A closed connection ends the retries at once, because further tries
						// cannot succeed.
						break;
					}
					catch (EasykeyIOException ex)
					{
						Log.Debug("EasykeyIOException in Read: " + ex.Message);
						lastException = ex;
						if (ex.Buffer != null)
							Log.Debug("Buffer: " + LogHelper.BytesToHexString(ex.Buffer));
						continue;
					}
					finally
					{
						// Regular traffic pushes back holding even when the read fails. Hold
						// commands do not, so holding continues while the link is otherwise idle.
						if (!holdCommand) DelayHold();
					}

               // Validate echo of request
					var echoOk = true;
					for (var i = 0; i < commandBytes.Length; i++)
						if (commandBytes[i] != responseBytes[i])
						{
							echoOk = false;
							break;
						}

					if (!echoOk)
					{
						Log.Info("Wrong echo.");
						lastException = new EasykeyProtocolException(EasykeyProtocolExceptionType.EchoMismatch)
							.WithBuffer(responseBytes, totalReceived, expectedLength - totalReceived);
						continue;
					}

               // Validate checksum
					var calcCs = EasykeyProtocol.Checksum(responseBytes, 1, responseBytes.Length - 2);
					if (calcCs != responseBytes[responseBytes.Length - 1])
					{
						Log.Info("Wrong checksum.");
						lastException = new EasykeyProtocolException(EasykeyProtocolExceptionType.InvalidCs2)
							.WithBuffer(responseBytes, totalReceived, expectedLength - totalReceived);
						continue;
					}

					// Done!
					stopwatch.Stop();
					DurationOfLastCommand = stopwatch.Elapsed;
					RetriesNeededForLastCommand = commandTry;
					return responseBytes;
				}
			}
			// skipValidation or noAnalysis turns off both the module-change analysis and the
			// ModuleLost event.
			if (!noAnalysis)
			{
				// Only a final timeout on an initialized connection outside analysis and hold
				// starts AnalyzeTimeout. With throwOnError it throws ModuleChangedException or
				// CommandNotSupportedException, and ModuleLost is then not raised.
				if (lastException is ResponseTimeoutException)
					if (_easykeyInited && !_inTimeoutAnalysis && !holdCommand)
						AnalyzeTimeout(lastException, commandBytes, true);

				// Reached when analysis did not throw, for example when the module also timed out
				// during analysis.
				if (!_inTimeoutAnalysis && !_currentlyHolding)
					ModuleLost?.Invoke(this, EventArgs.Empty);
			}

			if (lastException != null) throw lastException;
			// Reached only when no try was made, for example when MaxCommandTries is 0 or less.
			throw new InvalidOperationException();
		}

		private void AnalyzeTimeout(EasykeyIOException exception, byte[] commandBytes, bool throwOnError)
		{
			Log.Debug("Analyze Timeout");
			// Waits 200 ms before probing, so the module has a pause before the two checks.
			Thread.Sleep(200);

			// Module has gone offline, check if there is no easykey module at all or if the module has been replaced
			var moduleAddress = ModuleAddress;

			_inTimeoutAnalysis = true;
			try
			{
				try
				{
					Stream.ClearInBuffer();
				
					// ModuleAddress is overwritten with whatever answers now. The saved value is
					// used only for the comparison.
					ModuleAddress = GetModuleAddress();
					var newMekmMasterEntry = ReadMekmMaster();
					if (moduleAddress != ModuleAddress)
					{
						Log.Info("Module address changed during timeout => wrong module connected");
						throw new ModuleChangedException();
					}
					if (!newMekmMasterEntry.Equals(MekmMasterEntry))
					{
						// try reading again, record could have been changed by other process (like crash record)
						newMekmMasterEntry = ReadMekmMaster();
						if (!newMekmMasterEntry.Equals(MekmMasterEntry))
						{
							Log.Info("MEKM master entry changed during timeout => wrong module connected");
							throw new ModuleChangedException();
						}
					}

					// Same address and same master entry mean the original module is present but
					// did not answer that command, so it is reported as not supported.
					if (throwOnError)
					{
						Log.WarnFormat("Command not supported");
						throw new CommandNotSupportedException(exception).WithBuffer(commandBytes, 0,
							commandBytes.Length);
					}
				}
				catch (ResponseTimeoutException)
				{
					Log.Debug("Ignoring timeout during analysis");
				}
				catch (EasykeyProtocolException ex)
				{
					Log.DebugFormat("Ignoring {0} during analysis", ex.ExceptionType);
				}
			}
			finally 
			{
				_inTimeoutAnalysis = false;
			}
		}

		/// <summary>
		/// Reads one unsolicited frame. It starts by expecting 2 bytes, then grows the target to
		/// the length byte + 2. The deadline is fixed once from ReadTimeout.
		/// </summary>
		public EasykeyResponse ReadEasykeyResponse()
		{
			var responseBuffer = new byte[512];
			var totalReceived = 0;
			var expectedLength = 2;

			lock (_holdLock)
			{
				var timeout = DateTime.Now.AddMilliseconds(Stream.ReadTimeout);

				while (true)
				{
					if (totalReceived < expectedLength)
					{
						//Not enough => read
						if (DateTime.Now >= timeout)
						{
							throw new ResponseTimeoutException(null).WithBuffer(responseBuffer, 0, totalReceived);
						}
						var received = Stream.Read(responseBuffer, totalReceived, expectedLength - totalReceived);
						totalReceived += received;
						// A read of 0 bytes means the connection closed. The loop is left and
						// ConnectionClosedException is thrown after the lock is released.
						if (received == 0)
						{
							//Connection closed!
							break;
						}
						// Any received byte counts as traffic and pushes back holding.
						DelayHold();
						if (Log.IsDebugEnabled)
							Log.DebugFormat("Read {0}", LogHelper.BytesToHexString(responseBuffer, 0, totalReceived));
					}
					if (totalReceived < expectedLength)
						continue;

					if (responseBuffer[0] != 0x2a)
						throw new EasykeyProtocolException(EasykeyProtocolExceptionType.StartByteWrong)
							.WithBuffer(responseBuffer, 0, totalReceived);
					// The total length is the length byte plus 2. For example, 0x06 means 8 bytes.
					// It is at most 257, so the 512-byte buffer always fits.
					expectedLength = responseBuffer[1] + 2;

					if (totalReceived < expectedLength) continue;

					//got full response
					var calcCs = EasykeyProtocol.Checksum(responseBuffer, 1, expectedLength - 2);
					if (calcCs != responseBuffer[expectedLength - 1])
					{
						//bad checksum => check for immediate next msg.
						Log.Info("Wrong checksum.");
						// On a bad checksum, a start byte at index 6 is taken as the start of the
						// next frame. The first 6 bytes are dropped and parsing restarts there
						// with 2 expected bytes.
						if (responseBuffer[6] == 0x2a)
						{
							//shift msg to front, and continue reading
							Array.Copy(responseBuffer, 6, responseBuffer, 0, totalReceived - 6);
							totalReceived -= 6;
							expectedLength = 2;
							continue;
						}
						
						//send whole msg as exception response
						throw new EasykeyProtocolException(EasykeyProtocolExceptionType.InvalidCs2)
							.WithBuffer(responseBuffer, 0, expectedLength);
					}

					var responseData = new byte[expectedLength];
					Array.Copy(responseBuffer, responseData, expectedLength);
					return new EasykeyResponse(responseData);
				}
			}
			throw new ConnectionClosedException(null);
		}

		public byte[] ReadEEPromData7Byte(int cellNr)
		{
			var requestBytes = HybridProtocol.BuildReadEEPromData7ByteCommand(ModuleAddress, cellNr);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			var responseData = new byte[7];
			//ID 2 Byte + 4 Byte Addr + X * Data Payload
			Array.Copy(responseBytes, 8, responseData, 0, 7);
			return responseData;
		}

		public byte[] ReadConfigData(int cellNr)
		{
			return ReadEEPromData7Byte(cellNr);
		}
		
		public virtual ConfigBlock0 ReadConfigBlock0()
		{
			// Cell 0xFFFF is the address of config block 0.
			var requestBytes = HybridProtocol.BuildReadEEPromData7ByteCommand(ModuleAddress, 0xFFFF);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			return ConfigBlock0.FromBytes(responseBytes);
		}

		public virtual ConfigBlock1 ReadConfigBlock1(int configBlock1Address)
		{
			var requestBytes = HybridProtocol.BuildReadEEPromData7ByteCommand(ModuleAddress, configBlock1Address);
			var responseBytes = SendRawCommand(requestBytes, false, false, false);
			return ConfigBlock1.FromBytes(responseBytes);
		}

		public virtual ConfigBlock2 ReadConfigBlock2(int configBlock1Address)
		{
			var configBlock2Address = configBlock1Address - 1;
			
			var requestBytes = HybridProtocol.BuildReadEEPromData7ByteCommand(ModuleAddress, configBlock2Address);
			var data = SendRawCommand(requestBytes, false, false, false);
			return ConfigBlock2.FromBytes(data);
		}

		/// <summary>
		/// A positive futureDelay sets the last-command time into the future, so holding starts
		/// that many ms later than usual.
		/// </summary>
		protected void DelayHold(int futureDelay = 0)
		{
			if (futureDelay < 0) throw new ArgumentOutOfRangeException(nameof(futureDelay));
			_lastCommandTime = DateTime.Now.AddMilliseconds(futureDelay);
		}

		private void HoldThread()
		{
			_currentlyHolding = false;
			try
			{
				while (AutoHoldMode != HoldMode.Off)
				{
					// The thread checks for idleness every HoldAfter/2 ms. With the defaults,
					// holding starts 2000 to about 3000 ms after the last traffic.
					Thread.Sleep(HoldAfter/2);
					
					// BlinkAlternating starts at Led2, so the first toggle sends Led1. The other
					// LED modes send both LEDs every time.
					var toggleLed = AutoHoldMode == HoldMode.BlinkAlternating
						? SpecialFunctionRequest.Led2
						: SpecialFunctionRequest.Led1 | SpecialFunctionRequest.Led2;
					// The address is captured once per holding phase. A different answer during
					// holding is taken as a module change.
					var moduleAddress = ModuleAddress;
					while (true)
					{
						lock (_holdLock)
						{
							// The check runs under the lock, so any new command or Sleep moves
							// _lastCommandTime before the next hold decision. Holding stops at the
							// first traffic within HoldAfter.
							if (AutoHoldMode == HoldMode.Off ||
							    _lastCommandTime.AddMilliseconds(HoldAfter) >= DateTime.Now)
								break;

							if (!_currentlyHolding) {
								Log.Debug("Started holding...");
								_currentlyHolding = true;
							}
							if (AutoHoldMode == HoldMode.CheckBootloaderActive)
							{
								// In CheckBootloaderActive mode each hold step is a bootloader
								// probe. If none answers, ModuleLost is raised and the thread
								// ends.
								var bootloader = ExpectAtMegaBootloader ? DetectActivatedAtMegaBootloader(false) : DetectActivatedBootloader();
								if (bootloader == BootloaderType.NOT_DETECTED)
								{
									Log.DebugFormat("No bootloader detected any more, module probably gone");
									ModuleLost?.Invoke(this, null);
									return;
								}
							}
							else if (!_easykeyInited)
							{
								Log.Info("Cannot send hold command as connection not inited");
							}
							else if (AutoHoldMode == HoldMode.GetModuleAddress || !Capabilities.SupportsSpecialFunction())
							{
								var newAddress = GetModuleAddressToHold();
								if (newAddress != moduleAddress)
								{
									Log.DebugFormat("Module address changed -> Stop holding");
									ModuleLost?.Invoke(this, null);
									return;
								}
							}
							else
							{
								if (AutoHoldMode == HoldMode.BlinkAlternating)
									toggleLed = toggleLed == SpecialFunctionRequest.Led1
										? SpecialFunctionRequest.Led2
										: SpecialFunctionRequest.Led1;
								
								SpecialFunctionToHold(toggleLed);
							}
						}
						// Sleeping outside the lock lets callers run commands between hold steps.
						// The next idle check then ends holding.
						Thread.Sleep(HoldCommandFrequency);
					}
					if (_currentlyHolding) {
						_currentlyHolding = false;
						Log.Debug("Stopped holding...");
					}
				}
			}
			catch (EasykeyIOException e)
			{
				Log.Debug("Exception during hold command, abort holding", e);
				ModuleLost?.Invoke(this, null);
			}
			catch (Exception e)
			{
				Log.Error("Unexpected exception in hold thread", e);
				ModuleLost?.Invoke(this, null);
			}
		}

		private void SetDefaults()
		{
			// Defaults: 2000 ms read timeout, 3 tries, holding after 2000 ms idle with a command
			// every 300 ms, and address 0 until EasykeyInit reads the real one.
			Stream.ReadTimeout = 2000;
			MaxCommandTries = 3;
			HoldAfter = 2000;
			HoldCommandFrequency = 300;
			ModuleAddress = 0;
		   ExpectAtMegaBootloader = false;
		}

	}
}
