using System;
using System.Configuration;
using System.Data.Common;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;

namespace Renmera.Office.Data
{
    /// <summary>
    /// The Office (Firebird) database the data layer works on: switched per request, on the
    /// request's own thread, to the practice (port) being served.
    /// </summary>
    public static class OfficeDBConnection
    {
        /// <summary>
        /// The date-time format of dates and times in REST requests and replies.
        /// </summary>
        public const string RequestFriendlyDateTimeFormat = "yyyy-MM-dd'T'HH:mm";

        /// <summary>
        /// The date format of REST requests and replies (dates of birth, progress notes).
        /// </summary>
        public const string RequestFriendlyDateFormat = "yyyy-MM-dd";

        /// <summary>
        /// The database path, "host:path" or a local path, as [SessionN] PatientsDatabasePath gives it.
        /// Each thread keeps the path it set, so concurrent requests do not switch each other's
        /// database; a thread that set none reads the path set last by any thread.
        /// </summary>
        public static string OfficeDBConnectionString
        {
            get { return threadConnectionString ?? lastConnectionString; }
            set { threadConnectionString = value; lastConnectionString = value; }
        }

        [ThreadStatic]
        private static string threadConnectionString;
        private static string lastConnectionString;

        // Read once, when the class is first used: under Mono the first use of System.Web in a
        // second AppDomain (a test runner's) empties AppSettings.
        private static readonly string databaseUser;
        private static readonly string databasePassword;

        static OfficeDBConnection()
        {
            databaseUser = ConfigurationManager.AppSettings["DatabaseUser"];
            databasePassword = ConfigurationManager.AppSettings["DatabasePassword"];
        }

        /// <summary>
        /// A new, unopened connection to OfficeDBConnectionString with the user and password of
        /// App.config (DatabaseUser, DatabasePassword). A host may carry a port ("host/3051").
        /// </summary>
        public static DbConnection OfficeDBConnectionFactory()
        {
            string path = OfficeDBConnectionString ?? "";
            var builder = new FbConnectionStringBuilder();
            builder.DataSource = "localhost";
            builder.Database = path;
            int colon = path.IndexOf(':');
            // A colon at index 1 is a drive letter ("C:\..."), not a host.
            if (colon > 1)
            {
                string host = path.Substring(0, colon);
                builder.Database = path.Substring(colon + 1);
                int slash = host.IndexOf('/');
                if (slash > 0)
                {
                    builder.Port = int.Parse(host.Substring(slash + 1), CultureInfo.InvariantCulture);
                    host = host.Substring(0, slash);
                }
                builder.DataSource = host;
            }
            builder.UserID = databaseUser;
            builder.Password = databasePassword;
            builder.Charset = "UTF8";
            builder.Dialect = 3;
            // No enlisting: Mono's WCF can leave a completed ambient transaction on its threads.
            builder.Enlist = false;
            return new FbConnection(builder.ConnectionString);
        }

        /// <summary>
        /// A command holding sql for the connection.
        /// </summary>
        public static DbCommand getPatientsCommand(string sql, DbConnection conn)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        /// <summary>
        /// Switches to the database of the [SessionN] whose ServerPort is port; false (and no
        /// switch) when there is none.
        /// </summary>
        public static bool setConnectionString(int port)
        {
            foreach (var session in DatabaseSessionHandler.GetSessions())
            {
                if (session.ServerPort == port)
                {
                    OfficeDBConnectionString = session.PatientsDatabasePath;
                    return true;
                }
            }
            return false;
        }

        public static bool setConnectionString(string port)
        {
            int number;
            return int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && setConnectionString(number);
        }

        /// <summary>
        /// As setConnectionString, but a missing or unknown port switches to the default
        /// database, that of the first [SessionN]; returns whether the port itself was found.
        /// </summary>
        public static bool setDefaultConnectionString(string port)
        {
            if (setConnectionString(port))
            {
                return true;
            }
            var sessions = DatabaseSessionHandler.GetSessions();
            if (sessions.Count > 0)
            {
                OfficeDBConnectionString = sessions[0].PatientsDatabasePath;
            }
            return false;
        }
    }
}
