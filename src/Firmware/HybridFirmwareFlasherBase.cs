/*
 * Runs a two-step flash: Flash requires a firmware bundle, calls the subclass's Prepare, then
 * hands the list it returns to UploadFile with a callback that republishes each progress report
 * through Progress.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public abstract class HybridFirmwareFlasherBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected abstract List<string> Prepare();
        protected abstract void UploadFile( List<string> firmwareFile, EventHandler<ProgressEventArgs> progress );

        public FirmwareBundle FirmwareBundle { get; set; }
        public bool FlashTypeF { get; set; }

        public void Flash()
        {
            // Checked first, so neither subclass step runs without a bundle.
            if( FirmwareBundle == null )
                throw new InvalidOperationException( "Have to set firmware bundle first" );

            Log.Info( "Activate bootloader" );
            var fileName = Prepare();

            Log.Info( "Upload firmware" );
            // Forwarded reports carry this object as sender, replacing the uploader's.
            UploadFile( fileName, ( sender, args ) => Progress?.Invoke( this, args ) );
        }

        public event EventHandler<ProgressEventArgs> Progress;
    }
}
