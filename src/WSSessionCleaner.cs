/*
 * Runs a loop that asks WSSessionManager, every 60 seconds, to drop sessions whose last activity
 * is older than the expiry window. Start blocks the calling thread, so it runs on a dedicated
 * thread. Stop only sets a flag, which the loop checks once a second, and Finished becomes true
 * once Start returns.
 */
using System.Collections.Generic;
using System.Threading;

namespace PelraLin
{
    public class WSSessionCleaner
    {
        // start cleanup 60 seconds
        private static int sessionCheckIntervalSecs = 60;
        private volatile bool finished = false;
        private volatile bool finishing = false;
        public bool Finished
        {
            get { return finished; }
        }
        /// <summary>
        /// Main Loop
        /// </summary>
        public void Start()
        {
            while (!finishing)
            {
                CleanUpInvalidSessions();
                for (int i = 0; i < sessionCheckIntervalSecs && !finishing; i++)
                {
                    Thread.Sleep(1000);
                }
            }
            finished = true;
        }
        public void CleanUpInvalidSessions()
        {
            List<string> sesIds = WSSessionManager.Instance.getSessionIds();
            foreach (string sesId in sesIds)
            {
                WSSessionManager.Instance.removeIfInvalid(sesId);
            }
        }

        public void Stop()
        {
            finishing = true;
        }
    }
}
