/*
 * Talks to a second SMS gateway that uses a separate endpoint for each call and mostly answers in
 * plain delimited text. Send posts the message and reads a code-led reply. Receive parses a
 * comma-separated list of replies. CheckSMSBalance treats a leading minus sign as an error and
 * passes the rest to extractErrorDetails, which splits it into a code and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renmera.Common;
using Renmera.Office.Data;

namespace QuasaTia
{
    class WebSMSEveryone : WebSMS
    {
        /// <summary>
        /// Replaces the config's URLs with this gateway's send, replies and credit-check endpoints,
        /// one for each call, and logs each at debug level.
        /// </summary>
        public WebSMSEveryone(SMS_ConfigDetails configDetails) : base(configDetails)
        {
            configDetails.SMS_URL = "https://api.smseveryone.com/ws/campaign";
            ZedLog.Log(LogCategory.Debug, "SMSEveryone.SMS_URL = " + configDetails.SMS_URL);
            configDetails.SMS_Replies_URL = "https://api.smseveryone.com/ws/replies";
            ZedLog.Log(LogCategory.Debug, "SMSEveryone.SMS_Replies_URL = " + configDetails.SMS_Replies_URL);
            configDetails.SMS_Credit_Check_URL = "https://api.smseveryone.com/ws/creditcheck";
            ZedLog.Log(LogCategory.Debug, "SMSEveryone.SMS_Credit_Check_URL = " + configDetails.SMS_Credit_Check_URL);
            configDetails.SMS_Purchase_Credit_URL = "https://smseveryone.com/Account/Login";
            ZedLog.Log(LogCategory.Debug, "SMSEveryone.SMS_Purchase_Credit_URL = " + configDetails.SMS_Purchase_Credit_URL);
        }

        // Pring the error string from the web service as a pair (error_code, error_message)
        private void extractErrorDetails(string res, out string errorCode, out string errorMessage)
        {
            // Splits on spaces, tabs and line breaks; the first token is the code and the rest are
            // rejoined with single spaces. For example, "1002 Bad login" gives ("1002", "Bad
            // login"), and adjacent separators leave empty tokens, so runs of them survive as runs
            // of spaces. A single token, such as "1002" alone, comes back as the message with an
            // empty code.
            char[] delimiterChars = { ' ', '\t', '\n', '\r' };
            string[] toks = res.Split(delimiterChars);
            if (toks.Length >= 2)
            {
                errorCode = toks[0];
                errorMessage = "";
                for (int i = 1; i < toks.Length; i++)
                {
                    errorMessage += toks[i] + " ";
                }
                errorMessage = errorMessage.Trim();
            }
            else
            {
                errorCode = "";
                errorMessage = res;
            }
        }

        /// <summary>
        /// Posts only credentials, sender, recipient, reference and text; replyPath and replyType
        /// are not sent to this gateway.
        /// </summary>
        public override void Send(Recipient recipient, string message, string replyPath, string replyType, ProcessResponse processResponse)
        {
            // Construct data
            string postData = string.Format(
                        "USERNAME={0}&PASSWORD={1}&ORIGINATOR={2}&RECIPIENT={3}&REFERENCE={4}&MESSAGE_TEXT={5}",
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_UserName), 
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_Password),
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_Sender), 
                        System.Web.HttpUtility.UrlEncode(recipient.Mobile_Number), 
                        System.Web.HttpUtility.UrlEncode(recipient.Reference),
                        System.Web.HttpUtility.UrlEncode(message));
            byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);

            // Send the request
            System.Net.WebRequest request = System.Net.WebRequest.Create(configDetails.SMS_URL);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            request.Method = "POST";
            using (System.IO.Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            // Get the respsonse
            using (System.Net.WebResponse response = request.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Get the respsonse
                    if (processResponse != null)
                    {
                        // The web service returns a string as follows:
                        // When the send message was successful:
                        // XXX
                        // When the send of the message fails:
                        // <?xml version="1.0" encoding="ISO-8859-1" ?><response></response><errorcode>1002</errorcode><errormessage>Username Password Combination Does Not Exist</errormessage>
                        String res = reader.ReadToEnd();

                        // A bare 0, ignoring surrounding whitespace, is success.
                        if (res.Trim().CompareTo("0") == 0)
                        {
                            processResponse("0", "0");
                        }
                        else if (res.Contains("<?xml")) // The response contains the xml meaning an error.
                        {
                            // A reply carrying an XML declaration is passed on raw as the message
                            // with an empty code; the error code inside it is not extracted.
                            processResponse("", res);
                        }
                        else
                        {
                            // Otherwise the first digit run is the code and the trimmed remainder
                            // is the message, or the code is 100 when the reply has no digits.
                            System.Text.RegularExpressions.Match codeMatch = new System.Text.RegularExpressions.Regex(@"\d+").Match(res);
                            if (codeMatch.Success)
                            {
                                int start = res.IndexOf(codeMatch.Value) + codeMatch.Value.Length;
                                res = res.Substring(start, res.Length - start).Trim();
                                processResponse(codeMatch.Value, res);
                            }
                            else
                            {
                                processResponse("100", res);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no callback there is nowhere to deliver replies, so no request is made.
        /// </summary>
        public override void Receive(ProcessReplies processReplies)
        {
            if (processReplies == null)
                return;
            
            // Construct data
            string postData = string.Format("USER_NAME={0}&PASSWORD={1}",
                            System.Web.HttpUtility.UrlEncode(configDetails.SMS_UserName), System.Web.HttpUtility.UrlEncode(configDetails.SMS_Password));
            byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);

            // Send the request
            System.Net.WebRequest request = System.Net.WebRequest.Create(configDetails.SMS_Replies_URL);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            request.Method = "POST";
            using (System.IO.Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            // Get the response
            using (System.Net.WebResponse response = request.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string res = reader.ReadToEnd();

                    // On success the reply is comma-separated: the code, the reply count, then
                    // three fields per reply.
                    string[] toks = res.Split(new char[] { ',' });
                    string code = toks[0];
                    bool success = code == "0";
                    if (success)
                    {
                        int numReplies = 0;
                        numReplies = int.Parse(toks[1]);
                        System.Collections.Generic.IList<Message_Reply> list = new List<Message_Reply>();
                        // Reply i reads its number, text and date from tokens 3i-1, 3i and 3i+1.
                        // For example, with a count of 2 the first reply uses tokens 2-4 and the
                        // second uses tokens 5-7.
                        for (int i = 1; i <= numReplies; i++)
                        {
                            Message_Reply item = new Message_Reply();
                            // The reply list carries no recipient number, so each reply records
                            // the configured sender as SMS_Sender.
                            item.SMS_Sender = InternationalPhoneNumber(configDetails.SMS_Sender);
                            item.Mobile_Number = InternationalPhoneNumber(toks[i * 3 - 1]);
                            item.Message_Text = toks[i * 3];
                            string dateStr = toks[i * 3 + 1];
                            // Dates are in the form YEAR-MONTH-DAYTHOUR:MIN
                            int year = int.Parse(dateStr.Substring(0, 4));
                            int month = int.Parse(dateStr.Substring(5, 2));
                            int day = int.Parse(dateStr.Substring(8, 2));
                            int hour = int.Parse(dateStr.Substring(11, 2));
                            int min = int.Parse(dateStr.Substring(14, 2));
                            item.Received_Datetime = new DateTime(year, month, day, hour, min, 0);

                            list.Add(item);
                        }
                        processReplies(code, "", list);
                    }
                    else
                    {
                        // On failure the message is everything after the code and its following
                        // comma, e.g. "5,Bad login" gives ("5", "Bad login"), and no reply list is
                        // passed.
                        processReplies(code, res.Substring(code.Length + 1, res.Length - code.Length - 1), null);
                    }
                }
            }
        }
        /// <summary>
        /// Posts only the credentials; the reply is either a plain number or a minus sign followed
        /// by an error code and message.
        /// </summary>
        public override void CheckSMSBalance(out double balance, out string errorCode, out string errorMessage)
        {
            // Construct data
            string postData = string.Format(
                        "USER_NAME={0}&PASSWORD={1}",
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_UserName),
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_Password));
            byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);

            // Send the request
            System.Net.WebRequest request = System.Net.WebRequest.Create(configDetails.SMS_Credit_Check_URL);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            request.Method = "POST";
            using (System.IO.Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            // Get the respsonse
            using (System.Net.WebResponse response = request.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Get the respsonse
                    String res = reader.ReadToEnd();

                    // A leading minus marks an error, and the text after it goes to
                    // extractErrorDetails. For example, "-1002 Bad login" gives code 1002 and
                    // message Bad login, with balance 0.
                    bool success = res[0] != '-';
                    if (!success)
                    {
                        extractErrorDetails(res.Substring(1), out errorCode, out errorMessage);
                        balance = 0;
                    }
                    else
                    {
                        // The gateway writes the balance with a dot, whatever the host's culture.
                        balance = double.Parse(res, System.Globalization.CultureInfo.InvariantCulture);
                        // A plain reply such as 12.5 becomes a balance of 12.5, reported with code
                        // 0 and an empty message.
                        errorCode = "0";
                        errorMessage = "";
                    }
                }
            }
        }
    }
}
