/*
 * Plain device record with serial number, model, a calibrations string and optional
 * scan-collection flag.
 */
namespace torvebex.Models
{
    public class Device
    {
        public int SerialNumber { get; set; }
        public string? DeviceModel { get; set; }
        public string? Calibrations { get; set; }
        public bool? CollectScans { get; set; }
        
    }
}
