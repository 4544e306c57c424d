/*
 * Holds the 12-byte events-timer settings block as one array, with typed properties that read and
 * write its first six bytes in place. Bytes 6 to 11 have no property but are kept and sent along.
 * BuildWriteEventsTimerCommand sends this array itself, so property changes reach the command
 * without any copy step.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public class EventsTimerConfiguration
    {
        public EventsTimerConfiguration()
        {
            Payload = new byte[12];
        }

        /// <summary>
        /// The given array is kept by reference, not copied, so later property setters also change
        /// the caller's array; any length other than 12 is rejected.
        /// </summary>
        public EventsTimerConfiguration(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }
            if (payload.Length != 12)
            {
                throw new ArgumentOutOfRangeException("payload");
            }
            Payload = payload;
        }

        public byte[] Payload { get; private set; }

        public EventsTimerMode EventMode { get { return (EventsTimerMode)Payload[0]; } set { Payload[0] = (byte)value; } }
        public byte Event1HystOn { get { return Payload[1]; } set { Payload[1] = value; } }
        public byte Event1HystOff { get { return Payload[2]; } set { Payload[2] = value; } }
        public byte Event2HystOn { get { return Payload[3]; } set { Payload[3] = value; } }
        public byte Event2HystOff { get { return Payload[4]; } set { Payload[4] = value; } }
        public ExtendedEventConfig ExtendedEventConfig { get { return (ExtendedEventConfig)Payload[5]; } set { Payload[5] = (byte)value; } }

        public override string ToString()
        {
            return string.Format("LogMode {0}, Ev1 On {1}s Off {2}s, Ev2 On {3}s Off {4}s", EventMode, Event1HystOn, Event1HystOff, Event2HystOn, Event2HystOff);
        }
    }
}
