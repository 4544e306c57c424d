using System.IO;
using System.Text;

namespace OBRELIA.Easykey.Hybrid
{
    public class AkTextData
    {
        private string _questionText;

        public int MekmTextId { get; set; }

        public string QuestionText
        {
            get => _questionText;
            // Line breaks are removed, so the text stays on one line inside the ';'-separated
            // command and matches the CRC input.
            set => _questionText = value?.Replace("\n", "")?.Replace("\r", "");
        }

        public string NoText { get; set; }
        public string YesText { get; set; }
        public byte ButtonMode { get; set; }
        public byte ResultMode { get; set; }

        /// <summary>
        /// Bytes written: the text id as 4 little-endian bytes, then 98 padded code page 850
        /// characters, then the button and result mode bytes. Text longer than its width is not
        /// cut, which changes the layout.
        /// </summary>
        public void ToCrcBytes(Stream output)
        {
            // The leaveOpen flag is true, so disposing the writer does not close the shared
            // stream.
            using (var wtr = new BinaryWriter(output, Encoding.ASCII, true))
            {
                wtr.Write(MekmTextId);
                wtr.Write(AccProtocol.TextEncoding.GetBytes($"{_questionText,-90}{NoText,-4}{YesText,-4}"));
                wtr.Write(ButtonMode);
                wtr.Write(ResultMode);
                wtr.Flush();
            }
        }
    }
}
