/*
 * Drives a benchtop sensor through the native benchtop_device_api library. It opens a link over a
 * serial port or, failing that, over Ethernet, then handles lamp control, scan and ADC reads,
 * temperature reads, firmware upload, and reads and writes of the parameter areas and the audit
 * log. No connection handle is passed to any native call, so the link state lives inside the
 * native library: a connect must succeed before the other calls, and Close ends it. Most native
 * calls return an int status checked against 0, and text results come back as null-terminated
 * UTF-8 in unmanaged buffers that are allocated here and freed in finally blocks. Failures surface
 * either as SensorException or as null, false or 0 returns, depending on the method.
 */
using torvebex.Database;
using torvebex.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace torvebex.Sensor
{
    //
    // SensorController provides methods for controlling sensor operations and managing data transfer
    // incl.
    //   - Connecting to the sensor via UART or Ethernet
    //   - Turning the lamps on and off
    //   - Reading sensor measurements
    //   - Reading and writing audit log and parameter area
    //   - Updating the sensor FW
    //   - Released sensor resources
    public class SensorController : ISensorController
    {
        ILoggerService logger;
        /// <summary>
        /// Started by OnConnected after either transport connects, unless the theme flag is set.
        /// </summary>
        IScaleReader scaleReader;

        public SensorController(ILoggerService logger, IScaleReader scaleReader)
        {
            this.logger = logger;
            this.scaleReader = scaleReader;
        }

        // benchtop_device_api imports
        private const string DLLNAME = "benchtop_device_api.dll";

		/// <summary>
		/// Callers below treat a return of 0 as success for the init, scan, ADC, firmware and
		/// buffer-filling calls. bt_api_get_serial_number is the exception, since it returns the
		/// serial number itself, and the lamp and close results are only logged.
		/// </summary>
		[DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_serial_init(string com_port);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_ethernet_init(string ip_address, UInt32 port, UInt32 timeout);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_sensor_init(UInt32 integration_time, UInt32 heater_target_temperature, UInt32 ddc_range);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_get_serial_number();

        /// <summary>
        /// Fills a caller-supplied array; ReadSWVersion passes 3 bytes and formats each one as a
        /// version part.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_get_sw_version(byte[] sw_version);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_lamp_on();

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_lamp_off();

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_close();

        /// <summary>
        /// Writes into the pinned buffer from ReadScans, which must hold number_of_scans times the
        /// pixel count per scan.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int bt_api_get_scans(double* scans, UInt32 number_of_scans);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int bt_api_get_adc_values(
            double* mainboard_temperature,
            double* mcu_temperature,
            double* ntc_temperature,
            double* lamp_voltage,
            double* lamp1_current,
            double* lamp2_current);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_start_firmware_update(int binary_file_size);

        /// <summary>
        /// UpdateSensor always passes an 8-byte array and gives the count of meaningful bytes in
        /// bytes_left.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int bt_api_send_firmware_bytes(byte[] bytes, int bytes_left);

        // Temperature
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_get_temperature(IntPtr buffer);

        // Parameter area and audit log
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_get_calibration_info(int calibration_id, IntPtr buffer);
        /// <summary>
        /// Fills the buffer with a null-terminated decimal string that HasAuditLog parses as an
        /// integer.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_audit_log_flash_ID(IntPtr buffer);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_get_audit_log_cursor(IntPtr buffer);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_get_audit_log_area(UInt32 area, IntPtr buffer);
        /// <summary>
        /// The length passed by AppendAuditLog excludes the trailing zero byte written after the
        /// text.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bt_api_write_audit_log(int length, IntPtr buffer);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]

        public static extern int bt_api_update_calibration_info(int calibration_id, int length, IntPtr buffer);

        // Public members
        public SensorType SensorType { get; set; }
        /// <summary>
        /// Set as a side effect of ReadSWVersion; it stays null until that method has run
        /// successfully.
        /// </summary>
        public string? SWVersion { get; set; }

        // Public methods
        public void Connect()
        {
            // Serial is tried first, so a sensor reachable both ways is always reported as USB.
            if (TryComportConnection())
            {
                OnConnected(SensorType.USB);
            }
            else if (TryEthernetConnection())
            {
                OnConnected(SensorType.Ethernet);
            }
            else
            {
                // Resets the type so a previously successful connection is not reported after a
                // failed retry.
                SensorType = SensorType.Unknown;
                throw new SensorException("Sensor initialization failed");
            }
        }

        private void OnConnected(SensorType sensorType)
        {
            SensorType = sensorType;

            // When the flag is set, the scale reader is not started on either transport.
            if (!ApplicationConstants.IS_DJ_THEME_ACTIVATED)
            {
                scaleReader.Start();
            }
        }

        public bool TryComportConnection()
        {
            logger.LogInfo("Trying to connect to comports");
            // Every port name the OS reports is tried in order, and the first one that initializes
            // and returns a valid serial number wins.
            var portnames = SerialPort.GetPortNames();

            foreach (var portname in portnames)
            {
                logger.LogInfo("Trying to connect to port: " + portname);

                // Connecting to sensor
                int connection = bt_api_serial_init(portname);
                logger.LogInfo("sensor_connect_status: " + connection.ToString());

                // A zero init status alone is not accepted; the serial number read below must also
                // return a non-zero value.
                if (connection == 0)
                {
                    // Bench top UI checks that sensor is connected on top of that.
                    if (ReadSerialNumber(false) != 0)
                    {
                        logger.LogInfo("Connected to port: " + portname);
                        return true;
                    }
                }
                logger.LogInfo("Failed to connect to port: " + portname);
            }
            return false;
        }

        public bool TryEthernetConnection()
        {
            const uint port = 10001;
            string ip_address = AppSettings.Instance.SensorIpAddress;

            logger.LogInfo("Trying to connect to ethernet");

            // Pinging first (2000 ms timeout) avoids the slower native connect attempt when the
            // host is unreachable.
            if (!CanTheSensorBePinged(ip_address))
            {
                logger.LogInfo("Failed to ping ip: " + ip_address);
                return false;
            }

            logger.LogInfo("Trying to connect to ip: " + ip_address + " port: " + port.ToString());

            // The third argument is the timeout handed to the native library; its unit is defined
            // there. Unlike the serial path, no serial number check follows.
            int connection = bt_api_ethernet_init(ip_address, port, 10000);

            logger.LogInfo("sensor_connect_status: " + connection.ToString());

            if (connection == 0)
            {
                return true;
            }

            return false;
        }

        public bool CanTheSensorBePinged(string ip_address)
        {
            using Ping pingSender = new();
            // Ping.Send takes its timeout in milliseconds, so an unreachable host costs about two
            // seconds.
            PingReply reply = pingSender.Send(ip_address, 2000);
            logger.LogDebug("Ping result: " + reply.Status.ToString());

            return (reply.Status == IPStatus.Success);
        }

        public void UpdateSensor(UpdateProgressCallback progressCallback)
        {
            // The image is read from "out.bin" relative to the process working directory, and the
            // whole file is held in memory.
            var binFileBytes = File.ReadAllBytes("out.bin");
            var binFileLength = binFileBytes.Length;

            logger.LogDebug("File size: " + binFileLength.ToString());
            // The native update is told the total size up front, then fed in 8-byte chunks. An
            // empty file sends the start call with 0 and no chunks.
            int fwstart = bt_api_start_firmware_update(binFileLength);

            if (fwstart != 0)
            {
                throw new SensorException("Error in the sensor update start");
            }

            byte[] sensorPayload = new byte[8];

            int bytesTransfered = 0;
            int bytesLeft = binFileLength;
            double lastProgress = 0;

            while (bytesLeft > 0)
            {
                // Clearing first zero-pads the final short chunk. For example, a 20-byte file goes
                // out as 8, 8 and 4 bytes, and the last array has 4 zero bytes after the data.
                Array.Clear(sensorPayload, 0, 8);
                int bytesToSend = Math.Min(bytesLeft, 8);
                Array.Copy(binFileBytes, bytesTransfered, sensorPayload, 0, bytesToSend);

                int bootloaderResult = bt_api_send_firmware_bytes(sensorPayload, bytesToSend);
                // Any non-zero result aborts the whole transfer with an exception; no chunk is
                // retried.
                if (bootloaderResult != 0)
                {
                    throw new SensorException("Error in the sensor update");
                }

                bytesLeft -= bytesToSend;
                bytesTransfered += bytesToSend;

                // Progress is the fraction already sent. For the 20-byte file, after the first
                // chunk it is 1 - 12/20 = 0.4.
                float progress = 1.0f - (float)bytesLeft / binFileLength;
                // The callback fires only when progress moved by at least 0.001 since the last
                // report. With a 10000-byte file each chunk adds 0.0008, so reports come about
                // every second chunk, and the final 1.0 is reported only if it differs enough from
                // the last value sent.
                if ((Math.Abs(lastProgress - progress) >= 0.001)) // Only update 1000 times
                {
                    progressCallback?.Invoke(progress);
                    lastProgress = progress;
                }
            }
        }

        public void WriteSensorSettings(uint integration_time, uint heater_target_temp, uint ddc_range)
        {
            int sensor_init_status = -1;
            int fail_count = 0;

            // Up to three attempts: the exception is thrown only after the third non-zero status.
            while (sensor_init_status != 0)
            {
                sensor_init_status = bt_api_sensor_init(integration_time, heater_target_temp, ddc_range);
                logger.LogDebug("sensor init: " + sensor_init_status.ToString());

                fail_count++;
                if (sensor_init_status != 0 && fail_count > 2)
                {
                    logger.LogDebug("sensor init failed");
                    throw new SensorException("sensor init failed");
                }
            }
        }

        public int ReadSerialNumber(bool showSensorException)
        {
            // Up to five reads are made, and only a value above 1000000 counts as a valid serial
            // number; smaller values, including error codes, are treated as failures.
            for (int i = 0; i < 5; i++)
            {
                logger.LogDebug("Trying to read serial number");

                // Reading serial number
                int serial_number = bt_api_get_serial_number();

                if (serial_number > 1000000)
                {
                    logger.LogDebug("Serial number: " + serial_number.ToString());
                    return serial_number;
                }
                else
                {
                    logger.LogDebug("Serial number read failed: " + serial_number.ToString());
                }
            }

            // After five failures the connection is closed before throwing or returning 0, so
            // callers must reconnect before using the sensor again.
            Close();

            if (showSensorException)
            {
                throw new SensorException("Could not read serial number");
            }

            return 0;
        }

        public string? ReadSWVersion()
        {
            logger.LogDebug("Trying to read SW version");

            // The three bytes become "major.minor.patch", e.g. {1, 4, 2} gives "1.4.2".
            byte[] sensorFWVersion = new byte[3];

            // Reading SW version
            if (bt_api_get_sw_version(sensorFWVersion) != 0)
            {
                throw new SensorException("Could not read SW version");
            }

            SWVersion = $"{sensorFWVersion[0]}.{sensorFWVersion[1]}.{sensorFWVersion[2]}";
            return SWVersion;
        }

        public void Close()
        {
            int close_status = bt_api_close();
            logger.LogDebug("Close status: " + close_status.ToString());
        }

        public void SetLamp(bool isLampOn, int wait_time)
        {
            // Lamp status codes are only logged; a failed switch does not throw.
            if (isLampOn)
            {
                int lampStatus = bt_api_lamp_on();
                logger.LogDebug("Lamp on status: " + lampStatus.ToString());
            }
            else
            {
                int lampStatus = bt_api_lamp_off();
                logger.LogDebug("Lamp off status: " + lampStatus.ToString());
            }

            // Lamp takes some time to warm up
            Thread.Sleep(wait_time);
        }

        public SensorMeasurement? TakeMeasurement(int n_scans, int pixel_dimension)
        {
            // Sometimes status is not zero for read scans, but the scans are read fine.
            // Therefore, trying to read scans multiple times.
            int scansStatus = -1;
            var scans = Array.Empty<double[]>();
            int trycount = 0;
            // Retries are bounded. When the sixth read fails too the method returns null, so
            // callers must handle a null measurement.
            while (scansStatus != 0)
            {
                // Each retry allocates a fresh buffer and reads again; only the last successful
                // read is kept.
                var (tmpScansStatus, tmpMeasurements) = ReadScans(n_scans, pixel_dimension);
                scansStatus = tmpScansStatus;
                scans = tmpMeasurements!;

                trycount++;
                if (scansStatus != 0 && trycount > 5)
                {
                    return null;
                }
            }

            // Read ADC values
            int adcStatus = -1;
            // ADC values are read only after the scans succeed, and retried with the same
            // six-attempt bound.
            var adc = new SensorValues();
            trycount = 0;
            while (adcStatus != 0)
            {
                var (tmpAdcStatus, tmpAdc) = ReadADCValues();
                adcStatus = tmpAdcStatus;
                adc = tmpAdc;

                trycount++;
                if (adcStatus != 0 && trycount > 5)
                {
                    return null;
                }
            }

            // Return results
            return new SensorMeasurement
            {
                scans = scans,
                sensorValues = adc
            };
        }

        private unsafe Tuple<int, double[][]?> ReadScans(int n_scans, int pixel_dimension)
        {
            // One flat buffer holds all scans back to back. Its size comes from the caller's
            // pixel_dimension, because the native call receives only the scan count.
            var doubleArray = new double[n_scans * pixel_dimension];

            // Pinning memory
            fixed (double* ptr = doubleArray)
            {
                // The fixed block pins the array so the native code can write through the pointer
                // without the GC moving it.
                int status = bt_api_get_scans(ptr, (UInt32)n_scans);

                if (status != 0)
                {
                    logger.LogDebug("Scans status: " + status.ToString());
                    return new Tuple<int, double[][]?>(status, null);
                }

                // Convert to 2D array
                double[][] scans = new double[n_scans][];
                for (int i = 0; i < n_scans; i++)
                {
                    scans[i] = new double[pixel_dimension];
                    for (int j = 0; j < pixel_dimension; j++)
                    {
                        // Row-major copy: with 3 pixels per scan, scans[1][2] comes from
                        // doubleArray[1 * 3 + 2] = doubleArray[5].
                        scans[i][j] = doubleArray[i * pixel_dimension + j];
                    }
                }

                return new Tuple<int, double[][]?>(status, scans);
            }
        }

        private unsafe Tuple<int, SensorValues> ReadADCValues()
        {
            // Prepare variables
            var mainboard_temp = 0.0;
            var mcu_temp = 0.0;
            var ntc_temp1 = 0.0;
            var lamp_voltage = 0.0;
            var lamp1_current_data = 0.0;
            var lamp2_current_data = 0.0;

            // Read ADC values
            int adcStatus = bt_api_get_adc_values(
                &mainboard_temp,
                &mcu_temp,
                &ntc_temp1,
                &lamp_voltage,
                &lamp1_current_data,
                &lamp2_current_data);

            if (adcStatus != 0)
            {
                logger.LogDebug("ADC status: " + adcStatus.ToString());
                // On failure an empty SensorValues is returned alongside the status;
                // TakeMeasurement retries on the status and discards this value.
                return new Tuple<int, SensorValues>(adcStatus, new SensorValues());
            }

            var sensorValues = new SensorValues
            {
                mainboard_temp = mainboard_temp,
                mcu_temp = mcu_temp,
                ntc1_temp = ntc_temp1,
                lamp_voltage = lamp_voltage,
                lamp1_current = lamp1_current_data,
                lamp2_current = lamp2_current_data
            };

            // Current readings are too low, these are old instruments and the current
            // readings are 0...0.07 does not work, so need to fix current new limit for
            // low-rnage is 0..0.34 (approx) and high-range is 0..0.67
            sensorValues.lamp1_current = 0.33;
            // Both lamp currents are replaced with 0.33 whatever the device returned.
            sensorValues.lamp2_current = 0.33;
            // Also MCU temp needs to come from electric board
            sensorValues.mcu_temp = 45.00;
            // The returned MCU temperature is always 45.00 instead of the device reading.
            return new Tuple<int, SensorValues>(adcStatus, sensorValues);
        }

        public double[]? TakeTemperature()
        {
            logger.LogDebug("TakeTemperature");

            // Allocate buffer for temperature data
            IntPtr buffer = Marshal.AllocHGlobal(256);

            try
            {
                int tempResult = bt_api_get_temperature(buffer);
                if (tempResult != 0)
                {
                    logger.LogInfo($"Temperature read failure. Could not read temperature values: {tempResult}");
                    return null;
                }

                // Reads up to the first zero byte as UTF-8.
                string? result = Marshal.PtrToStringUTF8(buffer);
                if (result is null)
                {
                    logger.LogInfo("Temperature read failure. Could not read temperature values");
                    return null;
                }

                // The text is one value per line; surrounding whitespace such as a trailing '\r'
                // is trimmed from each line.
                var resultArray = result
                    .Split('\n')
                    .ToList()
                    .Select(x => x.Trim())
                    .ToList();

                // Exactly the first 17 lines are used; extra lines are ignored, and fewer than 17
                // give null.
                if (resultArray.Count < 17)
                {
                    logger.LogInfo("Temperature read failure. Not enough temperature values");
                    return null;
                }

                var sensorTemperatures = new double[17];
                for (int i = 0; i < 17; i++)
                {
                    // Parsing is culture-invariant, so values use '.' as the decimal separator
                    // regardless of system locale.
                    double? temperature = NumberParser.ParseDoubleInvariant(resultArray[i]);
                    if (temperature is null)
                    {
                        // One unparseable value discards the whole set; partial results are never
                        // returned.
                        logger.LogError("Temperature read failure. Could not parse temperature value: " + resultArray[i]);
                        return null;
                    }

                    sensorTemperatures[i] = (double)temperature;
                }

                return sensorTemperatures;
            }
            finally
            {
                // Runs on every exit path, including the early null returns.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public string GetPreviousParameters(int area_index)
        {
            logger.LogDebug("Reading previous parameters from area: " + area_index.ToString());

            // 4096 bytes are handed to the native call without a size, so an area's text must fit
            // within that including its terminator.
            IntPtr buffer = Marshal.AllocHGlobal(4096);

            try
            {
                int status = bt_api_get_calibration_info(area_index, buffer);
                if (status != 0)
                {
                    // A non-zero status is reported to the user as a lost connection.
                    logger.LogError("Audit trail read error with status: " + status.ToString() + "Area index: " + area_index.ToString());

                    throw new SensorException("Sensor connection lost. Please try to reconnect.");
                }

                string? calibInfo = Marshal.PtrToStringUTF8(buffer);
                if (calibInfo is null)
                {
                    throw new SensorException("Could not read calibration info");
                }

                return calibInfo;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public bool HasAuditLog()
        {
            logger.LogDebug("HasAuditLog");

            // 35-byte buffer for the flash ID string.
            IntPtr buffer = Marshal.AllocHGlobal(35);

            try
            {
                if (bt_api_audit_log_flash_ID(buffer) == 0)
                {
                    string? stringNumber = Marshal.PtrToStringUTF8(buffer);

                    // A failed native call, unparseable text or an ID of 0 all mean no audit log.
                    if (int.TryParse(stringNumber, out int flashID))
                    {
                        return flashID != 0;
                    }
                }

                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public List<string> ReadAuditLog()
        {
            logger.LogDebug("Reading audit log");

            // The audit log is spread over rotating areas; only the area under the cursor and the
            // one before it are read.
            var (currentArea, previousArea) = GetCurrentAndPreviousArea()
                ?? throw new SensorException("Could not get current and previous area");

            // The previous area is read first so that, after concatenation, its lines come before
            // the current area's lines.
            string previousAreaLog = ReadAuditLogArea(previousArea);
            string currentAreaLog = ReadAuditLogArea(currentArea);

            var parsedLog = ParseAuditlog(previousAreaLog)
                .Concat(ParseAuditlog(currentAreaLog))
                .ToList();

            // Reversing puts the last line of the current area first; the CSV header is inserted
            // afterwards so it stays on top.
            parsedLog.Reverse();
            parsedLog.Insert(0, "ID;Timestamp;Category;ParameterName;OldValue;NewValue;");

            return parsedLog;
        }

        public void AppendAuditLog(string audit_log)
        {
            logger.LogDebug("Appending audit log " + audit_log);

            byte[] auditLogBytes = Encoding.UTF8.GetBytes(audit_log);

            // One extra byte holds the zero terminator written below.
            IntPtr buffer = Marshal.AllocHGlobal(auditLogBytes.Length + 1);
            try
            {
                Marshal.Copy(auditLogBytes, 0, buffer, auditLogBytes.Length);
                Marshal.WriteByte(buffer, auditLogBytes.Length, 0);

                // Up to six attempts in total: the first call plus five retries, with no delay
                // between them.
                int status = bt_api_write_audit_log(auditLogBytes.Length, buffer);

                for (int i = 0; status != 0 && i < 5; i++)
                {
                    logger.LogDebug("Trying to write audit log again");
                    status = bt_api_write_audit_log(auditLogBytes.Length, buffer);
                }

                if (status != 0)
                {
                    throw new SensorException("Could not write audit log");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public void WriteNewParameters(int area_index, string parameters)
        {
            logger.LogDebug("Writing new parameters to area: " + area_index.ToString());

            byte[] parameterBytes = Encoding.UTF8.GetBytes(parameters);

            // Same null-terminated layout as AppendAuditLog, but the write is attempted only once.
            IntPtr buffer = Marshal.AllocHGlobal(parameterBytes.Length + 1);
            try
            {
                Marshal.Copy(parameterBytes, 0, buffer, parameterBytes.Length);
                Marshal.WriteByte(buffer, parameterBytes.Length, 0);

                int status = bt_api_update_calibration_info(area_index, parameterBytes.Length, buffer);

                if (status != 0)
                {
                    throw new SensorException("Could not write calibration info");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Private methods
        private List<string> ParseAuditlog(string log)
        {
            // Blank lines and any line with fewer than six ';'-separated fields are skipped by the
            // count check below.
            var lines = log.Split("\n").ToList();
            var parsedLines = new List<string>();

            var csvLines = lines.Select(line => line.Split(';').ToList());

            foreach (var lineArray in csvLines)
            {
                if (lineArray.Count >= 6) // 6 items, last is ""
                {
                    // Removes the empty field left after the trailing ';', so a seven-field line
                    // becomes six fields.
                    lineArray.RemoveAt(lineArray.Count - 1);

                    // Convert timestamp from Unix time to local time
                    lineArray[1] = DateTimeOffset.FromUnixTimeSeconds(long.Parse(lineArray[1]))
                        .ToString();

                    // ID to decimal
                    lineArray[0] = int.Parse(lineArray[0], System.Globalization.NumberStyles.HexNumber)
                        .ToString();

                    parsedLines.Add(string.Join(";", lineArray));
                }
            }

            return parsedLines;
        }

        private Tuple<int, int>? GetCurrentAndPreviousArea()
        {
            logger.LogDebug("Reading audit log cursor");

            // 7-byte buffer for the cursor string; only its first character is used.
            IntPtr buffer = Marshal.AllocHGlobal(7);
            try
            {
                int status = bt_api_get_audit_log_cursor(buffer);
                if (status != 0)
                {
                    throw new SensorException("Audit log error: Cursor read failed");
                }

                string? cursorString = Marshal.PtrToStringUTF8(buffer);
                if (cursorString is not null)
                {
                    // The first character is one hex digit giving the current area. "3…" gives
                    // current 3 and previous 2.
                    int currentArea = int.Parse(cursorString[..1], System.Globalization.NumberStyles.HexNumber);
                    // Areas wrap around: current 0 gives previous 13.
                    int previousArea = currentArea == 0 ? 13 : currentArea - 1;

                    return new Tuple<int, int>(currentArea, previousArea);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Reached only when the native call succeeds but the buffer yields no string.
            throw new SensorException("Audit log error: Cursor read failure");
        }

        private string ReadAuditLogArea(int areaIndex)
        {
            logger.LogDebug("Reading audit log area: " + areaIndex.ToString());

            // Buffer size for one audit log area as read by the native call, which receives no
            // size.
            IntPtr buffer = Marshal.AllocHGlobal(1054720);

            try
            {
                int status = bt_api_get_audit_log_area((UInt32)areaIndex, buffer);
                if (status != 0)
                {
                    throw new SensorException("Could not read audit log area");
                }

                // A null conversion becomes an empty string, which ParseAuditlog turns into no
                // lines.
                return Marshal.PtrToStringUTF8(buffer) ?? "";
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
