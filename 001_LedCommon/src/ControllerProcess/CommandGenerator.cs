/*
 * Builds the byte packets sent to the controller. Each public method puts together a payload and a
 * command name, and all of them hand off to GenerateCommand. GenerateCommand writes the ASCII
 * command, a length field and a checksum in front of the payload. Read and write commands get an
 * "R" or "W" in front of a short command name, and some accept an optional one-byte prefix as the
 * first payload byte.
 */
using Led.Common.Enums;
using Led.Common.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Led.Common.ControllerProcess
{
    static class CommandGenerator
    {
        /// <summary>
        /// Sends "R" plus the command, with the prefix byte as the only payload when one is given;
        /// with no prefix the packet is the command, a zero length byte and the checksum.
        /// </summary>
        public static List<byte> GenerateReadCommand(string command, byte? prefix = null)
        {
            var payload = new List<byte>();
            if (prefix.HasValue) payload.Add(prefix.Value);
            return GenerateCommand("R" + command, payload.ToArray());
        }        

        public static List<byte> GenerateWriteCommand(string command, string payload, byte? prefix = null)
        {
            var p = new List<byte>();
            if (prefix.HasValue) p.Add(prefix.Value);
            // Encoding.ASCII turns any non-ASCII character into '?', so the payload text should be
            // plain ASCII.
            p.AddRange(Encoding.ASCII.GetBytes(payload));
            return GenerateCommand("W" + command, p.ToArray());
        }

        public static List<byte> GenerateUpdateFirmwareCommand(string command, byte[] payload, ushort sequenceNumber)
        {
            var p = new List<byte>();
            // The sequence number comes before the firmware chunk, in the byte order of
            // BitConverter.GetBytes, which is the platform's order (little-endian on common
            // hardware).
            p.AddRange(BitConverter.GetBytes(sequenceNumber));
            p.AddRange(payload);
            // A null command becomes an empty string so that the ASCII encoding step is not given
            // null.
            return GenerateCommand(command ?? string.Empty, p.ToArray());
        }

        public static List<byte> GenerateWriteCommand(string command, uint? payload, int byteCount, byte? prefix)
        {
            var p = new List<byte>();
            if (prefix.HasValue) p.Add(prefix.Value);
            // The value is written as byteCount bytes by HexConversion.UIntToByteList; with a null
            // payload only the prefix, if any, is sent.
            if (payload.HasValue) p.AddRange(HexConversion.UIntToByteList(payload.Value, byteCount));
            // Only a two-letter command gets the "W" added; a command of any other length is sent
            // exactly as given.
            if (command.Length == 2) command = "W" + command;
            return GenerateCommand(command, p.ToArray());
        }

        public static List<byte> GenerateControlCommand(string command, string payload = null)
        {
            var p = new List<byte>();
            if (!string.IsNullOrEmpty(payload))
                p.AddRange(Encoding.ASCII.GetBytes(payload));
            return GenerateCommand(command, p.ToArray());
        }

        public static List<byte> GenerateRLECommand(uint index, byte entryCount, byte direction)
        {
            List<byte> p = new List<byte>();
            // The payload is six bytes: a four-byte index, then the entry count, then the
            // direction.
            p.AddRange(HexConversion.UIntToByteList(index, 4));
            p.Add(entryCount);
            p.Add(direction);
            return GenerateCommand("RLE", p.ToArray());
        }

        public static List<byte> GenerateReadLatestCommand(byte eventType)
        {
            var p = new List<byte>();
            p.Add(eventType);
            return GenerateCommand("RLL", p.ToArray());
        }

        public static List<byte> GenerateMetricCounterCommand(bool isResettable, List<byte> metricIds)
        {
            List<byte> p = new List<byte>();
            // The first byte is the resettable flag (1 or 0), followed by one byte per metric id;
            // an empty id list sends the flag alone.
            p.Add(isResettable ? (byte)1 : (byte)0);
            foreach (var id in metricIds)
                p.Add(id);

            return GenerateCommand("RMC", p.ToArray());
        }

        public static List<byte> GenerateMetricHistogramCommand(bool isResettable, HistogramType histogramType)
        {
            var p = new List<byte>();
            p.Add(isResettable ? (byte)1 : (byte)0);
            p.Add((byte)histogramType);
            return GenerateCommand("RMH", p.ToArray());
        }

        public static List<byte> GenerateDateTimeCommand(DateTime dateTime)
        {
            var p = new List<byte>();
            p.Add((byte)dateTime.Day);
            p.Add((byte)dateTime.Month);
            // The year is sent as an offset from 2000, and the byte cast keeps only the low 8
            // bits, so 2024 becomes 24 and years outside 2000–2255 wrap.
            p.Add((byte)(dateTime.Year - 2000));

            p.Add((byte)dateTime.Hour);
            p.Add((byte)dateTime.Minute);
            p.Add((byte)dateTime.Second);
            return GenerateCommand("WDT", p.ToArray());

        }

        #region helpers

        /// <summary>
        /// Lays out the packet as command, length, checksum, payload, and assumes a three-character
        /// command and a one-byte length from IntToHex.
        /// </summary>
        private static List<byte> GenerateCommand(string command, byte[] payload)
        {
            List<byte> tx_packet_data = new List<byte>();
            tx_packet_data.AddRange(Encoding.ASCII.GetBytes(command));
            if (payload.Any())
                tx_packet_data.AddRange(payload);
            // A count of three or less means a three-character command with no payload, which gets
            // a single zero length byte.
            if (tx_packet_data.Count <= 3)
            {
                tx_packet_data.AddRange(new List<byte>() { 0 });
            }
            else
            {
                // Skip(3) counts everything after the command, which is the payload length. For
                // example, "WDT" with 6 bytes inserts IntToHex(6) at index 3.
                List<byte> dataAmount = HexConversion.IntToHex(tx_packet_data.Skip(3).Count());
                tx_packet_data.InsertRange(3, dataAmount);
            }
            // The checksum is computed over the command, length and payload before it is inserted,
            // so it does not cover itself.
            List<byte> checksum = HexConversion.CalculateCheckSum(tx_packet_data);
            // With a payload, the checksum goes in at index 4, between the length and the payload.
            // A packet with no payload has exactly four bytes, so the checksum is appended at the
            // same position.
            if (tx_packet_data.Count > 4)
            {
                tx_packet_data.InsertRange(4, checksum);
            }
            else
            {
                tx_packet_data.AddRange(checksum);
            }
            return tx_packet_data;
        }

        #endregion
    }
}
