/*
 * Data classes shaped like the JSON exchanged with the cloud service, filled by Newtonsoft.Json.
 * Members with snake_case names bind to JSON keys of the same name, and members marked with
 * JsonProperty map a snake_case key onto a PascalCase name. Device settings nest from
 * DeviceSettings through Calibration_Vectors to Model, Compound and PreprocessOptions, with an
 * optional Sbc_Calibration branch holding four per-compound blocks. Nullable members stay null
 * when a key is missing or null. Plain numeric and bool members fall back to their zero default,
 * so there a missing value and a real zero look the same.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace torvebex.Cloud.CloudModels;

#region Calibration_Vectors
/// <summary>
/// The vector set for one calibration inside DeviceSettings.calibration_vectors. It carries flat
/// slope and offset pairs and regression vectors for protein, moisture, carbohydrate and oil,
/// kernel models in models and models_total, active-set data and an optional sbc_calibration block.
/// Carbohydrate has only a milligram slope and offset, with no percentage pair, unlike the other
/// three.
/// </summary>
public class Calibration_Vectors
{
    #region Public Properties
    public string uuid { get; set; }
    public string calibration { get; set; }
    /// <summary>
    /// This has its own uuid and values, and its type is separate from Wavelength_Axis_Vector even
    /// though the two have the same shape.
    /// </summary>
    public Calibration_Wavelength_Axis_Vector calibration_wavelength_axis_vector { get; set; }
    public double protein_mg_offset { get; set; }
    public double protein_mg_slope { get; set; }
    public double protein_percentage_offset { get; set; }
    public double protein_percentage_slope { get; set; }
    public double moisture_mg_offset { get; set; }
    public double moisture_mg_slope { get; set; }
    public double moisture_percentage_offset { get; set; }
    public double moisture_percentage_slope { get; set; }
    public double carbohydrate_mg_offset { get; set; }
    public double carbohydrate_mg_slope { get; set; }
    public double oil_mg_offset { get; set; }
    public double oil_mg_slope { get; set; }
    public double oil_percentage_offset { get; set; }
    public double oil_percentage_slope { get; set; }
    public string version { get; set; }
    public double[] protein_regression_vector { get; set; }
    public double[] moisture_regression_vector { get; set; }
    public double[] carbohydrate_regression_vector { get; set; }
    public double[] oil_regression_vector { get; set; }
    public Model[] models { get; set; }
    /// <summary>
    /// n_models is a plain int and reads 0 when absent, while n_models_total is int? and stays
    /// null, so code that reads the counts has to tell these two cases apart.
    /// </summary>
    public int n_models { get; set; }
    public Model[] models_total { get; set; }
    public string species_name { get; set; }
    public int n_calibrations { get; set; }
    public int? n_models_total { get; set; }
    /// <summary>
    /// These arrays are jagged, so each inner array takes its length from the JSON. Nothing here
    /// ties those lengths to n_models or to active_set_size_max.
    /// </summary>
    public uint[][] active_set_size { get; set; }
    public string calibration_type { get; set; }
    /// <summary>
    /// There are three levels of jagged arrays, and the JSON sizes each level independently.
    /// </summary>
    public double[][][] active_set_vectors { get; set; }
    public string calibration_domain { get; set; }
    public int[] active_set_size_max { get; set; }
    /// <summary>
    /// This is non-nullable, so an absent fixed_oil_percentage reads as 0.0 and cannot be told
    /// apart from an explicit zero.
    /// </summary>
    public double fixed_oil_percentage { get; set; }
    public int n_active_set_vectors { get; set; }
    public Sbc_Calibration sbc_calibration { get; set; }
    #endregion

    #region Methods
    /// <summary>
    /// Reports SBC presence as an int: 1 when the payload carried a non-null sbc_calibration
    /// object, 0 otherwise. For example, JSON without the key, or with "sbc_calibration": null,
    /// gives 0. The contents are not checked, so an empty object {} still yields 1.
    /// </summary>
    public int is_sbc()
    {
        return sbc_calibration != null ? 1 : 0;
    }
    #endregion
}
#endregion

#region Sbc_Calibration
/// <summary>
/// Holds four compound blocks addressed by position in the JSON (compound1 to compound4) and
/// exposed under nutrient names through the read-only getters below.
/// </summary>
public class Sbc_Calibration
{
    #region Public Properties
    public Sbc_Calibration_Compound compound1 { get; set; }
    public Sbc_Calibration_Compound compound2 { get; set; }
    public Sbc_Calibration_Compound compound3 { get; set; }
    public Sbc_Calibration_Compound compound4 { get; set; }
    #endregion

    #region Getters
    /// <summary>
    /// The mapping is fixed: compound1 is Protein, compound2 Moisture, compound3 Carbohydrate and
    /// compound4 Oil. compound_name is not consulted, so swapping the JSON slots changes which
    /// nutrient each getter returns. Each getter returns the same instance as its numbered
    /// property.
    /// </summary>
    public Sbc_Calibration_Compound Protein => compound1;
    public Sbc_Calibration_Compound Moisture => compound2;
    public Sbc_Calibration_Compound Carbohydrate => compound3;
    public Sbc_Calibration_Compound Oil => compound4;
    #endregion
}
#endregion

#region Sbc_Calibration_Compound
/// <summary>
/// Calibration for one compound: milligram and percentage slope and offset pairs, a regression
/// vector, error limits, and a moisture basis given as both a name and a numeric value.
/// </summary>
public class Sbc_Calibration_Compound
{
    #region Public Properties
    public double mg_slope { get; set; }
    public double mg_offset { get; set; }
    public Sbc_Calibration_Error_Limits error_limits { get; set; }
    public string compound_name { get; set; }
    public double percentage_slope { get; set; }
    public double percentage_offset { get; set; }
    public double[] regression_vector { get; set; }
    public string moisture_basis_name { get; set; }
    public double moisture_basis_value { get; set; }
    #endregion
}
#endregion

#region Sbc_Calibration_Error_Limits
public class Sbc_Calibration_Error_Limits
{
    #region Public Properties
    /// <summary>
    /// The array length comes from the JSON, and no fixed size is enforced here.
    /// </summary>
    public double[] percentage_range { get; set; }
    #endregion
}
#endregion

#region Calibration_Wavelength_Axis_Vector
public class Calibration_Wavelength_Axis_Vector
{
    #region Public Properties
    public string uuid { get; set; }
    public double[] values { get; set; }
    #endregion
}
#endregion

#region Model
/// <summary>
/// One kernel model. It holds its dimensions and counts, compounds with their own alpha and beta
/// arrays and kernel parameters, the preprocessing options, and an active_set_vectors_index.
/// n_alpha, n_beta and n_compounds are separate ints from the JSON and are not checked against the
/// array lengths.
/// </summary>
public class Model
{
    #region Public Properties
    public int dim { get; set; }
    public int n_beta { get; set; }
    public int n_alpha { get; set; }
    public Compound[] compounds { get; set; }
    public int n_compounds { get; set; }
    public string basis_function { get; set; }
    public string kernel_function { get; set; }
    public PreprocessOptions preprocess_options { get; set; }
    public int n_kernel_parameters { get; set; }
    public int active_set_vectors_index { get; set; }
    #endregion
}
#endregion

#region Compound
/// <summary>
/// Model coefficients for one compound, plus milligram and percentage slope and offset pairs. The
/// compound is identified only by the text in name.
/// </summary>
public class Compound
{
    #region Public Properties
    public double[] beta { get; set; }
    public string name { get; set; }
    public double[] alpha { get; set; }
    public double sigma { get; set; }
    public double mg_slope { get; set; }
    public double mg_offset { get; set; }
    public double percentage_slope { get; set; }
    public double[] kernel_parameters { get; set; }
    public double percentage_offset { get; set; }
    #endregion
}
#endregion

#region PreprocessOptions
/// <summary>
/// Boolean flags name the preprocessing steps, and the arrays carry the data some steps use
/// (pca_mu, pca_coeff, msc_x_ref, pixel_range). An absent flag reads false. pca_index is nullable,
/// so "no index" stays distinct from index 0.
/// </summary>
public class PreprocessOptions
{
    #region Public Properties
    public bool is_msc { get; set; }
    public bool is_pca { get; set; }
    public bool is_snv { get; set; }
    public bool is_svd { get; set; }
    public double[] pca_mu { get; set; }
    public double[][] pca_coeff { get; set; }
    public double[] msc_x_ref { get; set; }
    public int? pca_index { get; set; }
    public bool is_minmax { get; set; }
    public int[] pixel_range { get; set; }
    public bool is_derivative { get; set; }
    public bool is_subtract_offset { get; set; }
    public bool is_vector_normalize { get; set; }
    public int derivative_order { get; set; }
    #endregion
}
#endregion

#region CloudCalibration
/// <summary>
/// A summary row from the cloud calibration list, which DataSync.SyncCalibrations hands to the data
/// service one by one. hide_oil_results is typed as a string, not a bool.
/// </summary>
public class CloudCalibration
{
    #region Public Properties
    public string uuid { get; set; }
    public string name_tr { get; set; }
    public string calibration_type { get; set; }
    public string hide_oil_results { get; set; }
    public string species { get; set; }

    #endregion
}
#endregion

#region BenchtopUpdateResponse
/// <summary>
/// Update check payload. DataSync passes version to ApplicationConstants.UpdateAvailable, then
/// takes dj_installer_url when the DJ theme flag is set and installer_url otherwise.
/// </summary>
public class BenchtopUpdateResponse
{
    #region Public Properties
    public string version { get; set; }
    public string installer_url { get; set; }
    public string dj_installer_url { get; set; }
    public string china_installer_url { get; set; }
    #endregion
}
#endregion

#region ErrorResponse
/// <summary>
/// Error body holding a list of messages that are not tied to any single field.
/// </summary>
public class ErrorResponse
{
    #region Public Properties
    public List<string> non_field_errors { get; set; }
    #endregion
}
#endregion

#region CloudSettingsUpdateResponse
/// <summary>
/// Both timestamps are kept as raw strings and are not parsed into dates.
/// </summary>
public class CloudSettingsUpdateResponse
{
    #region Public Properties
    [JsonProperty("date")]
    public string Date { get; set; }
    [JsonProperty("latest_edit")]
    public string LatestEdit { get; set; }
    #endregion
}
#endregion

#region DeviceResponse
/// <summary>
/// One device on the account. DataSync keeps only entries whose DeviceModel is supported and that
/// DeviceUsagePolicy allows, then inserts them locally.
/// </summary>
public class DeviceResponse
{
    #region Public Properties
    [JsonProperty("serial_number")]
    public long SerialNumber { get; set; }
    [JsonProperty("device_model")]
    public string DeviceModel { get; set; }
    [JsonProperty("calibrations")]
    public string[] Calibrations { get; set; }
    /// <summary>
    /// Nullable. A missing or null value counts as not allowed for F-series models, because the
    /// policy tests for == true.
    /// </summary>
    [JsonProperty("allow_multi_usage")]
    public bool? AllowMultiUsage { get; set; }
    #endregion
}
#endregion

#region AuthResponse
/// <summary>
/// Login result. id reads 0 if absent, and password_changed_at stays null when the server omits it.
/// </summary>
public class AuthResponse
{
    #region Public Properties
    public string token { get; set; }
    public int id { get; set; }
    public DateTime? password_changed_at { get; set; }
    #endregion
}
#endregion

#region Wavelength_Axis_Vector
public class Wavelength_Axis_Vector
{
    #region Public Properties
    public string uuid { get; set; }
    public double[] values { get; set; }
    #endregion
}
#endregion

#region Calibration
/// <summary>
/// Limits for one calibration: kernel temperature limits, a total milligram range, percentage
/// ranges per nutrient, and a Mahalanobis matrix, mean and test limit. DataSync writes the local
/// model as Models.Calibration because this class has the same name.
/// </summary>
public class Calibration
{
    #region Public Properties
    public string uuid { get; set; }
    /// <summary>
    /// The kernel_temp limits and species are public fields, not properties. Newtonsoft.Json binds
    /// public fields by default, so they fill from JSON just like the properties.
    /// </summary>
    public double? kernel_temp_low_limit;
    public double? kernel_temp_high_limit;
    public double? kernel_temp_delta_limit;
    public int total_mg_min { get; set; }
    public int total_mg_max { get; set; }
    public int? auditlog_area_index { get; set; }
    public string species;
    public double protein_percentage_min { get; set; }
    public double protein_percentage_max { get; set; }
    public double moisture_percentage_min { get; set; }
    public double moisture_percentage_max { get; set; }
    public double carbohydrate_percentage_min { get; set; }
    public double carbohydrate_percentage_max { get; set; }
    public double oil_percentage_min { get; set; }
    public double oil_percentage_max { get; set; }
    public double[][] mahalanobis_matrix { get; set; }
    public double[] mahalanobis_mean { get; set; }
    public double mahalanobis_test_limit { get; set; }
    #endregion
}
#endregion

#region DeviceSettings
/// <summary>
/// Top-level device settings. DataSync stores the raw JSON string unchanged and deserializes it
/// into this type only to read collect_scans.
/// </summary>
public class DeviceSettings
{
    #region Public Properties
    public int serial_number { get; set; }
    public string device_model { get; set; }
    public Wavelength_Axis_Vector wavelength_axis_vector { get; set; }
    public Calibration_Vectors[] calibration_vectors { get; set; }
    /// <summary>
    /// Nullable, so when the key is absent, null is passed on to UpdateDeviceCollectScans.
    /// </summary>
    public bool? collect_scans { get; set; }
    #endregion
}
#endregion

#region CalibrationSettings
/// <summary>
/// Wrapper for a JSON object whose single key is calibration.
/// </summary>
public class CalibrationSettings
{
    #region Public Properties
    public Calibration calibration { get; set; }
    #endregion
}
#endregion

#region LabSessonUploadResponse
/// <summary>
/// Upload result: the session uuid, one dark and one reference measurement uuid, and a list of
/// sample measurement uuids.
/// </summary>
public class LabSessionUploadResponse
{
    #region Public Properties
    [JsonProperty("measurement_session_uuid")]
    public string MeasurementSessionUuid { get; set; }

    [JsonProperty("dark_measurement_uuid")]
    public string DarkMeasurementUuid { get; set; }

    [JsonProperty("reference_measurement_uuid")]
    public string ReferenceMeasurementUuid { get; set; }

    [JsonProperty("sample_measurement_uuids")]
    public List<string> SampleMeasurementUuids { get; set; }
    #endregion
}
#endregion

#region CombinedCorrectionsResult
/// <summary>
/// A slope and offset pair kept as public fields, which Newtonsoft.Json binds just like properties.
/// </summary>
public class Correction
{
    #region Public Properties
    public double slope;
    public double offset;
    #endregion
}

/// <summary>
/// Combined corrections for one calibration on one device. The source corrections are stored as
/// strings, except grain_network_correction_id, and each Correction member is null when its key is
/// missing. The user_* slopes and offsets are nullable, so "not set" stays distinct from 0. The
/// gluten offsets are not nullable and read 0 when absent. DataSync passes a list of these to both
/// SaveCombinedDeviceCorrections and SaveDeviceCorrections.
/// </summary>
public class CombinedCorrectionsResult
{
    #region Public Properties
    public string calibration { get; set; }
    public int device { get; set; }
    public string factory_correction { get; set; }
    public string area_correction { get; set; }
    public int? grain_network_correction_id { get; set; }
    public string device_correction { get; set; }
    public string grain_network_device_correction { get; set; }
    public Correction protein_percentage { get; set; }
    public Correction protein_milligram { get; set; }
    public Correction moisture_percentage { get; set; }
    public Correction moisture_milligram { get; set; }
    public Correction carbohydrate_milligram { get; set; }
    public Correction oil_percentage { get; set; }
    public Correction oil_milligram { get; set; }
    public double gluten_iso_offset { get; set; }
    public double gluten_gost_offset { get; set; }
    public double? user_protein_percentage_offset { get; set; }
    public double? user_moisture_percentage_offset { get; set; }
    public double? user_oil_percentage_offset { get; set; }
    public double? user_protein_percentage_slope { get; set; }
    public double? user_moisture_percentage_slope { get; set; }
    public double? user_oil_percentage_slope { get; set; }
    #endregion
}

#endregion

#region DeviceCorrectionResult
/// <summary>
/// Correction values for one device. The offsets and slopes are non-nullable and read 0 when
/// missing, while created_at stays null when absent.
/// </summary>
public class DeviceCorrectionResult
{
    #region Public Properties
    public double protein_percentage_offset { get; set; }
    public double protein_percentage_slope { get; set; }
    public double moisture_percentage_offset { get; set; }
    public double moisture_percentage_slope { get; set; }
    public double oil_percentage_offset { get; set; }
    public double oil_percentage_slope { get; set; }
    public double gluten_iso_offset { get; set; }
    public double gluten_gost_offset { get; set; }
    public string grain_network_name { get; set; }
    public DateTime? created_at { get; set; }
    #endregion
}
#endregion

#region DeviceCorrectionsResponse
/// <summary>
/// Wraps a single DeviceCorrectionResult under the device_correction key.
/// </summary>
public class DeviceCorrectionResponse
{
    #region Public Properties
    public DeviceCorrectionResult device_correction { get; set; }
    #endregion
}
#endregion

#region DeviceConfiguration
/// <summary>
/// Measurement and limit settings for one device, saved per serial number by
/// DataSync.SyncDeviceConfiguration. Every member except the last three is non-nullable and reads 0
/// when missing. autostop_diff, autostop_no_sample_max and reference_spectrum_std_max stay null
/// instead.
/// </summary>
public class DeviceConfiguration
{
    #region Public Properties
    public string uuid { get; set; }
    public int n_compounds { get; set; }
    public int benchtop_math_module_input_size { get; set; }
    public int math_module_outlier_method { get; set; }
    public int auto_stop_n_test_points { get; set; }
    public int lamp_status_wait_time_ms { get; set; }
    public int lamp_status_wait_time_dark_ms { get; set; }
    public int benchtop_output_window_size { get; set; }
    public int number_of_scans_reference { get; set; }
    public int number_of_scans_sample { get; set; }
    public int integration_time { get; set; }
    public int heater_target_temp { get; set; }
    public int ddc_range { get; set; }
    public int timeout_ms { get; set; }
    public int pixel_dimension { get; set; }
    public int pixel_min { get; set; }
    public int pixel_max { get; set; }
    public int percentages_average { get; set; }
    public double smoothing_parameter { get; set; }
    public int mg_to_flow_rate { get; set; }
    public int dark_min { get; set; }
    public int dark_max { get; set; }
    public int light_min { get; set; }
    public int light_max { get; set; }
    public double pixel_outlier_min { get; set; }
    public double pixel_outlier_max { get; set; }
    public double elterman_min { get; set; }
    public double elterman_max { get; set; }
    public double elterman_outlier_max { get; set; }
    public double z_score_max { get; set; }
    public double total_mg_blockage { get; set; }
    public int mb_temp_min { get; set; }
    public int mb_temp_max { get; set; }
    public double mb_temp_diff { get; set; }
    public int mcu_temp_min { get; set; }
    public int mcu_temp_max { get; set; }
    public double mcu_temp_diff { get; set; }
    public int ntc_temp_min { get; set; }
    public int ntc_temp_max { get; set; }
    public double ntc_temp_diff { get; set; }
    public double lamp_voltage_min { get; set; }
    public double lamp_voltage_max { get; set; }
    public double lamp_voltage_diff { get; set; }
    public double lamp_current_min { get; set; }
    public double lamp_current_max { get; set; }
    public double diff_to_ref_max { get; set; }
    public double diff_to_mean_max { get; set; }
    public double cos_to_ref_max { get; set; }
    public double cos_to_mean_max { get; set; }
    public double reliability_min { get; set; }
    /// <summary>
    /// Typed as int rather than bool, so any nonzero value is carried through as it arrives.
    /// </summary>
    public int test_mahalanobis { get; set; }
    public double? autostop_diff { get; set; }
    public double? autostop_no_sample_max { get; set; }
    public double? reference_spectrum_std_max { get; set; }
    #endregion
}
#endregion
