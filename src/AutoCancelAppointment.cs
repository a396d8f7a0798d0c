/*
 * Cancels an appointment, together with the appointments whose linked_to points at it, when the
 * appointment's clinic has auto cancel switched on, and writes an action log row for each. The
 * constructor opens one connection, loads the enabled clinic codes once and prepares four commands
 * on that connection. Cancel only sets parameter values and runs those commands, so the enabled
 * list stays fixed for the object's lifetime. The object owns the connection and commands, and
 * Dispose releases them, after which Cancel must not be called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using Renmera.Office.Data;
using Renmera.Common;

namespace PelraLin
{
    class AutoCancelAppointment
        : IDisposable
    {
        /// <summary>
        /// Used with DateTime.ToString to stamp the notes. hh with tt gives a 12-hour clock with AM
        /// or PM, and the leading space separates the stamp from the 'SMS Auto Cancel' text it
        /// follows.
        /// </summary>
        const string CancellationTimestampFormat = " dd/MM/yyyy hh:mm tt";
        const int NoAppointmentId = 0;

        /// <summary>
        /// A clinic qualifies when auto_cancel_appointments is Y in either case, because the column
        /// is lowered before the comparison.
        /// </summary>
        static string autoCancelEnabledBranchCodeSql =
        @" select clinic_code from clinics " +
        @" where lower(auto_cancel_appointments) = 'y' ";

        static string appointmentBranchCodeSql =
        @" select clinic_code from unified_appointments " +
        @" where appointment_id = @appointment_id ";

        /// <summary>
        /// This is a subquery, not a statement: it is spliced into the update's set clause, so the
        /// reason is looked up in the database when the update runs.
        /// </summary>
        static string cancelledBySms_ReasonCode =
        @" ( select value_id from lookup_values " +
        @" where category_id = 10 /*Appointment Cancellation Reasons*/ " +
        @" and category_value_id = 4 /*Cancelled by SMS*/ ) ";

        /// <summary>
        /// The appointments linked to this one, which the cancel update cancels with it.
        /// </summary>
        static string linkedAppointmentIdSql =
        @" select appointment_id " +
        @" from unified_appointments where linked_to = @appointment_id ";

        /// <summary>
        /// Puts the marker, the stamp and a CR LF pair in front of the existing notes. The
        /// status_code filter leaves rows that are already CA alone, so a second call for the same
        /// appointment changes no rows.
        /// </summary>
        static string cancelAppointmentSql =
          @" update unified_appointments " + Environment.NewLine +
          @" set status_code = 'CA' " + Environment.NewLine +
          @"   , notes = 'SMS Auto Cancel' || @cancellation_timestamp " + Environment.NewLine +
          @"       || ASCII_CHAR(13) || ASCII_CHAR(10) || notes " + Environment.NewLine +
          @"   , cancellation_reason = " + cancelledBySms_ReasonCode + Environment.NewLine +
          @" where status_code != 'CA' and (appointment_id = @appointment_id or linked_to = @appointment_id)";

        /// <summary>
        /// Copies the row as it stands after the update, so the log gets the new notes and
        /// cancellation reason; it must run after the cancel update.
        /// </summary>
        static string appointmentActionLogSql =
          @" insert into appointment_action_log " + Environment.NewLine +
          @" ( staff_id, date_stamp, action_type_id, clinic_code, doctor_code " + Environment.NewLine +
          @" , resource_id, patient_id, appointment_type_id, start_point, end_point " + Environment.NewLine +
          @" , notes, appointment_id, cancellation_reason ) " + Environment.NewLine +
          @" select " + Environment.NewLine +
          @" staff_id, current_timestamp, 5 /*Cancelled*/, clinic_code, doctor_code " + Environment.NewLine +
          @" , resource_id, patient_id, appointment_type_id, start_point, end_point " + Environment.NewLine +
          @" , notes, appointment_id, cancellation_reason " + Environment.NewLine +
          @" from unified_appointments " + Environment.NewLine +
          @" where appointment_id = @appointment_id ";

        public AutoCancelAppointment()
        {
            dbConn = OfficeDBConnection.OfficeDBConnectionFactory();
            dbConn.Open();

            autoCancelEnabledBranchCodes = new List<string>();
            using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(autoCancelEnabledBranchCodeSql, dbConn))
            {
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.HasRows)
                        while (dr.Read())
                            autoCancelEnabledBranchCodes.Add(dr.GetString(dr.GetOrdinal("clinic_code")));
                }
            }

            // Each command declares its parameters before Prepare, and Cancel assigns the real
            // values before every run.
            appointmentBranchCodeQuery = OfficeDBConnection.getPatientsCommand(appointmentBranchCodeSql, dbConn);
            DbUtils.AddParameter<int>(appointmentBranchCodeQuery, "appointment_id", NoAppointmentId);
            appointmentBranchCodeQuery.Prepare();

            linkedAppointmentIdQuery = OfficeDBConnection.getPatientsCommand(linkedAppointmentIdSql, dbConn);
            DbUtils.AddParameter<int>(linkedAppointmentIdQuery, "appointment_id", NoAppointmentId);
            linkedAppointmentIdQuery.Prepare();

            cancelAppointmentQuery = OfficeDBConnection.getPatientsCommand(cancelAppointmentSql, dbConn);
            // Declared as a string here; Cancel fills it with the current local time formatted by
            // CancellationTimestampFormat.
            DbUtils.AddParameter<string>(cancelAppointmentQuery, "cancellation_timestamp", CancellationTimestampFormat);
            DbUtils.AddParameter<int>(cancelAppointmentQuery, "appointment_id", NoAppointmentId);
            cancelAppointmentQuery.Prepare();

            appointmentActionLogQuery = OfficeDBConnection.getPatientsCommand(appointmentActionLogSql, dbConn);
            DbUtils.AddParameter<int>(appointmentActionLogQuery, "appointment_id", NoAppointmentId);
            appointmentActionLogQuery.Prepare();
        }

        DbConnection dbConn;
        DbCommand appointmentBranchCodeQuery;
        List<string> autoCancelEnabledBranchCodes;
        DbCommand linkedAppointmentIdQuery;
        DbCommand cancelAppointmentQuery;
        DbCommand appointmentActionLogQuery;    

        /// <summary>
        /// Returns true only when the update changed at least one row. Ids of zero or less, clinics
        /// without auto cancel and appointments that are already cancelled return false with
        /// nothing logged.
        /// </summary>
        public bool Cancel(int appointmentId)
        {
            if (appointmentId <= 0)
                return false;

            appointmentBranchCodeQuery.Parameters["appointment_id"].Value = appointmentId;
            // An id with no matching appointment gives null, which becomes an empty string so the
            // comparison below has a value to test.
            string appointmentBranchCode = (string)appointmentBranchCodeQuery.ExecuteScalar();
            if (appointmentBranchCode == null)
                appointmentBranchCode = "";
            if (autoCancelEnabledBranchCodes
                .Where(x => x == appointmentBranchCode).Any() == false)
                return false;

            cancelAppointmentQuery.Parameters["cancellation_timestamp"].Value = DateTime.Now.ToString(CancellationTimestampFormat);
            cancelAppointmentQuery.Parameters["appointment_id"].Value = appointmentId;
            // Zero rows means nothing was cancelled by this call, so returning here stops a
            // repeated call from writing a second log row.
            if (cancelAppointmentQuery.ExecuteNonQuery() <= 0)
                return false;                       // avoid duplicated logs

            // Log for double bookee
            appointmentActionLogQuery.Parameters["appointment_id"].Value = appointmentId;
            appointmentActionLogQuery.ExecuteNonQuery();

            // Log for the slots linked to it, cancelled with it
            linkedAppointmentIdQuery.Parameters["appointment_id"].Value = appointmentId;
            List<int> linkedAppointmentIds = new List<int>();
            // The ids are read in full and the reader is closed before the log inserts run on the
            // same connection.
            using (DbDataReader dr = linkedAppointmentIdQuery.ExecuteReader())
                while (dr.Read())
                    linkedAppointmentIds.Add(dr.GetInt32(0));
            // One insert runs for each appointment whose linked_to equals this id.
            foreach (int linkedAppointmentId in linkedAppointmentIds)
            {
                appointmentActionLogQuery.Parameters["appointment_id"].Value = linkedAppointmentId;
                appointmentActionLogQuery.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// The disposedValue flag makes later calls do nothing. The commands are released before
        /// the connection they run on.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {               
                appointmentActionLogQuery.Dispose();
                appointmentBranchCodeQuery.Dispose();
                linkedAppointmentIdQuery.Dispose();
                cancelAppointmentQuery.Dispose();           
                dbConn.Dispose();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
        }

        private bool disposedValue;
    }
}
