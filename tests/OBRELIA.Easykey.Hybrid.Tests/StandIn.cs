using System;
using System.Net;
using System.Net.Sockets;
using ModuleStandIn;

namespace OBRELIA.Easykey.Hybrid.Tests
{
    /// <summary>
    /// Starts a stand-in module on a free port and connects to it as a caller would.
    /// </summary>
    internal static class StandIn
    {
        public static Socket Open(Module module)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Listen returns the port the module then listens on, and the socket connects to that
            // port.
            socket.Connect(IPAddress.Loopback, module.Listen(0));
            return socket;
        }

        public static T Connect<T>(Module module, Func<Socket, T> create, bool init = true) where T : HybridConnection
        {
            var connection = create(Open(module));
            // With init false, the caller gets the connection before EasykeyInit has run.
            if (init)
                connection.EasykeyInit();
            return connection;
        }

        public static HybridConnection Connect(Module module, bool init = true)
        {
            return Connect(module, s => new HybridConnection(s), init);
        }
    }
}
