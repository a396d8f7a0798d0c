/*
 * Exercises the IHI populate and verify batches end to end. Each test resets shared rows through
 * Prepare, inserts patients with AddPatient, runs a batch, then reads back patient columns and the
 * report, audit and mail tables through Field and Count. Prepare has to run before patients are
 * added, because it strips the sample identifiers from any existing patient. Otherwise those
 * patients would match the search too. The RunNow tests need no rows: a Probe subclass sets the
 * batch setting directly and asks whether the batch is due.
 */
using System;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace PelraLin.Tests
{
    /// <summary>
    /// The IHI populate and verify batches as the background worker runs them against the test
    /// database and the HI stand-in's sample directory, and when they are due (RunNow).
    /// </summary>
    public class BatchTests
    {
        // John Citizen of the sample directory.
        private const string JohnIhi = "8003608166690503";
        /// <summary>
        /// Prepare clears both this card number and the IHI from every existing patient, so
        /// patients added after it are the only ones holding them.
        /// </summary>
        private const string JohnMedicare = "2950974202";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so TestEnv.Init runs before
        /// every test here.
        /// </summary>
        public BatchTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// Inserts a patient and returns its new Patient_ID, taken from the generator and read back
        /// through the returning clause. The IHI columns stay null unless given, so a patient added
        /// with only demographics and a card has no IHI yet. Arguments go to HI.Scalar as name,
        /// value pairs, as in every call in this file.
        /// </summary>
        private static int AddPatient(string given, string family, string sex, string dob, string medicare, string irn,
                                      string ihi = null, int? recordStatus = null, int? numberStatus = null, DateTime? lastSearched = null)
        {
            return Convert.ToInt32(HI.Scalar("insert into Patients (Patient_ID, Given_Name, Family_Name, Gender, Date_Of_Birth, Medicare_Number, Medicare_IRN, " +
                "IHI, IHI_Record_Status, IHI_Number_Status, IHI_Last_Searched) values (gen_id(GEN_PATIENT_ID, 1), @G, @F, @S, @D, @M, @I, @IHI, @R, @N, @L) " +
                "returning Patient_ID", "G", given, "F", family, "S", sex, "D", DateTime.Parse(dob), "M", medicare, "I", irn,
                "IHI", ihi, "R", recordStatus, "N", numberStatus, "L", lastSearched));
        }

        /// <summary>Leaves no other patient with John's IHI or Medicare card, and makes batchType due now.</summary>
        private static void Prepare(int batchType)
        {
            // Without this, patients left by earlier tests with the same IHI or card would also
            // match the search or count as other holders of the IHI.
            HI.Execute("update Patients set IHI = null, Medicare_Number = null where IHI = @IHI or Medicare_Number = @M", "IHI", JohnIhi, "M", JohnMedicare);
            // A start date of yesterday at midnight and no last run make the batch due today.
            // Batch type 1 is populate and 2 is verify, as the tests below pass them.
            HI.Execute("update HI_Batch_Settings set Enabled = 'Y', Batch_Size = 100, Start_Date = @D, Start_Time = '00:00:00', Last_Run_Date = null " +
                "where Batch_Type = @T", "D", DateTime.Today.AddDays(-1), "T", batchType);
        }

        /// <summary>
        /// Returns the column's raw value, which is DBNull.Value for a null column, as the
        /// assertions compare against.
        /// </summary>
        private static object Field(string column, int patientId)
        {
            return HI.Scalar("select " + column + " from Patients where Patient_ID = @P", "P", patientId);
        }

        private static int Count(string sql, params object[] parameters)
        {
            return Convert.ToInt32(HI.Scalar(sql, parameters));
        }

        [Fact]
        public void PopulateWritesTheVerifiedIhiAndReportsIt()
        {
            Prepare(1);
            // Verify off: it would search the freshly populated IHI again in the same pass.
            HI.Execute("update HI_Batch_Settings set Enabled = 'N' where Batch_Type = 2");
            int patientId = AddPatient("John", "Citizen", "M", "1970-01-01", JohnMedicare, "1");
            // The count is taken before the run because earlier tests may have left messages; the
            // run must add exactly one.
            int mails = Count("select count(*) from IntraMail where To_User = 'admin' and From_User = 'ZEDSUP'");

            new BatchSearchIHIBackgroundProcessor().BatchSearchDatabase(TestEnv.Database);

            // The sample consumer's IHI is written back verified: record status and number status
            // are both 1.
            Assert.Equal(JohnIhi, Field("IHI", patientId));
            Assert.Equal(1, Convert.ToInt32(Field("IHI_Record_Status", patientId)));
            Assert.Equal(1, Convert.ToInt32(Field("IHI_Number_Status", patientId)));
            // The update report numbers populate as Batch_Type 0, while HI_Batch_Settings numbers
            // it 1, so the two filters use different values.
            Assert.Equal(1, Count("select count(*) from HI_Batch_Update_Report where Patient_ID = @P and IHI = @IHI and Batch_Type = 0", "P", patientId, "IHI", JohnIhi));
            Assert.Equal(1, Count("select count(*) from HI_Audit_Trail where Patient_ID = @P and Identifier = @IHI " +
                "and HI_Service_Operation = 'ConsumerSearchIHIBatchSync'", "P", patientId, "IHI", JohnIhi));
            // The run stamps today as the last run date, which is what makes the second pass below
            // not due.
            Assert.Equal(DateTime.Today, Convert.ToDateTime(HI.Scalar("select Last_Run_Date from HI_Batch_Settings where Batch_Type = 1")).Date);
            int mailsAfter = Count("select count(*) from IntraMail where To_User = 'admin' and From_User = 'ZEDSUP'");
            Assert.Equal(mails + 1, mailsAfter);

            // A second pass the same day does nothing.
            int other = AddPatient("John", "Citizen", "M", "1970-01-01", JohnMedicare, "1");
            // Last_Run_Date is now today, so RunNow answers no and the new patient keeps a null
            // IHI. This pass calls the populate process directly instead of going through the
            // background processor.
            new BatchPopulateIHI().BatchSearchIHIProcess();
            Assert.Equal(DBNull.Value, Field("IHI", other));
            Assert.Equal(mailsAfter, Count("select count(*) from IntraMail where To_User = 'admin'"));
        }

        /// <summary>
        /// Both rows add a holder of the sample IHI before the searched patient. When the holder's
        /// given name matches, the IHI is still stored, and exception type 3 with IHI0025 is
        /// reported. When it differs, nothing is stored, and type 4 with IHI0019 is reported.
        /// Either way the report names the holder as Other_Patient_ID.
        /// </summary>
        [Theory]
        [InlineData("John", "IHI0025", 3, JohnIhi)]
        [InlineData("Jon", "IHI0019", 4, null)]
        public void PopulateReportsDuplicateAndReplicaIhis(string holderGivenName, string code, int exceptionType, string storedIhi)
        {
            Prepare(1);
            // The holder carries the IHI but no card; the patient added next is the one with a
            // card to search by.
            int holder = AddPatient(holderGivenName, "Citizen", "M", "1970-01-01", null, null, JohnIhi, 1, 1, DateTime.Now);
            int patientId = AddPatient("John", "Citizen", "M", "1970-01-01", JohnMedicare, "1");

            new BatchPopulateIHI().BatchSearchIHIProcess();

            // A null storedIhi becomes DBNull.Value, the value Field returns for a null column.
            Assert.Equal((object)storedIhi ?? DBNull.Value, Field("IHI", patientId));
            Assert.Equal(1, Count("select count(*) from HI_Batch_Search_Report where Patient_ID = @P and Exception_Type = @E and Other_Patient_ID = @O",
                "P", patientId, "E", exceptionType, "O", holder));
            // The error is audited against the searched patient, not the holder.
            Assert.Equal(1, Count("select count(*) from HI_Audit_Error where Patient_ID = @P and Error_Code = @C", "P", patientId, "C", code));
        }

        [Fact]
        public void PopulateRecordsAServiceFaultAgainstEachPatientSent()
        {
            Prepare(1);
            int patientId = AddPatient("John", "Citizen", "M", "1970-01-01", JohnMedicare, "1");
            // Saves the first configured URL so the finally block can put it back even if the
            // batch throws; later tests would otherwise run against the broken URL.
            object url = HI.Scalar("select first 1 HI_Service_URL from HI_Configuration");
            // The stand-in answers a fault when the directory cannot be read.
            HI.Execute("update HI_Configuration set HI_Service_URL = 'file:///nonexistent/HIDirectory.xml'");
            try
            {
                new BatchPopulateIHI().BatchSearchIHIProcess();
            }
            finally
            {
                HI.Execute("update HI_Configuration set HI_Service_URL = @U", "U", url);
            }
            // The fault is recorded against the patient sent in the batch, with the reason carried
            // in the message text.
            Assert.Equal(1, Count("select count(*) from HI_Audit_Error where Patient_ID = @P and Error_Code = 'WSE0000' and Error_Message like '%cannot be read%'", "P", patientId));
        }

        [Fact]
        public void VerifyReportsAChangedIhiAndLeavesAnUnchangedOne()
        {
            // Prepare(2) makes the verify batch due. BatchVerifyIHI is run directly, so the
            // populate setting left by earlier tests does not matter here.
            Prepare(2);
            // Peter Oldfield's IHI is retired in the directory; Mary Smith's is unchanged.
            DateTime longAgo = DateTime.Today.AddYears(-2);
            // Both patients already hold verified IHIs (record and number status 1) last searched
            // two years ago, so the verify batch picks them up.
            int retired = AddPatient("Peter", "Oldfield", "M", "1960-06-15", null, null, "8003608166690545", 1, 1, longAgo);
            int unchanged = AddPatient("Mary", "Smith", "F", "1948-05-12", null, null, "8003608166690537", 1, 1, longAgo);

            new BatchVerifyIHI().BatchSearchIHIProcess();

            // The changed IHI moves its number status from 1 to 3. It is reported twice: as verify
            // exception type 2, and as a batch type 1 update that keeps the old status 1.
            Assert.Equal(3, Convert.ToInt32(Field("IHI_Number_Status", retired)));
            Assert.Equal(1, Count("select count(*) from HI_Batch_Verify_Report where Patient_ID = @P and Exception_Type = 2 and IHI_Number_Status = 3",
                "P", retired));
            Assert.Equal(1, Count("select count(*) from HI_Batch_Update_Report where Patient_ID = @P and Batch_Type = 1 and Old_IHI_Number_Status = 1",
                "P", retired));
            // An unchanged IHI keeps status 1 and gets no verify report, yet both patients get
            // today's search date below.
            Assert.Equal(1, Convert.ToInt32(Field("IHI_Number_Status", unchanged)));
            Assert.Equal(0, Count("select count(*) from HI_Batch_Verify_Report where Patient_ID = @P", "P", unchanged));
            foreach (int patientId in new[] { retired, unchanged })
                Assert.Equal(DateTime.Today, Convert.ToDateTime(Field("IHI_Last_Searched", patientId)).Date);
        }

        /// <summary>Asks RunNow of the populate batch about a setting.</summary>
        private class Probe : BatchPopulateIHI
        {
            /// <summary>
            /// Sets the protected batchSetting that RunNow reads, then returns RunNow's answer. The
            /// start time is midnight today, so only the start date and the last run decide.
            /// </summary>
            public bool Due(BatchFrequency frequency, DateTime? lastRun, DateTime startDate, bool enabled = true)
            {
                batchSetting = new IHIBatchSetting { Enabled = enabled, Frequency = frequency, LastRunDate = lastRun, StartDate = startDate, StartTime = DateTime.Today };
                return RunNow();
            }
        }

        /// <summary>
        /// Rows read frequency, days since last run (null for never), days since start, and
        /// expected answer. Daily: never run and started yesterday is due, but a start tomorrow
        /// (-1) is not; a run a day ago is due, a run today is not. Weekly with a run three days
        /// ago is due when the start was 7 days ago but not 8, so it falls due on the start date's
        /// weekday. A weekly run 8 days ago is due at 9.
        /// </summary>
        [Theory]
        [InlineData(BatchFrequency.Daily, null, 1, true)]
        [InlineData(BatchFrequency.Monthly, null, 0, true)]
        [InlineData(BatchFrequency.Daily, null, -1, false)]
        [InlineData(BatchFrequency.Daily, 1, 30, true)]
        [InlineData(BatchFrequency.Daily, 0, 30, false)]
        [InlineData(BatchFrequency.Weekly, 3, 7, true)]
        [InlineData(BatchFrequency.Weekly, 3, 8, false)]
        [InlineData(BatchFrequency.Weekly, 8, 9, true)]
        public void RunNowFollowsTheFrequency(BatchFrequency frequency, int? lastRunDaysAgo, int startDaysAgo, bool due)
        {
            // The last run counts back from now and keeps the time of day, while start dates count
            // back whole days from midnight.
            DateTime? lastRun = lastRunDaysAgo.HasValue ? DateTime.Now.AddDays(-lastRunDaysAgo.Value) : (DateTime?)null;
            Assert.Equal(due, new Probe().Due(frequency, lastRun, DateTime.Today.AddDays(-startDaysAgo)));
        }

        [Fact]
        public void RunNowRunsMonthlyOncePerMonthAndNeverWhenDisabled()
        {
            // Monthly: a run on the last day of the previous month leaves the batch due, and a run
            // on the first of this month does not. Months are therefore compared by calendar
            // month; even on the 1st, yesterday's run still counts as last month.
            DateTime firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DateTime start = new DateTime(2020, 1, 1);

            Assert.True(new Probe().Due(BatchFrequency.Monthly, firstOfMonth.AddDays(-1), start));
            Assert.False(new Probe().Due(BatchFrequency.Monthly, firstOfMonth, start));
            // A disabled setting is not due, even when daily and never run.
            Assert.False(new Probe().Due(BatchFrequency.Daily, null, start, false));
        }
    }
}
