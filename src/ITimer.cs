using System.Timers;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Interface used for implementing timer.
    /// </summary>
    internal interface ITimer
    {
        /// <summary>
        /// This event fires when we receives the timeout.
        /// </summary>
        event ElapsedEventHandler Elapsed;

        /// <summary>
        /// This property gets the interval.
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// This method will reset the timer.
        /// </summary>
        void Reset();

        /// <summary>
        /// This method enables the an elapsed event to be raised.
        /// </summary>
        void Enable();

        /// <summary>
        /// This method stops the delegate to raise an elapsed event.
        /// </summary>
        void Disable();
    }
}
