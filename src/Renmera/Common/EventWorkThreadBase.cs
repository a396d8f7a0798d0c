using System;
using System.Threading;

namespace Renmera.Common
{
    /// <summary>
    /// A named background thread that runs EventWork after a first delay and then at every
    /// interval until Stop.
    /// </summary>
    public abstract class EventWorkThreadBase
    {
        private readonly string name;
        private readonly int firstDelayMs;
        private readonly int intervalMs;
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread thread;

        protected EventWorkThreadBase(string name, int firstDelayMs, int intervalMs)
        {
            this.name = name;
            this.firstDelayMs = firstDelayMs;
            this.intervalMs = intervalMs;
        }

        /// <summary>
        /// The work done at each interval.
        /// </summary>
        protected abstract void EventWork();

        public void Start()
        {
            stopEvent.Reset();
            thread = new Thread(Run) { Name = name, IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Signals the thread to end and waits a little for it.
        /// </summary>
        public void Stop()
        {
            stopEvent.Set();
            if (thread != null)
                thread.Join(5000);
        }

        private void Run()
        {
            int wait = firstDelayMs;
            while (!stopEvent.WaitOne(wait))
            {
                try
                {
                    EventWork();
                }
                catch (Exception ex)
                {
                    ZedLog.LogError(ex, name + " thread");
                }
                wait = intervalMs;
            }
        }
    }
}
