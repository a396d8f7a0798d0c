using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using QuasaTia;
using Renmera.Common;
using Renmera.Office.Data;

namespace PelraLin
{
    /// <summary>
    /// The multi-use SOAP service: e-mail, SMS sending and the SMS gateway's balance.
    /// </summary>
    [ServiceBehavior(Namespace = "http://www.vendor.example/MultiUseWS")]
    public class MultiUseWS : IMultiUseWS
    {
        public string AreYouThere()
        {
            ZedLog.Log(LogCategory.Detail, "AreYouThere");

            // Return Yes
            return "Y";
        }

        /// <summary>
        /// Sends the e-mail the XML describes (see Emailer.SendFromXMLString) and returns
        /// Emailer's result: "Success" or the error text.
        /// </summary>
        public string SendEmail(string requestxml)
        {
            ZedLog.Log(LogCategory.Entry, "Begin SendEmail");
            try
            {
                return new Emailer().SendFromXMLString(requestxml);
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "SendEmail");
                return e.Message;
            }
        }

        /// <summary>
        /// Records the message of the request (DATABASE, BRANCH, USER_ID, CATEGORY, MESSAGE and
        /// RECIPIENT elements holding PATIENT_ID, APPOINTMENT_ID, RECALL_ID) and its recipients in
        /// one transaction. Queued messages are sent by Sender after the practice's SMS delay;
        /// immediate ones are sent first and recorded with their outcome. Returns "0", or the
        /// error text.
        /// </summary>
        public string SendSMS(string requestXml, bool isImmediate = false)
        {
            ZedLog.Log(LogCategory.Entry, "Begin SendSMS, immediate = " + isImmediate);
            try
            {
                XElement root = XElement.Parse(requestXml);
                string database = Utils.GetElementValueOrNull(root.Element("DATABASE"));
                if (string.IsNullOrEmpty(database))
                    return "Error: The Database is required to send an SMS";
                string branchCode = Utils.GetElementValueOrNull(root.Element("BRANCH")) ?? "";
                string userId = Utils.GetElementValueOrNull(root.Element("USER_ID")) ?? "";
                string message = Utils.GetElementValueOrNull(root.Element("MESSAGE")) ?? "";
                int category;
                if (!int.TryParse(Utils.GetElementValueOrNull(root.Element("CATEGORY")), out category))
                    category = (int)MessageCategory.Direct;

                IList<Recipient> recipients = root.Elements("RECIPIENT").Select(r => new Recipient
                {
                    Patient_ID = int.Parse(Utils.GetElementValueOrNull(r.Element("PATIENT_ID"))),
                    Appointment_ID = OptionalId(r.Element("APPOINTMENT_ID")),
                    Recall_ID = OptionalId(r.Element("RECALL_ID"))
                }).ToList();
                if (recipients.Count == 0)
                    return "Error: No recipients";

                OfficeDBConnection.OfficeDBConnectionString = database;
                string result = "0";
                using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    conn.Open();
                    if (isImmediate)
                        result = ImmediateMessage.SendMessage(branchCode, recipients, message, conn);

                    using (DbTransaction trans = conn.BeginTransaction())
                    {
                        int messageID;
                        if (!MessageRecorder.InsertMessages(conn, trans, SMS_Type.Send, branchCode, userId, message, category, 0, out messageID))
                            throw new Exception("Error: The message was not recorded");
                        foreach (Recipient recipient in recipients)
                            MessageRecorder.InsertMessagePatients(conn, trans, SMS_Type.Send, messageID, isImmediate, recipient);
                        trans.Commit();
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "SendSMS");
                return e.Message;
            }
        }

        /// <summary>
        /// The balance of the gateway of the request's DATABASE and BRANCH:
        /// &lt;XML&gt;&lt;BALANCE/&gt;&lt;ERROR_CODE/&gt;&lt;ERROR_MESSAGE/&gt;&lt;/XML&gt;, with
        /// error code "0" on success.
        /// </summary>
        public string CheckSMSBalance(string requestxml)
        {
            ZedLog.Log(LogCategory.Entry, "Begin CheckSMSBalance");
            double balance = 0;
            string errorCode, errorMessage;
            try
            {
                XElement root = XElement.Parse(requestxml);
                OfficeDBConnection.OfficeDBConnectionString = Utils.GetElementValueOrNull(root.Element("DATABASE"));
                SMS_ConfigDetails configDetails;
                if (WebSMS.InitialiseConfigDetails(Utils.GetElementValueOrNull(root.Element("BRANCH")), out configDetails, null))
                {
                    WebSMSFactory.CreateWebSMS(configDetails).CheckSMSBalance(out balance, out errorCode, out errorMessage);
                }
                else
                {
                    errorCode = "103";
                    errorMessage = "Invalid config values";
                }
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "CheckSMSBalance");
                errorCode = "100";
                errorMessage = e.Message;
            }
            return new XElement("XML",
                new XElement("BALANCE", balance.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("ERROR_CODE", errorCode),
                new XElement("ERROR_MESSAGE", errorMessage)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Where credit is bought for the gateway of the first clinic with SMS settings in the
        /// current Office database; "" when none has any.
        /// </summary>
        public string AddSMSCredit()
        {
            SMS_ConfigDetails configDetails = Configuration.getSMSConfigsDetailsList().FirstOrDefault();
            if (configDetails == null)
                return "";
            // The gateway clients set their own purchase address on the settings they are given.
            WebSMSFactory.CreateWebSMS(configDetails);
            return configDetails.SMS_Purchase_Credit_URL;
        }

        private static int? OptionalId(XElement element)
        {
            int id;
            return int.TryParse(Utils.GetElementValueOrNull(element), out id) && id > 0 ? id : (int?)null;
        }
    }
}
