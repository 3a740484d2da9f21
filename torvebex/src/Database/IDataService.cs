/*
 * Declares the local store for cloud results: devices, calibrations, settings strings, corrections
 * and configuration, saved by calibration UUID or serial number. It also reads back the stored
 * calibrations and devices, and can clear the device list.
 */
using Dapper;
using torvebex.Cloud.CloudModels;
using torvebex.Models;
using torvebex.Utils;
using Calibration = torvebex.Models.Calibration;
using Microsoft.Data.Sqlite;

namespace torvebex.Database
{
    public interface IDataService
    {
        void ClearDevices();
        int InsertDeviceIfNotExists(DeviceResponse device);
        int SyncCalibration(CloudCalibration calibration);
        List<Calibration> GetAllCalibrations();
        List<Device> GetDevices();
        void UpdateDeviceCollectScans(int serialNumber, bool? collectScans);
        void SaveCalibrationSettings(string calibrationUuid, string restResponse);
        void SaveDeviceSettings(int serialNumber, string restResponse);
        /// <summary>
        /// Accepts a null list, unlike SaveDeviceCorrections, which requires one.
        /// </summary>
        void SaveCombinedDeviceCorrections(int serialNumber, List<CombinedCorrectionsResult>? restResponse);
        void SaveDeviceCorrections(int serialNumber, List<CombinedCorrectionsResult> corrections);
        void SaveDeviceConfiguration(DeviceConfiguration? cloudDeviceConfiguration, int serialNumber);
    }
}
