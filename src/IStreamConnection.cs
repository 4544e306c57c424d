/*
 * Abstracts a byte connection that may sit on a socket or a serial port, with raw reads, line
 * reads, waits and writes. The flashers treat a null SerialPort as a non-cable link and skip baud
 * rate changes.
 */
using System;
using System.IO;
using System.Net.Sockets;

using OBRELIA.SerialPort;
using OBRELIA.Util.Logging;

namespace OBRELIA.Easykey.Hybrid
{
    public interface IStreamConnection : IDisposable
    {
		Stream Stream { get; }
		Socket Socket { get; }
		SerialPortBase SerialPort { get; }
		int ReadTimeout { get; set; }
		bool RtsEnable { set; }
		void ClearInBuffer();
		int Read(byte[] buffer, int offset, int count);
		void ReadExact(byte[] buffer, int offset, int count);
		string ReadLine();
		string ReadNextNonEmptyLine();
		string WaitFor(string stringToWaitFor, int timeoutInMs = 2000, System.Text.Encoding encoding = null);
		void Write(byte[] buffer, int offset, int count);
		void WriteString(string text);
        void WriteByte(byte b);
    }
}
