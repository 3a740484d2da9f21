/*
 * Finds and reads a serial scale on one background thread that runs until cancelled. Each pass
 * lists the serial ports and opens each at 9600 baud. Lines that match a mass pattern are
 * converted to grams and published, which updates IsConnected, PortName and Latest before raising
 * Updated. Start and Stop share a lock around the thread and its cancellation source, and passes
 * are spaced two seconds apart.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace torvebex.Utils
{
    /// <summary>
    /// Reads a serial scale that prints its mass as text lines, such as "ST,GS,+  123.4 g" or
    /// "0.1234 kg". Start returns at once: the ports are searched and read on a background thread
    /// until Stop, so starting the reader never holds up the sensor connection.
    /// </summary>
    public class ScaleReader : IScaleReader
    {
        /// <summary>
        /// The groups are sign, number and unit. "ST,GS,+  123.4 g" gives "+", "123.4", "g", and
        /// "0.1234 kg" gives 123.4 g once scaled by 1000. Only a dot is accepted as the decimal
        /// separator.
        /// </summary>
        private static readonly Regex MassPattern = new(@"([-+]?)\s*(\d+(?:\.\d+)?)\s*(kg|g)\b", RegexOptions.IgnoreCase);

        private readonly ILoggerService _logger;
        /// <summary>
        /// Guards _thread and _cancellation so Start and Stop can be called from different threads.
        /// </summary>
        private readonly object _lock = new();
        private Thread? _thread;
        private CancellationTokenSource? _cancellation;

        public ScaleReader(ILoggerService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Stays true from Start until Stop, even while no scale is found.
        /// </summary>
        public bool IsRunning => _thread != null;
        public bool IsConnected { get; private set; }
        public string PortName { get; private set; } = "";
        public ScaleReading Latest { get; private set; }
        /// <summary>
        /// Raised on the reader thread, so UI handlers must marshal to their dispatcher.
        /// </summary>
        public event Action<ScaleReading> Updated;

        public void Start()
        {
            lock (_lock)
            {
                // A second Start while running does nothing.
                if (_thread != null)
                {
                    return;
                }

                // Each run gets its own token source, so a cancellation from an earlier Stop
                // doesn't carry over.
                _cancellation = new CancellationTokenSource();
                var token = _cancellation.Token;
                _thread = new Thread(() => Run(token)) { IsBackground = true, Name = "ScaleReader" };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread? thread;
            lock (_lock)
            {
                // The thread reference is cleared under the lock so a new Start can begin at once.
                // The Join happens outside the lock, so Start isn't blocked while the old thread
                // finishes.
                thread = _thread;
                _thread = null;
                _cancellation?.Cancel();
            }

            // Waits at most 3 s. A pending ReadLine can block for up to its 1.5 s timeout before
            // the token is checked again.
            thread?.Join(3000);
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run(CancellationToken token)
        {
            _logger.LogInfo("Scale reader started");
            while (!token.IsCancellationRequested)
            {
                // The port list is read again on each pass, so a scale plugged in later is found.
                foreach (var portName in SerialPort.GetPortNames())
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    ReadPort(portName, token);
                }

                // Pauses 2 s between passes but returns at once when Stop cancels the token.
                token.WaitHandle.WaitOne(2000);
            }
        }

        /// <summary>
        /// Reads one port for as long as it gives mass lines. A port whose first five lines hold no
        /// mass, or that times out, is left for the next one.
        /// </summary>
        private void ReadPort(string portName, CancellationToken token)
        {
            try
            {
                // The 1.5 s ReadTimeout turns a silent port into a TimeoutException, which ends
                // this port's read.
                using var port = new SerialPort(portName, 9600) { ReadTimeout = 1500, NewLine = "\n" };
                port.Open();
                int linesWithoutMass = 0;
                // Before the first mass line, five non-mass lines make the reader give up on the
                // port. Once connected, the limit no longer applies and reading continues until an
                // error or Stop.
                while (!token.IsCancellationRequested && (IsConnected || linesWithoutMass < 5))
                {
                    double? mass = ParseMass(port.ReadLine());
                    if (mass == null)
                    {
                        linesWithoutMass++;
                        continue;
                    }

                    // The first mass published sets IsConnected, which lifts the five-line limit
                    // in the loop above.
                    Publish(new ScaleReading(true, portName, mass, DateTime.UtcNow));
                }
            }
            catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException)
            {
                // These errors are expected from absent, busy or silent ports, so they are logged
                // only at debug level and the scan moves to the next port.
                _logger.LogDebug($"Scale port {portName}: {e.Message}");
            }

            if (IsConnected)
            {
                // A port that had been connected ends with a disconnected reading that has a null
                // mass, so listeners see the loss.
                Publish(new ScaleReading(false, portName, null, DateTime.UtcNow));
            }
        }

        private static double? ParseMass(string line)
        {
            var match = MassPattern.Match(line);
            if (!match.Success)
            {
                return null;
            }

            // The pattern admits only digits with an optional dot fraction, so Parse cannot fail
            // on format.
            double value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (match.Groups[3].Value.Equals("kg", StringComparison.OrdinalIgnoreCase))
            {
                value *= 1000;
            }

            // For example, "-  0.5 kg" gives 500, which is negated to -500 g.
            return match.Groups[1].Value == "-" ? -value : value;
        }

        private void Publish(ScaleReading reading)
        {
            // State is updated before the event, so handlers reading the properties see this
            // reading.
            IsConnected = reading.IsConnected;
            PortName = reading.PortName;
            Latest = reading;
            Updated?.Invoke(reading);
        }
    }
}
