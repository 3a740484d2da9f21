/*
 * An empty screen with no state or behaviour beyond its Caliburn.Micro base.
 */
using Caliburn.Micro;
using torvebex.Models;
using SkiaSharp;

namespace torvebex.ViewModels
{
    public class CalibrationSelectViewModel : Screen
    {
        

        public CalibrationSelectViewModel()
        {
            
        }
    }
}
