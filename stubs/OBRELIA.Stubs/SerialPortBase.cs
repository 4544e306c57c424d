// Stand-in for the maker's OBRELIA.SerialPort library: a serial port on System.IO.Ports with
// only the members the library calls.
using System;
using System.IO;
using System.IO.Ports;

namespace OBRELIA.SerialPort
{
    /// <summary>
    /// Passes each member straight to a System.IO.Ports serial port; StopBits turns 2 and 1.5 into
    /// their enum values and any other number into one.
    /// </summary>
    public class SerialPortBase : IDisposable
    {
        private readonly System.IO.Ports.SerialPort _port;

        public SerialPortBase(string portName, int baudRate)
        {
            _port = new System.IO.Ports.SerialPort(portName, baudRate);
        }

        public void Open()
        {
            _port.Open();
        }

        public int BaudRate
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }

        /// <summary>
        /// 1, 1.5 or 2.
        /// </summary>
        public double StopBits
        {
            get { return _port.StopBits == System.IO.Ports.StopBits.Two ? 2 : _port.StopBits == System.IO.Ports.StopBits.OnePointFive ? 1.5 : 1; }
            set { _port.StopBits = value == 2 ? System.IO.Ports.StopBits.Two : value == 1.5 ? System.IO.Ports.StopBits.OnePointFive : System.IO.Ports.StopBits.One; }
        }

        public Stream BaseStream
        {
            get { return _port.BaseStream; }
        }

        public bool RtsEnable
        {
            set { _port.RtsEnable = value; }
        }

        public void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }
}
