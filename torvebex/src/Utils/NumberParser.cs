using System.Globalization;

namespace torvebex.Utils
{
    public static class NumberParser
    {
        /// <summary>
        /// Parses a number written with a dot as decimal separator; null when it is not a number.
        /// </summary>
        public static double? ParseDoubleInvariant(string text)
        {
            return double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
    }
}
