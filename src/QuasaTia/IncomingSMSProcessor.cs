/*
 * Handles one incoming SMS reply against the Office database that OfficeDBConnection's static
 * connection string points at, so that string must be set before any method here runs.
 * FindMessagePatients lists the sent rows for the reply's number. GetResponseStatus reads a
 * confirm or cancel from the reply's text. UpdateAppointmentLinkedMessagePatient stores that
 * status on one row of the list. WriteMessageToDb records the reply itself. The last two take the
 * list that FindMessagePatients returns, and the update also changes the matching item in memory,
 * so a later write copies the new status into the received rows.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Renmera.Common;
using Renmera.Office.Data;
using PelraLin;

namespace QuasaTia
{
    /// <summary>
    /// Matches an SMS reply to the messages sent to its number, reads a confirm or cancel from its
    /// text and records it, against the current Office database.
    /// </summary>
    class IncomingSMSProcessor
    {
        /// <summary>
        /// A reply's first word must equal one of these exactly after lowercasing, so "yess" or
        /// "confirming" gives None.
        /// </summary>
        static readonly string[] ConfirmWords = { "y", "yes", "yep", "yeah", "ok", "okay", "confirm", "confirmed" };
        static readonly string[] CancelWords = { "n", "no", "nope", "cancel", "cancelled", "canceled" };

        /// <summary>
        /// The message-patient rows sent successfully to the reply's number, most recent first.
        /// </summary>
        const string sqlSentToNumber = "select R.Message_Patient_ID, R.Patient_ID, R.Message_Address, R.GUID_Reference, " +
                                       "    R.Appointment_ID, R.Recall_ID, " +
                                       "    coalesce(ResponseStatus.Category_Value_ID, 0) as Response_Status, " +
                                       "    coalesce(ActionStatus.Category_Value_ID, 0) as Action_Status " +
                                       "from Message_Patients R " +
                                       "inner join Lookup_Values MessageStatus on MessageStatus.Value_ID = R.Status and MessageStatus.Category_Value_ID = @Success " +
                                       "left join Lookup_Values ResponseStatus on ResponseStatus.Value_ID = R.Response_Status_ID " +
                                       "left join Lookup_Values ActionStatus on ActionStatus.Value_ID = R.Action_Status " +
                                       "where R.Message_Address = @Message_Address and R.Sent_Datetime is not null " +
                                       "order by R.Sent_Datetime desc, R.Message_Patient_ID desc";

        /// <summary>
        /// Returns an empty list when nothing matches. Only rows whose status lookup maps to
        /// Success and that have a Sent_Datetime are included.
        /// </summary>
        public IList<Recipient> FindMessagePatients(Message_Reply reply)
        {
            IList<Recipient> list = new List<Recipient>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sqlSentToNumber, conn))
                {
                    // The match is an exact string comparison, so it depends on Message_Address
                    // being stored in this digits-only form; for example "0412 345 678" is looked
                    // up as "61412345678".
                    DbUtils.AddParameter(cmd, "Message_Address", WebSMS.InternationalPhoneNumber(reply.Mobile_Number));
                    DbUtils.AddParameter(cmd, "Success", Messaging_Status.Success);
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Status is set straight to Success because the inner join already
                            // filters on it. A null patient id reads as 0. Missing response and
                            // action lookups come back as 0 through coalesce and are cast to their
                            // enums.
                            list.Add(new Recipient
                            {
                                Message_Patient_ID = reader.GetInt32(0),
                                Patient_ID = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                Mobile_Number = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                Reference = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                Appointment_ID = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4),
                                Recall_ID = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                                Status = Messaging_Status.Success,
                                ResponseStatus = (ResponseStatus)reader.GetInt32(6),
                                ActionStatusCode = (ActionStatus)reader.GetInt32(7)
                            });
                        }
                    }
                }
            }
            ZedLog.Log(LogCategory.Debug, "FindMessagePatients: " + list.Count + " sent to " + reply.Mobile_Number);
            return list;
        }

        /// <summary>
        /// Confirmed or Cancelled when the reply's first word is a yes-like or no-like word, else
        /// None.
        /// </summary>
        public ResponseStatus GetResponseStatus(string text)
        {
            // Example: "  OK, see you" is trimmed and lowercased, and only its leading letters are
            // kept, giving "ok", which is Confirmed. Text starting with a digit or punctuation
            // gives "", and null gives "" too; both return None.
            string word = new string((text ?? "").Trim().ToLower().TakeWhile(char.IsLetter).ToArray());
            if (ConfirmWords.Contains(word))
                return ResponseStatus.Confirmed;
            if (CancelWords.Contains(word))
                return ResponseStatus.Cancelled;
            return ResponseStatus.None;
        }

        /// <summary>
        /// Sets the response status of the most recent appointment-linked row and returns it; null
        /// when the status is None or no row is linked to an appointment.
        /// </summary>
        public Recipient UpdateAppointmentLinkedMessagePatient(IList<Recipient> messagePatients, ResponseStatus responseStatus)
        {
            // Because FindMessagePatients orders rows newest first, FirstOrDefault here picks the
            // most recently sent row that has an appointment.
            if (responseStatus == ResponseStatus.None || messagePatients == null)
                return null;
            Recipient linked = messagePatients.FirstOrDefault(x => x.Appointment_ID.HasValue);
            if (linked == null)
                return null;

            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The subquery turns the enum value into its lookup Value_ID. If no lookup row
                // matches, the subquery returns null and the column is set to null.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Message_Patients set Response_Status_ID = " +
                    "(select Value_ID from Lookup_Values where Category_ID = 13 and Category_Value_ID = @Response_Status) " +
                    "where Message_Patient_ID = @Message_Patient_ID", conn))
                {
                    DbUtils.AddParameter(cmd, "Response_Status", responseStatus);
                    DbUtils.AddParameter(cmd, "Message_Patient_ID", linked.Message_Patient_ID);
                    cmd.ExecuteNonQuery();
                }
            }
            // Setting the status in memory lets WriteMessageToDb, called later with the same list,
            // carry the new status into the received rows.
            linked.ResponseStatus = responseStatus;
            return linked;
        }

        /// <summary>
        /// Records the reply as a received message with one row per matched message-patient, or
        /// one unmatched row (no patient, action required), in one transaction.
        /// </summary>
        public void WriteMessageToDb(Message_Reply reply, IList<Recipient> messagePatients, MessageCategory category)
        {
            // Only the patient, the links and the two statuses are copied, so each received row is
            // a new record. The original row's id and reference are not reused.
            List<Recipient> rows = (messagePatients ?? new List<Recipient>()).Select(x => new Recipient
            {
                Patient_ID = x.Patient_ID,
                Appointment_ID = x.Appointment_ID,
                Recall_ID = x.Recall_ID,
                ResponseStatus = x.ResponseStatus,
                ActionStatusCode = x.ActionStatusCode
            }).ToList();
            // A null or empty list still records the reply, as one row with Patient_ID 0 and
            // ActionRequired.
            if (rows.Count == 0)
                rows.Add(new Recipient { ActionStatusCode = ActionStatus.ActionRequired });

            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    int messageID;
                    // A received message has no branch or user. The messageID it returns ties each
                    // row below to this message.
                    MessageRecorder.InsertMessages(conn, trans, SMS_Type.Receive, null, null, reply.Message_Text, (int)category, 0, out messageID);
                    foreach (Recipient row in rows)
                    {
                        row.Mobile_Number = reply.Mobile_Number;
                        row.Status = Messaging_Status.Received;
                        MessageRecorder.InsertMessagePatients(conn, trans, SMS_Type.Receive, messageID, false, row);
                    }
                    // If any insert throws before Commit, disposing the transaction rolls it back,
                    // so no part of the reply is stored.
                    trans.Commit();
                }
            }
        }
    }
}
