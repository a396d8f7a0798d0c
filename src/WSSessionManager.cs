/*
 * Keeps one process-wide in-memory map of web-service sessions keyed by session id, each session
 * tied to a database port. A port's stored sessions are loaded once, on first use of that port,
 * and the port is then recorded in initiatedPorts. Adding, validating or cleaning a session checks
 * this first. checkSessionValidityWithUpdate confirms a session against the database and refreshes
 * its LastActivity, while removeIfInvalid only compares the in-memory time. All state is static
 * and reached through the single Instance.
 */
using System.Linq;
using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    public class WSSessionManager
    {
        /// <summary>
        /// Expiry window in minutes: with 20, a session last active 25 minutes ago counts as
        /// expired, while one active 15 minutes ago does not.
        /// </summary>
        public static int sessionExpireMins = 20;

        private static readonly WSSessionManager mgr = new WSSessionManager();
        /// <summary>
        /// Shared by the cleaner thread and by every caller of the public methods.
        /// </summary>
        private static ThreadSafeDictionary<string, WSSession> sessionList = new ThreadSafeDictionary<string, WSSession>();
        /// <summary>
        /// Ports whose stored sessions are already in memory; the list also serves as the lock that
        /// serialises loading.
        /// </summary>
        private static System.Collections.Generic.List<int> initiatedPorts = new System.Collections.Generic.List<int>();

        private WSSessionManager()
        {

        }
        public static WSSessionManager Instance
        {
            get
            {
                return mgr;
            }
        }

        private void checkSessionsLoaded(int port)
        {
            // initSessionsFromDatabase takes this same lock again, which is allowed because a
            // thread can re-enter a lock it already holds.
            lock (initiatedPorts)
            {
                if (!initiatedPorts.Contains(port))
                {
                    initSessionsFromDatabase(port);
                }
            }
        }
        private void addSessions(System.Collections.Generic.List<WSSession> sessions)
        {
            if (sessions != null)
            {
                foreach(WSSession itm in sessions)
                {
                    // When called from initSessionsFromDatabase the port is already marked, so
                    // this check does not start another load.
                    checkSessionsLoaded(itm.Port);
                    sessionList[itm.SessionId] = itm;
                }
            }
        }
        public void addSession(WSSession session)
        {
            if (session != null)
            {
                // Loading the port first means its stored copy of this session cannot later
                // overwrite the new in-memory one when the load succeeds.
                checkSessionsLoaded(session.Port);
                {
                    sessionList[session.SessionId] = session;
                }
            }
        }
        public void initSessionsFromDatabase(int port)
        {
            try
            {
                // setConnectionString switches this thread's database connection to this port, so
                // the query below reads that port's database. The lock keeps the cleaner and the
                // request threads from loading a port twice.
                lock (initiatedPorts)
                if ((!initiatedPorts.Contains(port)) && OfficeDBConnection.setConnectionString(port))
                {
                    // The cutoff passed here is now minus sessionExpireMins.
                    var sessions = WSSessionRepository.getSessions(System.DateTime.Now.AddMinutes(-1 * sessionExpireMins));
                    // Added after the load so an exception leaves the port unmarked and loading is
                    // retried later; before addSessions, whose port check would otherwise reload
                    // the port without end.
                    initiatedPorts.Add(port);
                    addSessions(sessions);
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged, or printed to the console when logging is off, and then
                // swallowed, so callers never see an exception and the port stays unmarked.
                if (ZedLog.IsLogging())
                {
                    ZedLog.Log(LogCategory.Error, "Error: initSessionsFromDatabase - Port:" + port + " Message " + ex.Message);
                }
                else
                {
                    System.Console.WriteLine("Error: initSessionsFromDatabase - Port:" + port + " Message " + ex.Message);
                }
            }
        }

        public WSSession checkSessionValidityWithUpdate(string sessionId)
        {
            // An id not found in memory leads to null without touching the database.
            WSSession sess = sessionList[sessionId];
            if (sess != null)
            {
                checkSessionsLoaded(sess.Port);
                // The time before the update is passed to the repository alongside the expiry
                // cutoff.
                System.DateTime tmOld = System.DateTime.Now;
                OfficeDBConnection.setConnectionString(sess.Port);
                bool ok = WSSessionRepository.updateSessionActivity(sessionId, System.DateTime.Now.AddMinutes(-1 * sessionExpireMins), tmOld);
                if (ok)
                {
                    // The in-memory time is set after the database call succeeds, so it is
                    // slightly later than tmOld.
                    sess.LastActivity = System.DateTime.Now;
                    sessionList[sessionId] = sess;
                    return sess;
                }
                else
                {
                    //not 'new'/in memory and record not found - expired
                    sessionList.Remove(sessionId);
                    return null;
                }
            }
            else
                return null;
        }

        public System.Collections.Generic.List<string> getSessionIds()
        {
            // Returns a snapshot, so the cleaner can remove sessions while it walks the ids.
            return sessionList.Keys.ToList();
        }

        /// <summary>
        /// Uses only the in-memory LastActivity and leaves the database record untouched; e.g. with
        /// a 20-minute window, a session last active 21 minutes ago is removed.
        /// </summary>
        public void removeIfInvalid(string sessionId)
        {
            WSSession sess = sessionList[sessionId];
            if (sess != null)
            {
                checkSessionsLoaded(sess.Port);
                System.DateTime tm = sess.LastActivity;
                if (tm.CompareTo(System.DateTime.Now.AddMinutes(-1 * sessionExpireMins)) < 0)
                {
                    sessionList.Remove(sessionId);
                }
            }
        }

    }
}
