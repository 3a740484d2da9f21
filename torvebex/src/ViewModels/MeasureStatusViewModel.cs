/*
 * Backs a measurement status screen. It holds a status message and a current measurement stage,
 * with boolean checks for three stages that a view can bind to. The auto-stop setting decides the
 * hint text and whether the stop button shows. The stop action publishes a SessionStoppedEvent on
 * the aggregator, and deactivation unsubscribes this instance.
 */
using Caliburn.Micro;
using torvebex.Database;
using torvebex.Properties;

namespace torvebex.ViewModels;

public class SessionStoppedEvent
{
    
}

public class MeasureStatusViewModel : Screen
{
    private readonly AppSettings _settings;
    private readonly IEventAggregator _aggregator;

    private string _measureStatusContent;
    
    public string MeasureStatusContent
    {
        get => _measureStatusContent;
        set
        {
            _measureStatusContent = value;
            NotifyOfPropertyChange(()=>MeasureStatusContent);
        }
    }

    /// <summary>
    /// Returns an empty string, not null, when auto-stop is off.
    /// </summary>
    public string AutoStop
    {
        get
        {
            if (_settings.AutoStop)
            {
                return Properties.Resources.MeasurementWillBeAutoStopped;
            }
            return  "";
        }
    }
    /// <summary>
    /// The stop button is offered only when the session will not stop by itself.
    /// </summary>
    public bool ShowStopButton => !_settings.AutoStop;

    private MeasurementStatus _currentStatus;
    public MeasurementStatus CurrentStatus
    {
        get => _currentStatus;
        set
        {
            _currentStatus = value;
            NotifyOfPropertyChange(()=>CurrentStatus);
            // The stage flags are computed from CurrentStatus and have no setters, so they must be
            // notified here or bound views keep stale values.
            NotifyOfPropertyChange(()=>IsWaitingDelay);
            NotifyOfPropertyChange(()=>IsReferencing);
            NotifyOfPropertyChange(()=>IsPourSample);
        }
    }
    
    public MeasureStatusViewModel(AppSettings settings, IEventAggregator aggregator)
    {
        _settings = settings;
        _aggregator = aggregator;
        // A new screen starts in the delay stage with the wait message.
        CurrentStatus = MeasurementStatus.WaitingDelay;
        MeasureStatusContent = Resources.Wait;
    }
    
    public void StopSessionButton()
    {
        LoggerService.Instance.LogDebug("StopSession");
        // This only announces the stop request to subscribers of SessionStoppedEvent; this view
        // model does not stop the session itself.
        _aggregator.PublishOnCurrentThreadAsync(new SessionStoppedEvent());
    }

    protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        // Removes this instance from the aggregator's subscribers whenever the screen deactivates,
        // whether or not it is closing.
        _aggregator.Unsubscribe(this);
        return base.OnDeactivateAsync(close, cancellationToken);
    }
    
    /// <summary>
    /// At most one of these is true at a time, since each compares CurrentStatus to a different
    /// stage.
    /// </summary>
    public bool IsWaitingDelay => CurrentStatus == MeasurementStatus.WaitingDelay;
    public bool IsReferencing => CurrentStatus == MeasurementStatus.Referencing;
    public bool IsPourSample => CurrentStatus == MeasurementStatus.PourSample;

}
