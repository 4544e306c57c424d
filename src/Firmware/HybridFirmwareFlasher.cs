/*
 * Base for flashers: callers set FirmwareBundle, subscribe to Progress and then call Flash.
 * Subclasses report through HandleProgress, which re-raises the event with the flasher as sender.
 */
using System;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public abstract class HybridFirmwareFlasher
    {
        public FirmwareBundle FirmwareBundle { get; set; }

        public abstract void Flash();

        public event EventHandler<ProgressEventArgs> Progress;

        protected void HandleProgress(object sender, ProgressEventArgs e)
        {
            Progress?.Invoke(this, e);
        }
    }
}
