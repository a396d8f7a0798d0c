/*
 * Polls the SMS provider for replies and files each one against the messages and appointments it
 * answers. ProcessMessages checks whether receiveIntervalMinutes have passed since
 * LastRepliesPolled and, if so, calls ReceiveMessages for each office database. ReceiveMessages
 * asks every two-way-enabled SMS configuration for new replies. IncomingSMSProcessor then finds
 * the matching message patients, reads the response status and writes each reply to the database.
 * A Cancelled reply tied to an appointment also goes through AutoCancelAppointment, and replies
 * not tied to an appointment are flagged as needing action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using QuasaTia;

namespace PelraLin
{
    public class Receiver : IMessageProcessor
    {
        /// <summary>
        /// One processor is created per Receiver and serves every reply from every database.
        /// </summary>
        private IncomingSMSProcessor incomingSMSProcessor;

        public Receiver()
        {
            incomingSMSProcessor = new IncomingSMSProcessor();
        }

        /// <summary>
        /// ReadTimerConfigValues runs before this in the timer setup, so the result is positive;
        /// the default of 5 minutes gives 300 seconds.
        /// </summary>
        public int TimerIntervalInSeconds()
        {
            return receiveIntervalMinutes * 60;
        }

        public void ReadTimerConfigValues()
        {
            // A missing setting falls back to "5". A value that does not parse leaves 0, which the
            // check below turns into 5, as it does any non-positive value.
            int.TryParse(IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Configuration", "SMSReceiveIntervalMinutes", 5.ToString()), out receiveIntervalMinutes);
            if (receiveIntervalMinutes <= 0)
            {
                receiveIntervalMinutes = 5;
            }
        }

        private void ReceiveMessages(string superPlusDatabasePath)
        {
            OfficeDBConnection.OfficeDBConnectionString = superPlusDatabasePath;

            IList<SMS_ConfigDetails> configDetails = Configuration.getSMSConfigsDetailsList();
            int replyEnabledCount = 0;

            // One instance serves every reply for this database and is disposed when the loop over
            // configurations ends.
            using (var autoCancelAppointment = new AutoCancelAppointment())
            {
                foreach (SMS_ConfigDetails smsconfig in configDetails)
                {
                    if (smsconfig.SMS_Two_Way_Enabled == true)
                    {
                        replyEnabledCount++;
                        IWebSMS websms = WebSMSFactory.CreateWebSMS(smsconfig);
                        websms.Receive(
                              (errorCode, response, replyList) =>
                              {
                                  // Code "0" with a list means the poll worked, and an empty list
                                  // is only logged. Any other code, or a null list, is logged as
                                  // information with the formatted response.
                                  if (errorCode == "0" && replyList != null)
                                  {
                                      ZedLog.Log(LogCategory.Diagnostic, "ReceiveMessages: found " + replyList.Count + " new SMS " + (replyList.Count > 1 ? "replies" : "reply") + ".");

                                      if (replyList.Count > 0)
                                      {
                                          foreach (Message_Reply reply in replyList)
                                          {
                                              MessageCategory messageType = MessageCategory.Received;
                                              IList<Recipient> messagePatientList = null;
                                              // The list is declared outside the try so the catch
                                              // can still save the reply when a later step fails
                                              // after the patients were found.
                                              try
                                              {
                                                  messagePatientList = incomingSMSProcessor.FindMessagePatients(reply);
                                                  ResponseStatus responsestatus = incomingSMSProcessor.GetResponseStatus(reply.Message_Text);
                                                  Recipient appointmentLinkedMessagePatient = incomingSMSProcessor.UpdateAppointmentLinkedMessagePatient(messagePatientList, responsestatus);
                                                  // With a linked recipient the reply is stored as a
                                                  // Reply and only against rows of that appointment.
                                                  // Otherwise it is stored as Received against every
                                                  // found row, each marked ActionRequired.
                                                  if (appointmentLinkedMessagePatient != null)
                                                  {
                                                      messageType = MessageCategory.Reply;
                                                      messagePatientList = messagePatientList.Where(x => x.Appointment_ID == appointmentLinkedMessagePatient.Appointment_ID).ToList();

                                                      if (responsestatus == ResponseStatus.Cancelled)
                                                      {
                                                          // If the automatic cancel reports failure, the
                                                          // linked recipient is marked ActionRequired instead.
                                                          if (!autoCancelAppointment.Cancel((int)appointmentLinkedMessagePatient.Appointment_ID))
                                                          {
                                                              appointmentLinkedMessagePatient.ActionStatusCode = ActionStatus.ActionRequired;
                                                          }
                                                      }
                                                  }
                                                  else
                                                  {
                                                      foreach (Recipient messagePatient in messagePatientList)
                                                      {
                                                          messagePatient.ActionStatusCode = ActionStatus.ActionRequired;
                                                      }
                                                  }

                                                  incomingSMSProcessor.WriteMessageToDb(reply, messagePatientList, messageType);
                                              }
                                              catch (Exception e)
                                              {
                                                  // One bad reply does not stop the rest. The reply is
                                                  // saved with whatever type and list it had reached,
                                                  // and a second failure is only logged.
                                                  ZedLog.LogError(e, "Exception processing message sent on: " + reply.Received_Datetime + ", attempting to save state regardless");
                                                  try
                                                  {
                                                      if (messagePatientList != null)
                                                      {
                                                          incomingSMSProcessor.WriteMessageToDb(reply, messagePatientList, messageType);
                                                      }
                                                  }
                                                  catch (Exception ex2)
                                                  {
                                                      ZedLog.LogError(ex2, "Failed to save status, processing will continue with next message.");
                                                  }
                                              }
                                          }
                                      }
                                  }
                                  else
                                  {
                                      ZedLog.Log(LogCategory.Information, "ReceiveMessages: " + Recipient.GetFormattedResponse(errorCode, response));
                                  }
                              }
                              );
                    }
                }
            }

            // Counts only two-way-enabled configurations; when none exist, no poll is made for
            // this database.
            if (replyEnabledCount == 0)
            {
                ZedLog.Log(LogCategory.Diagnostic, "0 branches configured for 2 way SMS");
            }
        }

        public void ProcessMessages()
        {
            try
            {
                // The gate is static and shared by every Receiver. With a 5-minute interval and
                // the last poll at 10:00, a tick at 10:04 skips every database, and a tick at
                // 10:05 polls them all and moves the mark to 10:05.
                bool pollReceiveReplies = LastRepliesPolled.AddMinutes(receiveIntervalMinutes) <= DateTime.Now;
                if (pollReceiveReplies)
                {
                    // The mark moves before polling, so a poll that throws still waits a full
                    // interval before the next try.
                    LastRepliesPolled = DateTime.Now;
                }

                ZedLog.Log(LogCategory.Diagnostic, "Begin Receiver.ProcessMessages");
                List<string> superPlusDatabases = Config.GetOfficeDatabases();
                foreach (var superPlusDatabasePath in superPlusDatabases)
                {
                    // The gate was decided once above, so within a tick either every database is
                    // polled or none is.
                    if (pollReceiveReplies)
                    {
                        ReceiveMessages(superPlusDatabasePath);
                    }
                }
                ZedLog.Log(LogCategory.Diagnostic, "End Receiver.ProcessMessages");
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "Receiver.ProcessMessages");
            }
        }


        private static int receiveIntervalMinutes = 0;
        /// <summary>
        /// Starts at the time the static fields are initialised, so no poll happens until one
        /// interval after that.
        /// </summary>
        private static DateTime LastRepliesPolled = DateTime.Now;
    }
}
