/*
 * Groups numeric sensor status codes into named lists and decides whether a measurement should be
 * saved. Only SkipMeasurementSave reads one of these lists, checking each reported code against
 * SKIP_MEASUREMENT_ERRORS. A code can belong to several groups; for example, 40110 appears in both
 * the skip list and the too-low list.
 */
using System.Collections.Generic;
using System.Linq;

namespace torvebex.Sensor;

public class Constants
{
    /// <summary>
    /// SkipMeasurementSave skips the save only when every reported code is in this list. Because 0
    /// is in it, a reported 0 alongside these codes does not stop the skip.
    /// </summary>
    private static readonly List<uint> SKIP_MEASUREMENT_ERRORS = new()
    {
        40110,  //ID_SPECTROMETER_TOO_LITTLE_LIGHT
        60110,  //ID_LIGHT_SOURCE_TOO_LOW  
        70110,
        30300,  //ID_NO_SAMPLE_MEASURED
        30310,  //ID_INVALID_WITH_SAMPLE  
        0
    };
    private static readonly List<uint> SAMPLE_TOO_HIGH_ERRORS = new()
    {
        60120,  //ID_LIGHT_SOURCE_TOO_HIGH  
    };
    private static readonly List<uint> SAMPLE_TOO_LOW_ERRORS = new()
    {
        60110,  //ID_LIGHT_SOURCE_TOO_LOW  
        40110,  //ID_SPECTROMETER_TOO_LITTLE_LIGHT
    };
    private static readonly List<uint> COMPOUND_PERCENTAGE_HIGH = new()
    {
        70110
    };
    private static readonly List<uint> COMPOUND_PERCENTAGE_LOW = new()
    {
        70120
    };
    private static readonly List<uint> TEMPERATURE_ERRORS = new()
    {
        90001,  //ID_SPEC_TEMP_TOO_HIGH
        90002,  //ID_SPEC_TEMP_TOO_LOW
        90003,  //ID_KERNEL_TO_SPEC_DELTA_TEMP_TOO_HIGH
        90004,  //ID_KERNEL_TEMP_TOO_LOW
        10110,  //ID_SPECTROMETER_TEMP_LOW_LEVEL_WARNING  
        10120,  //ID_SPECTROMETER_TEMP_HIGH_LEVEL_WARNING  
        10210,  //ID_SPECTROMETER_TEMP_LOW_LEVEL_ERROR  
        10220,  //ID_SPECTROMETER_TEMP_HIGH_LEVEL_ERROR  
        10310,  //ID_CHASSIS_TEMP_LOW_LEVEL_WARNING  
        10320,  //ID_CHASSIS_TEMP_HIGH_LEVEL_WARNING  
        10510,  //ID_AMBIENT_TEMP_LOW_LEVEL_WARNING  
        10610,  //ID_AMBIENT_TEMP_HIGH_LEVEL_WARNING  
        10710,  //ID_LIGHTSRC_TEMP_HIGH_WARNING  
    };
    private static readonly List<uint> LAMP_VOLTAGE_ERRORS = new()
    {
        10410,  //ID_LIGHTSRC_EFFTIME_HIGH_WARNING  
        10420,  //ID_LIGHTSRC_EFFTIME_HIGH_ERROR  
        10810  //ID_LIGHTSRC_TEMP_HIGH_ERROR  
    };
    private static readonly List<uint> REFERENCE_ERRORS = new()
    {
        20110,  //ID_SPECTROMETER_TOO_MUCH_LIGHT  
        20120,
        20310,  //ID_SPECTROMETER_UNSTAB_AVERAGE  
        20320,  //ID_SPECTROMETER_REF_NOISE_HIGH  
        30100,  //ID_SAMPLE_LIGHT_TOO_HIGH  
        30110,  //ID_SPECTROMETER_UNSTABLE
    };
    private static readonly List<uint> SAMPLE_SPECTRUM_ERRORS = new()
    {
        30200, //ID_SAMPLE_SPEC_OVERBRIGHT  
        40120,  //ID_SPECTROMETER_TOO_MUCH_LIGHT  
        50100, //ID_PROTEIN_INVALID  
        30300 //ID_NO_SAMPLE_MEASURED  
    };
    private static readonly List<uint> KERNEL_TEMP_LOW_ERRORS = new()
    {
        10910, //ID_KERNEL_TEMPERATURE_LOW
    };
    private static readonly List<uint> KERNEL_TEMP_HIGH_ERRORS = new()
    {
        10920, //ID_KERNEL_TEMPERATURE_HIGH
    };
    private static readonly List<uint> KERNEL_TEMP_DELTA_HIGH_ERRORS = new()
    {
        10930, //ID_KERNEL_TEMPERATURE_DELTA_SPEC_HIGH
    };
    
    /// <summary>
    /// Public list holding the same codes as the three private kernel temperature lists, so any
    /// kernel temperature code can be matched with one lookup.
    /// </summary>
    public static readonly List<uint> KERNEL_TEMP_ERRORS = new()
    {
        10910, //ID_KERNEL_TEMPERATURE_LOW
        10920, //ID_KERNEL_TEMPERATURE_HIGH
        10930, //ID_KERNEL_TEMPERATURE_DELTA_SPEC_HIGH
    };

    /// <summary>
    /// Returns true only when diagnostics mode is off and every code in errors appears in
    /// SKIP_MEASUREMENT_ERRORS.
    /// </summary>
    public static bool SkipMeasurementSave(uint[] errors, bool diagnosticsMode)
    {
        // In diagnostics mode the measurement is always saved, whatever codes are reported.
        if (diagnosticsMode)
        {
            return false;
        }

        // All is true for an empty array, so no codes means the save is skipped. For example,
        // {40110, 30300} gives true, but {40110, 90001} gives false because 90001 is not a skip
        // code. A null array throws ArgumentNullException.
        return errors.All(SKIP_MEASUREMENT_ERRORS.Contains);
    }
}
