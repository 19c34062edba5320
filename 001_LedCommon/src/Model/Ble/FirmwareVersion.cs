using System.Text.RegularExpressions;

namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Controller firmware version, written as "1.03.004" (major, two-digit minor, three-digit
    /// build). A null version counts as lower than any other, so a template field without a
    /// Firmware needs none.
    /// </summary>
    public class FirmwareVersion
    {
        static readonly Regex VersionPattern = new Regex(@"(\d+)\.(\d+)\.(\d+)");

        public int Major { get; set; }
        public int Minor { get; set; }
        public int BuildNumber { get; set; }

        /// <summary>
        /// Takes the first "major.minor.build" found in the text, so a storage key such as
        /// "fw/1.03.005.bin" also parses. Text without one (null or empty included) gives 0.0.0.
        /// </summary>
        public static FirmwareVersion FromString(string version)
        {
            var match = VersionPattern.Match(version ?? string.Empty);
            if (!match.Success)
            {
                return new FirmwareVersion();
            }

            return new FirmwareVersion
            {
                Major = int.Parse(match.Groups[1].Value),
                Minor = int.Parse(match.Groups[2].Value),
                BuildNumber = int.Parse(match.Groups[3].Value)
            };
        }

        public override string ToString()
        {
            return $"{Major}.{Minor:D2}.{BuildNumber:D3}";
        }

        static int Compare(FirmwareVersion left, FirmwareVersion right)
        {
            if (left is null)
            {
                return right is null ? 0 : -1;
            }

            if (right is null)
            {
                return 1;
            }

            if (left.Major != right.Major)
            {
                return left.Major.CompareTo(right.Major);
            }

            return left.Minor != right.Minor ? left.Minor.CompareTo(right.Minor) : left.BuildNumber.CompareTo(right.BuildNumber);
        }

        public static bool operator <(FirmwareVersion left, FirmwareVersion right) => Compare(left, right) < 0;
        public static bool operator >(FirmwareVersion left, FirmwareVersion right) => Compare(left, right) > 0;
        public static bool operator <=(FirmwareVersion left, FirmwareVersion right) => Compare(left, right) <= 0;
        public static bool operator >=(FirmwareVersion left, FirmwareVersion right) => Compare(left, right) >= 0;
    }
}
