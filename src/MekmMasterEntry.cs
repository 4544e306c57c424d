/*
 * Immutable value made of a database id, an update number and an optional timestamp, the same
 * three values BuildWriteEEPromMekmMasterCommand takes. Equality compares all three, and two null
 * timestamps count as equal. The hash weights the parts by 13, 61 and 171 and adds 0 for a missing
 * timestamp, so equal entries hash alike.
 */
using System;

namespace OBRELIA.Easykey.Hybrid
{
    public struct MekmMasterEntry
    {
        public readonly int MekmDbId;
        public readonly int UpdateNr;
        public readonly DateTime? UpdateTimestamp;

        public MekmMasterEntry(int mekmDbId, int updateNr, DateTime? updateTimestamp)
        {
            MekmDbId = mekmDbId;
            UpdateNr = updateNr;
            UpdateTimestamp = updateTimestamp;
        }

        public override bool Equals(object obj)
        {
            if (obj is MekmMasterEntry other)
            {
                return other.MekmDbId == MekmDbId && other.UpdateNr == UpdateNr && other.UpdateTimestamp.Equals(UpdateTimestamp);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return MekmDbId.GetHashCode()*13 + UpdateNr.GetHashCode()*61 + (UpdateTimestamp.HasValue ? UpdateTimestamp.GetHashCode()*171 : 0);
        }

        public override string ToString()
        {
            return string.Format("[DbId: {0}, Last Update:{1} @ {2}]", MekmDbId, UpdateNr, UpdateTimestamp);
        }
    }
}
