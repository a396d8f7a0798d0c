/*
 * Reads and updates the Office appointment data: appointment slots in Unified_Appointments,
 * appointment types, doctors' sessions and pending recalls. Each method opens its own connection
 * from OfficeDBConnection, runs one parameterised command and maps the rows to a transfer object
 * through RestValues. The appointment count and the appointment list share Criteria, which appends
 * the where clause and adds its parameters to the same command, so both always filter alike.
 * Status codes are moved between the database's two-letter form and AppointmentStatus through the
 * StatusCodes table. Changes are single conditional updates whose affected-row count tells the
 * caller whether the change took place.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Appointments (Unified_Appointments), their types, doctors' sessions and recalls.
    /// </summary>
    public class Appointment
    {
        /// <summary>
        /// Unified_Appointments.Status_Code of each AppointmentStatus, by its value.
        /// </summary>
        private static readonly string[] StatusCodes = { "", "AV", "BK", "RS", "AT", "CA" };

        /// <summary>
        /// Trims and upper-cases the code before looking it up, so " rs " becomes "RS" at index 3
        /// and is cast to AppointmentStatus 3.
        /// </summary>
        public static AppointmentStatus ToStatus(string statusCode)
        {
            int i = Array.IndexOf(StatusCodes, (statusCode ?? "").Trim().ToUpper());
            // Index 0 (the empty code) is excluded as well as a missing one, so a null, blank or
            // unknown code gives NotFound.
            return i > 0 ? (AppointmentStatus)i : AppointmentStatus.NotFound;
        }

        /// <summary>
        /// Recalls whose correspondence is not sent yet, earliest first.
        /// </summary>
        public static List<RecallDetails> GetRecalls()
        {
            var recalls = new List<RecallDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The phone column takes the mobile number when it is not empty, else a home
                // number starting with 04 or 614, else such a work number, else an empty string.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select R.Recall_ID, R.Patient_ID, P.Name, " +
                    "    case when coalesce(P.Mobile_Phone, '') <> '' then P.Mobile_Phone " +
                    "        when P.Home_Phone like '04%' or P.Home_Phone like '614%' then P.Home_Phone " +
                    "        when P.Work_Phone like '04%' or P.Work_Phone like '614%' then P.Work_Phone else '' end, " +
                    "    R.Doctor_Code, R.Clinic_Code, R.Appointment_Type_ID, R.Recall_Date, R.Reason " +
                    "from Recalls R inner join Patients P on P.Patient_ID = R.Patient_ID " +
                    "where R.Correspondence_Sent = 'N' order by R.Recall_Date, R.Recall_ID", conn))
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    // Recall_ID after Recall_Date keeps recalls on the same date in a fixed order.
                    while (dr.Read())
                    {
                        recalls.Add(new RecallDetails
                        {
                            RecallId = dr.GetInt32(0),
                            PatientId = dr.GetInt32(1),
                            PatientName = RestValues.Text(dr, 2),
                            MobilePhone = RestValues.Text(dr, 3),
                            DoctorCode = RestValues.Text(dr, 4),
                            ClinicCode = RestValues.Text(dr, 5),
                            AppointmentTypeId = RestValues.Number(dr, 6),
                            RecallDate = RestValues.FormatDate(dr, 7),
                            Reason = RestValues.Text(dr, 8)
                        });
                    }
                }
            }
            return recalls;
        }

        /// <summary>
        /// Marks the recall's correspondence sent now, keeping the message sent if one is given;
        /// false when no recall has the id.
        /// </summary>
        public static bool UpdateRecalls(int recallId, string message)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Recalls set Correspondence_Sent = 'Y', Correspondence_Datetime = current_timestamp, " +
                    "Message = coalesce(@Message, Message) where Recall_ID = @Recall_ID", conn))
                {
                    // An empty message is sent as null so that coalesce keeps the Message already
                    // stored instead of overwriting it.
                    DbUtils.AddParameter(cmd, "Message", string.IsNullOrEmpty(message) ? null : message);
                    DbUtils.AddParameter(cmd, "Recall_ID", recallId);
                    // Zero affected rows means no recall has this id; marking an already sent
                    // recall again still counts as success and refreshes its timestamp.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Number of appointments matching the criteria (see GetAppointments).
        /// </summary>
        public static int GetAppointmentCount(uint id, string startDate, string endDate, uint patientId, string status, uint typeId, string doctorCode)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The command is created before its text because Criteria adds its parameters to
                // this command while building the where clause.
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Uses the same Criteria as GetAppointments, so the count always equals the
                    // number of rows that list would return.
                    cmd.CommandText = "select count(*) from Unified_Appointments A" + Criteria(cmd, id, startDate, endDate, patientId, status, typeId, doctorCode);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Appointments by start time matching the criteria given (0 / empty = any): id, start at
        /// or after startDate and at or before endDate, patient, status (1 available, 2 booked,
        /// 3 reserved, 4 attended; otherwise any but cancelled), type and doctor.
        /// </summary>
        public static List<AppointmentDetails> GetAppointments(uint id, string startDate, string endDate, uint patientId, string status, uint typeId, string doctorCode)
        {
            var appointments = new List<AppointmentDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    // Left joins keep appointments that have no patient or no type, such as open
                    // slots.
                    cmd.CommandText = "select A.Appointment_ID, A.Start_Point, A.End_Point, A.Status_Code, A.Doctor_Code, A.Clinic_Code, A.Patient_ID, " +
                                      "P.Name, A.Appointment_Type_ID, T.Description, A.Notes from Unified_Appointments A " +
                                      "left join Patients P on P.Patient_ID = A.Patient_ID " +
                                      "left join Appointment_Types T on T.Appointment_Type_ID = A.Appointment_Type_ID" +
                                      Criteria(cmd, id, startDate, endDate, patientId, status, typeId, doctorCode) + " order by A.Start_Point, A.Appointment_ID";
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            appointments.Add(new AppointmentDetails
                            {
                                AppointmentId = dr.GetInt32(0),
                                StartDateTime = RestValues.FormatDateTime(dr, 1),
                                EndDateTime = RestValues.FormatDateTime(dr, 2),
                                Status = (int)ToStatus(RestValues.Text(dr, 3)),
                                DoctorCode = RestValues.Text(dr, 4),
                                ClinicCode = RestValues.Text(dr, 5),
                                PatientId = RestValues.Number(dr, 6),
                                PatientName = RestValues.Text(dr, 7),
                                AppointmentTypeId = RestValues.Number(dr, 8),
                                AppointmentType = RestValues.Text(dr, 9),
                                Notes = RestValues.Text(dr, 10)
                            });
                        }
                    }
                }
            }
            return appointments;
        }

        private static string Criteria(DbCommand cmd, uint id, string startDate, string endDate, uint patientId, string status, uint typeId, string doctorCode)
        {
            // The always-true "1 = 1" lets every filter below be appended with " and ..." whether
            // or not an earlier one was added.
            string where = " where 1 = 1";
            // Zero means no filter on the id; the same holds for patientId and typeId below.
            if (id > 0)
            {
                where += " and A.Appointment_ID = @Appointment_ID";
                DbUtils.AddParameter(cmd, "Appointment_ID", (int)id);
            }
            if (!string.IsNullOrEmpty(startDate))
            {
                where += " and A.Start_Point >= @Start_Date";
                // Both date bounds are inclusive and compare against the start time only, so an
                // appointment starting inside the range is returned even if it ends after endDate.
                DbUtils.AddParameter(cmd, "Start_Date", RestValues.ParseDateTime(startDate));
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                where += " and A.Start_Point <= @End_Date";
                DbUtils.AddParameter(cmd, "End_Date", RestValues.ParseDateTime(endDate));
            }
            if (patientId > 0)
            {
                where += " and A.Patient_ID = @Patient_ID";
                DbUtils.AddParameter(cmd, "Patient_ID", (int)patientId);
            }
            int statusValue;
            // Only a status from Available to Attended filters on one code; for example "2"
            // selects StatusCodes[2], "BK". Null, text, 0, 5 or more fall to the else branch.
            if (int.TryParse(status, out statusValue) && statusValue >= (int)AppointmentStatus.Available && statusValue <= (int)AppointmentStatus.Attended)
            {
                where += " and A.Status_Code = @Status_Code";
                // Indexing StatusCodes by the parsed number relies on the array's order matching
                // the AppointmentStatus values.
                DbUtils.AddParameter(cmd, "Status_Code", StatusCodes[statusValue]);
            }
            else
            {
                where += " and A.Status_Code <> 'CA'";
            }
            if (typeId > 0)
            {
                where += " and A.Appointment_Type_ID = @Appointment_Type_ID";
                DbUtils.AddParameter(cmd, "Appointment_Type_ID", (int)typeId);
            }
            if (!string.IsNullOrEmpty(doctorCode))
            {
                where += " and A.Doctor_Code = @Doctor_Code";
                // The doctor code is trimmed and upper-cased before the comparison, so " ab "
                // matches "AB".
                DbUtils.AddParameter(cmd, "Doctor_Code", doctorCode.Trim().ToUpper());
            }
            return where;
        }

        /// <summary>
        /// Cancels the appointment; false when it does not exist or is already cancelled.
        /// </summary>
        public static bool DeleteAppointment(uint id)
        {
            // Cancelling only changes the status to 'CA'; the row is kept.
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Unified_Appointments set Status_Code = 'CA' where Appointment_ID = @Appointment_ID and Status_Code <> 'CA'", conn))
                {
                    DbUtils.AddParameter(cmd, "Appointment_ID", (int)id);
                    // The "Status_Code <> 'CA'" condition makes a second cancel of the same
                    // appointment return false.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Reserves a free slot for the patient (with the type and note if given); returns the
        /// appointment id, or -1 when the slot is not free.
        /// </summary>
        public static int ReserveAppointment(BookingAppointmentDetails details)
        {
            // A missing request or a non-positive appointment or patient id is rejected without
            // touching the database.
            if (details == null || details.AppointmentId < 1 || details.PatientId < 1)
            {
                return -1;
            }
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The update itself checks that the slot is still available and has no patient, so
                // no separate read is needed and a slot already reserved or booked is left as it
                // is.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Unified_Appointments set Status_Code = 'RS', Patient_ID = @Patient_ID, " +
                    "Appointment_Type_ID = coalesce(@Appointment_Type_ID, Appointment_Type_ID), Notes = coalesce(@Notes, Notes) " +
                    "where Appointment_ID = @Appointment_ID and Status_Code = 'AV' and Patient_ID is null", conn))
                {
                    DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                    // A null type or note goes in as DBNull, and coalesce then keeps the slot's
                    // current value.
                    DbUtils.AddParameter(cmd, "Appointment_Type_ID", details.AppointmentTypeId);
                    DbUtils.AddParameter(cmd, "Notes", details.Notes);
                    DbUtils.AddParameter(cmd, "Appointment_ID", details.AppointmentId);
                    // The returned id is the one requested; -1 means no row met the availability
                    // condition.
                    return cmd.ExecuteNonQuery() > 0 ? details.AppointmentId : -1;
                }
            }
        }

        /// <summary>
        /// The active appointment types.
        /// </summary>
        public static List<AppointmentTypeDetails> GetAppointmentTypes()
        {
            var types = new List<AppointmentTypeDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Appointment_Type_ID, Description, Duration_Minutes from Appointment_Types where Active = 'Y' order by Appointment_Type_ID", conn))
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Duration_Minutes is read with GetInt32, so each active type is expected
                        // to have a duration.
                        types.Add(new AppointmentTypeDetails { AppointmentTypeId = dr.GetInt32(0), Description = RestValues.Text(dr, 1), DurationMinutes = dr.GetInt32(2) });
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// The doctor's sessions starting between the two request date-times.
        /// </summary>
        public static List<ScheduleDetails> GetSchedules(string doctorCode, string startDate, string endDate)
        {
            var schedules = new List<ScheduleDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // Sessions are chosen by their start time only, with both bounds inclusive; the
                // doctor code is passed as given, without the trimming and upper-casing that
                // Criteria applies.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Session_ID, Doctor_Code, Clinic_Code, Start_Point, End_Point, Slot_Minutes from Doctor_Sessions " +
                    "where Doctor_Code = @Doctor_Code and Start_Point >= @Start_Date and Start_Point <= @End_Date order by Start_Point", conn))
                {
                    DbUtils.AddParameter(cmd, "Doctor_Code", doctorCode);
                    // Both request date-times go through RestValues.ParseDateTime, as in Criteria.
                    DbUtils.AddParameter(cmd, "Start_Date", RestValues.ParseDateTime(startDate));
                    DbUtils.AddParameter(cmd, "End_Date", RestValues.ParseDateTime(endDate));
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            schedules.Add(new ScheduleDetails
                            {
                                ScheduleId = dr.GetInt32(0),
                                DoctorCode = RestValues.Text(dr, 1),
                                ClinicCode = RestValues.Text(dr, 2),
                                StartDateTime = RestValues.FormatDateTime(dr, 3),
                                EndDateTime = RestValues.FormatDateTime(dr, 4),
                                SlotMinutes = dr.GetInt32(5)
                            });
                        }
                    }
                }
            }
            return schedules;
        }
    }
}
