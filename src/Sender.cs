/*
 * Sends queued SMS messages and records each attempt. Every 30 seconds ProcessMessages visits each
 * office database. SendMessages selects message-patient rows that are ready or retrying, under the
 * attempt limit and due, and sends each through the provider set up for its clinic.
 * SaveMessageResponse then writes the outcome back. A non-success moves the row's send-after time
 * forward by the retry interval, and every save increments the attempt count, so a row stops being
 * picked once it reaches the limit.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Renmera.Common;
using Renmera.Office.Data;
using QuasaTia;

namespace PelraLin
{
    public class Sender : IMessageProcessor
    {
        /// <summary>
        /// This text is spliced into the update twice, so both the stored count and the
        /// action-status test use the count that includes this attempt.
        /// </summary>
        const string New_No_Of_Attempts = "(No_Of_Attempts + 1)";

        /// <summary>
        /// Both values are filled by ReadTimerConfigValues, which the timer setup calls before the
        /// first tick.
        /// </summary>
        private int attemptLimit;
        private int retryIntervalMinutes;

        /// <summary>
        /// The tick rate is fixed; the delay between retries of one row comes from
        /// SMSRetryIntervalMinutes instead.
        /// </summary>
        public int TimerIntervalInSeconds()
        {
            return 30;
        }

        public void ReadTimerConfigValues()
        {
            // A missing setting falls back to "5". A value that does not parse becomes 0 and, like
            // any non-positive value, is replaced by 5.
            int.TryParse(IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Configuration", "SMSRetryIntervalMinutes", 5.ToString()), out retryIntervalMinutes);
            if (retryIntervalMinutes <= 0)
            {
                retryIntervalMinutes = 5;
            }

            int.TryParse(IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Configuration", "SMSAttemptLimit", 5.ToString()), out attemptLimit);
            if (attemptLimit <= 0)
            {
                attemptLimit = 5;
            }
        }

        /// <summary>
        /// Builds one update from the base set list, plus the send-after shift only for a
        /// non-success status, plus the where clause on Message_Patient_ID. RetryIntervalMinutes is
        /// added under that same condition, so the parameters always match the SQL text.
        /// </summary>
        private void SaveMessageResponse(DbConnection conn, int messageID, Recipient recipient)
        {
            string sql = sqlUpdateMessagePatients +
                (recipient.Status == Messaging_Status.Success ? "" : sqlUpdateMessagePatientsSendAfter) +
                sqlUpdateMessagePatientsWhere;

            using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
            {
                DbUtils.AddParameter(cmd, "Message_Patient_ID", recipient.Message_Patient_ID);
                DbUtils.AddParameter(cmd, "Status", recipient.Status);

                if (recipient.Status != Messaging_Status.Success)
                {
                    DbUtils.AddParameter(cmd, "RetryIntervalMinutes", retryIntervalMinutes);
                }

                DbUtils.AddParameter(cmd, "Response", recipient.GetFormattedResponse());
                // The limit is compared with the new count. With a limit of 5, the save after the
                // fifth attempt raises the count from 4 to 5, and since 5 is not below 5 the row
                // is marked ActionRequired. Earlier saves set NoActionRequired.
                DbUtils.AddParameter(cmd, "AttemptLimit", attemptLimit);
                DbUtils.AddParameter(cmd, "MobileNumber", recipient.Mobile_Number);

                cmd.ExecuteNonQuery();
            }
        }

        private void SendMessages(string superPlusDatabasePath)
        {
            int messageID = 0;
            string messageText = "";
            string clinic_code = "";
            int NoOfAttempts = 0;
            // One Recipient is reused for every row. The fields it needs are reset at the top of
            // the loop, and the callbacks write into it before SaveMessageResponse reads it.
            Recipient recipient = new Recipient();
            OfficeDBConnection.OfficeDBConnectionString = superPlusDatabasePath;
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sqlUnsentMessages, conn))
                {
                    DbUtils.AddParameter<int>(cmd, "AttemptLimit", attemptLimit);
                    DbUtils.AddParameter(cmd, "ReadyStatus", QuasaTia.Messaging_Status.Ready);
                    DbUtils.AddParameter(cmd, "RetryStatus", QuasaTia.Messaging_Status.Retrying);

                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            messageID = reader.GetInt32(reader.GetOrdinal("Message_ID"));
                            recipient.Message_Patient_ID = reader.GetInt32(reader.GetOrdinal("Message_Patient_ID"));
                            clinic_code = reader.GetString(reader.GetOrdinal("Clinic_Code"));
                            // The number is converted for the provider here, and this converted
                            // form is what SaveMessageResponse stores in Message_Address.
                            recipient.Mobile_Number = WebSMS.InternationalPhoneNumber(reader.GetString(reader.GetOrdinal("Mobile_Phone")));
                            recipient.Patient_ID = reader.GetInt32(reader.GetOrdinal("Patient_ID"));
                            // Resetting to Ready means a row whose send callback never runs is
                            // saved as Ready, not with the previous row's outcome.
                            recipient.Status = QuasaTia.Messaging_Status.Ready;
                            recipient.Response = "";
                            messageText = reader.GetString(reader.GetOrdinal("Message"));
                            NoOfAttempts = reader.GetInt32(reader.GetOrdinal("No_Of_Attempts"));

                            try
                            {
                                SMS_ConfigDetails sms_config_detail;
                                // The callback marks the row Error on its last allowed attempt and
                                // Retrying otherwise. With a limit of 5, No_Of_Attempts 4 gives 4
                                // >= 4 and Error, while 3 gives Retrying.
                                bool success = WebSMS.InitialiseConfigDetails(clinic_code, out sms_config_detail, () =>
                                {
                                    recipient.Response = Recipient.GetFormattedResponse("103", "Invalid config values");
                                    recipient.Status = (NoOfAttempts >= (attemptLimit - 1)) ? Messaging_Status.Error : Messaging_Status.Retrying;
                                });
                                if (success)
                                {
                                    WebSMSFactory.CreateWebSMS(sms_config_detail).Send(
                                        recipient,
                                        messageText,
                                        sms_config_detail.SMS_ReplyPath,
                                        sms_config_detail.SMS_ReplyType,
                                        (string errorCode, string response) =>
                                        {
                                            // The last-attempt flag uses the count before this
                                            // attempt, the same test as in the config callback and
                                            // the catch.
                                            recipient.UpdateRecipientAfterSendAttempt(errorCode, response, (NoOfAttempts >= (attemptLimit - 1)));
                                        }
                                    );
                                }
                            }
                            catch (Exception e)
                            {
                                recipient.Response = e.Message;
                                recipient.Status = (NoOfAttempts >= (attemptLimit - 1)) ? Messaging_Status.Error : Messaging_Status.Retrying;
                            }
                            finally
                            {
                                // Every row is saved whatever happened above, so No_Of_Attempts
                                // rises even when the send threw.
                                SaveMessageResponse(conn, messageID, recipient);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An exception escaping SendMessages, including one from a save, ends this loop and is
        /// logged, so later databases wait for the next tick.
        /// </summary>
        public void ProcessMessages()
        {
            try
            {
                ZedLog.Log(LogCategory.Diagnostic, "Begin Sender.ProcessMessages");

                List<string> superPlusDatabases = Config.GetOfficeDatabases();
                foreach (var superPlusDatabasePath in superPlusDatabases)
                {
                    SendMessages(superPlusDatabasePath);
                }

                ZedLog.Log(LogCategory.Diagnostic, "End Sender.ProcessMessages");
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "Sender.ProcessMessages");
            }
        }

        /// <summary>
        /// Picks rows whose status lookup has a Category_Value_ID equal to the ready or retrying
        /// value. A status with no lookup row counts as 0 through coalesce. Rows must also be below
        /// the attempt limit and have a Send_After_Datetime that has passed. The number follows the
        /// usual order: mobile, then a home or work number starting with '04' or '614'.
        /// </summary>
        private static string sqlUnsentMessages = "select M.Message_ID, M.Clinic_Code, M.Sent_By, M.Message, \n\r" +
                                                  "    R.Message_Patient_ID, R.Patient_ID, R.Send_After_Datetime, \n\r" +
                                                  "    R.Message_Address, R.GUID_Reference, R.Received_Datetime, \n\r" +
                                                  "    case \n\r" +
                                                  "        when coalesce(P.Mobile_Phone, '') <> '' then P.Mobile_Phone \n\r" +
                                                  "        when P.Home_Phone like '04%' or P.Home_Phone like '614%' then P.Home_Phone \n\r" +
                                                  "        when P.Work_Phone like '04%' or P.Work_Phone like '614%' then P.Work_Phone \n\r" +
                                                  "        else '' \n\r" +
                                                  "    end as Mobile_Phone, \n\r" +
                                                  "    P.Name, \n\r" +
                                                  "    R.No_Of_Attempts \n\r" +
                                                  "from Messages M \n\r" +
                                                  "inner join Message_Patients R on R.Message_ID = M.Message_ID \n\r" +
                                                  "left join Lookup_Values MessageStatus on MessageStatus.Value_ID = R.Status \n\r" +
                                                  "inner join Patients P on P.Patient_ID = R.Patient_ID \n\r" +
                                                  "where (coalesce(MessageStatus.Category_Value_ID, 0) in (@ReadyStatus, @RetryStatus)) \n\r" +
                                                  " and No_Of_Attempts < @AttemptLimit \n\r" +
                                                  " and R.Send_After_DateTime <= Current_TimeStamp \n\r";

        private static string sqlUpdateMessagePatients = "update Message_Patients \n\r" +
                                                         "set Sent_Datetime = Current_TimeStamp \n\r" +
                                                         ", No_Of_Attempts = " + New_No_Of_Attempts + " \n\r" +
                                                         ", Status = (select Value_ID as Status from Lookup_Values where Category_ID = 11 and Category_Value_ID = @Status) \n\r" +
                                                         ", Response = @Response \n\r" +
                                                         ", Action_Status = case \n\r" +
                                                         "    when " + New_No_Of_Attempts + " < @AttemptLimit then\n\r" +
                                                         "        (select Value_ID as Action_Status from Lookup_Values \n\r" +
                                                         "        where Category_ID = 14 and Category_Value_ID = " + ((int)ActionStatus.NoActionRequired).ToString() + ") \n\r" +
                                                         "    else (select Value_ID as Action_Status from Lookup_Values \n\r" +
                                                         "        where Category_ID = 14 and Category_Value_ID = " + ((int)ActionStatus.ActionRequired).ToString() + ") \n\r" +
                                                         "  end \n\r" +
                                                         ", Message_Address = @MobileNumber \n\r";

        /// <summary>
        /// Added only for non-success saves; it sets the next try to now plus the retry interval,
        /// which is 5 minutes after this attempt by default.
        /// </summary>
        private static string sqlUpdateMessagePatientsSendAfter = ", Send_After_Datetime = dateadd(minute, @RetryIntervalMinutes, Current_TimeStamp) \n\r";

        private static string sqlUpdateMessagePatientsWhere = "where Message_Patient_ID = @Message_Patient_ID";
    }
}
