/*
 * Small message objects that carry values between parts of the program. Each one stores only what
 * its constructor receives, and those with no fields signal an event through their type alone.
 */
using Caliburn.Micro;

namespace torvebex.ViewModels
{
    public class NavigateToMeasureViewMessage
    {
        /// <summary>
        /// Nullable, so a message can ask for the measure view without naming a session.
        /// </summary>
        public int? SessionId { get; set; }
        public NavigateToMeasureViewMessage(int? sessionId)
        {
            this.SessionId = sessionId;
        }
    }

    public class SettingsSyncCompletedMessage
    {
        public SettingsSyncCompletedMessage()
        {
        }
    }
    public class SensorStatusChangeReport
    {
        public SensorStatus StatusChange { get; set; }

        /// <summary>
        /// May be null, since the constructor stores whatever value it is given.
        /// </summary>
        public int? SerialNumber { get; set; }

        public SensorStatusChangeReport(SensorStatus statusChange, int? serialNumber)
        {
            this.StatusChange = statusChange;
            this.SerialNumber = serialNumber;
        }
    }
    public class SensorInitCompleteMessage
    {
        public SensorInitCompleteMessage()
        {
        }
    }
    public class SensorUpdateStatusMessage
    {
        public UpdateStatus Status { get; set; }
        public SensorUpdateStatusMessage(UpdateStatus status)
        {
            this.Status = status;
        }
    }
    public class DownloadProgressReport
    {
        /// <summary>
        /// Nullable, so a report can carry no progress value, and the value is stored exactly as
        /// given.
        /// </summary>
        public double? progress { get; set; }

        public DownloadProgressReport(double? progress)
        {
            this.progress = progress;
        }
    }

    public class DataSyncRequestedMessage
    {
        public DataSyncRequestedMessage() { }
    }
}
