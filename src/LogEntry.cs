/*
 * Decodes user table cells and logbook entries from raw module memory. ParseFromEEPROM reads the
 * 12-byte layout: a flag byte, 6 transponder bytes, a user type byte and a 4-byte time.
 * ParseFromFlash reuses it and reads an end time from the next 4 bytes, making 16 in all.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// One user table cell or logbook entry: the 7 transponder bytes, the user type and an EKM
    /// time; a flash entry adds a second time, the entry's end.
    /// </summary>
    public class LogEntry
    {
        public long TransponderNr { get; private set; }
        public bool RedLed { get; private set; }
        public bool Relais { get; private set; }
        public UserType UserType { get; private set; }
        public DateTime? Time { get; private set; }
        public DateTime? EndTime { get; private set; }

        public static LogEntry ParseFromEEPROM(byte[] data, int offset)
        {
            // The 6 bytes hold a 48-bit two's complement number, so values from 2^47 up are
            // shifted down by 2^48. For example, six 0xFF bytes give 2^48 - 1, which becomes -1.
            var transponderNr = MEKConverter.ParseDuration(data, offset + 1, 6);
            if (transponderNr >= 1L << 47)
                transponderNr -= 1L << 48;
            return new LogEntry
            {
                RedLed = (data[offset] & 0x01) != 0,
                Relais = (data[offset] & 0x02) != 0,
                TransponderNr = transponderNr,
                UserType = (UserType)data[offset + 7],
                Time = MEKConverter.ParseEKMTime(data, offset + 8)
            };
        }

        public static LogEntry ParseFromFlash(byte[] data, int offset)
        {
            var entry = ParseFromEEPROM(data, offset);
            // Bytes 12 to 15 after offset; four zero bytes leave EndTime null, just as for Time.
            entry.EndTime = MEKConverter.ParseEKMTime(data, offset + 12);
            return entry;
        }

        public override string ToString()
        {
            return string.Format("Transponder {0}, {1}, Red LED: {2}, Relais: {3}, {4} - {5}", TransponderNr, UserType,
                RedLed, Relais, Time, EndTime);
        }
    }
}
