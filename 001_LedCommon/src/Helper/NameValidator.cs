/*
 * Validates user-entered names, returning a localized error message, or null when the name is
 * valid.
 */
using Led.Common.Resources;
using System.Text.RegularExpressions;

namespace Led.Common.Helper
{
    public static class NameValidator
    {
        public static string ValidateConfigurationName(string name)
        {
            // Checks run in order, so only the first failure is reported: required, then only
            // letters from any script, digits, space, underscore or hyphen, then at most 32
            // characters.
            if (string.IsNullOrWhiteSpace(name))
            {
                return StringRes.FieldRequired;               
            }

            if (!Regex.IsMatch(name, @"^[\p{L}0-9 _-]+$"))
            {
                return StringRes.AlphaOrNumberRequired;
            }

            if(name.Length > 32)
            {
                return string.Format(StringRes.ShouldBeLess, 32);
            }

            return null;
        }

        public static string ValidateDeviceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return StringRes.FieldRequired;
            }

            if (!Regex.IsMatch(name, @"^[\p{L}0-9 _-]+$"))
            {
                return StringRes.AlphaOrNumberRequired;
            }

            // Device names allow up to 45 characters.
            if (name.Length > 45)
            {
                return string.Format(StringRes.ShouldBeLess, 45);
            }

            return null;
        }
    }
}
