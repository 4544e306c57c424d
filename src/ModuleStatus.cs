/*
 * Wraps a module status byte as StatusBits and answers four yes/no questions from it. Crash and
 * seat are read from inverted flags, so IsCrash is true when the NotCrash bit is clear. Logged-on
 * and power-on test bits 0x04 and 0x02 directly. RawStatus can be changed after construction and
 * is the byte BuildSetRelaisAndLedCommand sends.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public class ModuleStatus
    {
        public ModuleStatus(byte hardwareStatus)
        {
            RawStatus = (StatusBits)(hardwareStatus);
        }

        public StatusBits RawStatus { get; set; }
        public bool IsCrash { get { return (RawStatus & StatusBits.NotCrash) == 0; } }
        public bool IsLoggedOn { get { return ((byte)RawStatus & 0x04) > 0; } }
        public bool IsSeated { get { return (RawStatus & StatusBits.NotSeat) == 0; } }
        public bool IsPowerOn { get { return ((byte)RawStatus & 0x02) > 0; } }

        public override string ToString()
        {
            // Starts with the raw byte in two hex digits, then lists all four states, each in its
            // negated wording when false.
            return string.Format("{0:X2}: {1}", (byte)RawStatus, string.Join(", ", new[]                                                                                 
                                                                                {
                                                                                    (IsCrash ? "Crash" : "No crash"),
                                                                                    (IsLoggedOn ? "Logged on" : "Logged off"),
                                                                                    (IsSeated ? "Seated" : "Not seated"),
                                                                                    (IsPowerOn ? "Power on" : "Power off")
                                                                                }));
        }
    }
}
