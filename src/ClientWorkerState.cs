namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Connection state of a client worker.
    /// </summary>
    public enum ClientWorkerState
    {
        NotInitialized,
        Connected,
        Reconnecting,
        Stopped
    }
}
