/*
 * Computes one checksum over all languages' texts by writing each language's CRC bytes, in list
 * order, into one memory stream and passing those bytes to ObreliaCrc32.Calculate.
 */
using System.Collections.Generic;
using System.IO;
using OBRELIA.Easykey.Hybrid.Util.Crypto;

namespace OBRELIA.Easykey.Hybrid
{
    public class AkTextCollection
    {
        public List<AkLanguage> Languages { get; }

        public AkTextCollection()
        {
            Languages = new List<AkLanguage>();
        }

        public string CalculateCrc()
        {
            var stream = new MemoryStream();
            foreach (var language in Languages)
            {
                language.ToCrcBytes(stream);
            }
            return ObreliaCrc32.Calculate(stream.ToArray());
        }
    }
}
