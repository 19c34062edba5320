/*
 * Byte-level helpers for packets: a two-sum checksum over a packet, conversion of integers to
 * big-endian byte lists, and conversion between numbers and byte arrays in BitConverter's platform
 * byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Led.Common.Helper
{
    public static class HexConversion
    {
        /// <summary>
        /// Fletcher-style checksum over a copy of the packet. Two zero bytes are inserted at offset
        /// 4, so the packet needs at least four bytes, and a fixed four-byte tail is appended
        /// before summing; the caller's list is not changed.
        /// </summary>
        public static List<byte> CalculateCheckSum(List<byte> packet)
        {
            var packetCopy = new List<byte>();
            packetCopy.AddRange(packet);
            packetCopy.InsertRange(4, new List<byte> { 0, 0 });

            var additionalBytes = new byte[] { 0x12, 0x04, 0xad, 0xff };
            packetCopy.AddRange(additionalBytes);
            var checksumLen = packetCopy.Count;
            int sum1 = 0xff;
            int sum2 = 0xff;
            int index = 0;
            // Sums are accumulated in blocks of at most 20 bytes and folded back towards 8 bits
            // after each block so the ints stay small.
            while (checksumLen > 0)
            {
                int tlen = (checksumLen >= 20) ? 20 : checksumLen;
                checksumLen -= tlen;
                for (int i = 0; i < tlen; i++)
                {
                    sum1 += packetCopy[index + i];
                    sum2 += sum1;
                }

                index += tlen;
                sum1 = (sum1 & 0xff) + (sum1 >> 8);
                sum2 = (sum2 & 0xff) + (sum2 >> 8);
            }

            sum1 = (sum1 & 0xff) + (sum1 >> 8);
            sum2 = (sum2 & 0xff) + (sum2 >> 8);

            var result =  IntToHex16((sum2 << 8) + sum1);

            // The two bytes are swapped, giving sum1 first and sum2 second.
            var retValue = new List<byte> { result[1], result[0] };

            return retValue;
        }

        public static List<byte> IntToHex16(int n)
        {
            var result = IntToHex(n);

            for (int i = 0; i < 2 - result.Count; i++)
            {
                result.Insert(0, 0x00);
            }

            return result;
        }


        /// <summary>
        /// Big-endian: 0x1234 gives {0x12, 0x34}, and zero gives a single 0x00 byte.
        /// </summary>
        public static List<byte> IntToHex(int n)
        {
            if (n == 0)
            {
                return new List<byte>() { 0x00 };
            }

            var hex = new List<byte> { };

            while(n != 0)
            {
                hex.Add((byte)(n % 256));
                n = n / 256;
            }

            hex.Reverse();
            return hex;
        }

        public static byte[] UIntToByteList(uint value, int byteCount)
        {
            // Keeps the first byteCount bytes of the platform-order bytes; on a little-endian
            // machine 0x01020304 with byteCount 2 gives {0x04, 0x03}.
            var result = BitConverter.GetBytes(value).Take(byteCount);
            return result.ToArray();
        }

        public static uint ByteListToUint(byte[] bytes)
        {
            // Inputs shorter than four bytes are zero-padded at the end, so on a little-endian
            // machine the missing bytes become the high-order ones.
            byte[] arrays = new byte[4];

            for (int i = 0; i < bytes.Length; i++)
            {
                arrays[i] = bytes[i];
            }

            return BitConverter.ToUInt32(arrays, 0);
        }

        public static int ByteListToInt(byte[] bytes)
        {
            byte[] arrays = new byte[4];
            for (int i = 0; i < bytes.Length; i++)
            {
                arrays[i] = bytes[i];
            }

            return BitConverter.ToInt32(arrays, 0);
        }

        public static float ByteListToSingle(byte[] bytes)
        {
            byte[] arrays = new byte[4];
            for (int i = 0; i < bytes.Length; i++)
            {
                arrays[i] = bytes[i];
            }

            return BitConverter.ToSingle(arrays, 0);
        }
    }
}
