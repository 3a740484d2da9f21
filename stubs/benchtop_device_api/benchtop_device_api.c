/*
 * Stand-in for benchtop_device_api.dll, the analyser's device library (the real one cannot be had here).
 * It simulates one analyser in memory behind every bt_api_* function that SensorController declares.
 * It opens no serial port and no socket. The simulated unit hangs on the Ethernet link: any address
 * "connects" (it only marks the unit connected) and no serial port has an analyser behind it.
 * The test build compiles it into benchtop_device_api.dll.so.
 *
 * The simulated unit: a serial number and firmware version; a lamp; 64-pixel scans that read the dark
 * level with the lamp off, the empty light path on the first scans after the lamp comes on (the
 * reference) and light through a grain sample on every later scan; ADC values; 17 temperature lines;
 * 14 audit log areas in a ring with a cursor, whose lines read "hexId;unixSeconds;category;name;old;new;"
 * (the unit puts the id and the time in front of what the program writes); parameter areas; a firmware
 * upload that counts the bytes announced and received. Functions return 0 on success, else non-zero.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define PIXELS 64
#define AUDIT_AREAS 14
#define AUDIT_AREA_SIZE 4096
#define PARAM_AREAS 16
#define PARAM_AREA_SIZE 4096

static int connected;
static int sensor_ready;
static int lamp_on;
static int lit_reads;
static uint32_t noise_state = 12345u;
static unsigned char sw_version[3] = {3, 1, 0};
static char audit_areas[AUDIT_AREAS][AUDIT_AREA_SIZE];
static int audit_area;
static int audit_next_id = 1;
static char param_areas[PARAM_AREAS][PARAM_AREA_SIZE];
static long firmware_size = -1;
static long firmware_received;

/* Small deterministic noise in [-1, 1]. */
static double noise(void)
{
    noise_state = noise_state * 1103515245u + 12345u;
    return ((noise_state >> 8) & 0xFFFF) / 32767.5 - 1.0;
}

static double dark_level(void)
{
    return 1000.0 + 5.0 * noise();
}

static double lamp_light(int pixel)
{
    return 30000.0 * (0.6 + 0.4 * sin(M_PI * (pixel + 0.5) / PIXELS));
}

/* Absorbance of the grain in the light path. As sub-samples of real grain do, the grain of each scan differs
 * a little in level (shift) and in the shape of its band: its depth and its position (move). */
static double grain_absorbance(int pixel, double shift, double depth, double move)
{
    double x = 2.0 * M_PI * pixel / PIXELS;
    return 0.5 + (0.25 + depth) * cos(x) + move * sin(x) + 0.1 * pixel / PIXELS + shift;
}

static int open_link(void)
{
    connected = 1;
    sensor_ready = 0;
    lamp_on = 0;
    return 0;
}

int bt_api_serial_init(const char *com_port)
{
    (void)com_port;
    return 1;
}

int bt_api_ethernet_init(const char *ip_address, uint32_t port, uint32_t timeout)
{
    (void)timeout;
    return ip_address != NULL && ip_address[0] != '\0' && port != 0 ? open_link() : 1;
}

int bt_api_sensor_init(uint32_t integration_time, uint32_t heater_target_temperature, uint32_t ddc_range)
{
    (void)heater_target_temperature;
    (void)ddc_range;
    if (!connected || integration_time == 0)
        return 1;
    sensor_ready = 1;
    return 0;
}

int bt_api_get_serial_number(void)
{
    return connected ? 2400123 : -1;
}

int bt_api_get_sw_version(unsigned char *version)
{
    if (!connected)
        return 1;
    memcpy(version, sw_version, 3);
    return 0;
}

int bt_api_lamp_on(void)
{
    if (!connected)
        return 1;
    if (!lamp_on)
        lit_reads = 0;
    lamp_on = 1;
    return 0;
}

int bt_api_lamp_off(void)
{
    if (!connected)
        return 1;
    lamp_on = 0;
    return 0;
}

int bt_api_close(void)
{
    connected = 0;
    sensor_ready = 0;
    lamp_on = 0;
    return 0;
}

int bt_api_get_scans(double *scans, uint32_t number_of_scans)
{
    if (!connected || !sensor_ready)
        return 1;
    for (uint32_t s = 0; s < number_of_scans; s++)
    {
        double shift = 0.03 * noise(), depth = 0.2 * noise(), move = 0.25 * noise();
        for (int p = 0; p < PIXELS; p++)
        {
            double value = dark_level();
            if (lamp_on)
            {
                double light = lamp_light(p) * (1.0 + 0.001 * noise());
                value += lit_reads == 0 ? light : light * pow(10.0, -grain_absorbance(p, shift, depth, move));
            }
            scans[s * PIXELS + p] = value;
        }
    }
    if (lamp_on)
        lit_reads++;
    return 0;
}

int bt_api_get_adc_values(double *mainboard_temperature, double *mcu_temperature, double *ntc_temperature,
                          double *lamp_voltage, double *lamp1_current, double *lamp2_current)
{
    if (!connected)
        return 1;
    *mainboard_temperature = 34.0 + 0.1 * noise();
    *mcu_temperature = 41.0 + 0.1 * noise();
    *ntc_temperature = (lamp_on ? 38.0 : 30.0) + 0.1 * noise();
    *lamp_voltage = lamp_on ? 4.95 : 0.0;
    *lamp1_current = lamp_on ? 0.31 : 0.0;
    *lamp2_current = lamp_on ? 0.32 : 0.0;
    return 0;
}

int bt_api_get_temperature(char *buffer)
{
    if (!connected)
        return 1;
    buffer[0] = '\0';
    for (int i = 0; i < 17; i++)
        sprintf(buffer + strlen(buffer), "%.2f\n", 21.5 + 0.05 * i + 0.1 * noise());
    return 0;
}

int bt_api_start_firmware_update(int binary_file_size)
{
    if (!connected || binary_file_size <= 0)
        return 1;
    firmware_size = binary_file_size;
    firmware_received = 0;
    return 0;
}

int bt_api_send_firmware_bytes(const unsigned char *bytes, int bytes_left)
{
    (void)bytes;
    if (!connected || firmware_size < 0 || bytes_left < 0 || bytes_left > 8
        || firmware_received + bytes_left > firmware_size)
        return 1;
    firmware_received += bytes_left;
    if (firmware_received == firmware_size)
        firmware_size = -1;
    return 0;
}

int bt_api_get_calibration_info(int calibration_id, char *buffer)
{
    if (!connected || calibration_id < 0 || calibration_id >= PARAM_AREAS)
        return 1;
    strcpy(buffer, param_areas[calibration_id]);
    return 0;
}

int bt_api_update_calibration_info(int calibration_id, int length, const char *buffer)
{
    if (!connected || calibration_id < 0 || calibration_id >= PARAM_AREAS || length < 0 || length >= PARAM_AREA_SIZE)
        return 1;
    memcpy(param_areas[calibration_id], buffer, length);
    param_areas[calibration_id][length] = '\0';
    return 0;
}

int bt_api_audit_log_flash_ID(char *buffer)
{
    if (!connected)
        return 1;
    strcpy(buffer, "4027");
    return 0;
}

int bt_api_get_audit_log_cursor(char *buffer)
{
    if (!connected)
        return 1;
    snprintf(buffer, 7, "%X%05X", audit_area, (unsigned)strlen(audit_areas[audit_area]));
    return 0;
}

int bt_api_get_audit_log_area(uint32_t area, char *buffer)
{
    if (!connected || area >= AUDIT_AREAS)
        return 1;
    strcpy(buffer, audit_areas[area]);
    return 0;
}

int bt_api_write_audit_log(int length, const char *buffer)
{
    char line[AUDIT_AREA_SIZE];
    if (!connected || length <= 0 || length > AUDIT_AREA_SIZE - 64)
        return 1;
    int n = snprintf(line, sizeof line, "%X;%lld;%.*s\n", audit_next_id, (long long)time(NULL), length, buffer);
    if (strlen(audit_areas[audit_area]) + n >= AUDIT_AREA_SIZE)
    {
        audit_area = (audit_area + 1) % AUDIT_AREAS;
        audit_areas[audit_area][0] = '\0';
    }
    strcat(audit_areas[audit_area], line);
    audit_next_id++;
    return 0;
}
