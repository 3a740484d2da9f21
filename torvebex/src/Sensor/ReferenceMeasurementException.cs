/*
 * Declares an exception type whose only constructor passes a message to Exception.
 */
using System;

namespace torvebex.Sensor
{
    public class ReferenceMeasurementException : Exception
    {
        public ReferenceMeasurementException(string message) : base(message) { }
    }
}
