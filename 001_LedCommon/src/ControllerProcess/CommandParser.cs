/*
 * Turns raw controller reply bytes into typed values. ParseResponse splits a whole reply into a
 * status, read from its first three ASCII characters, and a payload. The other methods decode a
 * payload array by fixed byte positions or 4-byte slots, with HexConversion converting each slot.
 * The status parsers check for null and a minimum length before indexing, and throw instead of
 * returning partial models, while ConvertResponseToFwVersion falls back to an empty
 * FirmwareVersion. Enum casts are not range-checked, so unknown bytes become unnamed enum values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Led.Common.Enums;
using Led.Common.Exceptions;
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.ViewModels.Logs;

namespace Led.Common.ControllerProcess
{
    public static class CommandParser
    {
        public static CommandResponse ParseResponse(byte[] data)
        {
            var response = new CommandResponse();
            // The reply needs at least three bytes; with a shorter array GetString throws
            // ArgumentOutOfRangeException.
            string result = System.Text.Encoding.ASCII.GetString(data, 0, 3);
            // ToUpper makes the match case-insensitive, so "ok+" also counts as OK.
            switch (result.ToUpper())
            {
                case "OK+":
                    response.Status = CommandResponseStatus.OK;
                    // Indexing byte 3 throws IndexOutOfRangeException for an OK reply under four
                    // bytes, so such a reply fails here instead of returning OK.
                    _ = data[3];
                    // The payload starts at byte 6 and bytes 3 to 5 are dropped; a reply of 4 to 6
                    // bytes gives an empty payload.
                    response.Response = data.Skip(6).ToArray();
                    break;
                case "ERR":
                    response.Status = CommandResponseStatus.Error;
                    // Only a reply of seven or more bytes carries an error byte. Response also
                    // starts at byte 6, so the error type is its first byte. Shorter replies leave
                    // ErrorType at its default, None.
                    if (data.Length > 6)
                    {
                        response.ErrorType = (CommandErrorType)data[6];
                        response.Response = data.Skip(6).ToArray();
                    }
                    else
                    {
                        response.Response = new byte[0];
                    }

                    break;
                default:
                    // Any other prefix gives Unknown, and Response is not assigned in this branch.
                    response.Status = CommandResponseStatus.Unknown;
                    break;
            }

            return response;
        }

        /// <summary>
        /// Any non-zero value decoded from the bytes gives true; only 0 gives false.
        /// </summary>
        public static bool ConvertResponseToBool(byte[] response)
        {
            uint value = HexConversion.ByteListToUint(response);
            return value != 0;
        }

        /// <summary>
        /// The text ends at the first NUL: trailing NULs are trimmed, then only the part before an
        /// inner NUL is kept, so "AB\0CD\0\0" gives "AB".
        /// </summary>
        public static string ConvertResponseToString(byte[] response)
        {
            return System.Text.Encoding.ASCII.GetString(response).TrimEnd('\0').Split('\0')[0];
        }

        /// <summary>
        /// Each byte is written with "X" and no padding, so {0x0A, 0x1F} gives "A1F".
        /// </summary>
        public static string ConvertResponseToHexString(byte[] response)
        {
            return string.Join("", response.Select(x => x.ToString("X")));
        }

        /// <summary>
        /// Null or fewer than three bytes gives a default FirmwareVersion instead of throwing;
        /// bytes after the third are ignored.
        /// </summary>
        public static FirmwareVersion ConvertResponseToFwVersion(byte[] response)
        {
            if (response == null || response.Length < 3)
            {
                return new FirmwareVersion();
            }

            return new FirmwareVersion
            {
                Major = response[0],
                Minor = response[1],
                BuildNumber = response[2],
            };
        }

        /// <summary>
        /// Byte 1 is never read. Each flag is true only when its byte is exactly 1.
        /// </summary>
        public static DeviceStatusModel ParseDeviceStatus(byte[] response)
        {
            if (response == null)
            {
                throw new NullReferenceException("ParseDeviceStatus. Response is null");
            }

            if (response.Length < 5)
            {
                throw new IncorrectResponseException($"ParseDeviceStatus. Expected 5 bytes, but found only {response.Length}");
            }

            return new DeviceStatusModel
            {
                DeviceState = (DeviceStateEnum)response[0],
                IsLowLevelEnabled = response[2] == 1,
                LowLevel = response[3],
                IsLevelWarning = response[4] == 1,
            };
        }

        /// <summary>
        /// Bytes 2 to 5 form FirstValue. SecondValue takes every byte from 6 to the end, so a reply
        /// longer than ten bytes passes more than four bytes to ByteListToUint.
        /// </summary>
        public static DeviceExtendedStatusModel ParseDeviceStatus2(byte[] response)
        {
            if (response == null)
            {
                throw new NullReferenceException("ParseDeviceStatus2. Response is null");
            }

            if (response.Length < 10)
            {
                throw new IncorrectResponseException($"ParseDeviceStatus2. Expected 10 bytes, but found only {response.Length}");
            }

            return new DeviceExtendedStatusModel
            {
                DeviceState = (DeviceStateEnum)response[0],
                DeviceMode = (DeviceModeEnum)response[1],
                FirstValue = HexConversion.ByteListToUint(response.Skip(2).Take(4).ToArray()),
                SecondValue = HexConversion.ByteListToUint(response.Skip(6).ToArray()),
            };
        }

        /// <summary>
        /// Byte 0 is the alarm and byte 1 the warning; any further bytes are ignored.
        /// </summary>
        public static DeviceFaultStatus ParseDeviceStatus3(byte[] response)
        {
            if (response == null)
            {
                throw new NullReferenceException("ParseDeviceStatus3. Response is null");
            }

            if (response.Length < 2)
            {
                throw new IncorrectResponseException($"ParseDeviceStatus3. Expected 2 bytes, but found only {response.Length}");
            }

            return new DeviceFaultStatus
            {
                DeviceAlarm = (DeviceAlarmEnum)response[0],
                DeviceWarning = (DeviceWarningEnum)response[1],
            };
        }

        public static uint ParseResponseToUInt32(byte[] response)
        {
            return HexConversion.ByteListToUint(response);
        }

        /// <summary>
        /// The first four bytes give the event index through the out parameter, and the rest is
        /// read as NUL-terminated text.
        /// </summary>
        public static string ParseEvents(byte[] response, out uint index)
        {
            index = HexConversion.ByteListToUint(response.Take(4).ToArray());
            return ConvertResponseToString(response.Skip(4).ToArray());
        }

        /// <summary>
        /// Walks the payload in 4-byte slots and decodes slot j by
        /// metricParameters[j].ConverterType; a type other than uint, int, float or string gives 0.
        /// A 12-byte payload gives three values and needs at least three parameters, or the list
        /// indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public static List<float> ParseMetric(byte[] response, List<MetricModel> metricParameters)
        {
            var result = new List<float>();
            int i = 0;
            int j = 0;
            while (i < response.Length)
            {
                float value = 0;
                var type = metricParameters[j].ConverterType;
                if (type == typeof(uint))
                {
                    value = HexConversion.ByteListToUint(response.Skip(i).Take(4).ToArray());
                }
                else if (type == typeof(int))
                {
                    value = HexConversion.ByteListToInt(response.Skip(i).Take(4).ToArray());
                }
                else if (type == typeof(float))
                {
                    value = HexConversion.ByteListToSingle(response.Skip(i).Take(4).ToArray());
                }
                else if (type == typeof(string))
                {
                    // A string slot is four ASCII characters, parsed into the float through
                    // TryParseInvariant.
                    ConvertResponseToString(response.Skip(i).Take(4).ToArray()).TryParseInvariant(out value);
                }

                result.Add(value);
                i += 4;
                j++;
            }

            return result;
        }

        /// <summary>
        /// A partial last chunk still adds an entry, so 10 bytes give three values.
        /// </summary>
        public static List<uint> ParseHistogram(byte[] response)
        {
            var result = new List<uint>();
            int i = 0;
            while (i < response.Length)
            {
                result.Add(HexConversion.ByteListToUint(response.Skip(i).Take(4).ToArray()));
                i += 4;
            }

            return result;
        }

        /// <summary>
        /// A non-null Prefix drops the first byte, and the field's template type then chooses the
        /// decoding.
        /// </summary>
        public static string ConvertResponseToString(ConfigurationFieldModel field, byte[] response)
        {
            if (field.Prefix != null)
            {
                response = response.Skip(1).ToArray();
            }

            switch (field.Type)
            {
                case TemplateFieldType.Number:
                case TemplateFieldType.Switch:
                case TemplateFieldType.List:
                case TemplateFieldType.Time:
                    return ParseResponseToUInt32(response).ToString();
                case TemplateFieldType.StringNumber:
                case TemplateFieldType.StringIntNumber:
                    // The parsed float is written back with the invariant culture, so its decimal
                    // separator is a period.
                    if (System.Text.Encoding.ASCII.GetString(response).TrimEnd('\0').TryParseInvariant(out float result))
                    {
                        return result.ToString(CultureInfo.InvariantCulture);
                    }

                    // Text that does not parse as a number throws ArgumentException.
                    throw new ArgumentException();
                case TemplateFieldType.Text:
                    return System.Text.Encoding.ASCII.GetString(response).TrimEnd('\0').Split('\0')[0];
                case TemplateFieldType.Buttons:
                case TemplateFieldType.NextScreen:
                // Buttons, NextScreen and every type not listed above, such as Dropdown and
                // Schedule, throw NotImplementedException.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads six bytes as day, month, year offset, hour, minute and second, adding 2000 to byte
        /// 2, so the year falls between 2000 and 2255. Fewer than six bytes throws
        /// IndexOutOfRangeException, and an impossible value such as month 13 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime ParseDateTime(byte[] response)
        {
            return new DateTime(
                 response[2] + 2000,
                 response[1],
                 response[0],
                 response[3],
                 response[4],
                 response[5]);
        }
    }
}
