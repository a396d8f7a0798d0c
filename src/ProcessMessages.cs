using System.Threading.Tasks;
using System.Timers;
using Renmera.Common;

namespace PelraLin
{
    public class ProcessMessages
    {
        /// <summary>
        /// Skips the tick while the previous run is still going, so one processor never runs twice
        /// at the same time.
        /// </summary>
        private void timerEvent(object source, ElapsedEventArgs e)
        {
            if (messageProcessor == null)
            {
                return;
            }
            if (task != null && task.Status == TaskStatus.Running)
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
            if (task != null && task.Status == TaskStatus.Running)
            {
                // Waits for an in-progress run so the timer is not disposed mid-run. Calling this
                // before Start throws because timer is null.
                Task.WaitAll(task);
            }
            timer.Stop();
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
    }
}
