/*
 * Carries benchtop results as a struct nested in Models: min, max, mean and standard deviation for
 * protein, moisture, carbohydrate and oil, held as sixteen settable doubles. The constructor fills
 * them from four parallel arrays.
 */
namespace torvebex.Sensor;

public class Models
{
    /// <summary>
    /// The outer class only hosts the struct, and its constructor sets nothing.
    /// </summary>
    public Models()
    {
    }

    /// <summary>
    /// Being a struct, it is copied on assignment, and default(BenchtopOutPercentages) leaves every
    /// figure at 0.
    /// </summary>
    public struct BenchtopOutPercentages
    {
        public double ProteinMin { get; set; }
        public double ProteinMax { get; set; }
        public double MoistureMin { get; set; }
        public double MoistureMax { get; set; }
        public double CarbohydrateMin { get; set; }
        public double CarbohydrateMax { get; set; }
        public double OilMin { get; set; }
        public double OilMax { get; set; }
        public double ProteinMean { get; set; }
        public double MoistureMean { get; set; }
        public double CarbohydrateMean { get; set; }
        public double OilMean { get; set; }
        public double ProteinStdDev { get; set; }
        public double MoistureStdDev { get; set; }
        public double CarbohydrateStdDev { get; set; }
        public double OilStdDev { get; set; }

        /// <summary>
        /// Each array is indexed 0 protein, 1 moisture, 2 carbohydrate, 3 oil, and each needs at
        /// least four elements or an IndexOutOfRangeException is thrown.
        /// </summary>
        public BenchtopOutPercentages(double[] mins, double[] maxs, double[] means, double[] stds)
        {
            // Elements past index 3 are ignored, and a null array throws NullReferenceException at
            // its first use. Each property is written independently, so the order of the
            // assignments does not matter.
            ProteinMin = mins[0];
            ProteinMax = maxs[0];
            ProteinMean = means[0];
            MoistureMin = mins[1];
            MoistureMax = maxs[1];
            MoistureMean = means[1];

            CarbohydrateMax = maxs[2];
            CarbohydrateMin = mins[2];
            CarbohydrateMean = means[2];

            OilMax = maxs[3];
            OilMin = mins[3];
            OilMean = means[3];
            
            // Standard deviations follow the same index order, so stds[1] becomes MoistureStdDev.
            ProteinStdDev = stds[0];
            MoistureStdDev = stds[1];
            CarbohydrateStdDev = stds[2];
            OilStdDev = stds[3];
        }
    }
}
