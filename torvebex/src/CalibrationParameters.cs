/*
 * Holds calibration and user settings that are written to and read back from audit-log text. Each
 * class serializes itself with ToAuditLogRepresentation into key=value pairs, each ended by ';',
 * with all spaces removed. CreateFromSensorData parses that form back by position and returns null
 * after logging an error when input is too short or malformed. CalibrationParameters can also be
 * built from MeasurementSettings. AuditLogException carries only a message.
 */
using torvebex;
using torvebex.Models;
using System;
using System.Linq;

public class AuditLogException : Exception
{
    public AuditLogException(string message) : base(message)
    {
    }
}
/// <summary>
/// Holds a slope and offset pair for each of moisture, protein, carbohydrate and oil, plus a basis
/// string for each, written as wet, dry or fixed_ followed by a number.
/// </summary>
public class CalibrationParameters
{

    public string CalibrationVersion { get; set; }
    public double MoisturePercentageSlope { get; set; }
    public double MoisturePercentageOffset { get; set; }
    public double ProteinPercentageSlope { get; set; }
    public double ProteinPercentageOffset { get; set; }
    public double CarbohydratePercentageSlope { get; set; }
    public double CarbohydratePercentageOffset { get; set; }
    public double OilPercentageSlope { get; set; }
    public double OilPercentageOffset { get; set; }
    public string ProteinBasis { get; set; }
    public string MoistureBasis { get; set; }
    public string CarbohydrateBasis { get; set; }
    public string OilBasis { get; set; }

    public CalibrationParameters()
    {

    }

    /// <summary>
    /// Copies the correction and moisture-basis values from MeasurementSettings; the carbohydrate
    /// slope and offset come from the carbohydrate_milligram correction.
    /// </summary>
    public CalibrationParameters(MeasurementSettings settings)
    {
        CalibrationVersion = settings.calibrationVectors.version;
        MoisturePercentageSlope = settings.corrections.moisture_percentage.slope;
        MoisturePercentageOffset = settings.corrections.moisture_percentage.offset;
        ProteinPercentageSlope = settings.corrections.protein_percentage.slope;
        ProteinPercentageOffset = settings.corrections.protein_percentage.offset;
        CarbohydratePercentageSlope = settings.corrections.carbohydrate_milligram.slope;
        CarbohydratePercentageOffset = settings.corrections.carbohydrate_milligram.offset;
        OilPercentageSlope = settings.corrections.oil_percentage.slope;
        OilPercentageOffset = settings.corrections.oil_percentage.offset;
        ProteinBasis = ConvertBasisToString(settings.moistureBase.Protein);
        MoistureBasis = ConvertBasisToString(settings.moistureBase.Moisture);
        CarbohydrateBasis = ConvertBasisToString(settings.moistureBase.Carbohydrate);
        OilBasis = ConvertBasisToString(settings.moistureBase.Oil);
    }

    public static CalibrationParameters CreateFromSensorData(string data, ILoggerService logger)
    {
        // Fields are ';'-separated "key=value" pairs read by position, so a key's name is never
        // checked, only its index. Keys must come in the order ToAuditLogRepresentation writes
        // them.
        var parts = data.Split(';');
        // ToAuditLogRepresentation ends every pair with ';', so its 13 pairs split into 14 pieces,
        // the last one empty. Input with fewer than 14 pieces is rejected, and Take drops anything
        // past the 13th.
        if (parts.Length <= 13)
        {
            logger.LogError("Invalid calibration parameters from sensor data: " + data);
            return null;
        }
        parts = parts.Take(13).ToArray();
        // A piece without '=' throws IndexOutOfRangeException and a non-numeric value throws
        // FormatException; both are caught below and yield null. double.Parse reads with the
        // current culture, the same culture the interpolation in ToAuditLogRepresentation writes
        // with.
        try
        {
            return new CalibrationParameters
            {
                CalibrationVersion = parts[0].Split('=')[1],
                MoisturePercentageSlope = double.Parse(parts[1].Split('=')[1]),
                MoisturePercentageOffset = double.Parse(parts[2].Split('=')[1]),
                ProteinPercentageSlope = double.Parse(parts[3].Split('=')[1]),
                ProteinPercentageOffset = double.Parse(parts[4].Split('=')[1]),
                CarbohydratePercentageSlope = double.Parse(parts[5].Split('=')[1]),
                CarbohydratePercentageOffset = double.Parse(parts[6].Split('=')[1]),
                OilPercentageSlope = double.Parse(parts[7].Split('=')[1]),
                OilPercentageOffset = double.Parse(parts[8].Split('=')[1]),
                ProteinBasis = parts[9].Split('=')[1],
                MoistureBasis = parts[10].Split('=')[1],
                CarbohydrateBasis = parts[11].Split('=')[1],
                OilBasis = parts[12].Split('=')[1]
            };
        }
        catch (Exception e)
        {
            logger.LogError("Error parsing calibration parameters from sensor data " + data + ": " + e.Message);
            return null;
        }
    }


    public string ToAuditLogRepresentation()
    {
        // Spaces are removed from the whole string, values included, so a version such as "v 2" is
        // written, and later read back, as "v2".
        return ($"CalibrationVersion={CalibrationVersion};" +
            $"MoisturePercentageSlope={MoisturePercentageSlope};" +
            $"MoisturePercentageOffset={MoisturePercentageOffset};" +
            $"ProteinPercentageSlope={ProteinPercentageSlope};" +
            $"ProteinPercentageOffset={ProteinPercentageOffset};" +
            $"CarbohydratePercentageSlope={CarbohydratePercentageSlope};" +
            $"CarbohydratePercentageOffset={CarbohydratePercentageOffset};" +
            $"OilPercentageSlope={OilPercentageSlope};" +
            $"OilPercentageOffset={OilPercentageOffset};" +
            $"ProteinBasis={ProteinBasis};" +
            $"MoistureBasis={MoistureBasis};" +
            $"CarbohydrateBasis={CarbohydrateBasis};" +
            $"OilBasis={OilBasis};")
            .Replace(" ", "");
    }

    /// <summary>
    /// null gives "wet", 0 gives "dry", and any other value gives "fixed_" plus its text; for
    /// example, 12.5 becomes "fixed_12.5".
    /// </summary>
    private string ConvertBasisToString(double? basis)
    {
        if (basis == null)
        {
            return "wet";
        }
        else if (basis == 0)
        {
            return "dry";
        }
        else
        {
            return $"fixed_{basis}";
        }
    }
}
/// <summary>
/// Holds version, temperature-unit and user fields, parsed from and written to the same ';'-ended
/// key=value form as CalibrationParameters.
/// </summary>
public class UserParameters
{
    public UserParameters(string sensorControllerSwVersion, string mathVersion, string labAppVersion, string temperatureUnitChange, int user, DateTime? userPasswordChanged)
    {
        SensorApiVersion = sensorControllerSwVersion;
        MathVersion = mathVersion;
        LabAppVersion = labAppVersion;
        TemperatureUnitChange = temperatureUnitChange;
        User = user;
        UserPasswordChanged = userPasswordChanged;
    }

    public string SensorApiVersion { get; set; }
    public string MathVersion { get; set; }
    public string LabAppVersion { get; set; }
    public string TemperatureUnitChange { get; set; }
    public int User { get; set; }
    public DateTime? UserPasswordChanged { get; set; }

    public static UserParameters CreateFromSensorData(string data, ILoggerService logger)
    {
        var parts = data.Split(';');
        // Six pairs, each ended by ';', split into seven pieces, so at least seven are required;
        // only the first six are read, by position.
        if (parts.Length <= 6)
        {
            logger.LogError($"Invalid user parameters from sensor data {data} ");
            return null;
        }
        parts = parts.Take(6).ToArray();
        try
        {
            // The password-changed field holds Unix seconds and is read as a UTC DateTime; an
            // empty value gives null. A value that is not a whole number throws and falls to the
            // catch.
            var userPasswordChanged = parts[5].Split('=')[1];
            DateTime? passwordChanged = !string.IsNullOrEmpty(userPasswordChanged)
                ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(userPasswordChanged)).UtcDateTime
                : null;

            return new UserParameters(
                sensorControllerSwVersion: parts[0].Split('=')[1],
                mathVersion: parts[1].Split('=')[1],
                labAppVersion: parts[2].Split('=')[1],
                temperatureUnitChange: parts[3].Split('=')[1],
                user: int.Parse(parts[4].Split('=')[1]),
                userPasswordChanged: passwordChanged
            );
        }
        catch (Exception e)
        {
            logger.LogError("Invalid user parameters from sensor data: " + data + " " + e.Message);
            return null;
        }
    }

    public string ToAuditLogRepresentation()
    {
        // Casting to DateTimeOffset follows the DateTime's Kind. A UTC value from
        // CreateFromSensorData gives back the same seconds (1700000000 in, 1700000000 out), while
        // a Local or Unspecified value is treated as local time and converted to UTC seconds. A
        // missing value writes an empty field, which parsing turns back into null.
        string serializedDateTime = UserPasswordChanged.HasValue
            ? ((DateTimeOffset)UserPasswordChanged).ToUnixTimeSeconds().ToString()
            : "";
        return ($"SensorApiVersion={SensorApiVersion};" +
            $"MathVersion={MathVersion};" +
            $"LabAppVersion={LabAppVersion};" +
            $"TemperatureUnitChange={TemperatureUnitChange};" +
            $"User={User};" +
            $"UserPasswordChanged={serializedDateTime};")
        .Replace(" ", "");
    }

}
