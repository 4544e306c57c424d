/*
 * Holds the firmware images for each device type: three as lists of Intel HEX text lines, checked
 * for their start record, and two as raw byte arrays. Each Load method reads its stream to the end
 * and then disposes it, so a stream cannot be reused after loading. The two Obsolete loaders only
 * forward to their newer counterparts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OBRELIA.Easykey.Hybrid.Firmware
{
    public class FirmwareBundle
    {
        /// <summary>
        /// Setters are private, so only the Load methods fill these. Each stays null until its
        /// loader has run.
        /// </summary>
        public List<string> FirmwareF { get; private set; }
        public List<string> FirmwareDNew { get; private set; }
        public List<string> FirmwareDOld { get; private set; }
        public byte[] FirmwareSmartLockV1 { get; private set; }
        public byte[] FirmwareAtMega1284 { get; private set; }

        public void LoadFirmwareF(Stream firmware)
        {
            this.FirmwareF = ReadAsLines(firmware);
            firmware.Dispose();
        }

        public void LoadFirmwareDNew(Stream firmware)
        {
            this.FirmwareDNew = ReadAsLines(firmware);
            firmware.Dispose();
        }

        public void LoadFirmwareDOld(Stream firmware)
        {
            this.FirmwareDOld = ReadAsLines(firmware);
            firmware.Dispose();
        }

        [Obsolete]
        public void LoadFirmwareSmartLock(Stream firmware)
        {
            LoadFirmwareSmartLockV1(firmware);
        }

        public void LoadFirmwareSmartLockV1(Stream firmware)
        {
            this.FirmwareSmartLockV1 = ReadAsBytes(firmware);
            firmware.Dispose();
        }

        [Obsolete]
        public void LoadFirmwareSmartLockV2(Stream firmware)
        {
            LoadFirmwareAtMega1284(firmware);
        }

        public void LoadFirmwareAtMega1284(Stream firmware)
        {
            this.FirmwareAtMega1284 = ReadAsBytes(firmware);
            firmware.Dispose();
        }

        /// <summary>
        /// Each line is one HEX record. The first record must be an Intel HEX extended linear
        /// address record with upper address 0, or the image is rejected, as is an empty stream.
        /// </summary>
        private static List<string> ReadAsLines(Stream firmwareStream)
        {
            var fw = new List<String>();
            using (var sr = new StreamReader(firmwareStream))
            {
                while (!sr.EndOfStream)
                    fw.Add(sr.ReadLine());
            }
            // Uses Contains, so the first line passes if the start record appears anywhere in it.
            if (fw.Count == 0 || !fw[0].Contains(":020000040000FA"))
                throw new IOException("Firmware has wrong start sequence");
            return fw;
        }
        private static byte[] ReadAsBytes(Stream stream)
        {
            var memoryStream = new MemoryStream();
            // Copies in 32 KiB chunks until Read returns 0, so streams that deliver data in parts
            // are read completely.
            var buf = new byte[32*1024];
            int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                memoryStream.Write(buf, 0, n);
            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }
    }
}
