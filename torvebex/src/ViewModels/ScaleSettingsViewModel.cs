/*
 * Lets the user edit scale-related settings (temperature unit, hectolitre weight unit, hectolitre
 * container volume and a saved cup tare) while showing live scale connection and mass. Unit
 * choices are parsed into their enums and assigned to AppSettings as soon as they change. Volume
 * and tare are typed into text edit fields that are validated on every change, and their CanSave
 * flags turn true only when the parsed edit is positive and differs from the stored value; the
 * Save methods then write it to AppSettings. Readings from IScaleReader arrive through its Updated
 * event, are marshalled to the UI dispatcher, and refresh IsConnected, CurrentMass and the derived
 * ScaleStatusText. Dispose detaches from that event.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using torvebex.Database;
using torvebex.Properties;
using torvebex.Utils;

namespace torvebex.ViewModels;

public sealed class ScaleSettingsViewModel : PropertyChangedBase, IDisposable
{
    private readonly AppSettings _settings;
    private readonly IScaleReader _scaleReader;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Set only by ScanScale and UpdateScaleStatus from the reader's IsConnected, separately from
    /// ScaleStatusText, which follows the event-driven readings.
    /// </summary>
    private string _scaleStatus;
    private string _hectolitreWeightUnit;
    private string _temperatureUnit;
    private bool _isConnected;
    private double? _currentMass;
    private double _hectolitreContainerVolumeLiters;
    private string _hectolitreContainerVolumeLitersEdit;
    /// <summary>
    /// True when the edit text parses in the current culture to a number above zero.
    /// </summary>
    private bool _hectolitreContainerVolumeLitersEditIsValid;
    private bool _canSaveHectolitreContainerVolume;
    private double? _cupTare;
    private string _cupTareEdit;
    private bool _cupTareEditIsValid;
    private bool _canSaveCupTare;
    private bool _disposed;

    public bool DJThemeActivated => ApplicationConstants.IS_DJ_THEME_ACTIVATED;
    public ObservableCollection<string> AvailableHectolitreWeightUnits { get; }
    public ObservableCollection<string> AvailableTemperatureUnits { get; }

    public ScaleSettingsViewModel(
        AppSettings settings,
        IScaleReader scaleReader,
        ILoggerService logger)
    {
        _settings = settings;
        _scaleReader = scaleReader;
        _logger = logger;

        AvailableTemperatureUnits = new ObservableCollection<string>
        {
            AppSettings.TemperatureUnit.Celsius.ToString(),
            AppSettings.TemperatureUnit.Fahrenheit.ToString()
        };

        AvailableHectolitreWeightUnits = new ObservableCollection<string>
        {
            AppSettings.HectolitreWeightUnit.KgHl.ToString(),
            AppSettings.HectolitreWeightUnit.LbBuUsa.ToString(),
            AppSettings.HectolitreWeightUnit.LbBuImperial.ToString()
        };

        _temperatureUnit = _settings.TemperatureUnitSetting.ToString();
        _hectolitreWeightUnit = _settings.HectolitreWeightUnitSetting.ToString();

        //Initialize container volume input
        _hectolitreContainerVolumeLiters = _settings.HectolitreContainerVolumeLiters;
        _hectolitreContainerVolumeLitersEdit = _hectolitreContainerVolumeLiters.ToString(CultureInfo.CurrentCulture);
        // The edit is marked valid without parsing because it comes from the stored value, and the
        // following call leaves CanSave false because edit and saved value are equal, e.g. stored
        // 1.5 gives edit "1.5" and a difference of 0.
        _hectolitreContainerVolumeLitersEditIsValid = true;
        UpdateCanSaveHectolitreContainerVolume();

        //ScaleCupTare initialization (load the saved value)
        _cupTare = _settings.ScaleCupTare;
        // A missing tare gives an empty edit, which fails to parse in UpdateCanSaveCupTare even
        // though the valid flag is forced true, so CanSaveCupTare starts false.
        _cupTareEdit = _cupTare.HasValue ? _cupTare.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
        _cupTareEditIsValid = true;
        UpdateCanSaveCupTare();

        // Dispose must run to remove this handler from the reader.
        _scaleReader.Updated += OnScaleUpdated;
        // Initial values are read from the reader directly so the view has a state before the
        // first Updated event.
        IsConnected = _scaleReader.IsConnected;
        CurrentMass = _scaleReader.Latest?.MassGrams;

        UpdateScaleStatus();
    }

    public string ScaleStatus
    {
        get => _scaleStatus;
        set
        {
            _scaleStatus = value;
            NotifyOfPropertyChange(() => ScaleStatus);
        }
    }

    /// <summary>
    /// Reads the reader live with no backing field, so the view only refreshes it when a change
    /// notification for it is raised in ScanScale or UpdateScaleStatus.
    /// </summary>
    public bool ScaleIsConnected => _scaleReader.IsConnected;

    public string HectolitreWeightUnit
    {
        get => _hectolitreWeightUnit;
        set
        {
            if (_hectolitreWeightUnit == value)
                return;

            _hectolitreWeightUnit = value;
            // Enum.Parse needs an exact enum member name; the strings offered in
            // AvailableHectolitreWeightUnits are built from those names.
            _settings.HectolitreWeightUnitSetting = (AppSettings.HectolitreWeightUnit)Enum.Parse(
                typeof(AppSettings.HectolitreWeightUnit),
                value);
            NotifyOfPropertyChange(() => HectolitreWeightUnit);
            // The display text is read from the settings, so it is notified only after the setting
            // has been assigned.
            NotifyOfPropertyChange(() => HectolitreWeightUnitDisplay);
        }
    }

    public string HectolitreWeightUnitDisplay => _settings.HectolitreWeightUnitString;

    public double HectolitreContainerVolumeLiters
    {
        get => _hectolitreContainerVolumeLiters;
        private set
        {
            // Nothing is smaller than double.Epsilon except zero, so only an exactly equal value
            // is treated as unchanged.
            if (Math.Abs(_hectolitreContainerVolumeLiters - value) < double.Epsilon)
                return;
            _hectolitreContainerVolumeLiters = value;
            NotifyOfPropertyChange(() => HectolitreContainerVolumeLiters);
            // The saved reference changed, so whether the current edit differs from it must be
            // recomputed.
            UpdateCanSaveHectolitreContainerVolume();
        }
    }

    public string HectolitreContainerVolumeLitersEdit
    {
        get => _hectolitreContainerVolumeLitersEdit;
        set
        {
            if (_hectolitreContainerVolumeLitersEdit == value)
                return;

            _hectolitreContainerVolumeLitersEdit = value;
            // Each change recomputes the valid flag and CanSaveHectolitreContainerVolume before
            // the view is notified of the new text.
            ValidateHectolitreContainerVolumeLitersEdit();
            NotifyOfPropertyChange(() => HectolitreContainerVolumeLitersEdit);
        }
    }

    public bool CanSaveHectolitreContainerVolume
    {
        get => _canSaveHectolitreContainerVolume;
        private set
        {
            if (_canSaveHectolitreContainerVolume == value)
                return;
            _canSaveHectolitreContainerVolume = value;
            NotifyOfPropertyChange(() => CanSaveHectolitreContainerVolume);
        }
    }

    public string CupTareEdit
    {
        get => _cupTareEdit;
        set
        {
            if (_cupTareEdit == value)
                return;
            _cupTareEdit = value;
            ValidateCupTareEdit();
            NotifyOfPropertyChange(() => CupTareEdit);
        }
    }

    public bool CanSaveCupTare
    {
        get => _canSaveCupTare;
        private set
        {
            if (_canSaveCupTare == value)
                return;
            _canSaveCupTare = value;
            NotifyOfPropertyChange(() => CanSaveCupTare);
        }
    }

    public string TemperatureUnit
    {
        get => _temperatureUnit;
        set
        {
            if (_temperatureUnit == value)
                return;

            _temperatureUnit = value;
            _settings.TemperatureUnitSetting = (AppSettings.TemperatureUnit)Enum.Parse(
                typeof(AppSettings.TemperatureUnit),
                value);
            NotifyOfPropertyChange(() => TemperatureUnit);
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            _isConnected = value;
            NotifyOfPropertyChange(() => IsConnected);
            // ScaleStatusText has no backing field and is derived from IsConnected and
            // CurrentMass, so both setters raise its notification.
            NotifyOfPropertyChange(nameof(ScaleStatusText));
        }
    }

    public double? CurrentMass
    {
        get => _currentMass;
        private set
        {
            _currentMass = value;
            NotifyOfPropertyChange(() => CurrentMass);
            NotifyOfPropertyChange(nameof(ScaleStatusText));
        }
    }

    /// <summary>
    /// Checked in order: not connected gives the not-detected message, connected without a mass
    /// gives the check-unit message, otherwise the mass is shown with one decimal in the current
    /// culture, e.g. 123.46 becomes "123.5 g".
    /// </summary>
    public string ScaleStatusText
    {
        get
        {
            if (!IsConnected)
                return Resources.ScaleSettings_ScaleNotDetected;

            if (!CurrentMass.HasValue)
                return Resources.ScaleSettings_NoValuesCheckUnit;

            return $"{CurrentMass.Value.ToString("0.0")} g";
        }
    }

    /// <summary>
    /// Reads the tare from the settings rather than _cupTare, showing "-" when none is saved.
    /// </summary>
    public string SavedCupTareDisplay
    {
        get
        {
            if (!_settings.ScaleCupTare.HasValue)
                return "-";

            return $"{_settings.ScaleCupTare.Value.ToString("0.0")} g";
        }
    }

    /// <summary>
    /// Starts the reader and polls IsConnected every 200 ms for up to 5 s. On connection it sets
    /// the connected status and returns with the reader left running; on timeout it stops the
    /// reader and shows the not-found status. For example, a scale that connects after 0.7 s is
    /// seen on the fifth poll.
    /// </summary>
    public async void ScanScale()
    {
        ScaleStatus = Resources.ScaleSettings_ScanningScale;
        // The reader's state can change once scanning starts, so the live ScaleIsConnected flag is
        // refreshed in the view.
        NotifyOfPropertyChange(() => ScaleIsConnected);

        _scaleReader.Start();

        var start = DateTime.UtcNow;
        var timeout = TimeSpan.FromSeconds(5);

        while (DateTime.UtcNow - start < timeout)
        {
            if (_scaleReader.IsConnected)
            {
                UpdateScaleStatus();
                return;
            }

            await Task.Delay(200);
        }

        _scaleReader.Stop();
        UpdateScaleStatus();
    }

    public void SaveHectolitreContainerVolume()
    {
        // Parses in the current culture, so under a comma-decimal culture "1,5" yields 1.5.
        // Unparsable or non-positive input returns without changing anything.
        if (!double.TryParse(_hectolitreContainerVolumeLitersEdit, NumberStyles.Float, CultureInfo.CurrentCulture,
                out var volumeLiters))
            return;

        if (volumeLiters <= 0)
            return;

        _settings.HectolitreContainerVolumeLiters = volumeLiters;
        HectolitreContainerVolumeLiters = volumeLiters;
        // Rewriting the edit normalises its text, e.g. "1.50" becomes "1.5", and its setter
        // revalidates against the new saved value, which leaves CanSave false.
        HectolitreContainerVolumeLitersEdit = volumeLiters.ToString(CultureInfo.CurrentCulture);
    }

    public void SaveCupTare()
    {
        if (!double.TryParse(_cupTareEdit, NumberStyles.Float, CultureInfo.CurrentCulture, out var cupTare))
            return;
        if (cupTare <= 0)
            return;

        _settings.ScaleCupTare = cupTare;
        // The tare is stored together with the UTC time it was saved.
        _settings.ScaleCupTareTimeUtc = DateTime.UtcNow;
        // _cupTare is set before CupTareEdit so the setter's validation compares against the new
        // value.
        _cupTare = cupTare;
        CupTareEdit = cupTare.ToString(CultureInfo.CurrentCulture);
        // Needed because the CupTareEdit setter returns early when the normalised text equals what
        // was typed, e.g. "12.5" stays "12.5" and no revalidation runs.
        UpdateCanSaveCupTare();
        NotifyOfPropertyChange(() => SavedCupTareDisplay);
    }

    public void ResetCupTare()
    {
        // Clears both the value and its timestamp in the settings.
        _settings.ScaleCupTare = null;
        _settings.ScaleCupTareTimeUtc = null;
        _cupTare = null;
        // An empty edit fails validation, so CanSaveCupTare becomes false; the explicit update
        // below also covers an edit that was already empty.
        CupTareEdit = string.Empty;
        UpdateCanSaveCupTare();
        NotifyOfPropertyChange(() => SavedCupTareDisplay);
    }

    private void ValidateHectolitreContainerVolumeLitersEdit()
    {
        if (double.TryParse(_hectolitreContainerVolumeLitersEdit, NumberStyles.Float, CultureInfo.CurrentCulture,
                out var volumeLiters) && volumeLiters > 0)
        {
            _hectolitreContainerVolumeLitersEditIsValid = true;
        }
        else
        {
            _hectolitreContainerVolumeLitersEditIsValid = false;
        }

        UpdateCanSaveHectolitreContainerVolume();
    }

    private void UpdateCanSaveHectolitreContainerVolume()
    {
        if (!_hectolitreContainerVolumeLitersEditIsValid)
        {
            CanSaveHectolitreContainerVolume = false;
            return;
        }

        // Edit valid, check if there is a change compared to saved value
        if (!double.TryParse(_hectolitreContainerVolumeLitersEdit, NumberStyles.Float, CultureInfo.CurrentCulture,
                out var edit))
        {
            CanSaveHectolitreContainerVolume = false;
            return;
        }


        // A valid edit that differs from the saved volume enables saving; an equal one does not.
        CanSaveHectolitreContainerVolume =
            Math.Abs(edit - _hectolitreContainerVolumeLiters) > double.Epsilon;
    }

    private void ValidateCupTareEdit()
    {
        if (double.TryParse(_cupTareEdit, NumberStyles.Float, CultureInfo.CurrentCulture, out var cupTare) &&
            cupTare > 0)
        {
            _cupTareEditIsValid = true;
        }
        else
        {
            _cupTareEditIsValid = false;
        }

        UpdateCanSaveCupTare();
    }

    private void UpdateCanSaveCupTare()
    {
        if (!_cupTareEditIsValid)
        {
            CanSaveCupTare = false;
            return;
        }

        if (!double.TryParse(_cupTareEdit, NumberStyles.Float, CultureInfo.CurrentCulture, out var edit))
        {
            CanSaveCupTare = false;
            return;
        }

        // With no saved tare, any positive edit can be saved.
        if (!_cupTare.HasValue)
        {
            CanSaveCupTare = edit > 0;
            return;
        }

        CanSaveCupTare = Math.Abs(edit - _cupTare.Value) > double.Epsilon;
    }

    private void OnScaleUpdated(ScaleReading reading)
    {
        // Invoke runs the update on the application's UI dispatcher and blocks the thread raising
        // Updated until it completes.
        Application.Current.Dispatcher.Invoke(() =>
        {
            IsConnected = reading.IsConnected;
            CurrentMass = reading.MassGrams;
        });
    }
    /// <summary>
    /// Uses the reader's current IsConnected rather than the last value delivered through Updated.
    /// </summary>
    private void UpdateScaleStatus()
    {
        ScaleStatus = _scaleReader.IsConnected
            ? Resources.ScaleSettings_ScaleConnectedStatus
            : Resources.ScaleSettings_NoScaleFoundStatus;
        NotifyOfPropertyChange(() => ScaleIsConnected);
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
            return;

        _disposed = true;
        // Detaching stops the reader from calling into this instance after disposal.
        _scaleReader.Updated -= OnScaleUpdated;
    }
}
