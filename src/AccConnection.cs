/*
 * Sends text commands to a module's ACC part over a hybrid connection and reads their replies.
 * Each command is framed by AccProtocol and sent with SendRawCommand. The byte before the last in
 * the direct reply must be an ACK. A second, detached AccStatus frame then carries the text
 * answer, except on smart locks, which yield null. The AK text methods and AccGetStatus build on
 * this path: the first add an OK: check, and AccGetStatus parses key:value pairs.
 */
using System;
using System.Text;
using log4net;
using OBRELIA.Easykey.Hybrid.CommandSets;
using OBRELIA.SerialPort;

namespace OBRELIA.Easykey.Hybrid
{
    public class AccConnection : HybridConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each AK text method sends one command and waits for its own OK reply. The class holds no
        /// state between them, so calling start, then data for each text, then end is left to the
        /// caller.
        /// </summary>
        public virtual string AccAkTextStartReceive(string crc32, byte languageCount, byte totalQuestionsCount,
            byte askedQuestionsCount)
        {
            return SendRawAccCommandWithDetachedOkErrResponse(
                AccProtocol.CreateAkTextStartReceive(crc32, languageCount, totalQuestionsCount, askedQuestionsCount));
        }

        public virtual string AccAkTextData(byte language, byte textNumber, AkTextData data)
        {
            // The text number is widened to short only for the formatter; the field widths come
            // from AccProtocol.CreateAkTextData.
            var command = AccProtocol.CreateAkTextData(
                language, (short) textNumber,
                data.MekmTextId, data.QuestionText, data.NoText, data.YesText,
                data.ButtonMode, data.ResultMode);
            return SendRawAccCommandWithDetachedOkErrResponse(command);
        }

        public virtual string AccAkTextEndReceive()
        {
            return SendRawAccCommandWithDetachedOkErrResponse(AccProtocol.CreateAkTestEndReceive());
        }

        public AccConnection(System.IO.Stream stream) : base(stream)
        {
        }

        public AccConnection(System.Net.Sockets.Socket socket) : base(socket)
        {
        }

        public AccConnection(SerialPortBase serialPort) : base(serialPort)
        {
        }

        public AccConnection(IStreamConnection streamConn) : base(streamConn)
        {
        }

        protected byte[] ReadDetachedEasykeyResponse(MEKCommand expectedCommand)
        {
            // A reply for a different command is not skipped: it ends the read with an
            // UnexpectedCommand error that carries a copy of the whole frame.
            var response = ReadEasykeyResponse();
            if (response.Command == expectedCommand)
                return response.RawData;
            throw new EasykeyProtocolException(EasykeyProtocolExceptionType.UnexpectedCommand)
                .WithBuffer(response.RawData, 0, response.RawData.Length);
        }

        private AccResponse SendRawAccCommand(string data)
        {
            Log.Debug($"Send ACC command: {data}");

            var rawBytes = SendRawCommand(
                AccProtocol.CreateAccCommand(ModuleAddress, data),
                false, false, false
            );

            // The status is read from the byte before the last of the reply frame, not from its
            // payload.
            return (AccResponse)rawBytes[rawBytes.Length - 2];
        }

        public virtual string ReadDetachedAccResponse()
        {
            var responseBytes = ReadDetachedEasykeyResponse(MEKCommand.AccStatus);
            // The text skips the first five bytes and the last one, so a 20-byte frame gives 14
            // characters starting at index 5.
            var result = Encoding.ASCII.GetString(responseBytes, 5, responseBytes.Length - 6);
            Log.Debug($"ACC response: {result}");
            return result;
        }

        public virtual string SendRawAccCommandWithDetachedResponse(string data)
        {
            var responseCode = SendRawAccCommand(data);
            // ACK is checked before anything else, so a NAK never waits for a detached reply.
            if (responseCode != AccResponse.Ack)
                throw new AccNAKException();

            // On a smart lock the ACK is the whole answer, and null is returned without reading a
            // second frame.
            if (Capabilities.IsSmartLock())
                return null;

            try
            {
                return ReadDetachedAccResponse();
            }
            catch (ResponseTimeoutException)
            {
                // The timeout is logged here and rethrown unchanged, so callers still see
                // ResponseTimeoutException.
                Log.Warn("Timeout receiving detached ACC format response");
                throw;
            }
        }

        public virtual string SendRawAccCommandWithDetachedOkErrResponse(string data)
        {
            // The text after the "OK:" prefix is returned; any other reply, such as an error text,
            // becomes a ModuleErrorException carrying that text. A smart lock's ACK alone gives null.
            var response = SendRawAccCommandWithDetachedResponse(data);
            if (response == null)
                return null;
            if (response.StartsWith("OK:"))
                return response.Substring(3);
            else
                throw new ModuleErrorException(response);
        }

        public virtual AccGetStatusResponse AccGetStatus()
        {
            var response = SendRawAccCommandWithDetachedResponse("HoldON;");

            var result = new AccGetStatusResponse();
            // A smart lock sends no reply, so its status stays empty.
            if (response == null)
                return result;

            var rawPairs = response.Split(';');
            foreach (var kvString in rawPairs)
            {
                // Empty pieces, such as the one after the trailing semicolon, are skipped.
                if (kvString.Length == 0)
                    continue;
                // The split stops after the first ':', so the value itself may contain colons; a
                // pair with no colon has no value and throws.
                var keyAndValue = kvString.Split(new[] {':'}, 2);
                var key = keyAndValue[0];
                var value = keyAndValue[1];
                // EkNr, EkSt and IpS are hex: "EkSt:1A" gives 26, while "EkSt:1FF" overflows a
                // byte and throws. A repeated key overwrites the earlier value.
                if (key == "Ver")
                    result.Version = value;
                else if (key == "EkNr")
                    result.ModuleAddress = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
                else if (key == "EkSt")
                    result.EkStatus = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
                else if (key == "Sn")
                    result.SerialNumber = value;
                else if (key == "IpS")
                    result.IpStatus =
                        (AccStatusIpStatus) uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
                else
                    Log.WarnFormat("Unknown ACC status key: {0}", key);
            }
            return result;
        }
    }
}
