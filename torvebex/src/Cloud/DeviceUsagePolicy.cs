/*
 * Decides whether a cloud device may be synced: a null device is refused, and F-series models also
 * need AllowMultiUsage set to true.
 */
using torvebex.Cloud.CloudModels;
using System;

namespace torvebex.Cloud
{
    public static class DeviceUsagePolicy
    {
        public static bool IsDeviceAllowed(DeviceResponse device)
        {
            if (device == null)
            {
                return false;
            }

            // For example, model "f2" with AllowMultiUsage null is refused, because the prefix
            // check ignores case.
            return device.AllowMultiUsage == true || !IsFSeries(device.DeviceModel);
        }

        public static bool IsFSeries(string deviceModel)
        {
            return !string.IsNullOrWhiteSpace(deviceModel) &&
                   deviceModel.StartsWith("F", StringComparison.OrdinalIgnoreCase);
        }
    }
}
