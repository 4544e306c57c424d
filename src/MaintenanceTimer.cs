/*
 * Hold the two forms of maintenance timer settings, each with a state: three long durations or
 * three optional times. They carry the same three values as the two
 * BuildWriteMaintenanceTimerCommand overloads, which take durations or DateTime values.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public struct MaintenanceTimerDurationConfig
    {
        public long WarningDuration { get; set; }
        public long AlarmDuration { get; set; }
        public long DueDuration { get; set; }
        public MaintenanceTimerState State { get; set; }
        public override string ToString()
        {
            return string.Format("Warning: {0}, Alarm: {1}, Due: {2}, State: {3}", WarningDuration, AlarmDuration, DueDuration, State);
        }
    }

    public struct MaintenanceTimerTimeConfig
    {
        public DateTime? WarningTime { get; set; }
        public DateTime? AlarmTime { get; set; }
        public DateTime? DueTime { get; set; }
        public MaintenanceTimerState State { get; set; }
    }
}
