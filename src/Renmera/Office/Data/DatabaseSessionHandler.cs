/*
 * Walks the numbered session sections of the application server's ini file in order and collects
 * each port and patients database path.
 */
using System.Collections.Generic;
using System.Globalization;
using PelraLin;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Reads the practices' databases from CRS_App_Server.ini: [Session1], [Session2], ... up to
    /// the first section without a PatientsDatabasePath.
    /// </summary>
    public static class DatabaseSessionHandler
    {
        public static List<DatabaseSession> GetSessions()
        {
            var sessions = new List<DatabaseSession>();
            string ini = Config.CRSAppServerIniFilename;
            for (int i = 1; ; i++)
            {
                string section = "Session" + i.ToString(CultureInfo.InvariantCulture);
                string path = IniFileUtils.GetIniSetting(ini, section, "PatientsDatabasePath");
                // The loop ends only at the first empty path, so with a gap such as Session1
                // followed by Session3, Session3 is never read.
                if (path.Length == 0)
                {
                    break;
                }
                int port;
                // A section whose ServerPort is not a whole number is skipped, but the loop goes
                // on to the next section.
                if (int.TryParse(IniFileUtils.GetIniSetting(ini, section, "ServerPort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                {
                    sessions.Add(new DatabaseSession { ServerPort = port, PatientsDatabasePath = path });
                }
            }
            return sessions;
        }
    }
}
