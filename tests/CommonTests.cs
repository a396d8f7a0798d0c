/*
 * Tests the shared service plumbing around the HI operations: command-line install and uninstall
 * through Main, reading office database paths and other INI settings, the level-filtered log with
 * its archive of an older day's file, the repeating worker thread, the null-returning dictionary,
 * and parameter binding. RunMain swaps Console.Out for a buffer around one reflected call to Main.
 * Tests that change process-wide state restore it in a finally block, so later tests see the
 * original. That state is an environment variable, the shared INI file and the logger.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Threading;
using Renmera.Common;
using Renmera.Office.Data;
using Xunit;

namespace PelraLin.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Main is non-public and static, so it is reached by reflection. args is wrapped in an
        /// object array so Invoke passes the whole string array as Main's one parameter instead of
        /// spreading it. Console.Out is restored in finally, so a throwing Main does not leave the
        /// console captured.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string TempDir()
        {
            // Each call makes a new folder named from a 32-digit hex Guid, so tests never share
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "pelralin-common-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void InstallAndUninstall_RecordTheServiceThroughSc_AndReportItsFailures()
        {
            TestEnv.Init();
            // Keeps the previous value so the finally block can restore it, or remove the variable
            // when it was unset, since setting null deletes it.
            string previous = Environment.GetEnvironmentVariable("SC_SERVICES_DIR");
            string services = TempDir();
            Environment.SetEnvironmentVariable("SC_SERVICES_DIR", services);
            try
            {
                // A successful install leaves one definition file in the folder, named by the
                // lower-cased service name, holding key=value lines that each end in a bare
                // newline.
                string output = RunMain("-i");
                Assert.Contains("[SC] CreateService SUCCESS", output);
                string definition = File.ReadAllText(Path.Combine(services, OfficeHIService.serviceName.ToLowerInvariant()));
                Assert.Contains("SERVICE_NAME=OfficeHIService\n", definition);
                Assert.Contains("BINARY_PATH_NAME=" + typeof(Program).Assembly.Location + "\n", definition);
                Assert.Contains("DISPLAY_NAME=Renmera Office HI\n", definition);
                Assert.Contains("START_TYPE=auto\n", definition);
                Assert.Contains("DESCRIPTION=Renmera Office HI Integration Service\n", definition);

                // The long form --install is accepted too. Installing again fails, prints both the
                // sc error text and the service's own failure line, and leaves the single file in
                // place.
                output = RunMain("--install");
                Assert.Contains("[SC] CreateService FAILED 1073", output);
                Assert.Contains("The specified service already exists.", output);
                Assert.Contains("Failed to install service OfficeHIService.", output);
                Assert.Single(Directory.GetFiles(services));

                // Uninstall deletes the file; a second uninstall fails and prints its own failure
                // line.
                output = RunMain("-u");
                Assert.Contains("[SC] DeleteService SUCCESS", output);
                Assert.DoesNotContain("Failed to uninstall", output);
                Assert.Empty(Directory.GetFiles(services));

                output = RunMain("-u");
                Assert.Contains("FAILED 1060", output);
                Assert.Contains("Failed to uninstall service OfficeHIService.", output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SC_SERVICES_DIR", previous);
            }
        }

        [Fact]
        public void GetOfficeDatabases_ReadsSessionsUntilAGap_KeepingARepeatedPathOnce()
        {
            TestEnv.Init();
            string ini = Path.Combine(TestEnv.OfficeDir, "CRS_App_Server.ini");
            string original = File.ReadAllText(ini);
            try
            {
                // Session1 and Session3 share a path, session2 is lower case with a padded key and
                // value, and there is no Session4. Reading therefore stops before Session5, and
                // the expected result is a.fdb then b.fdb, each once, in section order.
                File.WriteAllText(ini,
                    "[Session1]\nPatientsDatabasePath=host:/a.fdb\n" +
                    "; the next section is written in lower case\n[session2]\n  patientsdatabasepath = host:/b.fdb  \n" +
                    "[Session3]\nServerPort=3050\nPatientsDatabasePath=host:/a.fdb\n" +
                    "[Session5]\nPatientsDatabasePath=host:/after-gap.fdb\n");

                Assert.Equal(new List<string> { "host:/a.fdb", "host:/b.fdb" }, Config.GetOfficeDatabases());

                // An empty path in Session1 ends the read at once, so Session2 is never reached
                // and the list is empty.
                File.WriteAllText(ini, "[Session1]\nPatientsDatabasePath=\n[Session2]\nPatientsDatabasePath=host:/b.fdb\n");
                Assert.Empty(Config.GetOfficeDatabases());
            }
            finally
            {
                // Puts the real INI back so later tests read the original file.
                File.WriteAllText(ini, original);
            }
        }

        [Fact]
        public void GetIniSetting_GivesTheDefaultForAMissingFileSectionOrKey()
        {
            string ini = Path.Combine(TempDir(), "settings.ini");
            // Section A has Key only as a commented line, which counts as missing; the real Key is
            // in section B.
            File.WriteAllText(ini, "[A]\n;Key=commented\nOther=1\n[B]\nKey=in B\n");

            Assert.Equal("fallback", IniFileUtils.GetIniSetting(ini, "A", "Key", "fallback"));
            // Without a default argument, the fallback is the empty string.
            Assert.Equal("", IniFileUtils.GetIniSetting(ini, "A", "Key"));
            Assert.Equal("fallback", IniFileUtils.GetIniSetting(ini, "C", "Key", "fallback"));
            Assert.Equal("fallback", IniFileUtils.GetIniSetting(ini + ".missing", "B", "Key", "fallback"));
            // Keys match regardless of case: "key" finds Key in section B.
            Assert.Equal("in B", IniFileUtils.GetIniSetting(ini, "B", "key", "fallback"));
        }

        [Fact]
        public void ZedLog_WritesByLevel_ForcedLinesAndErrorsAlways_AndZipsAnOlderDaysLog()
        {
            // The log folder is not created here, so logging has to create it for the reads below
            // to succeed.
            string dir = Path.Combine(TempDir(), "log");
            string file = Path.Combine(dir, "PelraLin.Log");
            try
            {
                // Level "2" writes Information and ERROR lines but drops Detail, as the assertions
                // below show.
                ZedLog.StartLogging(file, "2", true);
                ZedLog.Log(LogCategory.Information, "info line");
                ZedLog.Log(LogCategory.Detail, "detail line");
                ZedLog.Log(LogCategory.ERROR, "error line");
                ZedLog.LogError(new InvalidOperationException("boom"), "Where");
                // Restarting with an unreadable level keeps appending to the same file, since the
                // first line survives, but writes no Activity line. ForceLog still writes, tagged
                // Information.
                ZedLog.StartLogging(file, "not a level", true);
                ZedLog.Log(LogCategory.Activity, "activity line");
                ZedLog.ForceLog("forced line");

                string[] lines = File.ReadAllLines(file);
                // Each line starts with a timestamp to the millisecond, then the category in
                // brackets.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Information\] info line$", lines[0]);
                Assert.EndsWith("[ERROR] error line", lines[1]);
                Assert.Contains("[Error] Where: System.InvalidOperationException: boom", lines[2]);
                string log = File.ReadAllText(file);
                Assert.DoesNotContain("detail line", log);
                Assert.DoesNotContain("activity line", log);
                Assert.EndsWith("[Information] forced line" + Environment.NewLine, log);

                // Dating the file to an earlier day makes the next StartLogging archive it as a
                // gzip named with that day in yyyyMMdd form and remove the current file.
                File.SetLastWriteTime(file, new DateTime(2020, 1, 2, 10, 0, 0));
                ZedLog.StartLogging(file, "1", true);
                Assert.False(File.Exists(file));
                Assert.True(File.Exists(file + ".20200102.gz"));
            }
            finally
            {
                ZedLog.StopLogging();
            }
            // After StopLogging even an Error line is not written, and the file is not recreated.
            ZedLog.Log(LogCategory.Error, "not written");
            Assert.False(File.Exists(file));
        }

        /// <summary>
        /// Counts EventWork calls; the first call throws, so the test can check that the base
        /// thread survives a failing run. Runs is incremented with Interlocked because EventWork
        /// runs on the worker thread while the test reads the count.
        /// </summary>
        private class CountingThread : EventWorkThreadBase
        {
            public int Runs;

            public CountingThread() : base("Counting", 50, 20) { }

            protected override void EventWork()
            {
                if (Interlocked.Increment(ref Runs) == 1)
                    throw new InvalidOperationException("first run fails");
            }
        }

        [Fact]
        public void EventWorkThread_KeepsRunningAfterAFailure_UntilStopped()
        {
            CountingThread thread = new CountingThread();
            thread.Start();
            // Polls at most 100 times 20 ms, two seconds, until three runs have happened.
            for (int i = 0; i < 100 && thread.Runs < 3; i++)
                Thread.Sleep(20);
            thread.Stop();
            int runs = thread.Runs;
            // Three or more runs means the thread went on twice after the first run failed.
            Assert.True(runs >= 3);
            // Waiting 100 ms after Stop and seeing the same count shows that no run starts once
            // Stop has returned.
            Thread.Sleep(100);
            Assert.Equal(runs, thread.Runs);
        }

        [Fact]
        public void SessionDictionary_GivesNullForAMissingOrRemovedKey()
        {
            // Unlike Dictionary, a missing key reads as null instead of throwing, both before it
            // was ever set and after Remove.
            ThreadSafeDictionary<string, string> sessions = new ThreadSafeDictionary<string, string>();
            sessions["a"] = "one";
            Assert.Null(sessions["b"]);
            sessions.Remove("a");
            Assert.Null(sessions["a"]);
        }

        [Fact]
        public void AddParameter_BindsEnumsAsIntAndNullAsDbNull()
        {
            TestEnv.Init();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandText = "select cast(@Day as integer), coalesce(cast(@Missing as varchar(10)), 'none') from rdb$database";
                // DayOfWeek.Friday is 5, so reading 5 back shows the enum was bound as its
                // integer. The null string is bound as DBNull, so coalesce falls back to 'none'.
                DbUtils.AddParameter(cmd, "Day", DayOfWeek.Friday);
                DbUtils.AddParameter<string>(cmd, "Missing", null);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(5, reader.GetInt32(0));
                    Assert.Equal("none", reader.GetString(1));
                }
            }
        }
    }
}
