/*
 * Records a patient's arrival and reads an appointment's status in the Office database. The status
 * lookup opens its own connection and maps a single Status_Code value. Recording an arrival runs
 * three writes in a fixed order on one connection and one transaction. The appointment update acts
 * as the guard, and a generated activity id links the clinic activity row to the progress notes
 * row. Only after Commit are that id and the notes' date and time written back into the details
 * object the caller passed in.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Patients' arrivals for their appointments.
    /// </summary>
    public class Attendance
    {
        /// <summary>
        /// The appointment's status; NotFound when there is no such appointment.
        /// </summary>
        public static AppointmentStatus GetAppointmentStatus(int appointmentId)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("select Status_Code from Unified_Appointments where Appointment_ID = @Appointment_ID", conn))
                {
                    DbUtils.AddParameter(cmd, "Appointment_ID", appointmentId);
                    // ExecuteScalar gives null when no row matches and DBNull when Status_Code is
                    // null; the as cast turns both into null, so ToStatus sees the same input in
                    // either case.
                    return Appointment.ToStatus(cmd.ExecuteScalar() as string);
                }
            }
        }

        /// <summary>
        /// In one transaction: marks the appointment attended by the patient at the arrival time,
        /// adds a clinic activity and a progress notes entry with the payment (if any). Returns
        /// the details with the activity id and the notes' date and time. Throws when the
        /// appointment is unknown, cancelled, attended or another patient's.
        /// </summary>
        public static AttendanceDetails AddPatientAttendance(AttendanceDetails details)
        {
            // ParseDateTime's result must hold a value, or Value throws before any connection is
            // opened; the same arrival is written to both the appointment and the activity row.
            DateTime arrival = RestValues.ParseDateTime(details.ArrivalDateTime).Value;
            // DoctorId must not be null; it is normalised once so the activity and the notes carry
            // the same code, e.g. ' ab1 ' becomes 'AB1'.
            string doctorCode = details.DoctorId.Trim().ToUpper();
            DateTime now = DateTime.Now;
            // Drops the fractional second so the stored Notes_Time and the returned HH:mm:ss text
            // agree: 10:15:30.7 becomes 10:15:30.
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                        "update Unified_Appointments set Status_Code = 'AT', Arrival_Datetime = @Arrival, Patient_ID = @Patient_ID " +
                        "where Appointment_ID = @Appointment_ID and Status_Code not in ('AT', 'CA') and (Patient_ID is null or Patient_ID = @Patient_ID)", conn))
                    {
                        cmd.Transaction = trans;
                        DbUtils.AddParameter(cmd, "Arrival", arrival);
                        DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                        DbUtils.AddParameter(cmd, "Appointment_ID", details.AppointmentId);
                        // No row is updated when the appointment does not exist, is already AT or
                        // CA, or belongs to another patient. Throwing here leaves the transaction
                        // uncommitted, so nothing from this call is kept. An appointment with no
                        // patient is given this patient's id.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            throw new InvalidOperationException("Appointment " + details.AppointmentId + " is not open for patient " + details.PatientId);
                        }
                    }
                    // Taken inside the transaction because the same id keys the activity row, is
                    // referenced by the notes row and is returned to the caller.
                    int activityId = RestValues.NextId(conn, trans, "GEN_ACTIVITY_ID");
                    using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                        "insert into Clinic_Activity (Activity_ID, Patient_ID, Appointment_ID, Clinic_Code, Doctor_Code, Activity_Datetime) " +
                        "values (@Activity_ID, @Patient_ID, @Appointment_ID, @Clinic_Code, @Doctor_Code, @Arrival)", conn))
                    {
                        cmd.Transaction = trans;
                        DbUtils.AddParameter(cmd, "Activity_ID", activityId);
                        DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                        DbUtils.AddParameter(cmd, "Appointment_ID", details.AppointmentId);
                        DbUtils.AddParameter(cmd, "Clinic_Code", details.ClinicCode);
                        DbUtils.AddParameter(cmd, "Doctor_Code", doctorCode);
                        DbUtils.AddParameter(cmd, "Arrival", arrival);
                        cmd.ExecuteNonQuery();
                    }
                    // With an amount of 45.5 and a null method, the text ends 'paid 45.50 ', and
                    // the trailing space is removed by the Trim when the parameter is added.
                    string notes = "Patient arrived " + arrival.ToString(OfficeDBConnection.RequestFriendlyDateTimeFormat, CultureInfo.InvariantCulture);
                    if (details.PaymentAmount != null)
                    {
                        notes += ", paid " + details.PaymentAmount.Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + (details.PaymentMethod ?? "");
                    }
                    using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                        "insert into Progress_Notes (Progress_Notes_ID, Patient_ID, Activity_ID, Doctor_Code, Notes_Date, Notes_Time, Notes, Payment_Amount, Payment_Method) " +
                        "values (@Progress_Notes_ID, @Patient_ID, @Activity_ID, @Doctor_Code, @Notes_Date, @Notes_Time, @Notes, @Payment_Amount, @Payment_Method)", conn))
                    {
                        cmd.Transaction = trans;
                        DbUtils.AddParameter(cmd, "Progress_Notes_ID", RestValues.NextId(conn, trans, "GEN_PROGRESS_NOTES_ID"));
                        DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                        DbUtils.AddParameter(cmd, "Activity_ID", activityId);
                        DbUtils.AddParameter(cmd, "Doctor_Code", doctorCode);
                        DbUtils.AddParameter(cmd, "Notes_Date", now.Date);
                        DbUtils.AddParameter(cmd, "Notes_Time", now.TimeOfDay);
                        DbUtils.AddParameter(cmd, "Notes", notes.Trim());
                        DbUtils.AddParameter(cmd, "Payment_Amount", details.PaymentAmount);
                        DbUtils.AddParameter(cmd, "Payment_Method", details.PaymentMethod);
                        cmd.ExecuteNonQuery();
                    }
                    // The details are filled in only after Commit succeeds, so a failed commit
                    // leaves the caller's object unchanged.
                    trans.Commit();
                    details.ActivityId = activityId;
                    details.ProgressNotesDate = now.ToString(OfficeDBConnection.RequestFriendlyDateFormat, CultureInfo.InvariantCulture);
                    details.ProgressNotesTime = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    return details;
                }
            }
        }
    }
}
