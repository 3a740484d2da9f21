using System.Globalization;

namespace torvebex.Models
{
    /// <summary>
    /// Moisture basis of each compound for one calibration: null is the wet basis, 0 the dry
    /// basis, any other value a fixed moisture fraction (0.14 is 14 %).
    /// </summary>
    public class MoistureBase
    {
        public double? Protein { get; set; }
        public double? Moisture { get; set; }
        public double? Carbohydrate { get; set; }
        public double? Oil { get; set; }

        public static string GetStringRepresentation(double? value)
        {
            return value switch
            {
                null => "Wet",
                0.0 => "Dry",
                var v => (v.Value * 100).ToString("0.#", CultureInfo.CurrentCulture) + " %"
            };
        }
    }
}
