/*
 * Defines how a sensor is connected, and a struct with sequential layout that holds its readings:
 * board, MCU and NTC temperatures, lamp voltage and currents, and kernel temperatures.
 */
using torvebex.Utils;
using NLog;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

namespace torvebex.Sensor
{
    public enum SensorType
    {
        USB,
        Ethernet,
        Unknown
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SensorValues
    {
        public double mainboard_temp; //1
        public double mcu_temp; //2
        public double ntc1_temp; // 3
        public double lamp_voltage; // 4
        public double lamp1_current; // 5
        public double lamp2_current; // 6
        public double[] kernel_temp; // 7-10
    }
}
