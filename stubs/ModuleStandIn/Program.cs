// Stand-in for an Easykey hybrid module, not a real device: serves Module on 127.0.0.1.
// Usage: ModuleStandIn PORT [TYPE VERSION], TYPE and VERSION in hex (default 46 72).
using System;
using System.Threading;

namespace ModuleStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var module = args.Length >= 3
                ? new Module(Convert.ToByte(args[1], 16), Convert.ToByte(args[2], 16))
                : new Module();
            var port = module.Listen(int.Parse(args[0]));
            Console.WriteLine($"Module stand-in type {module.Type:X2} version {module.Version:X2} address {module.Address:X4} listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
