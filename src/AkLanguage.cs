/*
 * Holds one language's AK texts in order; its CRC bytes are each text's bytes in list order, so
 * reordering changes the checksum.
 */
using System.Collections.Generic;
using System.IO;

namespace OBRELIA.Easykey.Hybrid
{
    public class AkLanguage
    {
        public List<AkTextData> AkTextData { get; }

        public AkLanguage()
        {
            AkTextData = new List<AkTextData>();
        }

        public void ToCrcBytes(Stream output)
        {
            foreach (var textData in AkTextData)
            {
                textData.ToCrcBytes(output);
            }
        }
    }
}
