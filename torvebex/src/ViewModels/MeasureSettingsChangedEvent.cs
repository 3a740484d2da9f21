/*
 * Defines message classes: three empty ones act as bare signals, one carries a flag for disabling
 * navigation, and one carries a collection status given at construction.
 */
namespace torvebex.ViewModels;

public class MeasureSettingsChangedEvent
{
    
}

public class SettingsFinalizedEvent
{
    
}
public class SettingsOpened
{
    
}
public class MeasurementEvent
{
    public bool DisableNavigation { get; set; }

    public MeasurementEvent(bool disableNavigation)
    {
        DisableNavigation = disableNavigation;
    }
}

public class MeasureCollectEvent
{
    public MeasurementCollectStatus status { get; set; }

    public MeasureCollectEvent(MeasurementCollectStatus status)
    {
        this.status = status;
    }
}
