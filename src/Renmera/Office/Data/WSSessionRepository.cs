/*
 * Stores web service sessions as rows of Web_Sessions in the database the calling thread has
 * switched to, so the thread must select the practice's database before each call.
 * startSessionForUser inserts a row with a fresh id, and getSessions reads the rows active since a
 * given time. updateSessionActivity extends a session only while it has not expired, checking and
 * stamping in a single update. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Web service sessions kept in the current database (table Web_Sessions), so they outlive a
    /// restart of the service.
    /// </summary>
    public static class WSSessionRepository
    {
        /// <summary>
        /// Starts and stores a new session for the user on the practice's port.
        /// </summary>
        public static WSSession startSessionForUser(string userId, string port)
        {
            // The id is a new GUID in "N" format, 32 hex digits with no hyphens. A port that is
            // not an integer throws here, before anything is stored.
            var session = new WSSession
            {
                SessionId = Guid.NewGuid().ToString("N"),
                UserId = userId,
                Port = int.Parse(port, CultureInfo.InvariantCulture),
                LastActivity = DateTime.Now
            };
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "insert into Web_Sessions (Session_ID, User_ID, Server_Port, Started, Last_Activity) " +
                    "values (@Session_ID, @User_ID, @Server_Port, @Now, @Now)", conn))
                {
                    DbUtils.AddParameter(cmd, "Session_ID", session.SessionId);
                    DbUtils.AddParameter(cmd, "User_ID", userId);
                    DbUtils.AddParameter(cmd, "Server_Port", session.Port);
                    // @Now is bound once and used for both Started and Last_Activity, so a new
                    // session starts with the two equal.
                    DbUtils.AddParameter(cmd, "Now", session.LastActivity);
                    cmd.ExecuteNonQuery();
                }
            }
            return session;
        }

        /// <summary>
        /// The sessions used since the given time.
        /// </summary>
        public static List<WSSession> getSessions(DateTime since)
        {
            var sessions = new List<WSSession>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Session_ID, User_ID, Server_Port, Last_Activity from Web_Sessions where Last_Activity >= @Since", conn))
                {
                    // The bound is inclusive, so a session last active exactly at since is
                    // returned.
                    DbUtils.AddParameter(cmd, "Since", since);
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Only User_ID is read as nullable. A null in any of the other three
                            // columns makes the read throw.
                            sessions.Add(new WSSession
                            {
                                SessionId = dr.GetString(0),
                                UserId = dr.IsDBNull(1) ? null : dr.GetString(1),
                                Port = dr.GetInt32(2),
                                LastActivity = dr.GetDateTime(3)
                            });
                        }
                    }
                }
            }
            return sessions;
        }

        /// <summary>
        /// Sets the session's last activity to now when it was last used at or after
        /// expiredBefore; false for an expired or unknown session.
        /// </summary>
        public static bool updateSessionActivity(string sessionId, DateTime expiredBefore, DateTime now)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The id match and the expiry test sit in one statement, so an expired session is
                // never revived. With Last_Activity 10:00 and expiredBefore 10:05, no row changes
                // and the method returns false, the same result as for an unknown id.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Web_Sessions set Last_Activity = @Now where Session_ID = @Session_ID and Last_Activity >= @ExpiredBefore", conn))
                {
                    DbUtils.AddParameter(cmd, "Now", now);
                    DbUtils.AddParameter(cmd, "Session_ID", sessionId);
                    DbUtils.AddParameter(cmd, "ExpiredBefore", expiredBefore);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
    }
}
