using System.Threading.Tasks;
using System.Timers;
using Renmera.Common;

namespace PelraLin
{
    public class ProcessMessages
    {
        /// <summary>
        /// Skips the tick while the previous run is still queued or going, so one processor never
        /// runs twice at the same time.
        /// </summary>
        private void timerEvent(object source, ElapsedEventArgs e)
        {
            if (messageProcessor == null)
            {
                return;
            }
            // Ticks come on pool threads, so the check and the new task are made under one lock; a
            // tick that fired just before a stop starts nothing.
            lock (sync)
            {
                if (timer == null || !timer.Enabled || (task != null && !task.IsCompleted))
                {
                    return;
                }

                // Created and started separately so the check above sees the newest task.
                task = new Task(() =>
                {
                    messageProcessor.ProcessMessages();
                });
                task.Start();
            }
        }

        public void StartProcessMessages()
        {
            if (messageProcessor == null)
            {
                return;
            }
            if (timer == null)
            {
                messageProcessor.ReadTimerConfigValues();

                // The interval is read once when the timer is first created. Config changes need a
                // stop and start.
                timer = new System.Timers.Timer(messageProcessor.TimerIntervalInSeconds() * 1000);    
                timer.AutoReset = true;
                timer.Elapsed += new ElapsedEventHandler(timerEvent);
                timer.Enabled = true;
            }
            if (timer.Enabled == false)
            {
                timer.Start();
            }
        }

        public void StopProcessMessages()
        {
            // Nothing to stop before Start, after a Start without a processor, or a second time.
            if (timer == null)
            {
                return;
            }
            // The timer stops first so no tick starts a new run during the wait.
            timer.Stop();
            lock (sync)
            {
                if (task != null && !task.IsCompleted)
                {
                    // Waits for a queued or in-progress run so the timer is not disposed mid-run.
                    Task.WaitAll(task);
                }
            }
            timer.Dispose();
            timer = null;
        }

        public ProcessMessages(IMessageProcessor processor)
        {
            messageProcessor = processor;
        }

        IMessageProcessor messageProcessor;
        System.Timers.Timer timer;
        Task task;
        readonly object sync = new object();
    }
}
