/*
 * Builds ACC command frames and the AK text command strings sent inside them.
 */
using System;
using System.Text;

namespace OBRELIA.Easykey.Hybrid
{
    public class AccProtocol
    {
        // Code page 850 is used so that accented question texts keep single-byte characters; the
        // AK text CRC is taken over the same bytes.
        internal static readonly Encoding TextEncoding = CodePagesEncodingProvider.Instance.GetEncoding(850);

        public static byte[] CreateAccCommand(uint moduleAddress, string data)
        {
            // The length byte is 6 plus this byte count.
            var dataBytes = TextEncoding.GetBytes(data);
            // The cast wraps past 255: the 7-byte "HoldON;" gives 13, but 250 bytes would give 0,
            // which CreateCommand rejects.
            return EasykeyProtocol.CreateCommand(CommandSets.MEKCommand.AccCommand,
                (byte) (6 + dataBytes.Length),
                moduleAddress, dataBytes);
        }

        public static string CreateAkTextStartReceive(string crc32, byte languageCount, byte totalQuestionsCount,
            byte askedQuestionsCount)
        {
            // The CRC must be exactly eight characters; a null CRC throws NullReferenceException
            // here.
            if (crc32.Length != 8)
                throw new ArgumentOutOfRangeException("crc32");
            return
                $"AkTextStartReceive:CRC:{crc32};NoL:{languageCount};NoQ:{totalQuestionsCount:D2};QfX:{askedQuestionsCount:D2};";
        }

        public static string CreateAkTextData(byte language, short textNumber,
            int mekmTextId, string questionText, string noText, string yesText,
            byte buttonMode, byte resultMode)
        {
            // Texts are left-aligned and space-padded to 90, 4 and 4 characters but never cut.
            // Numbers are zero-padded, so text 3 with id 42 gives "QNb:03;Id:00042".
            return
                $"AkTextData:LNb:{language};QNb:{textNumber:D2};Id:{mekmTextId:D5};QuT:{questionText,-90};NegT:{noText,-4};PosT:{yesText,-4};BnCtl:{buttonMode};RCtl:{resultMode};";
        }

        public static string CreateAkTestEndReceive()
        {
            return "AkTextEndReceive";
        }
    }
}
