/*
 * Declares the one-byte command codes sent to the devices: a small set for the AtMega bootloader,
 * the larger MEK command set grouped into general, feature-specific and reader commands, and
 * sub-command codes for smart lock debugging. Each enum is backed by a byte, so a member casts
 * straight to the byte written on the wire.
 */
using System;

namespace OBRELIA.Easykey.Hybrid.CommandSets
{
    /// <summary>
    /// Codes in this set are independent of MEKCommand, so one value such as 0x01 names a different
    /// command in each enum.
    /// </summary>
    public enum AtMegaBootloaderCommand : Byte
    {
        GetVersion = 0x01,
        ProgramPage = 0x02,
        SetLed = 0x03,
        StartApp = 0x04,
        GetSerialNumber = 0x06
    };

    /// <summary>
    /// MEK commands
    /// </summary>
    public enum MEKCommand : Byte
    {
        // General
        GetVersion = 0x00,
        SpecialFunction = 0x01,
        SetStatusAddress = 0x02,
        ModuleReset = 0x03,

        // Specific required feature commands
        WriteElektrolytSensorBatteryMac = 0x12,
        ReadElektrolytSensorBatteryMac = 0x13,
        WriteBeladungsSensorMac = 0x14,
        ReadBeladungsSensorMac = 0x15,
        WriteModPlusConfigByte1 = 0x18,
        ReadModPlusConfigByte1 = 0x19,
        WriteVdiConfigByte1 = 0x1a,
        ReadVdiConfigByte1 = 0x1b,
        Baudrate = 0x39,
        AccCommand = 0x55,
        AccStatus = 0x56,
        IfCommand = 0x57,
        IfResponse = 0x58,
        SmartLockWriteConfigByte1 = 0x68,
        SmartLockReadConfigByte1 = 0x69,

        // All reader, old term: "Reader commands"
        GetModuleAddress = 0x7A,
        SetOfflineTimer = 0x7C,
        GetModuleStatus = 0x80,
        SetRelaisAnsLed = 0x81,
        ActivateBootloader = 0x8D,
        WriteEventsTimer = 0xA0,
        ReadEventsTimer = 0xA1,
        ReadFlash = 0xA3,
        EraseFlash = 0xA4,
        ProgramModuleAddress = 0xA8,
        WriteEEProm7Byte = 0xAE,
        ReadEEProm7Byte = 0xAF,
        WriteMaintenanceTimer = 0xB6,
        ReadMaintenanceTimer = 0xB7,
        SetClock = 0xc1,
        ReadClock = 0xc2,
        WriteEEProm12Byte = 0xCA,
        ReadEEProm12Byte = 0xCB,
        WriteDmTime = 0xCC,
        ClearCrash = 0xCF,
        WriteUsageTime = 0xD2,
        ReadUsageTime = 0xD3,
        WriteEffUsageTime = 0xD4,
        ReadEffUsageTime = 0xD5,
        SmartLockInternalDebuggingTest = 0xfe
    }

    /// <summary>
    /// Like the other sets, this is byte-backed. A second member with an existing value would make
    /// ToString return an ambiguous name.
    /// </summary>
    public enum SmartLockDebugSubCommand : byte
    {
        ReadSerialNumber = 0x08,
        WriteLastMekmMac = 0x0c,
        ReadLastMekmMac = 0x0d,
    }
}
