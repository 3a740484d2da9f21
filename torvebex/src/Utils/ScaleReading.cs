using System;

namespace torvebex.Utils
{
    /// <summary>
    /// Snapshot of one mass reading.
    /// </summary>
    public sealed record ScaleReading(
        bool IsConnected,
        string PortName,
        double? MassGrams,
        DateTime TimestampUtc);
}
