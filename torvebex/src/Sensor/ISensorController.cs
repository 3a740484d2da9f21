/*
 * Declares the operations for driving a sensor: connecting and closing, updating with progress
 * reports, writing settings, reading the serial number and version, lamp control, measurements and
 * temperatures, an audit log, and parameters for each area.
 */
using System.Collections.Generic;
using torvebex.Models;
using torvebex.Utils;

namespace torvebex.Sensor
{
    public interface ISensorController
    {
        SensorType SensorType { get; set; }
        string SWVersion { get; set; }

        void Connect();
        /// <summary>
        /// Progress is reported through the callback as a float.
        /// </summary>
        void UpdateSensor(UpdateProgressCallback progressCallback);
        void WriteSensorSettings(uint integration_time, uint heater_target_temp, uint ddc_range);
        int ReadSerialNumber(bool showSensorException);
        string ReadSWVersion();
        void Close();

        void SetLamp(bool isLampOn, int wait_time);
        SensorMeasurement TakeMeasurement(int n_scans, int pixel_dimension);
        double[] TakeTemperature();
        bool HasAuditLog();
        List<string> ReadAuditLog();
        void AppendAuditLog(string audit_log);
        string GetPreviousParameters(int area_index);
        void WriteNewParameters(int area_index, string parameters);
    }
}
