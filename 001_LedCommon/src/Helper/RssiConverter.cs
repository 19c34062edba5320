/*
 * Maps an RSSI reading linearly onto 0 to 100 percent between -78 and -40, clamping values outside
 * that span.
 */
namespace Led.Common.Helper
{
    public static class RssiConverter
    {
        private const int RssiMaxValue = -40;
        private const int RssiMinValue = -78;

        /// <summary>
        /// Converts to percent
        /// </summary>
        public static int GetInPercent(int rssi)
        {
            if (rssi > RssiMaxValue)
            {
                return 100;
            }

            if (rssi < RssiMinValue)
            {
                return 0;
            }

            // Integer division truncates: -59 gives 100 * 19 / 38 = 50.
            return 100 * (rssi - RssiMinValue) / (RssiMaxValue -
                                                     RssiMinValue);
        }
    }
}
