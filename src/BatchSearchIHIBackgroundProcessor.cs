/*
 * Runs the IHI batch jobs in a background loop: each pass reads Session1, Session2 and so on from
 * the app server ini file until a section has an empty PatientsDatabasePath. For each database it
 * points the shared static connection string there and, when HI is enabled, runs BatchPopulateIHI
 * then BatchVerifyIHI. Stop sets finishing, which Start checks between databases and every second
 * of the delay; Finished turns true once Start's loop ends.
 */
namespace PelraLin
{
    using System;
    using System.Threading;
    using Renmera.Common;
    using Renmera.Office.Data;

    public class BatchSearchIHIBackgroundProcessor
    {
        private volatile bool finished = false;
        private volatile bool finishing = false;

        public bool Finished { get { return finished; } }

        public BatchSearchIHIBackgroundProcessor()
        {
        }

        public void Start()
        {
            while(!finishing) 
            {
                BatchSearchAllDatabases();
                // Sleeping in one-second steps lets Stop end the wait within about a second
                // instead of after the full delay.
                for (int i = 0; i < Config.BatchSearchDelaySeconds && !finishing; i++)
                {
                    Thread.Sleep(1000);
                }
            }

            finished = true;
        }

        public void BatchSearchAllDatabases()
        {
            int session = 1;
            string patientsDatabase = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Session" + session.ToString(), "PatientsDatabasePath");
            while (!finishing && patientsDatabase.Length > 0)
            {
                BatchSearchDatabase(patientsDatabase);

                session++;
                patientsDatabase = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Session" + session.ToString(), "PatientsDatabasePath");
            }
        }

        public void BatchSearchDatabase(string patientsDatabase)
        {
            try
            {
                // The connection string is static, so the jobs must run one database at a time.
                OfficeDBConnection.OfficeDBConnectionString = patientsDatabase;

                if (Configuration.HIEnabled())
                {
                    BatchPopulateIHI batchPopulateIHI = new BatchPopulateIHI();
                    batchPopulateIHI.BatchSearchIHIProcess();

                    BatchVerifyIHI batchVerifyIHI = new BatchVerifyIHI();
                    batchVerifyIHI.BatchSearchIHIProcess();
                }
            }
            catch (Exception ex)
            {                
                ZedLog.LogError(ex, "BatchSearchDatabase");
            }
        }

        public void Stop()
        {
            finishing = true;
        }
    }
}
