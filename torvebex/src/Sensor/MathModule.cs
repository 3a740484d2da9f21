/*
 * Declares the native entry points of a spectral math library and the sequential, 1-byte-packed
 * structs passed to them by reference. Every struct field is an IntPtr, so each scalar, vector,
 * matrix or string reaches native code by pointer, built through MUtils helpers. A measurement
 * builds one Math_input, Math_output and Math_error_limits, fills reference and sample scans into
 * the input, then passes all three to a run_* call. Gpr_calibration assembles a nested graph of
 * GPR models, compounds, preprocessing and user corrections whose pointer is stored in
 * Math_input.gpr_calibration. The SetupForCalibration and ChangeCalibration methods write new
 * values through existing pointers in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using torvebex.Cloud;
using torvebex.Cloud.CloudModels;
using torvebex.Models;

namespace torvebex.Sensor;

/// <summary>
/// Has no instance members; it only groups the imports and the interop structs, and the structs are
/// nested public types used as MathModule.Math_input and so on.
/// </summary>
public abstract class MathModule
{
    /// <summary>
    /// All three structs are passed by ref, so native code receives their addresses and reads or
    /// writes the buffers their IntPtr fields point to.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void run_test_reference(
            ref Math_input input,
            ref Math_output output,
            ref Math_error_limits err_lims
            );

    /// <summary>
    /// Uses the same argument shape as run_test_reference: input, output buffers and limits, each
    /// passed by address.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void run_calculate(
            ref Math_input input,
            ref Math_output output,
            ref Math_error_limits err_lims
            );

    /// <summary>
    /// The managed percentages array is marshalled as a plain pointer to its first double, with no
    /// length, so the native side depends on counts already stored in the input struct.
    /// </summary>
    [DllImportAttribute(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void run_average(
            [MarshalAs(UnmanagedType.LPArray)] double[] percentages,
            ref Math_input input,
            ref Math_output output,
            ref Math_error_limits errLims);

    /// <summary>
    /// Takes raw pointers to arrays of Math_input and Math_output, so callers must run it inside an
    /// unsafe block with pinned or unmanaged arrays holding n_output elements each. The count,
    /// outlier method and window size are passed by address.
    /// </summary>
    [DllImportAttribute(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void run_benchtop_output(
            ref uint n_output,
            ref uint outlier_method,
            ref uint window_size,
            [In] Math_input* input,
            [Out] Math_output* output,
            ref Math_benchtop_output bt_out
            );

    /// <summary>
    /// Returns an int and reads n_output inputs from the pointer along with n_test_points; it takes
    /// no output struct.
    /// </summary>
    [DllImportAttribute(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int run_benchtop_autostop(ref uint n_output, ref uint n_test_points, [In] Math_input* input, ref Math_error_limits err_lims);

    /// <summary>
    /// Marshals the StringBuilder as an ANSI buffer, so the caller must give it enough capacity
    /// before the call.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void get_version(StringBuilder version);

    /// <summary>
    /// Like run_benchtop_output, takes pointers to arrays of inputs and outputs whose length is
    /// number_of_inputs, plus the benchtop output and error limits by address.
    /// </summary>
    [DllImportAttribute(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void run_benchtop_kernel_temperature_test(
            ref uint number_of_inputs,
            [In] Math_input* inputs_start,
            [In] Math_output* outputs_start,
            ref Math_benchtop_output benchtop_output,
            ref Math_error_limits error_limits
            );

    /// <summary>
    /// The two strings are marshalled as null-terminated ANSI, the bool as a single byte, and mass
    /// and volume as addresses of single doubles; the only struct argument is bt_out.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void calculate_hectolitre_weight(
        ref double mass_g,
        ref double volume_l,
        [MarshalAs(UnmanagedType.LPStr)] string species_name,
        [MarshalAs(UnmanagedType.I1)] ref bool is_iso_compaction,
        [MarshalAs(UnmanagedType.LPStr)] string hectolitre_weight_unit,
        ref Math_benchtop_output bt_out);

    /// <summary>
    /// Every DllImport in the class names this constant, so changing it moves all the imports to
    /// another library file at once.
    /// </summary>
    private const string DLLNAME = "math_module_x64_win64_2_4_1.dll";

    /// <summary>
    /// Sensor readings for one scan, one pointer per value; SetReferenceData and SetSampleData copy
    /// this struct into blocks that Math_input allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Sensor_values
    {
        public IntPtr mainboard_temp;
        public IntPtr mcu_temp;
        public IntPtr ntc1_temp;
        public IntPtr lamp_voltage;
        public IntPtr lamp1_current;
        public IntPtr lamp2_current;
        /// <summary>
        /// Points to a vector of 17 kernel temperatures, enforced by the constructor.
        /// </summary>
        public IntPtr kernel_temp;

        /// <summary>
        /// Each reading is placed behind its own pointer. When kernel_temp is null, 17 entries of
        /// -100 are used; a non-null array must hold exactly 17 values, so an array of 16 throws
        /// ArgumentException. The `is { Length: not 17 }` pattern is false for null, so null passes
        /// the check.
        /// </summary>
        public Sensor_values(double mainboard_temp, double mcu_temp, double ntc1_temp, double lamp_voltage, double lamp1_current, double lamp2_current, double[]? kernel_temp)
        {
            this.mainboard_temp = MUtils.CreateDoublePointer(mainboard_temp);
            this.mcu_temp = MUtils.CreateDoublePointer(mcu_temp);
            this.ntc1_temp = MUtils.CreateDoublePointer(ntc1_temp);
            this.lamp_voltage = MUtils.CreateDoublePointer(lamp_voltage);
            this.lamp1_current = MUtils.CreateDoublePointer(lamp1_current);
            this.lamp2_current = MUtils.CreateDoublePointer(lamp2_current);

            // Ensure kernel_temp is not null
            var kernel_temp_safe = kernel_temp ?? new double[17] { -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100, -100 };
            // Kernel temp length must be 17
            if (kernel_temp is { Length: not 17 }) throw new ArgumentException("kernel_temp length must be 17");

            // The length comes from kernel_temp_safe, which is always 17 once the checks above
            // pass.
            this.kernel_temp = MUtils.CreateDoubleVectorPointer(kernel_temp_safe, kernel_temp_safe.Length);
        }
    };

    /// <summary>
    /// One compound's regression vector and its mg and percentage calibration terms;
    /// Math_input.compounds points to an array of these built by
    /// MUtils.CreateCompoundVectorPointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Compound
    {
        public IntPtr name;

        public IntPtr regression_vector;

        public IntPtr mg_slope_calibration;
        public IntPtr mg_offset_calibration;

        public IntPtr percentage_slope_calibration;
        public IntPtr percentage_offset_calibration;
        public IntPtr percentage_slope_iba;
        public IntPtr percentage_offset_iba;

        public IntPtr moisture_basis_name;
        public IntPtr moisture_basis_value;

        /// <summary>
        /// Creates a fresh pointer for every field; the regression vector pointer is sized from the
        /// managed array's length.
        /// </summary>
        public Compound(string name, double[] regressionVector, double mgSlopeCalibration, double mgOffsetCalibration, double percentageSlopeCalibration, double percentageOffsetCalibration, double percentageSlopeIba, double percentageOffsetIba, string moistureBasisName, double moistureBasisValue)
        {
            this.name = MUtils.CreateStringPointer(name);
            regression_vector = MUtils.CreateDoubleVectorPointer(regressionVector, regressionVector.Length);
            mg_slope_calibration = MUtils.CreateDoublePointer(mgSlopeCalibration);
            mg_offset_calibration = MUtils.CreateDoublePointer(mgOffsetCalibration);
            percentage_slope_calibration = MUtils.CreateDoublePointer(percentageSlopeCalibration);
            percentage_offset_calibration = MUtils.CreateDoublePointer(percentageOffsetCalibration);
            percentage_slope_iba = MUtils.CreateDoublePointer(percentageSlopeIba);
            percentage_offset_iba = MUtils.CreateDoublePointer(percentageOffsetIba);
            this.moisture_basis_name = MUtils.CreateStringPointer(moistureBasisName);
            this.moisture_basis_value = MUtils.CreateDoublePointer(moistureBasisValue);
        }

        /// <summary>
        /// Rewrites the values behind the existing pointers through MUtils setters instead of
        /// creating new ones, so anything already holding this struct's field addresses sees the
        /// new calibration.
        /// </summary>
        public void SetupForCalibration(string newName, double[] regressionVector, double mgSlopeCalibration, double mgOffsetCalibration, double percentageSlopeCalibration, double percentageOffsetCalibration, double percentageSlopeIba, double percentageOffsetIba, string moistureBasisName, double moistureBasisValue)
        {
            MUtils.SetStringData(ref name, newName);
            MUtils.SetVectorData(ref regression_vector, regressionVector);
            MUtils.SetDoubleData(ref mg_slope_calibration, mgSlopeCalibration);
            MUtils.SetDoubleData(ref mg_offset_calibration, mgOffsetCalibration);
            MUtils.SetDoubleData(ref percentage_slope_calibration, percentageSlopeCalibration);
            MUtils.SetDoubleData(ref percentage_offset_calibration, percentageOffsetCalibration);
            MUtils.SetDoubleData(ref percentage_slope_iba, percentageSlopeIba);
            MUtils.SetDoubleData(ref percentage_offset_iba, percentageOffsetIba);
            MUtils.SetStringData(ref moisture_basis_name, moistureBasisName);
            MUtils.SetDoubleData(ref moisture_basis_value, moistureBasisValue);
        }
    }

    /// <summary>
    /// Main input block for a calculation. It holds sizes, wavelength axes, raw scan matrices,
    /// averaged spectra, compounds, sensor snapshots, blockage and DFT data, and the GPR
    /// calibration pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Math_input
    {
        public IntPtr calibration_type;
        public IntPtr calibration_version;

        public IntPtr dim;
        public IntPtr n_scans_sample;
        public IntPtr n_scans_reference;
        public IntPtr pixel_min;
        public IntPtr pixel_max;
        public IntPtr pixel_dim;
        public IntPtr n_percentages_avg;
        public IntPtr is_histogram_from_scans;

        public IntPtr wavelength_axis_vector;

        public IntPtr dark_scan_spectra;
        public IntPtr reference_scan_spectra;
        public IntPtr sample_scan_spectra;

        public IntPtr dark;
        public IntPtr reference;
        public IntPtr sample;

        public IntPtr wavelength_axis_vector_mother;

        public IntPtr smoothing_parameter;
        public IntPtr mg_to_flow_rate;
        public IntPtr n_compounds;
        public IntPtr compounds;
        public IntPtr gpr_calibration;

        public IntPtr reference_sensors;
        public IntPtr sample_sensors;

        public IntPtr test_blockage;
        public IntPtr blockage_data;

        public IntPtr dft_data;

        /// <summary>
        /// Allocates every buffer to its final size up front: scan matrices are rows of scans by
        /// dim columns, and spectra vectors are dim long. Later setters only copy data into them.
        /// </summary>
        public Math_input(int dim, int n_scans_sample, int n_scans_reference, int pixel_min, int pixel_max, int n_percentages_avg, double[] wavelength_axis_vector, double[] wavelength_axis_vector_mother, double smoothing_parameter, double mg_to_flow_rate, int n_compounds, Compound[] compounds, IntPtr gprCalibration, string calibrationType)
        {
            // Left as a zero pointer; no version value is ever allocated for it here.
            this.calibration_version = 0;

            this.dim = MUtils.CreateUint32Pointer((uint)dim);
            this.n_scans_sample = MUtils.CreateUint32Pointer((uint)n_scans_sample);
            this.n_scans_reference = MUtils.CreateUint32Pointer((uint)n_scans_reference);
            this.pixel_min = MUtils.CreateUint32Pointer((uint)pixel_min);
            this.pixel_max = MUtils.CreateUint32Pointer((uint)pixel_max);
            // Inclusive pixel count, for example pixel_min 10 and pixel_max 200 give 191.
            this.pixel_dim = MUtils.CreateUint32Pointer((uint)(pixel_max - pixel_min + 1));
            this.n_percentages_avg = MUtils.CreateUint32Pointer((uint)n_percentages_avg);
            // Fixed at 1 here; no parameter sets it.
            this.is_histogram_from_scans = MUtils.CreateUint32Pointer(1);
            this.wavelength_axis_vector = MUtils.CreateDoubleVectorPointer(wavelength_axis_vector, wavelength_axis_vector.Length);

            // Dark and reference matrices both use n_scans_reference rows, so SetReferenceData
            // expects both to carry that many scans of dim values.
            dark_scan_spectra = MUtils.CreateDoubleMatrixPointer(null, n_scans_reference, dim);
            reference_scan_spectra = MUtils.CreateDoubleMatrixPointer(null, n_scans_reference, dim);
            sample_scan_spectra = MUtils.CreateDoubleMatrixPointer(null, n_scans_sample, dim);

            this.dark = MUtils.CreateDoubleVectorPointer(null, dim);
            this.reference = MUtils.CreateDoubleVectorPointer(null, dim);
            this.sample = MUtils.CreateDoubleVectorPointer(null, dim);

            this.wavelength_axis_vector_mother = MUtils.CreateDoubleVectorPointer(wavelength_axis_vector_mother, wavelength_axis_vector_mother.Length);
            this.smoothing_parameter = MUtils.CreateDoublePointer(smoothing_parameter);
            this.mg_to_flow_rate = MUtils.CreateDoublePointer(mg_to_flow_rate);
            this.n_compounds = MUtils.CreateUint32Pointer((uint)n_compounds);

            // Starts at 0; nothing else in this struct changes it.
            this.test_blockage = MUtils.CreateUint32Pointer(0);

            // dft_data, reference_sensors, sample_sensors and blockage_data are raw AllocHGlobal
            // blocks sized from the marshalled struct layouts. The sensor blocks stay unwritten
            // until SetReferenceData or SetSampleData copy a Sensor_values into them.
            this.dft_data = Marshal.AllocHGlobal(Marshal.SizeOf<MathModule.Dft_mode_data>());
            var sensorValuesSize = Marshal.SizeOf(typeof(Sensor_values));
            this.reference_sensors = Marshal.AllocHGlobal(sensorValuesSize);
            this.sample_sensors = Marshal.AllocHGlobal(sensorValuesSize);
            this.blockage_data = Marshal.AllocHGlobal(Marshal.SizeOf<Blockage_test_data>());

            // compounds is marshalled as an array, while n_compounds is taken from the separate
            // parameter, so the caller must keep the two consistent.
            this.compounds = MUtils.CreateCompoundVectorPointer(compounds);
            // The blockage sample matrix gets one row per sample scan, matching
            // sample_scan_spectra.
            var blockageTestData = new Blockage_test_data(dim, n_scans_sample);
            var dftModeData = new Dft_mode_data();
            // fDeleteOld is false because these blocks were just allocated and hold no earlier
            // structure.
            Marshal.StructureToPtr(blockageTestData, this.blockage_data, false);
            Marshal.StructureToPtr(dftModeData, this.dft_data, false);

            // The caller keeps ownership of gprCalibration; only its address is stored.
            this.calibration_type = MUtils.CreateStringPointer(calibrationType);
            this.gpr_calibration = gprCalibration;
        }

        /// <summary>
        /// Copies the scans into the matrices allocated by the constructor. The arrays must match
        /// n_scans_reference by dim.
        /// </summary>
        public void SetReferenceData(Sensor_values reference, double[][] dark_scan, double[][] ref_scan)
        {
            MUtils.SetMatrixData(ref dark_scan_spectra, dark_scan);
            MUtils.SetMatrixData(ref reference_scan_spectra, ref_scan);
            // StructureToPtr copies the pointer values of the Sensor_values, not the readings
            // behind them, so those buffers must stay alive while this input is used.
            Marshal.StructureToPtr(reference, this.reference_sensors, true);
        }

        /// <summary>
        /// Same pattern as SetReferenceData for the sample side; the sample scans must match
        /// n_scans_sample rows by dim.
        /// </summary>
        public void SetSampleData(Sensor_values sample, double[][] sample_scans)
        {
            MUtils.SetMatrixData(ref sample_scan_spectra, sample_scans);
            Marshal.StructureToPtr(sample, this.sample_sensors, true);
        }

        /// <summary>
        /// The wavelength vectors are written in place into the existing buffers. The calibration
        /// type gets a fresh string pointer, and the previous one is freed.
        /// </summary>
        public void SetupForCalibration(double[] wavelength_axis_vector, double[] wavelength_axis_vector_mother, IntPtr gprCalibration, string calibrationType)
        {
            MUtils.SetVectorData(ref this.wavelength_axis_vector, wavelength_axis_vector);
            MUtils.SetVectorData(ref this.wavelength_axis_vector_mother, wavelength_axis_vector_mother);
            this.gpr_calibration = gprCalibration;
            MUtils.SetStringData(ref this.calibration_type, calibrationType);
        }
    };

    /// <summary>
    /// Result block for one calculation. Every buffer is allocated by the constructor, so native
    /// code writes into memory sized on the managed side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Math_output
    {
        public IntPtr mg;
        public IntPtr total_mg;
        public IntPtr flow_rate;

        public IntPtr percentages;
        public IntPtr percentages_scans;
        public IntPtr percentages_avg;

        public IntPtr dark;
        public IntPtr reference;
        public IntPtr sample;
        public IntPtr n_averaged_scans;
        public IntPtr percentage_averaged_scans;

        public IntPtr n_errors;
        public IntPtr errors;
        public IntPtr errors_bitcoded;

        public IntPtr is_outlier;

        /// <summary>
        /// Per-compound vectors are n_compounds long, spectra are pixel_dimension long, and the
        /// per-scan percentages form an n_compounds by n_scans_sample matrix.
        /// </summary>
        public Math_output(int n_compounds, int pixel_dimension, int n_scans_sample)
        {
            mg = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            total_mg = MUtils.CreateDoublePointer();
            flow_rate = MUtils.CreateDoublePointer();
            percentages = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            // Rows are compounds and columns are sample scans, the reverse of the scan matrices in
            // Math_input.
            percentages_scans = MUtils.CreateDoubleMatrixPointer(null, n_compounds, n_scans_sample);
            percentages_avg = MUtils.CreateDoubleVectorPointer(null, n_compounds);

            dark = MUtils.CreateDoubleVectorPointer(null, pixel_dimension);
            reference = MUtils.CreateDoubleVectorPointer(null, pixel_dimension);
            sample = MUtils.CreateDoubleVectorPointer(null, pixel_dimension);
            n_averaged_scans = MUtils.CreateUint32Pointer();
            percentage_averaged_scans = MUtils.CreateDoublePointer();

            // Room for 40 error codes and 6 bytes of bit-coded flags; n_errors reports how many
            // codes are present.
            errors = MUtils.CreateUint32VectorPointer(40);
            errors_bitcoded = MUtils.CreateByteVectorPointer(6);

            // A single byte for the outlier flag.
            is_outlier = MUtils.CreateByteVectorPointer(1);

            n_errors = MUtils.CreateUint32Pointer();
        }
    };

    /// <summary>
    /// Summary statistics over several measurements, one value per compound for each statistic,
    /// plus single kernel temperature and hectolitre weight values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Math_benchtop_output
    {
        public IntPtr percentages_avg;
        public IntPtr percentages_median;
        public IntPtr percentages_min;
        public IntPtr percentages_max;
        public IntPtr percentages_std;
        public IntPtr kernel_temp;
        public IntPtr hectolitre_weight;

        /// <summary>
        /// All five per-compound vectors are n_compounds long; the two scalars start at 0.
        /// </summary>
        public Math_benchtop_output(int n_compounds)
        {
            percentages_avg = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            percentages_median = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            percentages_min = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            percentages_max = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            percentages_std = MUtils.CreateDoubleVectorPointer(null, n_compounds);
            // These scalars start at zero; Clear resets kernel_temp but not hectolitre_weight.
            kernel_temp = MUtils.CreateDoublePointer(0);
            hectolitre_weight = MUtils.CreateDoublePointer(0);
        }

        /// <summary>
        /// Writes a zero array of n_compounds into each statistic vector in place. n_compounds
        /// should match the count given to the constructor so the copy fits the existing buffers.
        /// </summary>
        public void Clear(int n_compounds)
        {
            var zeroes = new double[n_compounds];
            MUtils.SetVectorData(ref percentages_avg, zeroes);
            MUtils.SetVectorData(ref percentages_median, zeroes);
            MUtils.SetVectorData(ref percentages_min, zeroes);
            MUtils.SetVectorData(ref percentages_max, zeroes);
            MUtils.SetVectorData(ref percentages_std, zeroes);
            // hectolitre_weight is not reset here and keeps its last value.
            MUtils.SetDoubleData(ref kernel_temp, 0);
        }
    };

    /// <summary>
    /// Percentage and hectolitre weight bounds for one compound; Math_error_limits.compound_limits
    /// points to an array of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Compound_limit
    {
        public IntPtr percentage_min;
        public IntPtr percentage_max;
        public IntPtr hectolitre_weight_min;
        public IntPtr hectolitre_weight_max;

        /// <summary>
        /// Hectolitre weight bounds are fixed at 0 and 1000; only the percentage range comes from
        /// the arguments.
        /// </summary>
        public Compound_limit(double min, double max)
        {
            percentage_max = MUtils.CreateDoublePointer(max);
            percentage_min = MUtils.CreateDoublePointer(min);
            hectolitre_weight_min = MUtils.CreateDoublePointer(0);
            hectolitre_weight_max = MUtils.CreateDoublePointer(1000);
        }

        /// <summary>
        /// Rewrites only the percentage range in place; the hectolitre weight bounds keep their
        /// values.
        /// </summary>
        public void SetupForCalibration(double min, double max)
        {
            MUtils.SetDoubleData(ref percentage_min, min);
            MUtils.SetDoubleData(ref percentage_max, max);
        }
    }

    /// <summary>
    /// Every threshold the native checks read, grouped by the section comments; most values come
    /// from DeviceConfiguration, and the rest from the constructor arguments.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Math_error_limits
    {
        public IntPtr test_mahalanobis;
        public IntPtr mahalanobis_mean;
        public IntPtr mahalanobis_matrix;
        public IntPtr mahalanobis_test_max;
        // Reference
        public IntPtr dark_spectrum_min;
        public IntPtr dark_spectrum_max;
        public IntPtr reference_spectrum_min;
        public IntPtr reference_spectrum_max;
        public IntPtr reference_spectrum_std_max;
        public IntPtr pixel_outlier_min;
        public IntPtr pixel_outlier_max;
        public IntPtr elterman_min;
        public IntPtr elterman_max;
        public IntPtr elterman_outlier_max;
        public IntPtr compound_limits;
        public IntPtr total_mg_min;
        public IntPtr total_mg_max;
        public IntPtr z_score_max;
        // Sensor
        public IntPtr mainboard_temp_min;
        public IntPtr mainboard_temp_max;
        public IntPtr mainboard_temp_diff;
        public IntPtr mcu_temp_min;
        public IntPtr mcu_temp_max;
        public IntPtr mcu_temp_diff;
        public IntPtr ntc_temp_min;
        public IntPtr ntc_temp_high;
        public IntPtr ntc_temp_max;
        public IntPtr ntc_temp_diff;
        public IntPtr lamp_voltage_min;
        public IntPtr lamp_voltage_max;
        public IntPtr lamp_voltage_diff;
        public IntPtr lamp_current_min;
        public IntPtr lamp_current_max;
        public IntPtr kernel_temp_low;
        public IntPtr kernel_temp_high;
        public IntPtr kernel_temp_delta;
        //Sample
        public IntPtr diff_to_ref_max;
        public IntPtr diff_to_mean_max;
        public IntPtr cos_to_ref_max;
        public IntPtr cos_to_mean_max;
        // Reliability
        public IntPtr total_mg_blockage;
        public IntPtr reliability_min;
        // Autostop
        public IntPtr autostop_diff;
        public IntPtr autostop_no_sample_max;

        /// <summary>
        /// Turns configuration fields into pointers one by one. Three fields replace a missing or
        /// zero setting with a small default so the native side never receives zero for them.
        /// </summary>
        public Math_error_limits(
            double[] mahalanobis_mean,
            double[][] mahalanobis_matrix,
            double mahalanobis_test_max,
            Compound_limit[] compound_limits_array,
            double total_mg_min,
            double total_mg_max,
            DeviceConfiguration conf,
            double kernel_temp_low,
            double kernel_temp_high,
            double kernel_temp_delta)
        {
            // Integer division halves the pixel span, for example pixel_min 0 and pixel_max 254
            // give 254 / 2 + 1 = 128. The Mahalanobis mean is a vector of that length and the
            // matrix is that size squared, so the caller's arrays must match.
            var pixel_dim = (conf.pixel_max - conf.pixel_min) / 2 + 1;
            this.mahalanobis_test_max = MUtils.CreateDoublePointer(mahalanobis_test_max);
            // The length comes from pixel_dim, not from mahalanobis_mean.Length.
            this.mahalanobis_mean = MUtils.CreateDoubleVectorPointer(mahalanobis_mean, pixel_dim);
            this.mahalanobis_matrix = MUtils.CreateDoubleMatrixPointer(mahalanobis_matrix, pixel_dim, pixel_dim);
            test_mahalanobis = MUtils.CreateUint32Pointer((uint)conf.test_mahalanobis);

            dark_spectrum_min = MUtils.CreateDoublePointer(conf.dark_min);
            dark_spectrum_max = MUtils.CreateDoublePointer(conf.dark_max);
            reference_spectrum_min = MUtils.CreateDoublePointer(conf.light_min);
            reference_spectrum_max = MUtils.CreateDoublePointer(conf.light_max);
            // A null or zero setting becomes 0.0001; for example an unset value yields 0.0001, and
            // 0.5 passes through.
            reference_spectrum_std_max = MUtils.CreateDoublePointer(conf.reference_spectrum_std_max == null || conf.reference_spectrum_std_max == 0 ? 0.0001 : conf.reference_spectrum_std_max);
            pixel_outlier_min = MUtils.CreateDoublePointer(conf.pixel_outlier_min);
            pixel_outlier_max = MUtils.CreateDoublePointer(conf.pixel_outlier_max);
            elterman_min = MUtils.CreateDoublePointer(conf.elterman_min);
            elterman_max = MUtils.CreateDoublePointer(conf.elterman_max);
            elterman_outlier_max = MUtils.CreateDoublePointer(conf.elterman_outlier_max);
            // Marshals the whole array; its order must match the compounds in Math_input.
            this.compound_limits = MUtils.CreateCompoundLimitVectorPointer(compound_limits_array);
            this.total_mg_min = MUtils.CreateDoublePointer(total_mg_min);
            this.total_mg_max = MUtils.CreateDoublePointer(total_mg_max);
            z_score_max = MUtils.CreateDoublePointer(conf.z_score_max);

            mainboard_temp_min = MUtils.CreateDoublePointer(conf.mb_temp_min);
            mainboard_temp_max = MUtils.CreateDoublePointer(conf.mb_temp_max);
            mainboard_temp_diff = MUtils.CreateDoublePointer(conf.mb_temp_diff);
            mcu_temp_min = MUtils.CreateDoublePointer(conf.mcu_temp_min);
            mcu_temp_max = MUtils.CreateDoublePointer(conf.mcu_temp_max);
            mcu_temp_diff = MUtils.CreateDoublePointer(conf.mcu_temp_diff);
            ntc_temp_min = MUtils.CreateDoublePointer(conf.ntc_temp_min);
            ntc_temp_max = MUtils.CreateDoublePointer(conf.ntc_temp_max);
            ntc_temp_diff = MUtils.CreateDoublePointer(conf.ntc_temp_diff);
            ntc_temp_high = MUtils.CreateDoublePointer(conf.ntc_temp_max);
            lamp_voltage_min = MUtils.CreateDoublePointer(conf.lamp_voltage_min);
            lamp_voltage_max = MUtils.CreateDoublePointer(conf.lamp_voltage_max);
            lamp_voltage_diff = MUtils.CreateDoublePointer(conf.lamp_voltage_diff);
            lamp_current_min = MUtils.CreateDoublePointer(conf.lamp_current_min);
            lamp_current_max = MUtils.CreateDoublePointer(conf.lamp_current_max);
            this.kernel_temp_low = MUtils.CreateDoublePointer(kernel_temp_low);
            this.kernel_temp_high = MUtils.CreateDoublePointer(kernel_temp_high);
            this.kernel_temp_delta = MUtils.CreateDoublePointer(kernel_temp_delta);

            diff_to_ref_max = MUtils.CreateDoublePointer(conf.diff_to_ref_max);
            diff_to_mean_max = MUtils.CreateDoublePointer(conf.diff_to_mean_max);
            cos_to_ref_max = MUtils.CreateDoublePointer(conf.cos_to_ref_max);
            cos_to_mean_max = MUtils.CreateDoublePointer(conf.cos_to_mean_max);

            total_mg_blockage = MUtils.CreateDoublePointer(conf.total_mg_blockage);
            reliability_min = MUtils.CreateDoublePointer(conf.reliability_min);
            // autostop_diff and autostop_no_sample_max both fall back to 0.01 when the setting is
            // null or zero.
            autostop_diff = MUtils.CreateDoublePointer(conf.autostop_diff == null || conf.autostop_diff == 0 ? 0.01 : conf.autostop_diff );
            autostop_no_sample_max = MUtils.CreateDoublePointer(conf.autostop_no_sample_max == null || conf.autostop_no_sample_max == 0 ? 0.01 : conf.autostop_no_sample_max);
        }

        /// <summary>
        /// Updates only the calibration-specific limits in place. The mean and matrix are copied
        /// into the existing buffers, so they must keep the sizes set by the constructor.
        /// </summary>
        public void ChangeCalibration(
            double[] mahalanobisMean,
            double[][] mahalanobisMatrix,
            double mahalanobisTestMax,
            double totalMgMin,
            double totalMgMax)
        {
            MUtils.SetVectorData(ref mahalanobis_mean, mahalanobisMean);
            MUtils.SetMatrixData(ref mahalanobis_matrix, mahalanobisMatrix);
            MUtils.SetDoubleData(ref mahalanobis_test_max, mahalanobisTestMax);
            MUtils.SetDoubleData(ref total_mg_min, totalMgMin);
            MUtils.SetDoubleData(ref total_mg_max, totalMgMax);
        }
    };

    /// <summary>
    /// Buffers for the blockage test: a sample count, one reference spectrum and one row per sample
    /// spectrum.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Blockage_test_data
    {
        public IntPtr n_samples;
        public IntPtr reference;
        public IntPtr sample;

        /// <summary>
        /// n_spectra becomes both the stored count and the row count of the sample matrix, so the
        /// two always agree.
        /// </summary>
        public Blockage_test_data(
            int dim,
            int n_spectra)
        {
            n_samples = MUtils.CreateUint32Pointer((uint)n_spectra);
            reference = MUtils.CreateDoubleVectorPointer(null, dim);
            sample = MUtils.CreateDoubleMatrixPointer(null, n_spectra, dim);
        }
    };

    /// <summary>
    /// Private because only Math_input's constructor creates it, writing it into the dft_data
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Dft_mode_data
    {
        public IntPtr dft_mode_mg;
        public IntPtr dft_mode_temp;
        public IntPtr dft_mode_lamp;

        public IntPtr milligrams;

        public IntPtr mainboard_temp;
        public IntPtr mcu_temp;
        public IntPtr ntc1_temp;
        public IntPtr lamp1_current;
        public IntPtr lamp2_current;
        public IntPtr lamp_voltage;

        public IntPtr error;

        /// <summary>
        /// All three mode flags start at 0, and every reading starts at zero.
        /// </summary>
        public Dft_mode_data()
        {
            dft_mode_mg = MUtils.CreateUint32Pointer(0);
            dft_mode_temp = MUtils.CreateUint32Pointer(0);
            dft_mode_lamp = MUtils.CreateUint32Pointer(0);

            // Four milligram values, each 1.0.
            milligrams = MUtils.CreateDoubleVectorPointer(new[] { 1, 1.0, 1.0, 1.0 }, 4);

            mainboard_temp = MUtils.CreateDoublePointer(0);
            mcu_temp = MUtils.CreateDoublePointer(0);
            ntc1_temp = MUtils.CreateDoublePointer(0);
            lamp1_current = MUtils.CreateDoublePointer(0);
            lamp2_current = MUtils.CreateDoublePointer(0);
            lamp_voltage = MUtils.CreateDoublePointer(0);
            // The error field is a single byte.
            error = MUtils.CreateByteVectorPointer(1);
        }
    };

    /// <summary>
    /// One compound inside a GPR model; its vector fields are sized from the managed arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gpr_compound
    {
        public IntPtr name;
        public IntPtr alpha;
        public IntPtr beta;
        public IntPtr sigma;
        public IntPtr kernel_parameters;
        public IntPtr mg_slope_calibration;
        public IntPtr mg_offset_calibration;
        public IntPtr percentage_slope_calibration;
        public IntPtr percentage_offset_calibration;

        public Gpr_compound(string name, double[] alpha, double[] beta, double sigma, double[] kernelParameters, double mgSlopeCalibration, double mgOffsetCalibration, double percentageSlopeCalibration, double percentageOffsetCalibration)
        {
            // Appends an explicit null character before the string pointer is created;
            // Gpr_user_input does the same for its strings.
            this.name = MUtils.CreateStringPointer(name + "\0");
            this.alpha = MUtils.CreateDoubleVectorPointer(alpha, alpha.Length);
            this.beta = MUtils.CreateDoubleVectorPointer(beta, beta.Length);
            this.sigma = MUtils.CreateDoublePointer(sigma);
            this.kernel_parameters = MUtils.CreateDoubleVectorPointer(kernelParameters, kernelParameters.Length);
            this.mg_slope_calibration = MUtils.CreateDoublePointer(mgSlopeCalibration);
            this.mg_offset_calibration = MUtils.CreateDoublePointer(mgOffsetCalibration);
            this.percentage_slope_calibration = MUtils.CreateDoublePointer(percentageSlopeCalibration);
            this.percentage_offset_calibration = MUtils.CreateDoublePointer(percentageOffsetCalibration);
        }
    };

    /// <summary>
    /// Preprocessing switches and data for a GPR model; MUtils.CreateGprPreprocessPointer copies it
    /// out for each model.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gpr_preprocess
    {
        public IntPtr derivative_order;
        public IntPtr is_derivative;
        public IntPtr is_minmax;
        public IntPtr is_msc;
        public IntPtr is_pca;
        public IntPtr is_snv;
        public IntPtr is_subtract_offset;
        public IntPtr is_svd;
        public IntPtr is_vector_normalize;
        public IntPtr msc_x_ref;
        public IntPtr pca_coeff;
        public IntPtr pca_mu;
        public IntPtr pca_index;
        public IntPtr pixel_min;
        public IntPtr pixel_max;
        public IntPtr pixel_dim;

        /// <summary>
        /// Flags become uint 0 or 1. Optional data is allocated only when its flag is set,
        /// otherwise the pointer is zero. Missing required data throws ArgumentException.
        /// </summary>
        public Gpr_preprocess(PreprocessOptions options)
        {
            derivative_order = MUtils.CreateUint32Pointer((uint)options.derivative_order);
            // A bool becomes a uint: true is stored as 1 and false as 0.
            is_derivative = MUtils.CreateUint32Pointer((uint)(options.is_derivative ? 1 : 0));
            is_minmax = MUtils.CreateUint32Pointer((uint)(options.is_minmax ? 1 : 0));
            is_msc = MUtils.CreateUint32Pointer((uint)(options.is_msc ? 1 : 0));
            is_pca = MUtils.CreateUint32Pointer((uint)(options.is_pca ? 1 : 0));
            is_snv = MUtils.CreateUint32Pointer((uint)(options.is_snv ? 1 : 0));
            is_subtract_offset = MUtils.CreateUint32Pointer((uint)(options.is_subtract_offset ? 1 : 0));
            is_svd = MUtils.CreateUint32Pointer((uint)(options.is_svd ? 1 : 0));
            is_vector_normalize = MUtils.CreateUint32Pointer((uint)(options.is_vector_normalize ? 1 : 0));

            // pixel_range must hold exactly the first and last pixel, or ArgumentException is
            // thrown.
            if (options.pixel_range.Length != 2) throw new ArgumentException("Pixel range must have 2 elements");
            // Inclusive count, for example a pixel_range of [5, 104] gives 100.
            var pixelDim = options.pixel_range[1] - options.pixel_range[0] + 1;

            // msc_x_ref is needed only when MSC is on; it is sized from its own length.
            if (options.is_msc)
            {
                if (options.msc_x_ref == null) throw new ArgumentException("msc_x_ref must be set if is_msc is true");
                msc_x_ref = MUtils.CreateDoubleVectorPointer(options.msc_x_ref, options.msc_x_ref.Length);
            }
            else
            {
                msc_x_ref = IntPtr.Zero;
            }

            // All three PCA inputs are required together. pca_coeff is a pixelDim by pca_index
            // matrix and pca_mu is a pixelDim vector, so pca_index sets how many components are
            // kept.
            if (options.is_pca)
            {
                if (options.pca_coeff == null) throw new ArgumentException("pca_coeff must be set if is_pca is true");
                if (options.pca_mu == null) throw new ArgumentException("pca_mu must be set if is_pca is true");
                if (options.pca_index == null) throw new ArgumentException("pca_index must be set if is_pca is true");
                // pca_index.Value is the column count; for example pixelDim 100 and pca_index 5
                // give a 100 by 5 matrix.
                pca_coeff = MUtils.CreateDoubleMatrixPointer(options.pca_coeff, pixelDim, options.pca_index.Value);
                pca_mu = MUtils.CreateDoubleVectorPointer(options.pca_mu, pixelDim);
                pca_index = MUtils.CreateUint32Pointer((uint)options.pca_index.Value);
            }
            else
            {
                pca_coeff = IntPtr.Zero;
                pca_mu = IntPtr.Zero;
                pca_index = IntPtr.Zero;
            }

            // Stored from pixel_range as given, with no check that the second value is at least
            // the first.
            pixel_min = MUtils.CreateUint32Pointer((uint)options.pixel_range[0]);
            pixel_max = MUtils.CreateUint32Pointer((uint)options.pixel_range[1]);
            pixel_dim = MUtils.CreateUint32Pointer((uint)pixelDim);
        }
    };

    /// <summary>
    /// User corrections for one compound: a percentage slope and offset plus a moisture basis name
    /// and value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gpr_user_input
    {
        public IntPtr name;
        public IntPtr percentage_slope_iba;
        public IntPtr percentage_offset_iba;
        public IntPtr moisture_basis_name;
        public IntPtr moisture_basis_value;

        public Gpr_user_input(string name, double percentageSlopeIba, double percentageOffsetIba, string moistureBasisName, double moistureBasisValue)
        {
            // Both strings get an explicit trailing null character, as in Gpr_compound.
            this.name = MUtils.CreateStringPointer(name + "\0");
            this.percentage_slope_iba = MUtils.CreateDoublePointer(percentageSlopeIba);
            this.percentage_offset_iba = MUtils.CreateDoublePointer(percentageOffsetIba);
            this.moisture_basis_name = MUtils.CreateStringPointer(moistureBasisName + "\0");
            this.moisture_basis_value = MUtils.CreateDoublePointer(moistureBasisValue);
        }
    };

    /// <summary>
    /// Holds pointers only; the constructor stores each one as given. Several point into buffers
    /// owned by Gpr_calibration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gpr_model
    {
        public IntPtr dim;
        public IntPtr active_set_vectors_index;
        public IntPtr active_set_vectors;
        public IntPtr active_set_size_i;
        public IntPtr active_set_size_j;
        public IntPtr n_alpha;
        public IntPtr n_beta;
        public IntPtr basis_function;
        public IntPtr kernel_function;
        public IntPtr n_kernel_parameters;
        public IntPtr n_compounds;
        public IntPtr compounds;
        public IntPtr preprocess;

        /// <summary>
        /// Copies the given pointers and allocates nothing.
        /// </summary>
        public Gpr_model(IntPtr dim, IntPtr activeSetVectorsIndex, IntPtr activeSetVectors, IntPtr activeSetSizeI, IntPtr activeSetSizeJ, IntPtr nAlpha, IntPtr nBeta, IntPtr basisFunction, IntPtr kernelFunction, IntPtr nKernelParameters, IntPtr nCompounds, IntPtr compounds, IntPtr preprocess)
        {
            this.dim = dim;
            this.active_set_vectors_index = activeSetVectorsIndex;
            this.active_set_vectors = activeSetVectors;
            this.active_set_size_i = activeSetSizeI;
            this.active_set_size_j = activeSetSizeJ;
            this.n_alpha = nAlpha;
            this.n_beta = nBeta;
            this.basis_function = basisFunction;
            this.kernel_function = kernelFunction;
            this.n_kernel_parameters = nKernelParameters;
            this.n_compounds = nCompounds;
            this.compounds = compounds;
            this.preprocess = preprocess;
        }
    };

    /// <summary>
    /// Full GPR calibration handed to native code. The active set vectors and their sizes live in
    /// shared buffers, and every model points into them by index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gpr_calibration
    {
        public IntPtr active_set_size;
        public IntPtr active_set_size_max_i;
        public IntPtr active_set_size_max_j;
        public IntPtr n_active_set_vectors;
        public IntPtr active_set_vectors;
        public IntPtr calibration_domain;
        public IntPtr fixed_oil_percentage;
        public IntPtr is_sbc;
        public IntPtr n_models_total;
        public IntPtr models_total;
        public IntPtr n_models;
        public IntPtr models;
        public IntPtr n_user_input;
        public IntPtr user_input;

        /// <summary>
        /// Builds the shared active set buffers first, then the total and per-compound model
        /// arrays, which need those buffer addresses, and finally four user input entries.
        /// </summary>
        public Gpr_calibration(Calibration_Vectors calibrationVectors, MoistureBase moistureBase, CombinedCorrectionsResult correctionsResult)
        {
            // Set active_set_size
            var n_active_set_vectors = calibrationVectors.n_active_set_vectors;
            // Copies each [rows, cols] pair into a new n_active_set_vectors by 2 array of uint.
            var activeSetSize = new uint[n_active_set_vectors][];
            for (var i = 0; i < n_active_set_vectors; i++)
            {
                activeSetSize[i] = new uint[2];
                activeSetSize[i][0] = calibrationVectors.active_set_size[i][0];
                activeSetSize[i][1] = calibrationVectors.active_set_size[i][1];
            }

            // Later model pointers compute byte offsets into this matrix as 4-byte entries laid
            // out row by row, two per vector.
            this.active_set_size = MUtils.CreateUintMatrixPointer(activeSetSize, n_active_set_vectors, 2);

            // Set active_set_size_max
            this.active_set_size_max_i = MUtils.CreateUint32Pointer((uint)calibrationVectors.active_set_size_max[0]);
            this.active_set_size_max_j = MUtils.CreateUint32Pointer((uint)calibrationVectors.active_set_size_max[1]);

            // Set n_active_set_vectors
            this.n_active_set_vectors = MUtils.CreateUint32Pointer((uint)n_active_set_vectors);

            // Set active_set_vectors
            var rowsPerMatrix = calibrationVectors.active_set_size_max[0];
            var colsPerMatrix = calibrationVectors.active_set_size_max[1];
            // Every vector gets a fixed slot of max_i × max_j doubles, whatever its own size, so
            // slot k starts at k × doublesPerVector. For example a maximum of [3, 4] gives 12
            // doubles per slot.
            var doublesPerVector = rowsPerMatrix * colsPerMatrix;
            var doubleDim = n_active_set_vectors * doublesPerVector;
            var dVector = new double[doubleDim];
            // Each vector is written row by row using its own column count, leaving the rest of
            // its slot zero. With 12-double slots, vector 1 of size 2×3 puts element (1, 2) at 12
            // + 1×3 + 2 = 17.
            for (var k = 0; k < n_active_set_vectors; k++)
            {
                var rows = calibrationVectors.active_set_size[k][0];
                var cols = calibrationVectors.active_set_size[k][1];
                var base_index = k * doublesPerVector;
                for (var i = 0; i < rows; i++)
                for (var j = 0; j < cols; j++)
                    dVector[base_index + i * cols + j] = calibrationVectors.active_set_vectors[k][i][j];
            }

            // Single flat buffer holding all slots; models address into it by offset.
            this.active_set_vectors = MUtils.CreateDoubleVectorPointer(dVector, doubleDim);

            // Set calibration_domain
            this.calibration_domain = MUtils.CreateStringPointer(calibrationVectors.calibration_domain);

            this.fixed_oil_percentage = MUtils.CreateDoublePointer(calibrationVectors.fixed_oil_percentage);
            // is_sbc() is cast to uint.
            this.is_sbc = MUtils.CreateUint32Pointer((uint)calibrationVectors.is_sbc());

                
            // Set n_models_total and models_total
            if (calibrationVectors.models_total != null)
            {
                // This branch runs only when models_total is present; otherwise the count is 0 and
                // the pointer is zero.
                var models_total = new Gpr_model[calibrationVectors.models_total.Length];
                for (var i = 0; i < models_total.Length; i++)
                {
                    var model = calibrationVectors.models_total[i];

                    var compounds = new Gpr_compound[model.compounds.Length];
                    for (var j = 0; j < model.compounds.Length; j++)
                    {
                        var compound = model.compounds[j];
                        // Total models keep each compound's own percentage slope and offset.
                        compounds[j] = new Gpr_compound(compound.name, compound.alpha, compound.beta, compound.sigma, compound.kernel_parameters, compound.mg_slope, compound.mg_offset, compound.percentage_slope, compound.percentage_offset);
                    }

                    var preprocess = new Gpr_preprocess(model.preprocess_options);
                    // active_set_vectors_index is 1-based: index 2 with 12-double slots gives (2 −
                    // 1) × 12 × 8 = 96 bytes past the buffer start. An index of 0 points before
                    // the buffer.
                    var activeSetVectorPointer = new IntPtr(active_set_vectors.ToInt64() + (model.active_set_vectors_index - 1) * doublesPerVector * sizeof(double));
                    // Size pair k starts (k − 1) × 2 × 4 bytes in, with i first. The j pointer on
                    // the next line adds 4 more bytes to reach the second entry of the same pair.
                    var activeSetSizeIPointer = new IntPtr(active_set_size.ToInt64() + (model.active_set_vectors_index - 1) * 2 * sizeof(int));
                    var activeSetSizeJPointer = new IntPtr(active_set_size.ToInt64() + ((model.active_set_vectors_index - 1) * 2 + 1) * sizeof(int));
                    models_total[i] = new Gpr_model(
                    MUtils.CreateUint32Pointer((uint)model.dim),
                    MUtils.CreateUint32Pointer((uint)model.active_set_vectors_index),
                    activeSetVectorPointer,
                    activeSetSizeIPointer,
                    activeSetSizeJPointer,
                            MUtils.CreateUint32Pointer((uint)model.n_alpha),
                            MUtils.CreateUint32Pointer((uint)model.n_beta),
                            MUtils.CreateStringPointer(model.basis_function),
                            MUtils.CreateStringPointer(model.kernel_function),
                            MUtils.CreateUint32Pointer((uint)model.n_kernel_parameters),
                            MUtils.CreateUint32Pointer((uint)model.n_compounds),
                            MUtils.CreateGprCompoundVectorPointer(compounds),
                            MUtils.CreateGprPreprocessPointer(preprocess)
                            );
                }

                // The count comes from n_models_total, not from the array length. The
                // null-forgiving `!` does not stop `.Value` from throwing
                // InvalidOperationException when that field is null while models_total is set.
                this.n_models_total = MUtils.CreateUint32Pointer((uint)calibrationVectors.n_models_total!.Value);
                this.models_total = MUtils.CreateGprModelVectorPointer(models_total);
            }
            else
            {
                this.n_models_total = MUtils.CreateUint32Pointer(0);
                this.models_total = IntPtr.Zero;
            }

            // Set n_models and models
            this.n_models = MUtils.CreateUint32Pointer((uint)calibrationVectors.n_models);
            // models is required here; unlike models_total there is no null branch, and n_models
            // above is likewise taken from its own field.
            var models = new Gpr_model[calibrationVectors.models.Length];
            for (var i = 0; i < models.Length; i++)
            {
                var model = calibrationVectors.models[i];

                var compounds = new Gpr_compound[model.compounds.Length];
                for (var j = 0; j < model.compounds.Length; j++)
                {
                    var compound = model.compounds[j];
                    // Per-compound models get a fixed slope of 1.0 and offset of 0.0, so their
                    // percentages pass through unscaled. The total models instead use each
                    // compound's own values.
                    compounds[j] = new Gpr_compound(compound.name, compound.alpha, compound.beta, compound.sigma, compound.kernel_parameters, compound.mg_slope, compound.mg_offset, 1.0, 0.0);
                }

                var preprocess = new Gpr_preprocess(model.preprocess_options);
                // Uses the same 1-based slot arithmetic as the total models, so both model sets
                // can share one active set vector.
                var activeSetVectorPointer = new IntPtr(active_set_vectors.ToInt64() + (model.active_set_vectors_index - 1) * doublesPerVector * sizeof(double));
                var activeSetSizeIPointer = new IntPtr(active_set_size.ToInt64() + (model.active_set_vectors_index - 1) * 2 * sizeof(int));
                var activeSetSizeJPointer = new IntPtr(active_set_size.ToInt64() + ((model.active_set_vectors_index - 1) * 2 + 1) * sizeof(int));
                models[i] = new Gpr_model(
                        MUtils.CreateUint32Pointer((uint)model.dim),
                        MUtils.CreateUint32Pointer((uint)model.active_set_vectors_index),
                        activeSetVectorPointer,
                        activeSetSizeIPointer,
                        activeSetSizeJPointer,
                        MUtils.CreateUint32Pointer((uint)model.n_alpha),
                        MUtils.CreateUint32Pointer((uint)model.n_beta),
                        MUtils.CreateStringPointer(model.basis_function),
                        MUtils.CreateStringPointer(model.kernel_function),
                        MUtils.CreateUint32Pointer((uint)model.n_kernel_parameters),
                        MUtils.CreateUint32Pointer((uint)model.n_compounds),
                        MUtils.CreateGprCompoundVectorPointer(compounds),
                        MUtils.CreateGprPreprocessPointer(preprocess)
                        );
            }

            // Written after the loop, so every element already holds its pointers when the array
            // is marshalled.
            this.models = MUtils.CreateGprModelVectorPointer(models);

            // Each ConvertBasisValueToBasisName result is a pair; Item1 becomes the basis name and
            // Item2 the basis value.
            var proteinBasis = MeasurementCoordinator.ConvertBasisValueToBasisName(moistureBase.Protein);
            var moistureBasis = MeasurementCoordinator.ConvertBasisValueToBasisName(moistureBase.Moisture);
            var carbohydrateBasis = MeasurementCoordinator.ConvertBasisValueToBasisName(moistureBase.Carbohydrate);
            var oilBasis = MeasurementCoordinator.ConvertBasisValueToBasisName(moistureBase.Oil);
            // Set user input
            // The name is the compound name
            var userInput = new Gpr_user_input[4];
            // Four entries in a fixed order: protein, moisture, carbohydrate, oil. Slope and
            // offset come from the matching correction, except for carbohydrate.
            userInput[0] = new Gpr_user_input("protein", correctionsResult.protein_percentage.slope, correctionsResult.protein_percentage.offset, proteinBasis.Item1, proteinBasis.Item2);
            userInput[1] = new Gpr_user_input("moisture", correctionsResult.moisture_percentage.slope, correctionsResult.moisture_percentage.offset, moistureBasis.Item1, moistureBasis.Item2);
            // Carbohydrate has no correction input and always uses slope 1 and offset 0.
            userInput[2] = new Gpr_user_input("carbohydrate", 1, 0,  carbohydrateBasis.Item1, carbohydrateBasis.Item2);
            userInput[3] = new Gpr_user_input("oil", correctionsResult.oil_percentage.slope, correctionsResult.oil_percentage.offset, oilBasis.Item1, oilBasis.Item2);
            // The count is taken from the array itself, so it is 4.
            this.n_user_input = MUtils.CreateUint32Pointer((uint)userInput.Length);
            this.user_input = MUtils.CreateGprUserInputVectorPointer(userInput);
        }
    };

}
