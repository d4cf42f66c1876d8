namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// State of a monitored item as kept by the service.
    /// </summary>
    public enum MonitoredItemState
    {
        Monitoring,
        Paused,
        NoTagExist
    }
}
