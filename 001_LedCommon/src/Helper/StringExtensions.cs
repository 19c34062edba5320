using Led.Common.Attributes;
using Led.Common.Enums;
using System.Globalization;
using System.Reflection;

namespace Led.Common.Helper
{
    /// <summary>
    /// Extension helpers that turn enum values and floats into display text and back.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Returns the DisplayName of the first GalbenixLanguageAttribute on the enum member, or
        /// the member name when the member has no such attribute.
        /// </summary>
        public static string Display<T>(this T en) where T : struct
        {
            GalbenixLanguageAttribute[] attributes = ((GalbenixLanguageAttribute[])en.GetType().GetField(en.ToString()).GetCustomAttributes(typeof(GalbenixLanguageAttribute), false));
            if (attributes.Length == 0)
            {
                return en.ToString();
            }
            return attributes[0].DisplayName;
        }

        /// <summary>
        /// Same lookup as Display, but returns the attribute's Name rather than its DisplayName.
        /// </summary>
        public static string Name(this GalbenixLanguage en)
        {
            GalbenixLanguageAttribute[] attributes = ((GalbenixLanguageAttribute[])en.GetType().GetField(en.ToString()).GetCustomAttributes(typeof(GalbenixLanguageAttribute), false));
            if (attributes.Length == 0)
            {
                return en.ToString();
            }
            return attributes[0].Name;
        }

        /// <summary>
        /// Parses with a copy of the current culture, so CurrentCulture itself is left untouched.
        /// NumberStyles.Any also accepts thousands separators, currency symbols and exponents.
        /// </summary>
        public static bool TryParseInvariant(this string source, out float parsed)
        {
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            culture.NumberFormat.CurrencyDecimalSeparator = ".";
            return float.TryParse(source, NumberStyles.Any, culture, out parsed);
        }

        /// <summary>
        /// Formats with a copy of the current culture whose number decimal separator is ".".
        /// </summary>
        public static string ToStringInvariant(this float value)
        {
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ".";
            return value.ToString(culture);
        }
    }
}
