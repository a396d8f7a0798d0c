/*
 * Talks to one SMS gateway through HTTPS form posts: Send delivers a message, Receive fetches
 * replies and CheckSMSBalance reads the remaining credit. Each call form-encodes the account
 * credentials plus its own fields, posts them as UTF-8 and reads the whole reply as text. It then
 * maps that text to an error code and message for the caller. The constructor points all three
 * calls at the same endpoint, so the ACTION field in the body selects the operation. Failures come
 * back either as an XML error element, read by extractErrorDetails, or as plain text led by a
 * digit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renmera.Common;
using Renmera.Office.Data;

namespace QuasaTia
{
    class WebSMSCentral : WebSMS
    {

        /// <summary>
        /// Overwrites the gateway URLs on the given config with this gateway's fixed addresses and
        /// logs each at debug level, so any URLs configured elsewhere are replaced.
        /// </summary>
        public WebSMSCentral(SMS_ConfigDetails configDetails) : base(configDetails)
        {
            configDetails.SMS_URL = "https://my.smscentral.com.au/api/v3.2";
            ZedLog.Log(LogCategory.Debug, "SMSCentral.SMS_URL = " + configDetails.SMS_URL);
            configDetails.SMS_Replies_URL = "https://my.smscentral.com.au/api/v3.2";
            ZedLog.Log(LogCategory.Debug, "SMSCentral.SMS_Replies_URL = " + configDetails.SMS_Replies_URL);
            configDetails.SMS_Credit_Check_URL = "https://my.smscentral.com.au/api/v3.2";
            ZedLog.Log(LogCategory.Debug, "SMSCentral.SMS_Credit_Check_URL = " + configDetails.SMS_Credit_Check_URL);
            // Buying credit points to the gateway's login page rather than an API call.
            configDetails.SMS_Purchase_Credit_URL = "https://my.smscentral.com.au/login";
            ZedLog.Log(LogCategory.Debug, "SMSCentral.SMS_Purchase_Credit_URL = " + configDetails.SMS_Purchase_Credit_URL);
        }

        // Pring the error string from the web service as a pair (error_code, error_message)
        private void extractErrorDetails(string res, out string errorCode, out string errorMessage)
        {
            // Only text containing an error element is parsed as XML. For example, errorcode 5
            // with errormessage Bad gives ("5", "Bad"), a missing code becomes 101 and a missing
            // message becomes empty. Text without an error element comes back whole as the message
            // with an empty code, and malformed XML makes LoadXml throw to the caller.
            if (res.Contains("<error"))
            {
                System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                xd.LoadXml(res);
                // These paths start at the document root, so the error element must be the root
                // element for either node to be found.
                System.Xml.XmlNode errorCodeNode = xd.SelectSingleNode("/error/errorcode");
                System.Xml.XmlNode errorMessageNode = xd.SelectSingleNode("/error/errormessage");
                if (errorCodeNode != null)
                    errorCode = errorCodeNode.InnerText;
                else
                    errorCode = "101";

                if (errorMessageNode != null)
                    errorMessage = errorMessageNode.InnerText;
                else
                    errorMessage = "";
            }
            else
            {
                errorCode = "";
                errorMessage = res;
            }
        }

        /// <summary>
        /// Posts ACTION=send with sender, recipient number, reference, text, reply type and reply
        /// path; every value is URL-encoded so characters such as &amp; or spaces in the message
        /// cannot break the form fields.
        /// </summary>
        public override void Send(Recipient recipient, string message, string replyPath, string replyType, ProcessResponse processResponse)
        {
            // Construct data
            string postData = string.Format(
                        "USER_NAME={0}&PASSWORD={1}&ACTION=send&ORIGINATOR={2}&RECIPIENT={3}&REFERENCE={4}&MESSAGE_TEXT={5}&REPLYTYPE={6}&REPLYPATH={7}",
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_UserName),
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_Password),
                        System.Web.HttpUtility.UrlEncode(configDetails.SMS_Sender),
                        System.Web.HttpUtility.UrlEncode(recipient.Mobile_Number),
                        System.Web.HttpUtility.UrlEncode(recipient.Reference),
                        System.Web.HttpUtility.UrlEncode(message),
                        System.Web.HttpUtility.UrlEncode(replyType),
                        System.Web.HttpUtility.UrlEncode(replyPath));
            // ContentLength below is the byte count of the UTF-8 body, which is larger than the
            // character count when the text has non-ASCII characters.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);

            // Send the request
            System.Net.WebRequest request = System.Net.WebRequest.Create(configDetails.SMS_URL);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            request.Method = "POST";
            // The body must be fully written and its stream closed before GetResponse sends the
            // request.
            using (System.IO.Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            // Get the respsonse
            using (System.Net.WebResponse response = request.GetResponse())
            {
                // With a null processResponse the message is still posted, but the reply text is
                // never read or interpreted.
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // Get the respsonse
                    if (processResponse != null)
                    {
                        // The web service returns a string as follows:
                        // When the send message was successful:
                        // XXX
                        // When the send of the message fails:
                        // <error>
                        //	<errorcode>XXX</errorcode>
                        //	<errormessage>XXXXXXXXXXXXXXX</errormessage>
                        //  </error> 
                        String res = reader.ReadToEnd();

                        // Exactly 0, ignoring surrounding whitespace, counts as success and is
                        // reported as ("0", "0").
                        if (res.Trim().CompareTo("0") == 0)
                        {
                            processResponse("0", "0");
                        }
                        else if (res.Contains("<error"))
                        {
                            string errorCode, errorMessage;
                            extractErrorDetails(res, out errorCode, out errorMessage);
                            processResponse(errorCode, errorMessage);
                        }
                        else 
                        {
                            // Otherwise the first run of digits is the code and the trimmed text
                            // after it is the message. For example, "7 Invalid number" gives ("7",
                            // "Invalid number"), and any text before the digits is dropped. A
                            // reply with no digits at all is reported with code 100.
                            System.Text.RegularExpressions.Match codeMatch = new System.Text.RegularExpressions.Regex(@"\d+").Match(res);
                            if (codeMatch.Success)
                            {
                                // IndexOf lands on the regex match itself, because any earlier
                                // copy of those digits would have been matched first.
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
            string postData = string.Format("USER_NAME={0}&PASSWORD={1}&ACTION=read",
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
                    // A messages element marks a list of replies; any other text is handled as a
                    // failure below.
                    bool success = res.Contains("<messages");
                    if (success)
                    {
                        //Process multiple replies.
                        System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                        xd.LoadXml(res);
                        System.Xml.XmlNode messagesNode = xd.DocumentElement;
                        System.Collections.Generic.IList<Message_Reply> list = new List<Message_Reply>();
                        // Each child of the root element is one reply. Its child element names are
                        // matched case-insensitively, and unknown names are ignored, leaving those
                        // fields unset.
                        foreach (System.Xml.XmlNode child in messagesNode.ChildNodes)
                        {
                            Message_Reply item = new Message_Reply();
                            foreach (System.Xml.XmlNode childparam in child.ChildNodes)
                            {
                                // The originator is the phone that sent the reply, so it fills
                                // Mobile_Number, while the reply's recipient is the sending number
                                // and fills SMS_Sender.
                                if (childparam.Name.ToLower() == "originator")
                                    item.Mobile_Number = InternationalPhoneNumber(childparam.InnerText);
                                else if (childparam.Name.ToLower() == "recipient")
                                    item.SMS_Sender = InternationalPhoneNumber(childparam.InnerText);
                                else if (childparam.Name.ToLower() == "messagetext")
                                    item.Message_Text = childparam.InnerText;
                                else if (childparam.Name.ToLower() == "datestamp")
                                {
                                    string dateStr = childparam.InnerText;
                                    // Dates are in the form YEAR-MONTH-DAYTHOUR:MIN:SEC.
                                    int year = int.Parse(dateStr.Substring(0, 4));
                                    int month = int.Parse(dateStr.Substring(5, 2));
                                    int day = int.Parse(dateStr.Substring(8, 2));
                                    int hour = int.Parse(dateStr.Substring(11, 2));
                                    int min = int.Parse(dateStr.Substring(14, 2));
                                    int sec = int.Parse(dateStr.Substring(17, 2));
                                    // The DateTime built here has Unspecified kind, so no
                                    // time-zone conversion is applied to the gateway's time.
                                    item.Received_Datetime = new DateTime(year, month, day, hour, min, sec);
                                }
                            }
                            list.Add(item);
                        }
                        // Code 0 with an empty message reports success, even when the list holds
                        // no replies.
                        processReplies("0", "", list);
                    }
                    else 
                    {
                        // Same digit split as in Send, but a reply without digits is reported with
                        // an empty code instead of 100.
                        System.Text.RegularExpressions.Match codeMatch = new System.Text.RegularExpressions.Regex(@"\d+").Match(res);
                        if (codeMatch.Success)
                        {
                            int start = res.IndexOf(codeMatch.Value) + codeMatch.Value.Length;
                            res = res.Substring(start, res.Length - start).Trim();
                            processReplies(codeMatch.Value, res, null);
                        }
                        else
                        {
                            processReplies("", res, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Posts ACTION=balance. A balance root element holds the amount; otherwise balance is 0
        /// and the code and message come from the error text.
        /// </summary>
        public override void CheckSMSBalance(out double balance, out string errorCode, out string errorMessage)
        {
            // Construct data
            string postData = string.Format(
                        "USER_NAME={0}&PASSWORD={1}&ACTION=balance",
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
                    String res = reader.ReadToEnd();

                    if (res.Contains("<balance"))
                    {
                        System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                        xd.LoadXml(res);

                        System.Xml.XmlNode balanceNode = xd.DocumentElement;
                        
                        // NumberStyles.Any accepts currency symbols and thousands separators; the
                        // gateway writes the balance with a dot, whatever the host's culture.
                        balance = double.Parse(balanceNode.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                        errorCode = "0";
                        errorMessage = "";
                    }
                    else
                    {
                        balance = 0;
                        if (res.Contains("<error"))
                        {
                            extractErrorDetails(res, out errorCode, out errorMessage);
                        }
                        else
                        {
                            // Text that is neither a balance nor an error element is reported with
                            // code 111 and the raw text as the message.
                            errorCode = "111";
                            errorMessage = res;
                        }
                    }
                }
            }
        }
    }
}
