/*
 * Answers feature questions about a module from two bytes, a type and a version, set through
 * ForVersion. Each check compares them with fixed thresholds. The smart lock types 0x31 to 0x33
 * lie below every hybrid threshold, so most checks that admit newer types with >= also call
 * IsSmartLock to include them. The parameterless constructor leaves both bytes at zero.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public class HybridCapabilities
    {
        public HybridCapabilities()
        {
        }

        private HybridCapabilities(byte type, byte version)
        {
            HybridType = type;
            HybridVersion = version;
        }

        private byte HybridType { get; }
        private byte HybridVersion { get; }

        /// <summary>
        /// The later limit applies exactly where SupportsExpirationDateAfter2031 holds: type 0x46
        /// or above, or a smart lock.
        /// </summary>
        public virtual DateTime MaxExpirationDate =>
            SupportsExpirationDateAfter2031()
                ? new DateTime(2064, 12, 31)
                : new DateTime(2031, 12, 31);

        public static HybridCapabilities ForVersion(byte type, byte version)
        {
            return new HybridCapabilities(type, version);
        }

        public bool SupportsRepeatAnswer()
        {
            // For type 0x44, exactly one of this and SupportsSpecialFunction is true, split at
            // version 0x59.
            return (HybridType == 0x44 && HybridVersion < 0x59);
        }

        public bool SupportsSpecialFunction()
        {
            return ((HybridType == 0x44 && HybridVersion >= 0x59) || HybridType >= 0x45 || IsSmartLock());
        }

        public bool SupportsTwoRelaisCommands()
        {
            // Type 0x44 qualifies only for versions 0x60 to 0x7F; from 0x80 on it returns false.
            return ((HybridType == 0x44 && HybridVersion >= 0x60 && HybridVersion < 0x80) ||
                    HybridType >= 0x45 || IsSmartLock());
        }

        public bool SupportsSixDmTimes()
        {
            return ((HybridType == 0x44 && HybridVersion >= 0x39) || HybridType >= 0x45 || IsSmartLock());
        }

        public bool SupportsThreeLevelCrashLogic()
        {
            return (IsMEKHybrid());
        }

        public bool NeedsSpecialVersionForSetBtr()
        {
            // Version 0x10 of type 0x46 matches both this check and SupportsF10Commands.
            return ((HybridType == 0x44 && (HybridVersion >= 0x52 && HybridVersion < 0x80)) ||
                    HybridType == 0x45 ||
                    (HybridType == 0x46 && HybridVersion <= 0x10));
        }

        public bool UsesLargeMemory()
        {
            return HybridType >= 0x45 || IsSmartLock();
        }

        public bool UsesMasterCount()
        {
            // Smart lock types are below 0x46, so they count as using the master count too.
            return HybridType < 0x46;
        }

        public bool SupportsEventsTimer()
        {
            return ((HybridType == 0x45 && HybridVersion >= 0x14) || HybridType >= 0x46 || IsSmartLock());
        }

        public bool SupportsF10Commands()
        {
            return ((HybridType == 0x46 && HybridVersion >= 0x10) || HybridType >= 0x47 || IsSmartLock());
        }

        private bool SupportsExpirationDateAfter2031()
        {
            return HybridType >= 0x46 || IsSmartLock();
        }

        public bool IsSmartLock()
        {
            return (HybridType == 0x31 || HybridType == 0x32 || HybridType == 0x33);
        }

        public bool SupportsSmartLockSerialNumber()
        {
            // Only types 0x32 and 0x33 pass, since IsSmartLock limits the type to 0x31 through
            // 0x33.
            return IsSmartLock() && (HybridType >= 0x32);
        }

        public bool SupportsSmartLockConfigByte1()
        {
            return IsSmartLock() && (HybridType >= 0x32);
        }

        public bool SupportsBeladungssensor()
        {
            // Type 0x33 qualifies from version 0x08, one step after
            // SupportsSmartLockElektrolytSensor starts at 0x07.
            return ((HybridType == 0x46 && HybridVersion >= 0x70) ||
                    HybridType >= 0x47 ||
                    (HybridType == 0x33 && HybridVersion >= 0x08));
        }

        public bool SupportsSmartLockElektrolytSensor()
        {
            return IsSmartLock() && HybridType == 0x33 && HybridVersion >= 0x07;
        }

        public bool IsMEKHybrid()
        {
            return ((HybridType == 0x46) && (HybridVersion >= 0x50));
        }

        public bool IsVdiHybrid()
        {
            return ((HybridType == 0x46 && HybridVersion >= 0x70) || HybridType >= 0x47);
        }

        public bool SupportsOrangeLedForElectrolytLow()
        {
            return (HybridType == 0x46 && HybridVersion >= 0x72) || HybridType >= 0x47;
        }

        public bool UsesMasterFlags()
        {
            // Types other than 0x45, 0x46 and the smart locks, including 0x44, throw
            // NotImplementedException instead of returning false.
            if (HybridType == 0x45)
                return false;
            if (HybridType == 0x46 || IsSmartLock())
                return true;
            throw new NotImplementedException("Unknown hybrid type");
        }

        public bool HasAppAnd0815Transponders()
        {
            return HybridType >= 0x46 || IsSmartLock();
        }

        public int GetNumberOfFixedTransponders()
        {
            // Types with app and 0815 transponders have four fixed transponders, the rest two.
            return HasAppAnd0815Transponders() ? 4 : 2;
        }
    }
}
