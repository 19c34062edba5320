namespace Led.Common.Helper
{
    public static class EventValueTranslator
    {
        /// <summary>
        /// An event value (see DiagnosticsConstants) that has a resx text EventValue{value}, such as
        /// an alarm name, is shown in the current language; any other value, such as a number, is
        /// shown as sent.
        /// </summary>
        public static string Translate(string logValue)
        {
            if (string.IsNullOrEmpty(logValue))
            {
                return string.Empty;
            }

            var text = LocalizationBinder.GetText("EventValue" + logValue);
            return string.IsNullOrEmpty(text) ? logValue : text;
        }
    }
}
