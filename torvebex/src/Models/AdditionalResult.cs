/*
 * Builds summary statistics for extra derived results from a session's measurements.
 * CreateAdditionalResults is the entry point. It returns an empty list when the setting is off,
 * and otherwise keeps only error-free, non-outlier measurements. For calibrations in the gluten
 * UUID set it hands them to CreateGlutenResults. That method turns each measurement into a
 * dry-basis protein fraction, maps it through CalculateGlutenISO, and reduces the values to mean,
 * min, max and standard deviation.
 */
using torvebex.Database;
using torvebex.Properties;

namespace torvebex.Models
{
    public class AdditionalResult
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Info { get; set; }
        /// <summary>
        /// Null parts interpolate as empty text, so a missing Description gives e.g. "Wet gluten
        /// ()".
        /// </summary>
        public string? FullName => $"{Name} ({Description})";
        public double? Mean { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Std { get; set; }

        /// <summary>
        /// The result is empty when the setting is off or the calibration UUID is not in the gluten
        /// set; a null UUID is checked against that set like any other value.
        /// </summary>
        public static List<AdditionalResult> CreateAdditionalResults(AppSettings settings, string? calibrationUuid, List<Measurement> measurements, DeviceCorrection? deviceCorrection, double? proteinBase)
        {
            LoggerService.Instance.LogDebug($"CreateAdditionalResults {calibrationUuid} {measurements.Count}");
            var list = new List<AdditionalResult>();
            if (!settings.ShowAdditionalResults)
            {
                LoggerService.Instance.LogDebug("Skip creating additional results");
                return list;
            }
            // Rebinds the parameter to a filtered copy, so the caller's list keeps its errored and
            // outlier entries; only measurements with a null Errors string and IsOutlier == 0
            // remain.
            measurements = measurements
                .Where(x => !x.HasErrors() && x.IsOutlier == 0)
                .ToList();

            if (ApplicationConstants.GLUTEN_IBA_UUIDS.Contains(calibrationUuid))
            {
                list.AddRange(CreateGlutenResults(measurements, deviceCorrection, proteinBase));
            }
            return list;
        }

        private static List<AdditionalResult> CreateGlutenResults(List<Measurement> measurements, DeviceCorrection? deviceCorrection, double? proteinBase)
        {
            var list = new List<AdditionalResult>();
            var glutenIso = new List<double>();

            foreach (var measurement in measurements)
            {
                var protein_percentage = measurement.ProteinPercentage;
                var moisture_percentage = measurement.MoisturePercentage;

                double? dry_protein_percent;
                // If protein or moisture is null, the lifted nullable arithmetic yields null and
                // the measurement is skipped at the null check below.
                if (proteinBase == null)
                {
                    // Dry basis from the measurement's own moisture: protein 12 with moisture 14
                    // gives 12 / 86 * 100 ≈ 13.95.
                    dry_protein_percent = protein_percentage / (100 - moisture_percentage);
                    dry_protein_percent = dry_protein_percent * 100;
                } else
                {
                    // Here proteinBase is a moisture fraction, not a percentage: 0.12 gives 12 /
                    // (100 - 12) * 100 ≈ 13.64, whatever the measured moisture.
                    dry_protein_percent = protein_percentage / (100 - (proteinBase * 100));
                    dry_protein_percent = dry_protein_percent * 100;
                }
                
                if (dry_protein_percent != null)
                {
                    // Passed as a fraction (13.95 becomes 0.1395) because CalculateGlutenISO
                    // multiplies by 100 again; a missing correction means offset 0.
                    glutenIso.Add(CalculateGlutenISO((double)dry_protein_percent / 100, deviceCorrection?.GlutenIsoOffset));
                }
            }

            // The result is added even when no measurement survived; its statistics are then all
            // null. Std is the population deviation (divides by count), and the inner Average is
            // recomputed for each element.
            var isoResult = new AdditionalResult
            {
                Name = Resources.WetGluten,
                Description = Resources.WetGlutenISODescription,
                Info = Resources.WetGlutenISOInfo,
                Mean = glutenIso.Count > 0 ? glutenIso.Average() : null,
                Min = glutenIso.Count > 0 ? glutenIso.Min() : null,
                Max = glutenIso.Count > 0 ? glutenIso.Max() : null,
                Std = glutenIso.Count > 0 ? Math.Sqrt(glutenIso.Average(x => Math.Pow(x - glutenIso.Average(), 2))) : null
            };
            list.Add(isoResult);
            return list;
        }

        private static double CalculateGlutenGOST(double dryProteinPercentage, double? glutenGostOffset)
        {
            var gluten = 2.76 * dryProteinPercentage * 100 - 14.19;
            // Adds the offset, then rounds to the nearest 0.5 with halves going away from zero.
            return Math.Round((gluten + (glutenGostOffset ?? 0)) * 2, MidpointRounding.AwayFromZero) / 2;
        }

        private static double CalculateGlutenISO(double dryProteinPercentage, double? glutenISOOffset)
        {
            var gluten = 2.32 * dryProteinPercentage * 100 - 3.33;
            // Example: 0.1395 gives 2.32 * 13.95 - 3.33 = 29.034; doubled 58.068 rounds to 58, so
            // 29.0 with no offset.
            return Math.Round((gluten + (glutenISOOffset ?? 0)) * 2, MidpointRounding.AwayFromZero) / 2;
        }

        private static AdditionalResult CreateNitrogenResults(List<Measurement> measurements)
        {
            var nitrogenValues = new List<double>();
            foreach (var measurement in measurements)
            {
                // Each of the three mg values must be present, or .Value throws
                // InvalidOperationException; moisture is not part of the dry mass.
                double totalDryMass = measurement.ProteinMg!.Value + measurement.CarbohydrateMg!.Value + measurement.OilMg!.Value;
                // A zero sum aborts the whole calculation with ArgumentException rather than
                // skipping that measurement.
                if (totalDryMass == 0)
                {
                    LoggerService.Instance.LogError("Dry mass is 0 when calculating gluten average");
                    throw new ArgumentException("Dry mass is 0");
                }
                double proteinFraction = measurement.ProteinMg.Value / totalDryMass;
                // Uses the usual protein-to-nitrogen factor 6.25: a protein fraction of 0.15 gives
                // 15 / 6.25 = 2.4 N%.
                nitrogenValues.Add(proteinFraction * 100.0 / 6.25);
            }

            return new AdditionalResult
            {
                Name = "Nitrogen",
                Description = "N%",
                Mean = nitrogenValues.Count > 0 ? nitrogenValues.Average() : null,
                Max = nitrogenValues.Count > 0 ? nitrogenValues.Max() : null,
                Min = nitrogenValues.Count > 0 ? nitrogenValues.Min() : null,
                Std = nitrogenValues.Count > 0 ? Math.Sqrt(nitrogenValues.Average(x => Math.Pow(x - nitrogenValues.Average(), 2))) : null
            };
        }
    }
}
