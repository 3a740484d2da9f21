/*
 * Builds the data and visibility state for four nutrient charts (protein, moisture, carbohydrate,
 * oil), each drawn as a time-based line chart and as a histogram. SetupForSession and ClearCharts
 * rebuild every series from the Measurements collection and the current Session. AddMeasurement
 * appends one live point and slides the time window. The Show* flags feed ChartVisibilityDropdown,
 * which turns each chart on or off, and ForceHideOil overrides every other flag for oil. Series
 * and axis properties are plain arrays that are replaced or mutated, so each method raises
 * property-change notifications itself to make bound charts redraw.
 */
using System.Collections.ObjectModel;
using System.Windows;
using torvebex.Database;
using torvebex.Models;
using torvebex.Utils;
using Caliburn.Micro;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace torvebex.ViewModels;

public class ChartViewModel : Screen
{
    private readonly ILoggerService _logger = LoggerService.Instance;
    
    public ObservableCollection<UIMeasurement> Measurements { get; set; } = [];
    
    /// <summary>
    /// Created once when the object is built and never replaced, so later sessions keep whatever
    /// MinLimit/MaxLimit the last setup or measurement wrote onto element 0.
    /// </summary>
    private LiveChartsCore.SkiaSharpView.Axis[] _xAxes = Factory.CreateDiagramXAxis();
    private LiveChartsCore.SkiaSharpView.Axis[] _yAxes =  Factory.CreateDiagramYAxis();
    private LiveChartsCore.SkiaSharpView.Axis[] _yHistogramAxes =  Factory.CreateHistogramYAxis();
    /// <summary>
    /// The four histogram x-axes stay null until PopulateHistograms first runs, because the
    /// constructor only initialises series and not axes.
    /// </summary>
    private LiveChartsCore.SkiaSharpView.Axis[] _histogramProteinXAxis;
    private LiveChartsCore.SkiaSharpView.Axis[] _histogramMoistureXAxis;
    private LiveChartsCore.SkiaSharpView.Axis[] _histogramCarbohydrateXAxis;
    private LiveChartsCore.SkiaSharpView.Axis[] _histogramOilXAxis;
    private Visibility _lineChartVisibility;

    private readonly AppSettings _settings;

    /// <summary>
    /// Public field with no change notification; it is set to null by ClearCharts and reassigned by
    /// SetupForSession and UpdateHistograms before histograms are rebuilt.
    /// </summary>
    public MeasurementSession? Session;

    /// <summary>
    /// Starts true, so every chart is shown until a single nutrient is picked.
    /// </summary>
    private bool _showAll = true;

    public ChartViewModel(AppSettings settings)
    {
        _settings = settings;
        // Creates empty series so bindings have non-null arrays before any session is loaded;
        // histogram axes are not created here.
        InitDiagramSeries();
        InitHistogramSeries();
    }

    /// <summary>
    /// Read from settings on every access, so a changed bin size takes effect at the next histogram
    /// rebuild without any extra call.
    /// </summary>
    private double BinSize => _settings.BinSize;

    public void OnLoaded()
    {
        _logger.LogDebug("MeasureView OnLoaded");
        ShowLineChart();
    }
    
    public bool ShowSimplifiedView
    {
        get
        {
            // Logs on every read, so each binding refresh triggered by SetSimplifiedView produces
            // a debug entry.
            _logger.LogDebug($"ShowSimplifiedView: {_settings.ShowSimpleView}");
            return _settings.ShowSimpleView;
        }
    }
    
    public bool AnimateGraphs => _settings.AnimateGraphs;
    
    public LiveChartsCore.SkiaSharpView.Axis[] HistogramProteinXAxis
    {
        get => _histogramProteinXAxis;
        set
        {
            if (_histogramProteinXAxis == value) return;
            _histogramProteinXAxis = value;
            NotifyOfPropertyChange(() => HistogramProteinXAxis);
        }
    }

    public LiveChartsCore.SkiaSharpView.Axis[] HistogramMoistureXAxis
    {
        get => _histogramMoistureXAxis;
        set
        {
            if (_histogramMoistureXAxis == value) return;
            _histogramMoistureXAxis = value;
            NotifyOfPropertyChange(() => HistogramMoistureXAxis);
        }
    }

    public LiveChartsCore.SkiaSharpView.Axis[] HistogramCarbohydrateXAxis
    {
        get => _histogramCarbohydrateXAxis;
        set
        {
            if (_histogramCarbohydrateXAxis == value) return;
            _histogramCarbohydrateXAxis = value;
            NotifyOfPropertyChange(() => HistogramCarbohydrateXAxis);
        }
    }

    public LiveChartsCore.SkiaSharpView.Axis[] HistogramOilXAxis
    {
        get => _histogramOilXAxis;
        set
        {
            if (_histogramOilXAxis == value) return;
            _histogramOilXAxis = value;
            NotifyOfPropertyChange(() => HistogramOilXAxis);
        }
    }

    public LiveChartsCore.SkiaSharpView.Axis[] XAxes
    {
        get => _xAxes;
        set
        {
            if (_xAxes == value) return;
            _xAxes = value;
            NotifyOfPropertyChange(() => XAxes);
        }
    }
    
    public LiveChartsCore.SkiaSharpView.Axis[] YAxes
    {
        get => _yAxes;
        set
        {
            if (_yAxes == value) return;
            _yAxes = value;
            NotifyOfPropertyChange(() => YAxes);
        }
    }
    
    public LiveChartsCore.SkiaSharpView.Axis[] YHistogramAxes
    {
        get => _yHistogramAxes;
        set
        {
            if (_yHistogramAxes == value) return;
            _yHistogramAxes = value;
            NotifyOfPropertyChange(() => YHistogramAxes);
        }
    }
    
    /// <summary>
    /// The line-chart series are auto-properties without notification; every method that replaces
    /// or fills them raises the change event by hand.
    /// </summary>
    public ISeries[] ProteinSeries { get; set; }
    public ISeries[] MoistureSeries { get; set; }
    public ISeries[] CarbohydrateSeries { get; set; }
    public ISeries[] OilSeries { get; set; }
    
    public ISeries[] ProteinHistogramSeries { get; set; }
    public ISeries[] MoistureHistogramSeries { get; set; }
    public ISeries[] CarbohydrateHistogramSeries { get; set; }
    public ISeries[] OilHistogramSeries { get; set; }
    
    // Visibility

    public Visibility LineChartVisibility
    {
        get => _lineChartVisibility;
        set
        {
            _lineChartVisibility = value;
            NotifyOfPropertyChange(() => LineChartVisibility);
        }
    }

    private Visibility _histogramVisibility;

    public Visibility HistogramVisibility
    {
        get => _histogramVisibility;
        set { _histogramVisibility = value; NotifyOfPropertyChange(() => HistogramVisibility); }
    }

    private Visibility _proteinChartVisibility;

    public Visibility ProteinChartVisibility
    {
        get => _proteinChartVisibility;
        set { _proteinChartVisibility = value; NotifyOfPropertyChange(() => ProteinChartVisibility); }
    }

    private Visibility _moistureChartVisibility;

    public Visibility MoistureChartVisibility
    {
        get => _moistureChartVisibility;
        set { _moistureChartVisibility = value; NotifyOfPropertyChange(() => MoistureChartVisibility); }
    }

    private Visibility _carbohydrateChartVisibility;

    public Visibility CarbohydrateChartVisibility
    {
        get => _carbohydrateChartVisibility;
        set { _carbohydrateChartVisibility = value; NotifyOfPropertyChange(() => CarbohydrateChartVisibility); }
    }

    private Visibility _oilChartVisibility;

    public Visibility OilChartVisibility
    {
        get => _oilChartVisibility;
        set { _oilChartVisibility = value; NotifyOfPropertyChange(() => OilChartVisibility); }
    }

    private int _selectedChartVisibility;

    public int SelectedChartVisibility
    {
        get => _selectedChartVisibility;
        set { _selectedChartVisibility = value; NotifyOfPropertyChange(() => SelectedChartVisibility); }
    }

    private bool _showProtein;
    private bool _showMoisture;
    private bool _showCarbohydrate;
    private bool _forceHideOil;
    private bool _showOil;
    private bool _isPopupOpen;

    public bool ShowAll
    {
        get => _showAll;
        set
        {
            // The early return stops the mutual updates with the single-nutrient setters from
            // looping.
            if (_showAll == value) return;
            _showAll = value;
            // _showAll is already true before the single flags are cleared, and their setters only
            // touch ShowAll when given true, so clearing them does not re-enter this setter.
            if (_showAll)
            {
                ShowProtein = false;
                ShowMoisture = false;
                ShowCarbohydrate = false;
                ShowOil = false;
            }

            NotifyOfPropertyChange(() => ShowAll);

            ChartVisibilityDropdown();
        }
    }

    public bool ShowProtein
    {
        get => _showProtein;
        set
        {
            if (_showProtein == value) return;
            _showProtein = value;
            // Selecting one nutrient switches ShowAll off through its setter, which also refreshes
            // visibility before this setter refreshes it again. Clearing the last selected
            // nutrient does not turn ShowAll back on, so all four charts collapse.
            if (value) ShowAll = false;
            NotifyOfPropertyChange(() => ShowProtein);

            ChartVisibilityDropdown();
        }
    }

    public bool ShowMoisture
    {
        get => _showMoisture;
        set
        {
            if (_showMoisture == value) return;
            _showMoisture = value;
            if (value) ShowAll = false;
            NotifyOfPropertyChange(() => ShowMoisture);

            ChartVisibilityDropdown();
        }
    }

    public bool ShowCarbohydrate
    {
        get => _showCarbohydrate;
        set
        {
            if (_showCarbohydrate == value) return;
            _showCarbohydrate = value;
            if (value) ShowAll = false;
            NotifyOfPropertyChange(() => ShowCarbohydrate);

            ChartVisibilityDropdown();
        }
    }

    public bool ForceHideOil
    {
        get => _forceHideOil;
        set
        {
            if (_forceHideOil == value) return;
            _forceHideOil = value;
            NotifyOfPropertyChange(() => ForceHideOil);

            ChartVisibilityDropdown();
        }
    }

    public bool ShowOil
    {
        get
        {
            // The getter reports false while oil is force-hidden, but the setter compares against
            // the stored field, so a selection made while hidden comes back once ForceHideOil is
            // cleared.
            if (_forceHideOil) return false;
            return _showOil;
        }
        set
        {
            if (_showOil == value) return;
            
            if (value) ShowAll = false;
            _showOil = value;
            NotifyOfPropertyChange(() => ShowOil);
            
            ChartVisibilityDropdown();
        }
    }

    public bool IsPopupOpen
    {
        get => _isPopupOpen;
        set
        {
            if (_isPopupOpen == value) return;
            _isPopupOpen = value;
            NotifyOfPropertyChange(() => IsPopupOpen);
        }
    }

    public void TogglePopup()
    {
        IsPopupOpen = !IsPopupOpen;
    }

    /// <summary>
    /// Recomputes all four chart visibilities from the flags. For example, with ShowAll false,
    /// ShowMoisture true and ForceHideOil true, only the moisture chart is Visible, and oil stays
    /// Collapsed even if ShowAll is true.
    /// </summary>
    public void ChartVisibilityDropdown()
    {
        ProteinChartVisibility = ShowAll || ShowProtein ? Visibility.Visible : Visibility.Collapsed;
        MoistureChartVisibility = ShowAll || ShowMoisture ? Visibility.Visible : Visibility.Collapsed;
        CarbohydrateChartVisibility =
            ShowAll || ShowCarbohydrate ? Visibility.Visible : Visibility.Collapsed;
        OilChartVisibility = ForceHideOil ? Visibility.Collapsed : ShowAll || ShowOil ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowLineChart()
    {
        // The chart types are swapped using Hidden rather than Collapsed, so the inactive chart
        // keeps its layout space.
        HistogramVisibility = Visibility.Hidden;
        LineChartVisibility = Visibility.Visible;
    }

    public void ShowHistogram()
    {
        HistogramVisibility = Visibility.Visible;
        LineChartVisibility = Visibility.Hidden;
    }

    /// <summary>
    /// Resets the view to an empty state: the session and points are dropped, fresh empty series
    /// are created, and the populate calls then run on an empty collection. That yields empty line
    /// series and histograms built from no values, together with new histogram axes.
    /// </summary>
    public void ClearCharts(bool hideOil)
    {
        _logger.LogDebug("ClearCharts");
        Session = null;
        Measurements.Clear();
        // The first notification covers the cleared old collection; the second makes bindings pick
        // up the new instance assigned on the next line.
        NotifyOfPropertyChange(() => Measurements);
        Measurements = [];
        NotifyOfPropertyChange(() => Measurements);
        // Setting this before the series are rebuilt makes the oil visibility follow the new
        // session's setting right away.
        ForceHideOil = hideOil;
        ProteinSeries = null;
        MoistureSeries = null;
        CarbohydrateSeries = null;
        OilSeries = null;
        ProteinHistogramSeries = null;
        MoistureHistogramSeries = null;
        CarbohydrateHistogramSeries = null;
        OilHistogramSeries = null;
        NotifyOfPropertyChange(() => ProteinSeries);
        NotifyOfPropertyChange(() => MoistureSeries);
        NotifyOfPropertyChange(() => CarbohydrateSeries);
        NotifyOfPropertyChange(() => OilSeries);
        NotifyOfPropertyChange(() => ProteinHistogramSeries);
        NotifyOfPropertyChange(() => MoistureHistogramSeries);
        NotifyOfPropertyChange(() => CarbohydrateHistogramSeries);
        NotifyOfPropertyChange(() => OilHistogramSeries);
        InitDiagramSeries();
        InitHistogramSeries();
        PopulateLineCharts();
        PopulateHistograms();
    }

    public void SetupForSession(MeasurementSession session, List<UIMeasurement> measurements, bool hideOil)
    {
        ClearCharts(hideOil);
        Session = session;
        // The collection is replaced without an immediate notification; bindings learn of it at
        // the final notification below.
        Measurements = new ObservableCollection<UIMeasurement>(measurements);

        // With no measurements the x-axis limits are left untouched, so the previous session's
        // window remains.
        if (Measurements.Count > 0)
        {
            // The range is padded by one second on each side and converted to OLE Automation dates
            // (days as a double), which is the x unit of every point. MeasuredAt strings go
            // through DateTime.Parse, so a value that does not parse throws here.
            var minDate = Measurements.Min(m => DateTime.Parse(m.MeasuredAt)).AddSeconds(-1).ToOADate();
            var maxDate = Measurements.Max(m => DateTime.Parse(m.MeasuredAt)).AddSeconds(1).ToOADate();
            XAxes[0].MaxLimit = maxDate;
            XAxes[0].MinLimit = minDate;
        }

        PopulateLineCharts();
        PopulateHistograms();
        
        NotifyOfPropertyChange(() => XAxes);
        NotifyOfPropertyChange(() => Measurements);
    }
    
    /// <summary>
    /// Appends one live measurement to the end of the line charts. The point always goes into the
    /// main series (index 0), never the outlier series, and the histograms are not touched;
    /// UpdateHistograms refreshes those separately.
    /// </summary>
    public void AddMeasurement(UIMeasurement measurement, string sessionStartedAt)
    {
        Measurements.Add(measurement);
        
        var measurementDate = DateTime.Parse(measurement.MeasuredAt);
        
        AddValue(ProteinSeries, 0, measurement.Protein, measurementDate);
        AddValue(MoistureSeries, 0, measurement.Moisture, measurementDate);
        AddValue(CarbohydrateSeries, 0, measurement.Carbohydrate, measurementDate);
        AddValue(OilSeries, 0, measurement.Oil, measurementDate);
        
        // The window shows from 10 s before the newest point to 2 s after it, with the left edge
        // clamped to the session start. Example: a point 5 s after the session start gives a
        // minimum at the session start rather than 5 s before it, and a maximum 7 s after it.
        XAxes[0].MaxLimit = measurementDate.AddSeconds(2).ToOADate();
        // In OLE Automation date units 0.001 is a day fraction of about 86.4 seconds.
        XAxes[0].MinZoomDelta = 0.001;
        var sessionBeginningDate = DateTime.Parse(sessionStartedAt);
        var calculatedMinLimit = measurementDate.AddSeconds(-10);
        if (calculatedMinLimit < sessionBeginningDate)
        {
            calculatedMinLimit = sessionBeginningDate;
        }
        XAxes[0].MinLimit = calculatedMinLimit.ToOADate();
        NotifyOfPropertyChange(() => XAxes);
        NotifyOfPropertyChange(() => ProteinSeries);
        NotifyOfPropertyChange(() => MoistureSeries);
        NotifyOfPropertyChange(() => CarbohydrateSeries);
        NotifyOfPropertyChange(() => OilSeries);
    }

    /// <summary>
    /// Rebuilds only the histograms from the given session's stored values, or from the current
    /// measurements if those are empty; the line charts and Measurements are left as they are.
    /// </summary>
    public void UpdateHistograms(MeasurementSession session)
    {
        Session = session;
        PopulateHistograms();
        NotifyOfPropertyChange(() => ProteinHistogramSeries);
        NotifyOfPropertyChange(() => MoistureHistogramSeries);
        NotifyOfPropertyChange(() => CarbohydrateHistogramSeries);
        NotifyOfPropertyChange(() => OilHistogramSeries);
        NotifyOfPropertyChange(() => HistogramProteinXAxis);
        NotifyOfPropertyChange(() => HistogramMoistureXAxis);
        NotifyOfPropertyChange(() => HistogramCarbohydrateXAxis);
        NotifyOfPropertyChange(() => HistogramOilXAxis);
    }
    
    /// <summary>
    /// Raises the change event so views reread the setting after it was changed elsewhere.
    /// </summary>
    public void SetSimplifiedView()
    {
        NotifyOfPropertyChange(() => ShowSimplifiedView);
    }

    private void InitDiagramSeries()
    {
        // Each nutrient gets a two-element array: index 0 is the regular line and index 1 holds
        // outlier points. AddValue relies on this order.
        ProteinSeries =
        [
            Factory.CreateLineSeries("Protein", ThemeColor.ProteinSKColor),
            Factory.CreateOutlierLineSeries("Protein outlier", ThemeColor.OutlierSKColor)
        ];
        MoistureSeries =
        [
            Factory.CreateLineSeries("Moisture", ThemeColor.MoistureSKColor),
            Factory.CreateOutlierLineSeries("Moisture outlier", ThemeColor.OutlierSKColor)
        ];
        CarbohydrateSeries =
        [
            Factory.CreateLineSeries("Carbohydrate", ThemeColor.CarbohydrateSKColor),
            Factory.CreateOutlierLineSeries("Carbohydrate outlier", ThemeColor.OutlierSKColor)
        ];
        OilSeries =
        [
            Factory.CreateLineSeries("Oil", ThemeColor.OilSKColor),
            Factory.CreateOutlierLineSeries("Oil outlier", ThemeColor.OutlierSKColor)
        ];
        
        NotifyOfPropertyChange(() => ProteinSeries);
        NotifyOfPropertyChange(() => MoistureSeries);
        NotifyOfPropertyChange(() => CarbohydrateSeries);
        NotifyOfPropertyChange(() => OilSeries);
    }
    
    private void InitHistogramSeries()
    {
        // Histograms start from empty bin dictionaries using the current BinSize; the x-axes are
        // built later in PopulateHistograms.
        ProteinHistogramSeries = Factory.CreateHistogram(new Dictionary<double, int>(), 
            "Protein", new SolidColorPaint(ThemeColor.ProteinSKColor), BinSize);
        MoistureHistogramSeries = Factory.CreateHistogram(new Dictionary<double, int>(), 
            "Moisture", new SolidColorPaint(ThemeColor.MoistureSKColor), BinSize);
        CarbohydrateHistogramSeries = Factory.CreateHistogram(new Dictionary<double, int>(), 
            "Carbohydrate", new SolidColorPaint(ThemeColor.CarbohydrateSKColor), BinSize);
        OilHistogramSeries = Factory.CreateHistogram(new Dictionary<double, int>(), 
            "Oil", new SolidColorPaint(ThemeColor.OilSKColor), BinSize);
        
        NotifyOfPropertyChange(() => ProteinHistogramSeries);
        NotifyOfPropertyChange(() => MoistureHistogramSeries);
        NotifyOfPropertyChange(() => CarbohydrateHistogramSeries);
        NotifyOfPropertyChange(() => OilHistogramSeries);
    }

    private void PopulateLineCharts()
    {
        _logger.LogDebug($"PopulateLineCharts Count: {Measurements.Count}");
        // Points are appended to whatever the series already hold, so the series must be freshly
        // initialised first, or each point is drawn twice.
        foreach (var uiMeasurement in Measurements)
        {
            var measurementDate = DateTime.Parse(uiMeasurement.MeasuredAt);
            // IsOutlier is used directly as the series index: 0 places the point on the line and 1
            // places it in the outlier series. Any other value is out of range for the two-element
            // arrays.
            var outlierIndex = uiMeasurement.IsOutlier;
            AddValue(ProteinSeries, outlierIndex, uiMeasurement.Protein, measurementDate);
            AddValue(MoistureSeries, outlierIndex, uiMeasurement.Moisture, measurementDate);
            AddValue(CarbohydrateSeries, outlierIndex, uiMeasurement.Carbohydrate, measurementDate);
            AddValue(OilSeries, outlierIndex, uiMeasurement.Oil, measurementDate);
        }
        
        NotifyOfPropertyChange(() => ProteinSeries);
        NotifyOfPropertyChange(() => MoistureSeries);
        NotifyOfPropertyChange(() => CarbohydrateSeries);
        NotifyOfPropertyChange(() => OilSeries);
    }

    /// <summary>
    /// The x value is the timestamp as an OLE Automation date. The cast needs each series' Values
    /// to be an ObservableCollection&lt;ObservablePoint&gt;; any other collection type throws
    /// InvalidCastException. Adding to that collection lets the chart see the new point.
    /// </summary>
    private void AddValue(ISeries[] series, int index, double value, DateTime dateTime)
    {
        ((ObservableCollection<ObservablePoint>)series[index].Values).Add(
            new ObservablePoint(dateTime.ToOADate(), value));
    }

    private void PopulateHistograms()
    {
        _logger.LogDebug($"PopulateHistograms Count: {Measurements.Count}");
        // Session values are copied into new lists, so binning never works on the session's own
        // collections.
        var proteinValues = Session != null ? new List<double>(Session.ProteinHistogramValues) : [];
        var moistureValues = Session != null ? new List<double>(Session.MoistureHistogramValues) : [];
        var carbohydrateValues = Session != null ? new List<double>(Session.CarbohydrateHistogramValues) : [];
        var oilValues = Session != null ? new List<double>(Session.OilHistogramValues) : [];
        
        // Only the protein list decides the fallback. If the session has protein values, all four
        // nutrients use session data even if another nutrient's list is empty; otherwise all four
        // are binned from the displayed measurements.
        if (Session == null || proteinValues.Count == 0)
        {
            proteinValues = Measurements.Select(m => m.Protein).ToList();
            moistureValues = Measurements.Select(m => m.Moisture).ToList();
            carbohydrateValues = Measurements.Select(m => m.Carbohydrate).ToList();
            oilValues = Measurements.Select(m => m.Oil).ToList();
        }
        
        var proteinBins = Factory.CreateHistogramBins(proteinValues, BinSize);
        var moistureBins = Factory.CreateHistogramBins(moistureValues, BinSize);
        var carbohydrateBins = Factory.CreateHistogramBins(carbohydrateValues, BinSize);
        var oilBins = Factory.CreateHistogramBins(oilValues, BinSize);

        ProteinHistogramSeries = CreateAndDrawHistogram(proteinBins, "Protein", ThemeColor.ProteinSKColor, BinSize);
        MoistureHistogramSeries = CreateAndDrawHistogram(moistureBins, "Moisture", ThemeColor.MoistureSKColor, BinSize);
        CarbohydrateHistogramSeries = CreateAndDrawHistogram(carbohydrateBins, "Carbohydrate", ThemeColor.CarbohydrateSKColor, BinSize);
        OilHistogramSeries = CreateAndDrawHistogram(oilBins, "Oil", ThemeColor.OilSKColor, BinSize);

        NotifyOfPropertyChange(() => ProteinHistogramSeries);
        NotifyOfPropertyChange(() => MoistureHistogramSeries);
        NotifyOfPropertyChange(() => CarbohydrateHistogramSeries);
        NotifyOfPropertyChange(() => OilHistogramSeries);
        
        // Axes are rebuilt from the same bins as the series, so ticks and bars stay aligned. The
        // setters raise change only when a new array instance is assigned, and the explicit
        // notifications below repeat that.
        HistogramProteinXAxis = Factory.CreateHistogramXAxis(proteinBins, BinSize);
        HistogramMoistureXAxis = Factory.CreateHistogramXAxis(moistureBins, BinSize);
        HistogramCarbohydrateXAxis = Factory.CreateHistogramXAxis(carbohydrateBins, BinSize);
        HistogramOilXAxis = Factory.CreateHistogramXAxis(oilBins, BinSize);
        
        NotifyOfPropertyChange(() => HistogramProteinXAxis);
        NotifyOfPropertyChange(() => HistogramMoistureXAxis);
        NotifyOfPropertyChange(() => HistogramCarbohydrateXAxis);
        NotifyOfPropertyChange(() => HistogramOilXAxis);
        _logger.LogDebug("PopulateHistograms end");
    }

    private ISeries[] CreateAndDrawHistogram(Dictionary<double, int> bins, string name, SKColor color, double binSize)
    {
        return Factory.CreateHistogram(bins, name, new SolidColorPaint(color), binSize);
    }
}
