using System.Collections.Generic;
using System.Linq;
using torvebex.Models;

namespace torvebex.Sensor
{
    /// <summary>
    /// Keeps the calibration and user parameters in the analyser's parameter areas and records every
    /// changed value in its audit log. The parameters are stored in the form of
    /// CalibrationParameters.ToAuditLogRepresentation and UserParameters.ToAuditLogRepresentation;
    /// an audit entry is written as "category;name;old;new;", and the analyser puts its id and time
    /// in front of it.
    /// </summary>
    public class AuditLogService
    {
        /// <summary>
        /// The user parameters' area. Each calibration names its own area (auditlog_area_index).
        /// </summary>
        public const int UserParametersArea = 0;

        private readonly ISensorController _sensorController;
        private readonly ILoggerService _logger;

        public AuditLogService(ISensorController sensorController, ILoggerService logger)
        {
            _sensorController = sensorController;
            _logger = logger;
        }

        public void WriteCalibrationParameters(MeasurementSettings settings)
        {
            int? area = settings.calibrationSettings.calibration.auditlog_area_index;
            if (area == null || !_sensorController.HasAuditLog())
            {
                _logger.LogInfo("No audit log for calibration " + settings.calibrationVectors.calibration);
                return;
            }

            var previous = ReadCalibrationParameters(area.Value);
            Write(area.Value, "Calibration", previous?.ToAuditLogRepresentation(), new CalibrationParameters(settings).ToAuditLogRepresentation());
        }

        public void WriteUserParameters(UserParameters parameters)
        {
            if (!_sensorController.HasAuditLog())
            {
                return;
            }

            Write(UserParametersArea, "User", ReadUserParameters()?.ToAuditLogRepresentation(), parameters.ToAuditLogRepresentation());
        }

        public CalibrationParameters? ReadCalibrationParameters(int area)
        {
            return CalibrationParameters.CreateFromSensorData(_sensorController.GetPreviousParameters(area), _logger);
        }

        public UserParameters? ReadUserParameters()
        {
            return UserParameters.CreateFromSensorData(_sensorController.GetPreviousParameters(UserParametersArea), _logger);
        }

        private void Write(int area, string category, string? previous, string current)
        {
            if (previous == current)
            {
                return;
            }

            var oldValues = Fields(previous).ToDictionary(field => field.Key, field => field.Value);
            foreach (var (name, value) in Fields(current))
            {
                var oldValue = oldValues.GetValueOrDefault(name, "");
                if (oldValue != value)
                {
                    _sensorController.AppendAuditLog($"{category};{name};{oldValue};{value};");
                }
            }

            _sensorController.WriteNewParameters(area, current);
        }

        private static IEnumerable<KeyValuePair<string, string>> Fields(string? representation)
        {
            return (representation ?? "")
                .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(field => field.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .Select(pair => new KeyValuePair<string, string>(pair[0], pair[1]));
        }
    }
}
