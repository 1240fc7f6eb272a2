namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Watches the client process that the helper serves.
    /// </summary>
    public interface IProcessWatcher
    {
        /// <summary>
        /// Gets the id of the watched process.
        /// </summary>
        int ProcessId { get; }

        /// <summary>
        /// Gets a value indicating whether the watched process still runs.
        /// </summary>
        bool IsProcessRunning { get; }
    }
}
