using System;
using System.Linq;
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Xunit;

namespace Led.Common.Tests
{
    public class ProtocolTests
    {
        static string Hex(System.Collections.Generic.IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray()).Replace("-", " ");

        [Fact]
        public void Builders_make_frames_with_length_and_checksum()
        {
            Assert.Equal("52 32 32 00 7A 3C", Hex(CommandGenerator.GenerateReadCommand("22")));
            Assert.Equal("52 30 33 01 7C F9 02", Hex(CommandGenerator.GenerateReadCommand("03", 2)));
            Assert.Equal("57 32 38 06 90 41 50 75 6D 70 20 41", Hex(CommandGenerator.GenerateWriteCommand("28", "Pump A")));
            Assert.Equal("57 30 33 02 87 11 02 05", Hex(CommandGenerator.GenerateWriteCommand("03", 5u, 1, 2)));
            Assert.Equal("53 54 41 04 7B E2 31 32 33 34", Hex(CommandGenerator.GenerateControlCommand("STA", "1234")));
            Assert.Equal("43 41 4E 00 96 0E", Hex(CommandGenerator.GenerateControlCommand("CAN")));
            Assert.Equal("52 4C 45 06 C0 10 0E 00 00 00 05 00", Hex(CommandGenerator.GenerateRLECommand(14, 5, 0)));
            Assert.Equal("57 44 54 06 14 88 05 03 18 0D 2D 00", Hex(CommandGenerator.GenerateDateTimeCommand(new DateTime(2024, 3, 5, 13, 45, 0))));
        }

        [Fact]
        public void Responses_are_told_apart_by_their_prefix()
        {
            var ok = CommandParser.ParseResponse(new byte[] { 0x4F, 0x4B, 0x2B, 0x03, 0x94, 0x64, 0x01, 0x03, 0x04 });
            Assert.Equal(CommandResponseStatus.OK, ok.Status);
            Assert.Equal(new byte[] { 1, 3, 4 }, ok.Response);

            var err = CommandParser.ParseResponse(new byte[] { 0x45, 0x52, 0x52, 0x01, 0xB4, 0xEB, 0x06 });
            Assert.Equal(CommandResponseStatus.Error, err.Status);
            Assert.Equal(CommandErrorType.InvalidPin, err.ErrorType);

            var unknown = CommandParser.ParseResponse(new byte[] { 0x41, 0x42, 0x43, 0x00 });
            Assert.Equal(CommandResponseStatus.Unknown, unknown.Status);
            Assert.Null(unknown.Response);
        }
    }
}
