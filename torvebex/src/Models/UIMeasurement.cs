/*
 * Flattens a Measurement into the four component percentages, the timestamp and the outlier flag
 * for display. CreateFromMeasurement requires every percentage to be non-null; a missing one
 * throws InvalidOperationException.
 */
using System;

namespace torvebex.Models
{
    public class UIMeasurement
    {
        public static UIMeasurement CreateFromMeasurement(Measurement m)
        {
            return new UIMeasurement
            {
                MeasuredAt = m.MeasuredAt,
                Protein = m.ProteinPercentage!.Value,
                Moisture = m.MoisturePercentage!.Value,
                Carbohydrate = m.CarbohydratePercentage!.Value,
                Oil = m.OilPercentage!.Value,
                IsOutlier = m.IsOutlier,
            };
        }

        public string MeasuredAt { get; set; }
        public string DisplayMeasuredAt
        {
            get
            {
                // Parsing follows the current culture, but output always uses the fixed
                // day.month.year 24-hour pattern; empty or unparseable text shows "Invalid date".
                if (string.IsNullOrEmpty(MeasuredAt) || !DateTime.TryParse(MeasuredAt, out DateTime dateTime))
                {
                    return "Invalid date";
                }
                return dateTime.ToString("dd.MM.yyyy HH:mm:ss");
            }
        }
        public double Protein { get; set; }
        public double Moisture { get; set; }
        public double Carbohydrate { get; set; }
        public double Oil { get; set; }
        public int IsOutlier { get; set; }
    }
}
