/*
 * Wraps a System.Timers.Timer behind ITimer, the interface the context's constructor accepts. The
 * timer fires repeatedly on thread-pool threads, and Reset restarts the full interval by disabling
 * and then re-enabling it.
 */
using System.Timers;

namespace NationalInstruments.UDC.Engagement
{
    internal class TimerAdaptor : ITimer
    {
        private Timer timer;

        public TimerAdaptor(double interval)
        {
            timer = new Timer(interval);
        }

        public event ElapsedEventHandler Elapsed
        {
            add { timer.Elapsed += value; }
            remove { timer.Elapsed -= value; }
        }

        public double Interval => timer.Interval;

        public void Enable()
        {
            timer.Enabled = true;
        }

        public void Disable()
        {
            timer.Enabled = false;
        }

        public void Reset()
        {
            Disable();
            Enable();
        }
    }
}
