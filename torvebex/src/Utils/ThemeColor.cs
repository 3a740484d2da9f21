using SkiaSharp;
using System.Windows.Media;

namespace torvebex.Utils
{
    /// <summary>
    /// The colours of the compounds in charts and reports, and of warnings (WPF brush).
    /// </summary>
    public static class ThemeColor
    {
        public static readonly SKColor ProteinSKColor = new SKColor(76, 175, 80);
        public static readonly SKColor MoistureSKColor = new SKColor(33, 150, 243);
        public static readonly SKColor CarbohydrateSKColor = new SKColor(255, 193, 7);
        public static readonly SKColor OilSKColor = new SKColor(255, 112, 67);
        public static readonly SKColor OutlierSKColor = new SKColor(158, 158, 158);

        public static readonly Brush DangerBrush = Frozen(new SolidColorBrush(Color.FromRgb(211, 47, 47)));

        /// <summary>
        /// A frozen brush can be used from any thread.
        /// </summary>
        private static Brush Frozen(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
