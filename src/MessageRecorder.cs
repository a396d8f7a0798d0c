/*
 * Writes outgoing and incoming SMS records to the patients database. InsertMessages creates the
 * shared Messages row and returns its generated id. Callers then pass that id to
 * InsertMessagePatients once for each recipient. Both methods join the caller's transaction when
 * one is given, so a caller can roll back a message and its recipient rows together. Status,
 * category, response and action codes are stored as Lookup_Values ids, found through subqueries on
 * categories 11 to 14, the same numbers that WebSMSFactory names as constants.
 */
using System;
using System.Linq;

using System.Data.Common;
using System.Data;
using Renmera.Common;
using Renmera.Office.Data;
using QuasaTia;

namespace PelraLin
{
    static class MessageRecorder
    {
        /// <summary>
        /// Returns true only when the database produced a positive Message_ID. messageID is set to
        /// 0 first, so it has a value even if the insert throws. Clinic_Code and Sent_By are
        /// written only for sent messages; received messages leave them unset.
        /// </summary>
        public static bool InsertMessages(DbConnection conn, DbTransaction trans, SMS_Type sms_type, string branchCode, string staffID, string message, int categoryID, int ReminderScheduleID, out int messageID)
        {
            messageID = 0;
            // The Category_ID subquery turns the caller's category value into a Value_ID from
            // lookup category 12. If no lookup row matches, the subquery yields null and the row
            // is still inserted.
            using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sms_type == SMS_Type.Send
                ? @"insert into Messages (Clinic_Code, Sent_By, Message, Category_ID) 
values (@Clinic_Code, @Sent_By, @Message, 
            (select Value_ID as Category_ID 
            from Lookup_Values 
            where Category_ID = 12 and Category_Value_ID = @Category_ID)) 
returning Message_ID"
                : @"insert into Messages (Message, Category_ID) 
values (@Message, 
            (select Value_ID as Category_ID 
            from Lookup_Values 
            where Category_ID = 12 and Category_Value_ID = @Category_ID)) 
returning Message_ID", conn))
            {
                // The transaction is attached only when one is given, so passing null runs the
                // command on the bare connection.
                if (trans != null)
                    cmd.Transaction = trans;

                if (sms_type == SMS_Type.Send)
                {
                    DbUtils.AddParameter(cmd, "Clinic_Code", branchCode);
                    DbUtils.AddParameter(cmd, "Sent_By", staffID);
                }
                DbUtils.AddParameter(cmd, "Category_ID", categoryID);
                // Message_ID is added with the placeholder 0 and then switched to an output
                // parameter, so the id from the "returning" clause can be read back after the
                // command runs.
                DbUtils.AddParameter(cmd, "Message_ID", messageID);
                DbUtils.AddParameter(cmd, "Message", message);
                cmd.Parameters["Message_ID"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                // The output value is cast straight to int and is read before the optional update
                // below, which needs it.
                messageID = (int)cmd.Parameters["Message_ID"].Value;
            }

            // Only sent messages can link to a reminder schedule, and only a positive schedule id
            // is written. A separate update after the insert adds it to the row just created.
            if (sms_type == SMS_Type.Send && ReminderScheduleID> 0)
            {
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(@"update Messages set Reminder_Schedule_ID = @Reminder_Schedule_ID where Message_ID = @Message_ID ", conn))
                {
                    if (trans != null)
                        cmd.Transaction = trans;

                    DbUtils.AddParameter(cmd, "Message_ID", messageID);
                    DbUtils.AddParameter(cmd, "Reminder_Schedule_ID", ReminderScheduleID);
                    cmd.ExecuteNonQuery();
                }
            }


            // A true result means a usable id came back, not that the reminder update ran.
            return messageID > 0;
        }

        /// <summary>
        /// Inserts one Message_Patients row under an existing message and stores the new row id in
        /// recipient.Message_Patient_ID. Any type other than Send or Receive returns false without
        /// touching the database.
        /// </summary>
        public static bool InsertMessagePatients(DbConnection conn, DbTransaction trans, SMS_Type sms_type, int messageID, bool isImmediate, Recipient recipient, int appointmentId = -1, int recallId = -1)
        { 
            string sCommand = "";
            // For sends, IsImmediate selects the timing. With 1, the row is marked sent now with
            // one attempt. With 0, Sent_Datetime stays null, attempts is 0, and
            // Send_After_Datetime is now plus the largest SMS_DELAY_MINUTES in Practice, with
            // nulls counted as 0. For example, delays of null and 15 give a send time 15 minutes
            // from now.
            if (sms_type == SMS_Type.Send)
            {
                sCommand = @" insert into Message_Patients 
 (Message_ID, GUID_Reference, Message_Address, Patient_ID, Status, Response, Appointment_id, Recall_Id, Response_Status_ID, Action_Status, Send_After_Datetime, Sent_Datetime, Received_Datetime, No_Of_Attempts) 
 values (@Message_ID, @GUID_Reference, @Message_Address, @Patient_ID, 
         (select Value_ID as Status 
         from Lookup_Values 
         where Category_ID = 11 and Category_Value_ID = @Status), 
         @Response, @Appointment_ID, @Recall_Id, 
         (select Value_ID as Response_Status_ID 
         from Lookup_Values 
         where Category_ID = 13 and Category_Value_ID = @Response_Status_ID), 
         (select Value_ID as Action_Status 
         from Lookup_Values 
         where Category_ID = 14 and Category_Value_ID = @Action_Status) 
,  case when @IsImmediate = 1 then NULL else DateAdd(Minute, (select max(coalesce(SMS_DELAY_MINUTES, 0)) from Practice), Current_Timestamp)  end ,  case when @IsImmediate = 1 then Current_Timestamp else NULL end , null ,  case when @IsImmediate = 1 then 1 else 0 end  ) returning Message_Patient_ID ";
            }
            else if (sms_type == SMS_Type.Receive)
            {
                // A received message has no send timing, and Received_Datetime is set to now.
                // IsImmediate still sets the attempt count to 1 or 0.
                sCommand = @" insert into Message_Patients 
 (Message_ID, GUID_Reference, Message_Address, Patient_ID, Status, Response, Appointment_id, Recall_Id, Response_Status_ID, Action_Status, Send_After_Datetime, Sent_Datetime, Received_Datetime, No_Of_Attempts) 
 values (@Message_ID, @GUID_Reference, @Message_Address, @Patient_ID, 
         (select Value_ID as Status 
         from Lookup_Values 
         where Category_ID = 11 and Category_Value_ID = @Status), 
         @Response, @Appointment_ID, @Recall_Id, 
         (select Value_ID as Response_Status_ID 
         from Lookup_Values 
         where Category_ID = 13 and Category_Value_ID = @Response_Status_ID), 
         (select Value_ID as Action_Status 
         from Lookup_Values 
         where Category_ID = 14 and Category_Value_ID = @Action_Status) 
, null , null ,  Current_Timestamp ,  case when @IsImmediate = 1 then 1 else 0 end  ) returning Message_Patient_ID ";
            }
            else
                return false;


            // The placeholder 0 goes into the output parameter, and the real id replaces it after
            // the insert.
            int messagePatientID = 0;
            using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sCommand, conn))
            {
                if (trans != null)
                    cmd.Transaction = trans;

                DbUtils.AddParameter(cmd, "Message_ID", messageID);
                // The flag is passed as 1 or 0 because the SQL compares it with the number 1.
                DbUtils.AddParameter(cmd, "IsImmediate", isImmediate ? 1 : 0);
                DbUtils.AddParameter(cmd, "Message_Patient_ID", messagePatientID);
                cmd.Parameters["Message_Patient_ID"].Direction = ParameterDirection.Output;

                DbUtils.AddParameter(cmd, "GUID_Reference", Guid.NewGuid().ToString());
                // The stored address is the mobile number after WebSMS.InternationalPhoneNumber
                // has formatted it.
                DbUtils.AddParameter(cmd, "Message_Address", WebSMS.InternationalPhoneNumber(recipient.Mobile_Number));
                // A patient id of zero or less is stored as null.
                DbUtils.AddParameter(cmd, "Patient_ID", recipient.Patient_ID <= 0 ? (int?)null : recipient.Patient_ID);
                DbUtils.AddParameter(cmd, "Status", recipient.Status);
                DbUtils.AddParameter(cmd, "Response_Status_ID", recipient.ResponseStatus);
                DbUtils.AddParameter(cmd, "Action_Status", recipient.ActionStatusCode);
                // The recipient's own appointment id wins over the argument. Without it, the
                // argument is used only if positive. For example, a null recipient value with the
                // default -1 stores null. Recall_ID follows the same rule below.
                if (recipient.Appointment_ID.HasValue)
                    DbUtils.AddParameter(cmd, "Appointment_ID", recipient.Appointment_ID.Value);
                else
                    DbUtils.AddParameter(cmd, "Appointment_ID", appointmentId <= 0 ? (int?)null : appointmentId);
                if (recipient.Recall_ID.HasValue)
                    DbUtils.AddParameter(cmd, "Recall_ID", recipient.Recall_ID.Value);
                else
                    DbUtils.AddParameter(cmd, "Recall_ID", recallId <= 0 ? (int?)null : recallId);
                // Response is built by hand with a string type and size 255, so a null value still
                // goes out with a known type.
                DbParameter prmResponse = cmd.CreateParameter();
                prmResponse.ParameterName = "Response";
                prmResponse.DbType = DbType.String;
                prmResponse.Size = 255;
                // Only immediate rows store the formatted response text; others store null.
                prmResponse.Value = isImmediate ? recipient.GetFormattedResponse() : null;
                cmd.Parameters.Add(prmResponse);

                cmd.ExecuteNonQuery();
                

                // The new id is written back to the recipient so the caller can refer to this row
                // later.
                messagePatientID = (int)cmd.Parameters["Message_Patient_ID"].Value;
                recipient.Message_Patient_ID = messagePatientID;


            }


            // Returns true only when a positive id came back.
            return messagePatientID > 0;
        }
    }
}
