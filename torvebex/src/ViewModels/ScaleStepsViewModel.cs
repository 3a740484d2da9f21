/*
 * Guides a weighing step: it watches scale readings, detects when the mass stays above 1 g and
 * within 0.5 g of a baseline for 3 s, then publishes a completion event with that mass and closes
 * itself. Readings arrive through IScaleReader.Updated, are moved to the UI thread, and each one
 * drives HandleMeasurement's stability state (baseline, start time, progress 0 to 100). A 500 ms
 * DispatcherTimer, running only while the screen is active, shows the scale warning and cancels
 * stability when no reading has arrived or the last one is 3 s old. Exit publishes a cancel event
 * instead.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Caliburn.Micro;
using torvebex.Utils;

namespace torvebex.ViewModels;

public class ScaleStepsCompletedEvent
{
    /// <summary>
    /// HandleMeasurement creates this with the last stable reading in grams.
    /// </summary>
    public ScaleStepsCompletedEvent(double? filledCupMass = null)
    {
        FilledCupMass = filledCupMass;
    }

    public double? FilledCupMass { get; }
}

public class ScaleStepsCancelledEvent
{
}

public class ScaleStepsViewModel : Screen
{
    /// <summary>
    /// How long readings must stay within StableDelta of the baseline before the measurement
    /// completes.
    /// </summary>
    private static readonly TimeSpan StableTime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Age of the last reading at which the timer shows the warning and cancels stability.
    /// </summary>
    private static readonly TimeSpan StaleThreshold = TimeSpan.FromSeconds(3);
    
    private readonly IEventAggregator _aggregator;
    private readonly IScaleReader _scaleReader;
    private readonly ILoggerService _logger;

    private readonly DispatcherTimer _staleTimer;
    /// <summary>
    /// Latches after publishing, so HandleMeasurement ignores further readings until the next
    /// activation resets it.
    /// </summary>
    private bool _completed;

    private bool _stabilityActive;
    private double _stabilityBaseline;
    private DateTime _stabilityStartUtc;

    /// <summary>
    /// DateTime.MinValue means no reading has arrived since activation.
    /// </summary>
    private DateTime _lastReadingUtc;

    public ScaleStepsViewModel(IEventAggregator aggregator, IScaleReader scaleReader, ILoggerService logger)
    {
        _logger = logger;
        _aggregator = aggregator;
        _scaleReader = scaleReader;

        _scaleReader.Updated += OnScaleUpdated;

        _staleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _staleTimer.Tick += StaleTimerOnTick;
    }

    private double? _currentWeight;
    private const double NonZeroThreshold = 1.0; // g
    private const double StableDelta = 0.5;      // g

    public double? CurrentWeight
    {
        get => _currentWeight;
        private set
        {
            _currentWeight = value;
            NotifyOfPropertyChange(() => CurrentWeight);
            NotifyOfPropertyChange(() => CurrentWeightText);
        }
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal separator is always a point.
    /// </summary>
    public string CurrentWeightText =>
        CurrentWeight.HasValue ? CurrentWeight.Value.ToString("0.0", CultureInfo.InvariantCulture) : "-";

    private bool _isScaleWarningVisible;
    public bool IsScaleWarningVisible
    {
        get => _isScaleWarningVisible;
        private set
        {
            if (_isScaleWarningVisible == value)
                return;
            _isScaleWarningVisible = value;
            NotifyOfPropertyChange(() => IsScaleWarningVisible);
        }
    }

    public bool IsMeasurementDone => _completed;

    public bool IsStabilityActive => _stabilityActive;

    protected override Task OnActivateAsync(CancellationToken cancellationToken)
    {
        _completed = false;
        _stabilityActive = false;
        // Every activation starts a fresh measurement with the warning shown until the first
        // reading.
        _lastReadingUtc = DateTime.MinValue;

        IsScaleWarningVisible = true;
        StabilityProgress = 0;
        NotifyOfPropertyChange(() => IsStabilityActive); 

        _staleTimer.Start();
        return base.OnActivateAsync(cancellationToken);
    }

    protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        _staleTimer.Stop();

        if (close)
        {
            // Handlers are removed only on close; a deactivated screen still receives readings and
            // runs HandleMeasurement while its timer is stopped.
            _staleTimer.Tick -= StaleTimerOnTick;
            _scaleReader.Updated -= OnScaleUpdated;
        }

        return base.OnDeactivateAsync(close, cancellationToken);
    }
    private void OnScaleUpdated(ScaleReading reading)
    {
        Execute.OnUIThread(() =>
        {
            // A reading without a mass becomes 0.0, so HandleMeasurement treats it as an empty
            // scale and resets stability.
            CurrentWeight = reading.MassGrams ?? 0.0;
            // A reading with a default timestamp is given the current time, so a missing timestamp
            // does not look stale.
            _lastReadingUtc = reading.TimestampUtc == default ? DateTime.UtcNow : reading.TimestampUtc;
            IsScaleWarningVisible = false;
            _logger.LogDebug($"Current weight {CurrentWeight}");
            HandleMeasurement();
        });
    }
    
    private void StaleTimerOnTick(object sender, EventArgs e)
    {
        var now = DateTime.UtcNow;

        // No reading since activation: the weight is cleared and any stability window is dropped.
        if (_lastReadingUtc == DateTime.MinValue)
        {
            IsScaleWarningVisible = true;
            CurrentWeight = null;

            if (_stabilityActive)
            {
                _stabilityActive = false;
                StabilityProgress = 0;
                NotifyOfPropertyChange(() => IsStabilityActive);
            }
            return;
        }

        // For example, with the last reading at t, a tick at t+3.2 s shows the warning and a tick
        // at t+2.9 s hides it.
        IsScaleWarningVisible = (now - _lastReadingUtc) >= StaleThreshold;

        if (IsScaleWarningVisible && _stabilityActive)
        {
            _stabilityActive = false;
            StabilityProgress = 0;
            NotifyOfPropertyChange(() => IsStabilityActive);
        }
    }

    private void HandleMeasurement()
    {
        if (_completed)
            return;

        if (!CurrentWeight.HasValue)
            return;
        
        var v = CurrentWeight.Value;

        // Together this rejects any value at or below 1 g, e.g. 0.8 g or -5 g, and drops an active
        // window.
        if (Math.Abs(v) <= NonZeroThreshold || v <= 0.0)
        {
            if (_stabilityActive)
            {
                _stabilityActive = false;
                StabilityProgress = 0;
                NotifyOfPropertyChange(() => IsStabilityActive);
            }

            return;
        }

        var now = DateTime.UtcNow;

        // The first qualifying reading opens a window with itself as baseline.
        if (!_stabilityActive)
        {
            _stabilityActive = true;
            _stabilityBaseline = v;
            _stabilityStartUtc = now;
            StabilityProgress = 0;
            NotifyOfPropertyChange(() => IsStabilityActive);
            return;
        }

        // For a baseline of 150.0 g, a reading of 150.6 g restarts the window at 150.6, while
        // 150.4 g continues it; the baseline does not follow small drift.
        if (Math.Abs(v - _stabilityBaseline) > StableDelta)
        {
            _stabilityBaseline = v;
            _stabilityStartUtc = now;
            StabilityProgress = 0;
            return;
        }

        // Time is checked only when a reading arrives, so completion needs a reading at or after 3
        // s.
        var elapsed = now - _stabilityStartUtc;

        if (elapsed >= StableTime)
        {
            StabilityProgress = 100;
            _completed = true;
            _stabilityActive = false;
            NotifyOfPropertyChange(() => IsStabilityActive);
            
            NotifyOfPropertyChange(() => IsMeasurementDone);

            // Publishes the latest reading, not the baseline, and does not await the returned
            // task.
            _aggregator.PublishOnCurrentThreadAsync(new ScaleStepsCompletedEvent(v));

            _ = TryCloseAsync();
        }
        else if (elapsed <= TimeSpan.Zero)
        {
            // Covers a clock that has not advanced, or has gone back, since the window started.
            StabilityProgress = 0;
        }
        else
        {
            // For example, 1.5 s elapsed gives 1500 × 100 / 3000 = 50.
            StabilityProgress = (int)(elapsed.TotalMilliseconds * 100.0 / StableTime.TotalMilliseconds);
        }
    }
    
    private int _stabilityProgress;
    public int StabilityProgress
    {
        get => _stabilityProgress;
        set
        {
            if (_stabilityProgress == value)
                return;

            _stabilityProgress = value;
            NotifyOfPropertyChange(() => StabilityProgress);
        }
    }
    
    /// <summary>
    /// Only publishes the cancel event; it neither closes this screen nor stops the timer.
    /// </summary>
    public void Exit()
    {
        _aggregator.PublishOnCurrentThreadAsync(new ScaleStepsCancelledEvent());
    }
}
