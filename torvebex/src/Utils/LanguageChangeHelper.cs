/*
 * Applies a new UI language: logs it, stores the culture name in the settings and sets the current
 * thread's UI culture. It then asks the user whether to close the application and shuts it down on
 * Yes.
 */
using torvebex.Database;
using torvebex.Views;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace torvebex.Utils
{
    public static class LanguageChangeHelper
    {
        public static void ApplyLanguageChange(AppSettings settings, ILoggerService logger, string culture)
        {
            logger.LogInfo($"Change language to {culture}");
            settings.Language = culture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);

            var dialog = new CustomMessageBox();
            dialog.ConfigureYesNo(
                Properties.Resources.LanguageChangedMessage,
                Properties.Resources.LanguageChangedTitle);

            if (dialog.ShowAndAwaitResult() == CustomMessageBoxResult.Yes)
            {
                Application.Current.Shutdown();
            }
        }
    }
}
