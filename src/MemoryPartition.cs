namespace OBRELIA.Easykey.Hybrid
{
    /// <summary>
    /// How the module's memory is split, as read from its config blocks.
    /// </summary>
    public class MemoryPartition
    {
        /// <summary>
        /// Null where the module keeps no master count.
        /// </summary>
        public int? MasterCount { get; private set; }
        public int HighestTransponderEntry { get; private set; }
        public int LogbookLength { get; private set; }
        public int LogbookPointer { get; private set; }
        public int LastMemoryPosForLog { get; private set; }
        public int NumberOfFixedTransponders { get; private set; }

        public static MemoryPartition CreateForRegularHybrid(ConfigBlock0 cfg0, ConfigBlock1 cfg1, ConfigBlock2 cfg2)
        {
            return new MemoryPartition
            {
                MasterCount = cfg1.MasterCount,
                HighestTransponderEntry = cfg2.HighestTransponderEntry,
                LogbookLength = cfg2.LogbookLength,
                LogbookPointer = cfg2.LogbookPointer,
                LastMemoryPosForLog = cfg0.LastMemoryPosForLog
            };
        }

        /// <summary>
        /// The log pointer comes from flash, not from config block 2.
        /// </summary>
        public static MemoryPartition CreateForLargeMemHybrid(HybridCapabilities capabilities, ConfigBlock1 cfg1,
            ConfigBlock2 cfg2, int currentLogPointer)
        {
            return new MemoryPartition
            {
                MasterCount = capabilities.UsesMasterCount() ? cfg1.MasterCount : (int?)null,
                HighestTransponderEntry = cfg2.HighestTransponderEntry,
                LogbookLength = cfg2.LogbookLength,
                LogbookPointer = currentLogPointer,
                NumberOfFixedTransponders = capabilities.GetNumberOfFixedTransponders()
            };
        }
    }
}
