using Caliburn.Micro;
using torvebex.Database;
using torvebex.Utils;

namespace torvebex.ViewModels;

/// <summary>
/// Abstract base class for ViewModels that support language change.
/// Provides shared language change logic that can be called by derived classes.
/// </summary>
public abstract class LanguageChangeViewModelBase : Screen
{
    private readonly AppSettings _settings;
    private readonly ILoggerService _logger;

    protected LanguageChangeViewModelBase(
        AppSettings settings,
        ILoggerService logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Change the language of the application.
    /// This method can be called by derived classes to perform language change logic.
    /// </summary>
    public void ChangeLanguage(string culture)
    {
        LanguageChangeHelper.ApplyLanguageChange(_settings, _logger, culture);
    }
}
