/*
 * Sets up one shared test environment per process. Init points the data layer at the test database
 * on every call. Only the first call picks a free loopback port, builds a temporary Office server
 * folder with log and trustedca subfolders and a CRS_App_Server.ini carrying that port and the
 * database path, then records the folder in the registry. OfficeDir marks that setup is done, and
 * a lock serialises the check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Renmera.Office.Data;
using Xunit;

// The tests share one database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraLin.Tests
{
    /// <summary>
    /// Points the program at a test Office server folder (registry value OfficeServerLocation) whose
    /// CRS_App_Server.ini names the test database that the test command made from db/schema.sql.
    /// </summary>
    public static class TestEnv
    {
        /// <summary>
        /// The PELRALIN_TEST_DB environment variable, when set, replaces the default local Firebird
        /// path.
        /// </summary>
        public static readonly string Database = Environment.GetEnvironmentVariable("PELRALIN_TEST_DB") ?? "localhost:/var/lib/firebird/3.0/data/pelralin_test.fdb";
        public const string ServerPort = "3050";
        public static string OfficeDir { get; private set; }
        /// <summary>The checkout: tests run from tests/bin/Release.</summary>
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location), "..", "..", ".."));
        public static int ServicePort { get; private set; }
        private static readonly object sync = new object();

        public static void Init()
        {
            lock (sync)
            {
                // Set before the early return so every call resets the connection string, even
                // after setup has run.
                OfficeDBConnection.OfficeDBConnectionString = Database;
                if (OfficeDir != null)
                    return;
                ServicePort = FreePort();
                // A GUID folder name keeps separate runs from sharing a folder.
                string dir = Path.Combine(Path.GetTempPath(), "pelralin-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "trustedca"));
                Directory.CreateDirectory(Path.Combine(dir, "log"));
                File.WriteAllText(Path.Combine(dir, "CRS_App_Server.ini"),
                    "[TRACELOG]\nRenmeraOfficeHILogLevel=9\nRenmeraOfficeHIZipLog=no\nLogPath=" + Path.Combine(dir, "log") + "\n" +
                    "[Configuration]\nOfficeHIServicePort=" + ServicePort + "\nSMSRetryIntervalMinutes=0\nSMSAttemptLimit=3\nSMSReceiveIntervalMinutes=1\n" +
                    "[OfficeHIService]\nRunRestService=Yes\n" +
                    "[Session1]\nPatientsDatabasePath=" + Database + "\nServerPort=" + ServerPort + "\n" +
                    "[RenmeraClinicalService]\nPort=9812\n");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Office Instances", "OfficeServerLocation", dir);
                OfficeDir = dir;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system assign an unused port, which can be read once the
            // listener is bound by Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
