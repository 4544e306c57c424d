/*
 * Wraps one Stream, taken as given, as a NetworkStream over a socket, or as a serial port's base
 * stream, and offers the read and write calls the protocol code needs. Read maps timeouts to
 * ResponseTimeoutException and other IO failures to ConnectionClosedException. ReadExact,
 * ReadLine, ReadNextNonEmptyLine and WaitFor all build on Read, so they share that mapping and the
 * Rx traffic log. Write logs Tx and flushes after every write, and Dispose releases the stream and
 * any socket or port passed in.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using log4net;
using OBRELIA.SerialPort;
using OBRELIA.Util.Logging;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// Reads and writes a stream, a socket or a serial port. Timeouts become
    /// ResponseTimeoutException and a closed peer ConnectionClosedException.
    /// </summary>
    public class StreamConnection : IStreamConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILog _trafficLog;

        public StreamConnection(Stream stream, ILog trafficLog)
        {
            Stream = stream;
            _trafficLog = trafficLog ?? Log;
        }

        /// <summary>
        /// The NetworkStream is created with ownsSocket false, so disposing it leaves the socket
        /// open; Dispose therefore closes Socket separately.
        /// </summary>
        public StreamConnection(Socket socket, ILog trafficLog) : this(new NetworkStream(socket, false), trafficLog)
        {
            Socket = socket;
        }

        public StreamConnection(SerialPortBase serialPort, ILog trafficLog) : this(serialPort.BaseStream, trafficLog)
        {
            SerialPort = serialPort;
        }

        public Stream Stream { get; private set; }
        public Socket Socket { get; private set; }
        public SerialPortBase SerialPort { get; private set; }

        public int ReadTimeout
        {
            get { return Stream.ReadTimeout; }
            set { Stream.ReadTimeout = value; }
        }

        public bool RtsEnable
        {
            set
            {
                // Without a serial port, setting RtsEnable does nothing.
                if (SerialPort != null) SerialPort.RtsEnable = value;
            }
        }

        public void ClearInBuffer()
        {
            if (SerialPort != null)
            {
                SerialPort.DiscardInBuffer();
                return;
            }
            // For a socket, drains bytes that have already arrived, 256 at a time, until
            // DataAvailable is false. For any other plain stream, nothing is discarded.
            var networkStream = Stream as NetworkStream;
            var buffer = new byte[256];
            while (networkStream != null && networkStream.DataAvailable)
                networkStream.Read(buffer, 0, buffer.Length);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int received;
            try
            {
                received = Stream.Read(buffer, offset, count);
            }
            catch (TimeoutException ex)
            {
                throw new ResponseTimeoutException(ex);
            }
            catch (IOException ex)
            {
                // A socket read timeout surfaces as an IOException wrapping a SocketException with
                // TimedOut. This check tells it apart from a real disconnect.
                if ((ex.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut)
                    throw new ResponseTimeoutException(ex);
                throw new ConnectionClosedException(ex);
            }
            if (received > 0 && _trafficLog.IsDebugEnabled)
                _trafficLog.Debug("Rx " + LogHelper.BytesToHexString(buffer, offset, received));
            // Zero means the peer closed the stream. It is returned rather than thrown, so each
            // caller decides what that means.
            return received;
        }

        public void ReadExact(byte[] buffer, int offset, int count)
        {
            var total = 0;
            while (total < count)
            {
                int received;
                try
                {
                    received = Read(buffer, offset + total, count - total);
                }
                catch (ResponseTimeoutException ex)
                {
                    // The exception carries the bytes received so far, for example 3 of an
                    // expected 8, so a partial reply stays visible.
                    throw ex.WithBuffer(buffer, offset, total);
                }
                // Without this check, a closed stream would make the loop spin forever on
                // zero-byte reads.
                if (received == 0)
                    throw new ConnectionClosedException();
                total += received;
            }
        }

        public string ReadLine()
        {
            var line = new StringBuilder();
            var buffer = new byte[1];
            while (true)
            {
                ReadExact(buffer, 0, 1);
                // Lines end at LF, and a CR before it is trimmed. Each byte becomes one char, so
                // only single-byte text decodes correctly.
                if (buffer[0] == '\n')
                    return line.ToString().TrimEnd('\r');
                line.Append((char)buffer[0]);
            }
        }

        public string ReadNextNonEmptyLine()
        {
            string line;
            do
            {
                line = ReadLine();
            } while (line.Trim().Length == 0);
            return line;
        }

        public string WaitFor(string stringToWaitFor, int timeoutInMs = 2000, Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.ASCII;
            var received = new MemoryStream();
            var buffer = new byte[256];
            var timeout = DateTime.Now.AddMilliseconds(timeoutInMs);
            // Each Read can block for up to ReadTimeout, so the total wait can overrun timeoutInMs
            // by about one read timeout. Read timeouts are swallowed so that polling continues
            // until the deadline.
            while (DateTime.Now < timeout)
            {
                try
                {
                    var count = Read(buffer, 0, buffer.Length);
                    if (count == 0)
                        throw new ConnectionClosedException();
                    received.Write(buffer, 0, count);
                }
                catch (ResponseTimeoutException)
                {
                }
                // All bytes received so far are decoded and searched on every pass, so a match
                // split across two reads is still found. The returned text is everything received,
                // including anything after the match.
                var text = encoding.GetString(received.ToArray());
                if (text.Contains(stringToWaitFor))
                    return text;
            }
            // At the deadline, the exception carries everything received during the wait.
            throw new ResponseTimeoutException().WithBuffer(received.ToArray(), 0, (int)received.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (_trafficLog.IsDebugEnabled)
                _trafficLog.Debug("Tx " + LogHelper.BytesToHexString(buffer, offset, count));
            try
            {
                Stream.Write(buffer, offset, count);
                Stream.Flush();
            }
            catch (IOException ex)
            {
                // Only IOException is mapped; other exceptions from the stream pass through
                // unchanged.
                throw new ConnectionClosedException(ex);
            }
        }

        public void WriteString(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void WriteByte(byte b)
        {
            Write(new[] { b }, 0, 1);
        }

        public void Dispose()
        {
            // For the serial constructor, Stream is the port's own base stream, so it is disposed
            // before the port itself.
            Stream.Dispose();
            Socket?.Dispose();
            SerialPort?.Dispose();
        }
    }
}
