using System;
using System.Globalization;
using System.Linq;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Resources;

namespace Led.Common.Helper
{
    public static class CultureHelper
    {
        /// <summary>
        /// Applies the stored language at start-up, as the language screen does on a change. With
        /// none stored yet, the phone's language is taken when the app has it, else English, and
        /// saved, so the stored value is always one of the language names.
        /// </summary>
        public static void SetCurrentCulture(ICommonDbService dbService)
        {
            var settings = dbService.GetSettings();
            if (string.IsNullOrEmpty(settings.CurrentCulture))
            {
                var phoneLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                settings.CurrentCulture = Enum.GetValues(typeof(GalbenixLanguage)).Cast<GalbenixLanguage>()
                    .Select(x => x.Name())
                    .FirstOrDefault(x => x == phoneLanguage) ?? GalbenixLanguage.English.Name();
                dbService.SaveSettings(settings);
            }

            StringRes.Culture = new CultureInfo(settings.CurrentCulture);
            LocalizationBinder.SetCurrentCulture(StringRes.Culture);
        }
    }
}
