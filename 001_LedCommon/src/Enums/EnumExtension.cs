using Led.Common.Helper;
using System;
using System.ComponentModel;
using System.Linq;

namespace Led.Common.Enums
{
    /// <summary>
    /// Enum to string converter
    /// </summary>
    public static class EnumExtension
    {
        /// <summary>
        /// Gets the defined description of an Enum
        /// </summary>
        /// <param name="GenericEnum">Enum</param>
        /// <returns>String of enum description if exists, otherwise string value of enum</returns>
        public static string GetDescription(this Enum GenericEnum)
        {
            // Falls back to the member name when there is no DescriptionAttribute.
            string description = GenericEnum.ToString();
            System.Reflection.MemberInfo[] memberInfo = GenericEnum.GetType().GetMember(GenericEnum.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                var attributes = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Any())
                {
                    description = ((DescriptionAttribute)attributes.ElementAt(0)).Description;
                }
            }
            if (!string.IsNullOrEmpty(description))
            {
                // The description text itself is used as the localization key.
                var localized = LocalizationBinder.GetText(description);
                if (!string.IsNullOrEmpty(localized)) // May also be possible that the enum is not localized
                {
                    // Both the localized and the fallback text are lowercased using the current
                    // culture.
                    return localized.ToLower();
                }
            }

            return description?.ToLower();
        }
    }
}
