/*
 * Exercises the OfficeRS REST service against the test database, mostly by calling its methods
 * directly and once through a real HTTP endpoint. Each test gets a fresh service from Rs, which
 * first initialises the shared test environment, and passes the test port on every call. Helpers
 * write fixture rows straight into the database with parameterised SQL, hand out a distinct
 * far-future day per call so tests never share appointments, and create patients or list a day's
 * appointments while asserting those calls succeed. The assertions fix the service's numeric
 * result codes for success and for each kind of refused input.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace PelraLin.Tests
{
    /// <summary>
    /// The REST service (OfficeRS) against the test database's sample rows (core section of
    /// db/schema.sql): practice, clinic MAIN, doctor JS, login admin/admin, patient 1, appointment
    /// types and free slots. Rows a test needs are made on its own far-future day.
    /// </summary>
    public class RestTests
    {
        /// <summary>
        /// Used both to build request date strings and to compare returned start and end times, so
        /// tests follow whatever format the connection class defines.
        /// </summary>
        private const string Format = OfficeDBConnection.RequestFriendlyDateTimeFormat;
        /// <summary>
        /// A random start between 0 and 19999 makes repeated runs against the same database likely
        /// to land on days left empty by earlier runs.
        /// </summary>
        private static int dayCounter = new Random().Next(0, 20000);

        private static OfficeRS Rs()
        {
            // Initialising before every service instance keeps the environment ready whatever
            // order the tests run in.
            TestEnv.Init();
            return new OfficeRS();
        }

        private static string Port
        {
            get { return TestEnv.ServerPort; }
        }

        /// <summary>
        /// A day no other test uses.
        /// </summary>
        private static DateTime NewDay()
        {
            // Interlocked.Increment gives each caller a distinct value even when tests run in
            // parallel; for example a counter at 500 yields the day 501 days after the base day,
            // and the next call 502.
            return new DateTime(2100, 1, 1).AddDays(Interlocked.Increment(ref dayCounter));
        }

        /// <summary>
        /// The params array alternates parameter name and value, so an odd count fails on the
        /// missing value. SQL starting with lower-case "select" returns the first column of the
        /// first row; anything else returns the affected row count, boxed.
        /// </summary>
        private static object Sql(string sql, params object[] nameValues)
        {
            // The connection string is a static setting, assigned here before each use of the
            // factory.
            OfficeDBConnection.OfficeDBConnectionString = TestEnv.Database;
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    for (int i = 0; i < nameValues.Length; i += 2)
                        DbUtils.AddParameter(cmd, (string)nameValues[i], nameValues[i + 1]);
                    // The prefix check is case-sensitive, so "Select ..." would run as a
                    // non-query.
                    return sql.StartsWith("select") ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A free 15-minute slot of doctor JS at clinic MAIN.
        /// </summary>
        private static int Slot(DateTime start)
        {
            // The id is taken from the generator before the insert so the helper can return it.
            // The row is an available (AV) slot for doctor JS at MAIN.
            int id = Convert.ToInt32(Sql("select gen_id(GEN_APPOINTMENT_ID, 1) from rdb$database"));
            // End is start plus 15 minutes, e.g. 09:00 gives 09:15.
            Sql("insert into Unified_Appointments (Appointment_ID, Clinic_Code, Doctor_Code, Start_Point, End_Point, Status_Code) " +
                "values (@Id, 'MAIN', 'JS', @Start, @End, 'AV')", "Id", id, "Start", start, "End", start.AddMinutes(15));
            return id;
        }

        private static int NewPatient(string family)
        {
            // Every patient made here shares the given name Test and the birth date 1985-06-07,
            // which the paging test filters on. Asserting success stops the calling test at this
            // point if the add fails.
            var added = Rs().AddPatient(new PatientDetails { GivenName = "Test", FamilyName = family, Gender = 'F', ClinicCode = "MAIN", DateOfBirth = "1985-06-07" }, Port);
            Assert.Equal(0, added.Result);
            return added.Details.PatientId;
        }

        private static List<AppointmentDetails> Appointments(DateTime day, string status = "")
        {
            // The range runs from the day to the next day; the other filters are left empty, and
            // an empty status matches any status.
            var list = Rs().GetAppointmentList("", day.ToString(Format), day.AddDays(1).ToString(Format), "", status, "", "", "", Port);
            Assert.Equal(0, list.Result);
            return list.Details.Appointments;
        }

        [Fact]
        public void LoginWithPlainOrBase64CredentialsStartsASessionAndAWrongPasswordGivesMinus7()
        {
            var rs = Rs();
            // The upper-case login is accepted while a password differing only in case is refused
            // below, so only the login is matched without regard to case.
            var auth = rs.AuthenticateUser(new AuthDetails { Login = "ADMIN", Password = "admin", Port = Port });
            Assert.Equal(0, auth.Result);
            Assert.Equal("JS", auth.Details.DoctorId);
            // The session id returned by a login is immediately usable.
            Assert.Equal(0, rs.UpdateSession(auth.Details.SessionId).Result);
            var plain = rs.AuthenticateUserPlain("admin", "admin", Port);
            Assert.Equal(0, plain.Result);
            // Every login starts its own session, so two logins give two ids.
            Assert.NotEqual(auth.Details.SessionId, plain.Details.SessionId);

            // A wrong password, including one that differs only in case, gives -7.
            Assert.Equal(-7, rs.AuthenticateUser(new AuthDetails { Login = "admin", Password = "Admin", Port = Port }).Result);
            Assert.Equal(-7, rs.AuthenticateUserPlain("admin", "wrong", Port).Result);
            // A missing port or an empty password is refused as bad input with -2 before any
            // credential check.
            Assert.Equal(-2, rs.AuthenticateUser(new AuthDetails { Login = "admin", Password = "admin" }).Result);
            Assert.Equal(-2, rs.AuthenticateUserPlain("admin", "", Port).Result);
        }

        [Fact]
        public void AuthOverHttpTakesBase64LoginAndPasswordAndRefusesPlainText()
        {
            TestEnv.Init();
            // The host listens on a free port so it cannot clash with anything else the tests
            // open.
            var address = new Uri("http://127.0.0.1:" + TestEnv.FreePort() + "/api/");
            var host = new WebServiceHost(typeof(OfficeRS), address);
            host.AddServiceEndpoint(typeof(IOfficeRS), new WebHttpBinding(), address);
            host.Open();
            // The finally block closes the host even when an assertion fails, releasing the port.
            try
            {
                Func<string, string> post = body =>
                {
                    using (var client = new WebClient())
                    {
                        client.Headers["Content-Type"] = "application/json";
                        // Posts the JSON body to the auth/ path under the base address and returns
                        // the raw response text, which is checked by substring.
                        return client.UploadString(address + "auth/", body);
                    }
                };
                // Login and password are sent base64-encoded, which the HTTP endpoint accepts.
                string ok = post("{\"Login\":\"YWRtaW4=\",\"Password\":\"YWRtaW4=\",\"Port\":\"" + Port + "\"}");
                Assert.Contains("\"Result\":0", ok);
                Assert.Contains("\"DoctorId\":\"JS\"", ok);
                Assert.Contains("\"Result\":-7", post("{\"Login\":\"YWRtaW4=\",\"Password\":\"d3Jvbmc=\",\"Port\":\"" + Port + "\"}"));
                // Plain-text credentials over HTTP give -2, unlike the direct
                // AuthenticateUserPlain call above.
                Assert.Contains("\"Result\":-2", post("{\"Login\":\"admin\",\"Password\":\"admin\",\"Port\":\"" + Port + "\"}"));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void SessionIsRefusedOnceIdleLongerThanTheExpiryOrUnknown()
        {
            var rs = Rs();
            string id = rs.AuthenticateUserPlain("admin", "admin", Port).Details.SessionId;
            Assert.Equal(0, rs.UpdateSession(id).Result);
            // Back-dates the stored last activity by one minute more than the expiry; the next
            // UpdateSession reads it, returns -3 and drops the session from the manager.
            Sql("update Web_Sessions set Last_Activity = @Old where Session_ID = @Id", "Old", DateTime.Now.AddMinutes(-WSSessionManager.sessionExpireMins - 1), "Id", id);
            Assert.Equal(-3, rs.UpdateSession(id).Result);
            Assert.DoesNotContain(id, WSSessionManager.Instance.getSessionIds());
            // An unknown id gives -3, while an empty id is bad input and gives -2.
            Assert.Equal(-3, rs.UpdateSession("no-such-session").Result);
            Assert.Equal(-2, rs.UpdateSession("").Result);
        }

        [Fact]
        public void StoredSessionsAnswerAfterARestartAndTheCleanerDropsExpiredOnes()
        {
            var rs = Rs();
            OfficeDBConnection.OfficeDBConnectionString = TestEnv.Database;
            // Writes a session row for user 1 on the test port.
            WSSession stored = WSSessionRepository.startSessionForUser("1", Port);
            // A restart: the manager knows no port yet and loads each port's live sessions.
            ((List<int>)typeof(WSSessionManager).GetField("initiatedPorts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // After the cleared port list, loading from the database makes the stored session
            // answer again.
            WSSessionManager.Instance.initSessionsFromDatabase(int.Parse(Port));
            Assert.Equal(0, rs.UpdateSession(stored.SessionId).Result);

            // This session is stale only in memory: it is added to the manager with an old
            // LastActivity, and the cleaner must remove it while keeping the fresh one.
            WSSession idle = WSSessionRepository.startSessionForUser("1", Port);
            idle.LastActivity = DateTime.Now.AddMinutes(-WSSessionManager.sessionExpireMins - 1);
            WSSessionManager.Instance.addSession(idle);
            new WSSessionCleaner().CleanUpInvalidSessions();
            List<string> ids = WSSessionManager.Instance.getSessionIds();
            Assert.DoesNotContain(idle.SessionId, ids);
            Assert.Contains(stored.SessionId, ids);
        }

        [Fact]
        public void AreYouThereGivesTheVersionAndWhetherThePortIsKnown()
        {
            // The version is reported whether or not the port is known; only Connected differs.
            var known = Rs().ServerAreYouThere(Port);
            Assert.Equal(0, known.Result);
            Assert.True(known.Details.Connected);
            Assert.Equal("5.2.0", known.Details.Version);
            var unknown = Rs().ServerAreYouThere("1");
            Assert.False(unknown.Details.Connected);
            Assert.Equal("5.2.0", unknown.Details.Version);
        }

        [Fact]
        public void PortsListThePracticeOfEachSession()
        {
            // Exactly one port is expected, which holds only while every test in the run uses the
            // same port.
            var ports = Rs().GetPorts();
            Assert.Equal(0, ports.Result);
            var port = Assert.Single(ports.Details.Ports);
            Assert.Equal(int.Parse(Port), port.PortId);
            Assert.Equal("Harbourside Medical Practice", port.PracticeName);
        }

        [Fact]
        public void TreatingDoctorsAreListedOrFoundByCode()
        {
            var rs = Rs();
            Assert.Contains(rs.GetTreatingDoctorList("", Port).Details.Doctors, d => d.DoctorCode == "JS" && d.FamilyName == "Smith");
            // Lookup by code ignores case; a four-character code gives -9 and an unknown code -12.
            Assert.Equal("JS", Assert.Single(rs.GetTreatingDoctorList("js", Port).Details.Doctors).DoctorCode);
            Assert.Equal(-9, rs.GetTreatingDoctorList("ABCD", Port).Result);
            Assert.Equal(-12, rs.GetTreatingDoctorList("QQ9", Port).Result);
        }

        [Fact]
        public void ClinicsAndAppointmentTypesAreListed()
        {
            var clinics = Rs().GetClinics(Port);
            Assert.Equal(0, clinics.Result);
            // Both checks match the sample rows of the test database.
            Assert.Contains(clinics.Details.Clinics, c => c.ClinicCode == "MAIN" && c.PhoneNumber == "0292000000");
            var types = Rs().GetAppointmentTypeList(Port);
            Assert.Equal(0, types.Result);
            Assert.Contains(types.Details.Types, t => t.Description == "Long consultation" && t.DurationMinutes == 30);
        }

        [Fact]
        public void AddedPatientGetsAnIdAndRequiresNamesClinicAndALetterGender()
        {
            var rs = Rs();
            // A random eight-hex-digit suffix keeps the family name unique across runs. The
            // lower-case gender is stored upper-case, as the check below shows.
            var added = rs.AddPatient(new PatientDetails { GivenName = "Ann", FamilyName = "Added" + Guid.NewGuid().ToString("N").Substring(0, 8), Gender = 'f', ClinicCode = "MAIN", DateOfBirth = "1990-03-04", MobilePhone = "0411000111" }, Port);
            Assert.Equal(0, added.Result);
            Assert.True(added.Details.PatientId > 0);
            // The first two arguments are the start row and row count; here the third filters to
            // the new patient's id.
            var listed = Assert.Single(rs.GetPatientList("1", "10", added.Details.PatientId.ToString(), "", "", "", Port).Details.Patients);
            Assert.Equal(added.Details.FamilyName, listed.FamilyName);
            Assert.Equal('F', listed.Gender);
            Assert.Equal("1990-03-04", listed.DateOfBirth);
            // The SMS flag defaults to "N" when the new patient gives none.
            Assert.Equal("N", listed.DoNotSendSMS);
            // The Name column holds the given and family names joined by one space.
            Assert.Equal("Ann " + added.Details.FamilyName, Sql("select Name from Patients where Patient_ID = @Id", "Id", added.Details.PatientId));

            // A missing given name, a gender that is not a letter, or a missing clinic and gender
            // each give -2.
            Assert.Equal(-2, rs.AddPatient(new PatientDetails { FamilyName = "X", ClinicCode = "MAIN" }, Port).Result);
            Assert.Equal(-2, rs.AddPatient(new PatientDetails { GivenName = "X", FamilyName = "X", Gender = '1', ClinicCode = "MAIN" }, Port).Result);
            Assert.Equal(-2, rs.AddPatient(new PatientDetails { GivenName = "X", FamilyName = "X" }, Port).Result);
        }

        [Fact]
        public void PatientListPagesFromStartAndFiltersAndLimitsRowsTo100()
        {
            var rs = Rs();
            string family = "Page" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var ids = new[] { NewPatient(family), NewPatient(family), NewPatient(family) };
            // The lower-case given and family names still match, so these filters ignore case;
            // start 1 with count 2 returns the first two patients in creation order.
            var first = rs.GetPatientList("1", "2", "", "test", family.ToLower(), "1985-06-07", Port).Details.Patients;
            Assert.Equal(ids.Take(2), first.Select(p => p.PatientId));
            // Start rows count from 1: starting at row 3 with count 2 leaves only the third
            // patient.
            Assert.Equal(ids[2], Assert.Single(rs.GetPatientList("3", "2", "", "", family, "", Port).Details.Patients).PatientId);
            Assert.Empty(rs.GetPatientList("1", "2", "", "", family, "1985-06-08", Port).Details.Patients);
            // The family name without its last character still finds all three, so the family
            // filter matches a prefix.
            Assert.Equal(3, rs.GetPatientList("1", "100", "", "", family.Substring(0, family.Length - 1), "", Port).Details.Patients.Count(p => ids.Contains(p.PatientId)));

            // A start of 0 and counts of 0 or 101 give -2, since counts run from 1 to 100; a date
            // in another format gives -1.
            Assert.Equal(-2, rs.GetPatientList("0", "2", "", "", family, "", Port).Result);
            Assert.Equal(-2, rs.GetPatientList("1", "0", "", "", family, "", Port).Result);
            Assert.Equal(-2, rs.GetPatientList("1", "101", "", "", family, "", Port).Result);
            Assert.Equal(-1, rs.GetPatientList("1", "2", "", "", family, "07/06/1985", Port).Result);
        }

        [Fact]
        public void PatientUpdateChangesTheGivenMembersOnlyAndRefusesAnUnknownId()
        {
            var rs = Rs();
            string family = "Upd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int id = NewPatient(family);
            // Only the given name, mobile and SMS flag are sent; "y" is stored as "Y".
            Assert.Equal(0, rs.UpdatePatientDetails(new PatientDetailsExt { PatientId = id, GivenName = "Tess", MobilePhone = "0499000111", DoNotSendSMS = "y" }, Port).Result);
            var patient = Assert.Single(rs.GetPatientList("1", "1", id.ToString(), "", "", "", Port).Details.Patients);
            Assert.Equal("0499000111", patient.MobilePhone);
            Assert.Equal("Y", patient.DoNotSendSMS);
            // Members not sent keep their earlier values.
            Assert.Equal(family, patient.FamilyName);
            Assert.Equal("1985-06-07", patient.DateOfBirth);
            Assert.Equal("Tess " + family, Sql("select Name from Patients where Patient_ID = @Id", "Id", id));

            // An unknown id gives -14, while a missing id (left at 0) is bad input and gives -2.
            Assert.Equal(-14, rs.UpdatePatientDetails(new PatientDetailsExt { PatientId = int.MaxValue, GivenName = "X" }, Port).Result);
            Assert.Equal(-2, rs.UpdatePatientDetails(new PatientDetailsExt { GivenName = "X" }, Port).Result);
        }

        [Fact]
        public void RecallsAreListedUntilTheirCorrespondenceIsMarkedSent()
        {
            var rs = Rs();
            int patient = NewPatient("Recall" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The recall uses the next generator value and a fresh day so it can be found on its
            // own among existing recalls.
            int recall = Convert.ToInt32(Sql("select gen_id(GEN_RECALL_ID, 1) from rdb$database"));
            Sql("insert into Recalls (Recall_ID, Patient_ID, Doctor_Code, Clinic_Code, Appointment_Type_ID, Recall_Date, Reason) " +
                "values (@Id, @Patient, 'JS', 'MAIN', 2, @Date, 'Review')", "Id", recall, "Patient", patient, "Date", NewDay());
            var listed = Assert.Single(rs.GetRecalls(Port).Details.Recalls, r => r.RecallId == recall);
            Assert.Equal(patient, listed.PatientId);
            Assert.Equal(2, listed.AppointmentTypeId);

            // Marking the recall sent stores the message and a send time; after that it drops out
            // of the list.
            Assert.Equal(0, rs.UpdateRecalls(recall, "Recall SMS sent", Port).Result);
            Assert.DoesNotContain(rs.GetRecalls(Port).Details.Recalls, r => r.RecallId == recall);
            Assert.Equal("Recall SMS sent", Sql("select Message from Recalls where Correspondence_Sent = 'Y' and Correspondence_Datetime is not null and Recall_ID = @Id", "Id", recall));
            // An unknown recall id gives -8 and an id of 0 gives -2.
            Assert.Equal(-8, rs.UpdateRecalls(int.MaxValue, "", Port).Result);
            Assert.Equal(-2, rs.UpdateRecalls(0, "", Port).Result);
        }

        [Fact]
        public void AppointmentsAreFoundByDatesStatusIdAndDoctor()
        {
            var rs = Rs();
            // Two back-to-back slots, at 09:00 and 09:15 on a fresh day.
            DateTime day = NewDay().AddHours(9);
            int first = Slot(day), second = Slot(day.AddMinutes(15));
            // Status "1" matches the AV slots just made, returned in start order; status "2"
            // matches none of them.
            var found = Appointments(day.Date, "1");
            Assert.Equal(new[] { first, second }, found.Select(a => a.AppointmentId));
            Assert.Equal(day.ToString(Format), found[0].StartDateTime);
            Assert.Equal("JS", found[0].DoctorCode);
            Assert.Empty(Appointments(day.Date, "2"));
            // Filtering by id together with a lower-case doctor code finds the single slot.
            Assert.Single(rs.GetAppointmentList(second.ToString(), "", "", "", "", "", "js", "", Port).Details.Appointments);
            // An unknown doctor code gives -12 even with no other filter.
            Assert.Equal(-12, rs.GetAppointmentList("", "", "", "", "", "", "QQ9", "", Port).Result);
        }

        [Fact]
        public void MoreThan1000AppointmentsAreRefusedUnlessInBulkMode()
        {
            var rs = Rs();
            DateTime day = NewDay();
            OfficeDBConnection.OfficeDBConnectionString = TestEnv.Database;
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // All 1001 rows go in one transaction, reusing one command and changing only the
                // start value, with ids taken from the generator inside the SQL.
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("insert into Unified_Appointments (Appointment_ID, Doctor_Code, Start_Point, End_Point) " +
                                                                                 "values (gen_id(GEN_APPOINTMENT_ID, 1), 'JS', @Start, @Start)", conn))
                    {
                        cmd.Transaction = trans;
                        DbUtils.AddParameter(cmd, "Start", day);
                        // 1001 rows, one above the limit, each a minute apart, so all fall within
                        // the same day (1001 minutes is under 1440).
                        for (int i = 0; i < 1001; i++)
                        {
                            cmd.Parameters[0].Value = day.AddMinutes(i);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    trans.Commit();
                }
            }
            string from = day.ToString(Format), to = day.AddDays(1).ToString(Format);
            // Over 1000 rows gives -4, and so does bulk mode "N"; " y" with a leading space and
            // lower case turns bulk mode on.
            Assert.Equal(-4, rs.GetAppointmentList("", from, to, "", "", "", "", "", Port).Result);
            Assert.Equal(-4, rs.GetAppointmentList("", from, to, "", "", "", "", "N", Port).Result);
            var bulk = rs.GetAppointmentList("", from, to, "", "", "", "", " y", Port);
            Assert.Equal(0, bulk.Result);
            Assert.Equal(1001, bulk.Details.Appointments.Count);
            // A cancelled appointment no longer counts: exactly 1000 is allowed.
            Assert.Equal(0, rs.DeleteCancelAppointment((uint)bulk.Details.Appointments[0].AppointmentId, Port).Result);
            Assert.Equal(1000, rs.GetAppointmentList("", from, to, "", "", "", "", "", Port).Details.Appointments.Count);
        }

        [Fact]
        public void DeletedAppointmentIsCancelledAndASecondDeleteFindsNothing()
        {
            var rs = Rs();
            int id = Slot(NewDay());
            // Deleting sets the status to CA rather than removing the row, which is then no longer
            // listed.
            Assert.Equal(0, rs.DeleteCancelAppointment((uint)id, Port).Result);
            Assert.Equal("CA", Sql("select Status_Code from Unified_Appointments where Appointment_ID = @Id", "Id", id));
            Assert.Empty(rs.GetAppointmentList(id.ToString(), "", "", "", "", "", "", "", Port).Details.Appointments);
            // A second delete of the same id, or an id that never existed, gives -13.
            Assert.Equal(-13, rs.DeleteCancelAppointment((uint)id, Port).Result);
            Assert.Equal(-13, rs.DeleteCancelAppointment(uint.MaxValue / 2, Port).Result);
        }

        [Fact]
        public void FreeSlotIsReservedOnceForThePatient()
        {
            var rs = Rs();
            DateTime day = NewDay();
            int id = Slot(day.AddHours(10));
            int patient = NewPatient("Book" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var booking = new BookingAppointmentDetails { AppointmentId = id, PatientId = patient, AppointmentTypeId = 1, Notes = "web" };
            // Success returns the appointment id itself rather than 0.
            Assert.Equal(id, rs.AppointmentReservation(booking, Port).Result);
            // Reserved appointments are listed under status "3", carrying the patient and the name
            // of type 1.
            var reserved = Assert.Single(Appointments(day, "3"));
            Assert.Equal(patient, reserved.PatientId);
            Assert.Equal("Standard consultation", reserved.AppointmentType);
            // A slot already reserved, or an unknown id, gives -6.
            Assert.Equal(-6, rs.AppointmentReservation(booking, Port).Result);
            Assert.Equal(-6, rs.AppointmentReservation(new BookingAppointmentDetails { AppointmentId = int.MaxValue, PatientId = patient }, Port).Result);
        }

        [Fact]
        public void SchedulesGiveTheDoctorsSessionsBetweenTwoDates()
        {
            var rs = Rs();
            DateTime day = NewDay();
            // A doctor session from 13:00 to 17:00 with 20-minute slots on a fresh day.
            Sql("insert into Doctor_Sessions (Session_ID, Doctor_Code, Clinic_Code, Start_Point, End_Point, Slot_Minutes) " +
                "values (gen_id(GEN_DOCTOR_SESSION_ID, 1), 'JS', 'MAIN', @Start, @End, 20)", "Start", day.AddHours(13), "End", day.AddHours(17));
            // The doctor code with a leading space and in lower case is still accepted.
            var found = rs.GetSchedules(" js", day.ToString(Format), day.AddDays(1).ToString(Format), Port);
            Assert.Equal(0, found.Result);
            var session = Assert.Single(found.Details.Schedules);
            Assert.Equal(day.AddHours(17).ToString(Format), session.EndDateTime);
            Assert.Equal(20, session.SlotMinutes);
            // The next day's range holds no session.
            Assert.Empty(rs.GetSchedules("JS", day.AddDays(1).ToString(Format), day.AddDays(2).ToString(Format), Port).Details.Schedules);

            // A start in another format or an empty end gives -11; an unknown doctor gives -12 and
            // an empty doctor -2.
            Assert.Equal(-11, rs.GetSchedules("JS", day.ToString("dd/MM/yyyy"), day.ToString(Format), Port).Result);
            Assert.Equal(-11, rs.GetSchedules("JS", day.ToString(Format), "", Port).Result);
            Assert.Equal(-12, rs.GetSchedules("QQ9", day.ToString(Format), day.ToString(Format), Port).Result);
            Assert.Equal(-2, rs.GetSchedules("", day.ToString(Format), day.ToString(Format), Port).Result);
        }

        [Fact]
        public void AttendanceMarksTheAppointmentAndAddsActivityAndNotesOnceOnly()
        {
            var rs = Rs();
            DateTime day = NewDay().AddHours(11);
            int id = Slot(day);
            int patient = NewPatient("Att" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The slot is reserved for the patient first; attendance below is recorded against
            // that reservation.
            Assert.Equal(id, rs.AppointmentReservation(new BookingAppointmentDetails { AppointmentId = id, PatientId = patient }, Port).Result);
            var arrival = new AttendanceDetails { AppointmentId = id, PatientId = patient, ArrivalDateTime = day.ToString(Format), DoctorId = "js", ClinicCode = "MAIN", PaymentAmount = 75.5m, PaymentMethod = "EFTPOS" };
            // The arrival sets the appointment to status 4, adds an activity row linked to the
            // appointment and patient, and writes progress notes holding the payment under the
            // upper-cased doctor code and the returned yyyy-MM-dd date.
            var attended = rs.AddPatientAttendance(arrival, Port);
            Assert.Equal(0, attended.Result);
            Assert.True(attended.Details.ActivityId > 0);
            Assert.Equal(4, Assert.Single(Appointments(day.Date)).Status);
            Assert.Equal(id, Sql("select Appointment_ID from Clinic_Activity where Activity_ID = @Id and Patient_ID = @Patient", "Id", attended.Details.ActivityId, "Patient", patient));
            Assert.Equal(75.5m, Sql("select Payment_Amount from Progress_Notes where Activity_ID = @Id and Doctor_Code = 'JS' and Notes_Date = @Date",
                "Id", attended.Details.ActivityId, "Date", DateTime.ParseExact(attended.Details.ProgressNotesDate, "yyyy-MM-dd", null)));

            // Recording the same arrival again gives -15 and adds no second activity row.
            Assert.Equal(-15, rs.AddPatientAttendance(arrival, Port).Result);
            Assert.Equal(1, Convert.ToInt32(Sql("select count(*) from Clinic_Activity where Appointment_ID = @Id", "Id", id)));
            // A cancelled appointment gives -1 for an arrival.
            int cancelled = Slot(day.AddMinutes(30));
            rs.DeleteCancelAppointment((uint)cancelled, Port);
            arrival.AppointmentId = cancelled;
            Assert.Equal(-1, rs.AddPatientAttendance(arrival, Port).Result);
            // With the clinic cleared on the same cancelled appointment the result is -2, so
            // missing input is reported before the appointment's state.
            arrival.ClinicCode = "";
            Assert.Equal(-2, rs.AddPatientAttendance(arrival, Port).Result);
        }

        [Fact]
        public void HpiiLookupNamesTheTreatingDoctorElseTheReferralDoctor()
        {
            TestEnv.Init();
            OfficeDBConnection.OfficeDBConnectionString = TestEnv.Database;
            // The HI service is built directly; only the connection string needs setting.
            var ws = new OfficeHIWS();
            // With 0 the number is looked up as a treating doctor and isDoctor is true; with 1 it
            // names a referral doctor and isDoctor is false; with 2 nothing is found and entries
            // is empty.
            var treating = ws.DoesHPIIExists("8003611566712356", "JS", 0);
            Assert.True(treating.isDoctor);
            Assert.Equal("Dr John Smith", treating.entries);
            var referral = ws.DoesHPIIExists("8003619900015717", "JS", 1);
            Assert.False(referral.isDoctor);
            Assert.Equal("Dr Mary Jones", referral.entries);
            Assert.Equal("", ws.DoesHPIIExists("8003619900015717", "JS", 2).entries);
        }
    }
}
