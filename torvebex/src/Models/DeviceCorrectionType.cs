/*
 * Names the three kinds of device correction: user, factory and area.
 */
using torvebex.Utils;
using Newtonsoft.Json;
using Caliburn.Micro;
using torvebex.ViewModels;
using System.Windows.Input;
using torvebex.Database;
using NLog;
using torvebex.Sensor;

namespace torvebex.Models
{
    public enum DeviceCorrectionType
    {
        User,
        Factory,
        Area
    }
}
