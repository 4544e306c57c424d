/*
 * Carries a count and its total. The AtMega flasher sends the page index and the last page index.
 */
using System;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class ProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int Total { get; set; }
    }
}
