/*
 * Gives static access to localized strings and switches the culture used by the registered resx
 * text provider.
 */
using System.Globalization;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace Led.Common.Helper
{
    public static class LocalizationBinder
    {
        public static IMvxLanguageBinder LocalizedTextSource { get; private set; } =
            new MvxLanguageBinder(string.Empty, string.Empty);

        public static string GetText(string stringName)
        {
            return LocalizedTextSource.GetText(stringName);
        }

        public static void SetCurrentCulture(CultureInfo culture)
        {
            // If no provider is registered, or it is not an MvxResxTextProvider, the call does
            // nothing.
            if (Mvx.IoCProvider.TryResolve(out IMvxTextProvider provider))
            {
                if (provider is MvxResxTextProvider resxTextProvider)
                {
                    resxTextProvider.CurrentLanguage = culture;
                }
            }
        }
    }
}
