/*
 * Declares a disposable scale reader that can be started and stopped, exposing its port,
 * connection state, latest reading and an Updated event.
 */
using System;

namespace torvebex.Utils
{
    public interface IScaleReader : IDisposable
    {
        bool IsRunning { get; }
        bool IsConnected { get; }
        string PortName { get; }
        ScaleReading Latest { get; }
        event Action<ScaleReading> Updated;
        void Start();
        void Stop();
    }
}
