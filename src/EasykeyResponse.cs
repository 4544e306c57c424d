/*
 * Wraps a raw reply frame, exposes the command code held at byte 4 as an MEKCommand, and renders
 * the frame as text.
 */
using System;
using OBRELIA.Easykey.Hybrid.CommandSets;

namespace OBRELIA.Easykey.Hybrid
{
    public struct EasykeyResponse
    {
        public byte[] RawData;

        public EasykeyResponse(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length < 7)
            {
                throw new ArgumentOutOfRangeException();
            }
            RawData = data;
        }

        public MEKCommand Command { get { return (MEKCommand)RawData[4]; } }

        public override string ToString()
        {
            var output = Command.ToString();
            switch(Command)
            {
                case MEKCommand.GetModuleAddress:
                    // Bytes 6 and 7 are printed as two hex digits each, so 0x12 and 0x34 give
                    // "GetModuleAddress: Address: 1234"; every other command shows only its name.
                    output += string.Format(": Address: {0:X2}{1:X2}", RawData[6], RawData[7]);
                    break;
            }
            return output;
        }
    }
}
