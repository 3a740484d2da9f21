/*
 * Declares the asynchronous cloud queries the app needs: calibrations, account devices, settings,
 * combined corrections, device configuration and the latest benchtop version. Each call yields a
 * nullable result.
 */
using torvebex.Cloud.CloudModels;
using torvebex.Database;

namespace torvebex.Cloud
{
    public interface ICloudService
    {
        Task<List<CloudCalibration>?> GetCalibrations();
        Task<List<DeviceResponse>?> GetAccountDevices();
        Task<string?> GetSettingsForCalibration(string calibrationUuid);
        Task<string?> GetSettingsForDevice(long serialNumber);
        Task<List<CombinedCorrectionsResult>?> GetCombinedDeviceCorrectionsForDevice(long serialNumber);
        Task<DeviceConfiguration?> GetDeviceConfiguration(int serialNumber);
        Task<BenchtopUpdateResponse?> GetLatestBenchTopVersion();
    }
}
