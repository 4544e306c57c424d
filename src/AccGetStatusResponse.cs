/*
 * Holds the values parsed from an ACC status reply; IpStatus stays null when the reply has no IpS
 * pair.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public struct AccGetStatusResponse
    {
        public string Version { get; set; }
        public uint ModuleAddress { get; set; }
        public byte EkStatus { get; set; }
        public string SerialNumber { get; set; }
        public AccStatusIpStatus? IpStatus { get; set; }
    }
}
