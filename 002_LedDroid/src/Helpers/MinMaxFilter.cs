using System.Globalization;
using Android.Text;
using Java.Lang;

namespace Led.Droid.Helpers
{
    /// <summary>
    /// Refuses a keystroke that would leave the field holding a number outside [min, max] (each end
    /// included or not), more decimals than numbersAfterComma, or something that is not a number. The
    /// decimal point is '.', as the view model reads it.
    /// </summary>
    public class MinMaxFilter : Object, IInputFilter
    {
        private readonly float _min;
        private readonly float _max;
        private readonly int _numbersAfterComma;
        private readonly bool _inclusiveMin;
        private readonly bool _inclusiveMax;

        public MinMaxFilter(float min, float max, int numbersAfterComma, bool inclusiveMin, bool inclusiveMax)
        {
            _min = min;
            _max = max;
            _numbersAfterComma = numbersAfterComma;
            _inclusiveMin = inclusiveMin;
            _inclusiveMax = inclusiveMax;
        }

        /// <summary>
        /// Null keeps the typed text; an empty text drops it.
        /// </summary>
        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            var text = dest.ToString();
            var result = text.Substring(0, dstart) + source.ToString().Substring(start, end - start) + text.Substring(dend);
            if (result.Length == 0)
                return null;

            var point = result.IndexOf('.');
            if (point != -1 && (_numbersAfterComma == 0 || result.Length - point - 1 > _numbersAfterComma))
                return new String(string.Empty);

            if (!float.TryParse(result, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                || value > _max || !_inclusiveMax && value == _max
                || value < _min || !_inclusiveMin && value == _min)
                return new String(string.Empty);

            return null;
        }
    }
}
