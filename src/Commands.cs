/*
 * Declares the bit layouts and codes used for module status, configuration, crash, timer and user
 * values, along with special transponder codes and bootloader kinds. Most enums carry Flags, so
 * several bits can be combined in one byte and tested with a bitwise AND.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// It has no access modifier, so it is internal to this assembly.
    /// </summary>
    enum AccResponse : Byte { Ack = 0x00 };

    /// <summary>
    /// Erweitertes Statusbyte des MEK(M)-Hybrid Readers
    /// </summary>
    [Flags]
    public enum AccStatusIpStatus : uint { SupportsHybridCrashLogbook = 0x7 };
    [Flags]
    public enum BatteryState : byte { RecordingActive = 0x1, RequireUnlock = 0x2, LoginPossible = 0x04, ReaderNotAvailable = 0x8 };

    public enum BootloaderType
    {
        NOT_DETECTED, OLD, NEW, SMARTLOCK_V1, SMARTLOCK_V2, SMARTLOCK_V3, MEK_HYBRID, MEK_HYBRID_V2
    };

    [Flags]
    public enum ConfigByte1Bits : byte { PresenceDetectionInternal = 0x1, SeatSignalMinus = 0x2, SleepModeOff = 0x4, BluetoothActive = 0x80 };
    [Flags]
    public enum CrashAndLedStatus : byte { ActiveFlash = 0x1, ActiveCrashRelais = 0x02, PassiveFlash = 0x04, PassiveCrashRelais = 0x08, RedLedBlink = 0x10, PassiveCrashSaved = 0x20, ActiveCrashSaved = 0x40, ReservedBit7 = 0x80 };
    /// <summary>
    /// None is zero, so HasFlag(None) is true for every value. Check for "nothing configured" with
    /// an equality test instead.
    /// </summary>
    [Flags]
    public enum CrashLevelConfig : byte { None = 0x0, LogPassiveCrash = 0x1, TemporaryFlashPassiveCrash = 0x2, PermanentFlashPassiveCrash = 0x4, CrashRelaisPassiveCrash = 0x8, LogActiveCrash = 0x10, TemporaryFlashActiveCrash = 0x20, PermanentFlashAciveCrash = 0x40, CrashRelaisActiveCrash = 0x80 };
    /// <summary>
    /// Disabled is zero, while Format1 and Format2 are single bits. Disabled needs an equality
    /// test, because HasFlag with a zero flag is always true.
    /// </summary>
    [Flags]
    public enum DataOutputFormat : byte { Disabled = 0x0, Format1 = 0x1, Format2 = 0x2 };

    [Flags]
    public enum EventsTimerMode : byte
    {
        RecordEvent1On = 0x01,
        RecordEvent1Off = 0x02,
        RecordEvent2On = 0x04,
        RecordEvent2Off = 0x08,
        RecordUsageOn = 0x10,
        RecordUsageOff = 0x20,
        Future3 = 0x40,
        Future4 = 0x80
    };

    [Flags]
    public enum ExtendedEventConfig : byte { Event2ElectrolytLevelBtElsEnabled = 0x1 };

    public enum HoldMode
    {
        Off = 0x00,
        GetModuleAddress = 0x01,
        BlinkSimultaneously = 0x02,
        BlinkAlternating = 0x03,
        CheckBootloaderActive = 0x04
    }

    public enum HybridBaudrate { BR9600 = 0x00, BR115200 = 0x01 };

    [Flags]
    public enum MaintenanceTimerState : byte { WarningActive = 0x1, AlarmActive = 0x2, DueActive = 0x4 };
    /// <summary>
    /// Bhz is zero, so it is the default value of the type and HasFlag(Bhz) is always true. Compare
    /// with == to tell the timer types apart.
    /// </summary>
    [Flags]
    public enum MaintenanceTimerType : byte { Bhz = 0x0, EffBhz = 0x1, Time = 0x2 };
    [Flags]   
    public enum RepairModeState : byte { Active = 0x01 };

    /// <summary>
    /// Byte3 of 'SpecialFunctionRequest' and 'GetModuleStatus'
    /// </summary>
    [Flags]
    public enum SpecialFunctionRequest : byte
    {
        Led1 = 0x1,
        Led2 = 0x2
    };

    /// <summary>
    /// Backed by long, which lets the two WithData members hold negative values.
    /// </summary>
    public enum SpecialTransponder : long
    {
        ActiveCrash = 0x01L,
        PassiveCrash = 0x02L,
        Restart = 0x03L,
        Notaus = 0x04L,
        SeatLogoff = 0x05L,
        Event1 = 0x07L,
        Event2 = 0x08L,
        SetClock = 0x1BL,
        ActiveCrashWithData = -0x84L,
        PassiveCrashWithData = -0x85L
    };

    [Flags]
    public enum StatusBits : byte
    {
        LedRed = 0x01,
        LedGreen = 0x02,
        Relais = 0x04,
        AllowOffline = 0x08,
        TransponderInRange = 0x10,
        NotSeat = 0x20,
        NotCrash = 0x40,
        SabotageChange = 0x80
    };

    /// <summary>
    /// EndMarker sets all eight bits, so it contains every other member. Compare it with ==, since
    /// any HasFlag test would succeed on it.
    /// </summary>
    [Flags]
    public enum UserType : byte
    {
        None = 0x0,
        User = 0x1,
        Master = 0x2,
        Maintenance = 0x4,
        Battery = 0x8,
        LowSpeed = 0x10,
        EndMarker = 0xff
    };
}
