/*
 * Sends one text at once to a list of recipients for a branch and returns a summary of failures.
 * It loads the branch's SMS settings once and builds an IWebSMS from them. Then, for each
 * recipient, it looks up the patient's number, converts it with WebSMS.InternationalPhoneNumber
 * and sends. Each recipient's Status and Response are updated in the list itself. The result is
 * "0" when no recipient ended in error, otherwise the error responses joined by new lines.
 */
using QuasaTia;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.Data;
using System;

namespace PelraLin
{
    static class ImmediateMessage
    {
        public static string SendMessage(string branchCode, IList<Recipient> recipients, string message, DbConnection conn)
        {
            string success = "0";
            try
            {
                SMS_ConfigDetails sms_config_detail;
                // A null callback is passed; invalid settings are instead handled per recipient
                // below with code 103, so every recipient then gets its own error entry.
                bool configDetailsValid = QuasaTia.WebSMS.InitialiseConfigDetails(branchCode, out sms_config_detail, null);

                // If creating the sender throws, the outer catch marks every recipient as failed
                // with that exception's message.
                IWebSMS websms = WebSMSFactory.CreateWebSMS(sms_config_detail);

                for (int i = 0; i < recipients.Count; i++)
                {
                    Recipient recipient = recipients[i];
                    try
                    {
                        //mobile_number must be formatted as per sms provider's messaging api
                        //the value is temporary and not stored in patients table

                        if (configDetailsValid == true)
                        {
                            // Uses the same choice as the reminder query: mobile first, then a
                            // home or work number starting with '04' or '614'. If no patient row
                            // is found, the recipient keeps the Mobile_Number it came with.
                            using (DbCommand cmdGetMobileNumbers = OfficeDBConnection.getPatientsCommand("select case " +
                                                                                                         "        when coalesce(P.Mobile_Phone, '') <> '' then P.Mobile_Phone " +
                                                                                                         "        when P.Home_Phone like '04%' or P.Home_Phone like '614%' then P.Home_Phone " +
                                                                                                         "        when P.Work_Phone like '04%' or P.Work_Phone like '614%' then P.Work_Phone " +
                                                                                                         "        else '' " +
                                                                                                         "    end as mobile_number " +
                                                                                                         "from patients P " +
                                                                                                         "where P.patient_id = @patient_id", conn))
                            {
                                DbUtils.AddParameter(cmdGetMobileNumbers, "patient_id", recipient.Patient_ID);
                                using (DbDataReader readerRecipientMobileNumbers = cmdGetMobileNumbers.ExecuteReader())
                                {
                                    if (readerRecipientMobileNumbers.Read())
                                    {
                                        recipient.Mobile_Number = WebSMS.InternationalPhoneNumber(readerRecipientMobileNumbers.GetString(readerRecipientMobileNumbers.GetOrdinal("mobile_number")).Trim());
                                    }
                                }
                            }

                            websms.Send(
                                recipient,
                                message,
                                sms_config_detail.SMS_ReplyPath,
                                sms_config_detail.SMS_ReplyType,
                                (string errorCode, string response) =>
                                {
                                    // Passes true, the value Sender passes only when a row has
                                    // reached its last allowed attempt.
                                    recipient.UpdateRecipientAfterSendAttempt(errorCode, response, true);
                                }
                            );
                        }
                        else
                        {
                            recipient.Response = Recipient.GetFormattedResponse("103", "Invalid config values");
                            recipient.Status = Messaging_Status.Error;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one recipient is recorded on that recipient, and the loop
                        // moves on to the next.
                        recipient.Response = e.Message;
                        recipient.Status = Messaging_Status.Error;
                    }
                    finally
                    {
                        // Runs after success and after failure, so the list holds the recipient as
                        // last updated before its status is checked.
                        recipients[i] = recipient;
                    }

                    if (recipient.Status == Messaging_Status.Error)
                    {
                        // "0" doubles as the no-error result. The first error replaces it and
                        // later ones are appended, so two failures give 'resp1' + NewLine +
                        // 'resp2'.
                        if (success == "0")
                        {
                            success = recipient.Response;
                        }
                        else
                        {
                            success += Environment.NewLine + recipient.Response;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every recipient gets the same error, and the result becomes that message alone,
                // replacing any responses collected so far. An empty list still returns "0".
                for (int i = 0; i < recipients.Count; i++)
                {
                    Recipient recipient = recipients[i];
                    success = e.Message;
                    recipient.Response = e.Message;
                    recipient.Status = Messaging_Status.Error;
                    recipients[i] = recipient;
                }
            }

            return success;
        }
    }
}
