/*
 * Plain holder for read-back timer values T1 to T6; only T6 is nullable, so it can stay unset.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public struct ReadDmTimesResponse
    {
        public uint T1 { get; set; }
        public uint T2 { get; set; }
        public uint T3 { get; set; }
        public uint T4 { get; set; }
        public uint T5 { get; set; }
        public uint? T6 { get; set; }
    }
}
