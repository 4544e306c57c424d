/*
 * Parses a module status reply by keeping the bytes between the first six and the final byte in
 * RawData, then reading fields from it. Status and status address are always read. Crash and LED
 * status needs at least three data bytes. The remaining fields are filled only when exactly 16
 * data bytes are present; otherwise the nullable ones stay null and the others keep their
 * defaults.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public class GetExtendedModuleStatusResponse
    {
        public GetExtendedModuleStatusResponse() {}

        public GetExtendedModuleStatusResponse(byte[] response)
        {
            // A 23-byte reply keeps 23 - 6 - 1 = 16 data bytes, which is the full extended layout;
            // a 9-byte reply keeps only 2.
            RawData = new byte[response.Length - 6 - 1];
            Array.Copy(response, 6, RawData, 0, response.Length - 6 - 1);

            ModuleStatus = new ModuleStatus(RawData[0]);
            StatusAddress = RawData[1];

            if (RawData.Length > 2)
            {
                CrashAndLedStatus = (CrashAndLedStatus)RawData[2];
            }
            if (RawData.Length == 16)
            {
                ModuleType = RawData[3];
                ModuleVersion = RawData[4];
                // Only bit 0 counts, the same bit the long BuildSetRelaisAndLedCommand overload
                // sets from repairMode.
                RepairMode = (RawData[5] & 0x01) > 0;
                D6Data = RawData[6];
                D7Data = RawData[7];
                Battery = (BatteryState)RawData[8];
                MaintenanceTimerBhz = (MaintenanceTimerState)RawData[9];
                MaintenanceTimerEffBhz = (MaintenanceTimerState)RawData[10];
                MaintenanceTimerDue = (MaintenanceTimerState)RawData[11];
                CurrentTime = MEKConverter.ParseEKMTime(RawData, 12);
            }
        }

        public byte[] RawData { get; private set; }
        public virtual ModuleStatus ModuleStatus { get; private set; }
        public byte StatusAddress { get; private set; }
        public CrashAndLedStatus CrashAndLedStatus { get; private set; }

        public override string ToString()
        {
            return string.Format("Status: {0}, Address: 0x{1:X2}", ModuleStatus, StatusAddress);
        }


        public byte? ModuleType { get; private set; }
        public byte? ModuleVersion { get; private set; }
        public bool RepairMode { get; private set; }
        public byte D6Data { get; private set; }
        public byte D7Data { get; private set; }
        public BatteryState? Battery { get; private set; }

        public MaintenanceTimerState? MaintenanceTimerBhz { get; private set; }
        public MaintenanceTimerState? MaintenanceTimerEffBhz { get; private set; }
        public MaintenanceTimerState? MaintenanceTimerDue { get; private set; }
        public DateTime? CurrentTime { get; private set; }
    }
}
