using System;
using System.Linq;
using System.Text;
using ModuleStandIn;
using OBRELIA.Easykey.Hybrid.Util.Crypto;
using Xunit;

namespace OBRELIA.Easykey.Hybrid.Tests
{
    public class AccConnectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own default
        /// module (type 46, version 72 hex).
        /// </summary>
        private readonly Module _module = new Module();

        [Fact]
        public void StatusIsParsedFromTheDetachedReply()
        {
            _module.IpStatus = 0x7;
            using var connection = StandIn.Connect(_module, s => new AccConnection(s));
            var status = connection.AccGetStatus();
            Assert.Equal(("F-72", 0x1234u, (byte)0x60, "74565", (AccStatusIpStatus?)AccStatusIpStatus.SupportsHybridCrashLogbook),
                (status.Version, status.ModuleAddress, status.EkStatus, status.SerialNumber, status.IpStatus));
        }

        [Fact]
        public void AkTextsReachTheModule()
        {
            using var connection = StandIn.Connect(_module, s => new AccConnection(s));
            // The trailing CR LF never reaches the module: the expected QuT below holds the text
            // without it, left-aligned in 90 characters.
            var german = new AkTextData { MekmTextId = 42, QuestionText = "Bremsen geprüft?\r\n", NoText = "Nein", YesText = "Ja", ButtonMode = 1 };
            var french = new AkTextData { MekmTextId = 43, QuestionText = "Freins vérifiés?", NoText = "Non", YesText = "Oui", ResultMode = 2 };
            var texts = new AkTextCollection();
            foreach (var text in new[] { german, french })
            {
                var language = new AkLanguage();
                language.AkTextData.Add(text);
                texts.Languages.Add(language);
            }
            var crc = texts.CalculateCrc();

            Assert.Equal("", connection.AccAkTextStartReceive(crc, 2, 1, 1));
            connection.AccAkTextData(1, 1, german);
            connection.AccAkTextData(2, 1, french);
            connection.AccAkTextEndReceive();

            // The fields have fixed widths: Id five digits, question number two, QuT 90
            // characters, and NegT and PosT four, each left-aligned and padded with spaces.
            Assert.Equal(new[]
            {
                $"AkTextStartReceive:CRC:{crc};NoL:2;NoQ:01;QfX:01;",
                $"AkTextData:LNb:1;QNb:01;Id:00042;QuT:{"Bremsen geprüft?",-90};NegT:Nein;PosT:Ja  ;BnCtl:1;RCtl:0;",
                $"AkTextData:LNb:2;QNb:01;Id:00043;QuT:{"Freins vérifiés?",-90};NegT:Non ;PosT:Oui ;BnCtl:0;RCtl:2;",
                "AkTextEndReceive"
            }, _module.AccTexts);
            var frames = _module.ReceivedFrames(CommandSets.MEKCommand.AccCommand);
            // Frame 0 is the start-receive command and frame 1 the German text. Its question
            // starts at byte 42, so byte 54 holds the ü at index 12 of the question, which arrives
            // as one byte.
            Assert.Equal(0x81, frames[1][5 + 49]);
            // The CRC must cover each text's id, its three texts as the module received them and
            // the two mode bytes.
            var received = new[] { german, french }.SelectMany((text, i) => BitConverter.GetBytes(text.MekmTextId)
                .Concat(frames[i + 1].Skip(42).Take(90)).Concat(frames[i + 1].Skip(138).Take(4))
                .Concat(frames[i + 1].Skip(148).Take(4)).Concat(new[] { text.ButtonMode, text.ResultMode }));
            // Language i is in frame i + 1, and 42, 138 and 148 are the offsets where QuT, NegT
            // and PosT begin in a text frame.
            Assert.Equal(ObreliaCrc32.Calculate(received.ToArray()), crc);

            // The module's ERR reply, including the command text, becomes the exception message.
            var error = Assert.Throws<ModuleErrorException>(() => connection.SendRawAccCommandWithDetachedOkErrResponse("Reboot;"));
            Assert.Equal("ERR:Reboot;", error.Message);
        }

        [Fact]
        public void SmartLockAcknowledgesAccCommandsWithoutADetachedReply()
        {
            var smartLock = new Module(0x33, 0x08);
            using var connection = StandIn.Connect(smartLock, s => new AccConnection(s));
            // The smart lock sends no detached reply, so the call returns null even though the
            // command reaches the module; AccGetStatus gives the default value.
            Assert.Null(connection.AccAkTextEndReceive());
            Assert.Equal(new[] { "AkTextEndReceive" }, smartLock.AccTexts);
            Assert.Equal(default, connection.AccGetStatus());
        }
    }
}
