using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Renmera.Common;
using Renmera.Office.Data;

namespace QuasaTia
{
    /// <summary>
    /// The default SMS gateway client (provider "1" and unknown ids). It posts form fields to the
    /// clinic's configured URLs: ACTION=send to SMS_URL, ACTION=read to SMS_Replies_URL and
    /// ACTION=balance to SMS_Credit_Check_URL. A send answers "0" on success, "code text" or an
    /// error element; a read answers a messages element; a balance query a balance element.
    /// </summary>
    class WebSMS : IWebSMS
    {
        protected SMS_ConfigDetails configDetails;

        public WebSMS(SMS_ConfigDetails configDetails)
        {
            this.configDetails = configDetails;
        }

        /// <summary>
        /// Loads the clinic's SMS settings. Returns false, after running onInvalid when given, when
        /// the clinic has none or they lack the provider, user name, password or (for gateways
        /// without fixed URLs) the send URL.
        /// </summary>
        public static bool InitialiseConfigDetails(string clinicCode, out SMS_ConfigDetails configDetails, Action onInvalid)
        {
            configDetails = Configuration.getSMSConfigsDetailsList().FirstOrDefault(x => x.Clinic_Code == (clinicCode ?? "").Trim());
            bool fixedUrls = configDetails != null && new[] { "0", "2", "3" }.Contains(configDetails.SMS_Provider_ID);
            bool valid = configDetails != null
                && configDetails.SMS_Provider_ID != ""
                && configDetails.SMS_UserName != ""
                && configDetails.SMS_Password != ""
                && (fixedUrls || configDetails.SMS_URL != "");
            if (!valid)
            {
                ZedLog.Log(LogCategory.Error, "Invalid SMS configuration for clinic " + clinicCode);
                if (onInvalid != null)
                    onInvalid();
            }
            return valid;
        }

        /// <summary>
        /// The gateway form of a phone number: digits only, a leading 0 becomes 61 (so "0412 345
        /// 678" and "+61 412 345 678" both give "61412345678").
        /// </summary>
        public static string InternationalPhoneNumber(string phoneNumber)
        {
            string digits = new string((phoneNumber ?? "").Where(char.IsDigit).ToArray());
            if (digits.StartsWith("0"))
                digits = "61" + digits.Substring(1);
            return digits;
        }

        public virtual void Send(Recipient recipient, string message, string replyPath, string replyType, ProcessResponse processResponse)
        {
            string res = PostForm(configDetails.SMS_URL, new Dictionary<string, string>
            {
                { "USER_NAME", configDetails.SMS_UserName },
                { "PASSWORD", configDetails.SMS_Password },
                { "ACTION", "send" },
                { "ORIGINATOR", configDetails.SMS_Sender },
                { "RECIPIENT", recipient.Mobile_Number },
                { "REFERENCE", recipient.Reference },
                { "MESSAGE_TEXT", message },
                { "REPLYTYPE", replyType },
                { "REPLYPATH", replyPath }
            });
            if (processResponse == null)
                return;

            string errorCode, errorMessage;
            if (res.Trim() == "0")
                processResponse("0", "0");
            else
            {
                ExtractErrorDetails(res, "100", out errorCode, out errorMessage);
                processResponse(errorCode, errorMessage);
            }
        }

        public virtual void Receive(ProcessReplies processReplies)
        {
            if (processReplies == null)
                return;

            string res = PostForm(configDetails.SMS_Replies_URL, new Dictionary<string, string>
            {
                { "USER_NAME", configDetails.SMS_UserName },
                { "PASSWORD", configDetails.SMS_Password },
                { "ACTION", "read" }
            });
            if (!res.Contains("<messages"))
            {
                string errorCode, errorMessage;
                ExtractErrorDetails(res, "", out errorCode, out errorMessage);
                processReplies(errorCode, errorMessage, null);
                return;
            }

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(res);
            IList<Message_Reply> list = new List<Message_Reply>();
            foreach (XmlNode node in xd.DocumentElement.SelectNodes("message"))
            {
                Message_Reply item = new Message_Reply();
                item.Mobile_Number = InternationalPhoneNumber(ChildText(node, "originator"));
                item.SMS_Sender = InternationalPhoneNumber(ChildText(node, "recipient"));
                item.Message_Text = ChildText(node, "messagetext");
                string date = ChildText(node, "datestamp");
                item.Received_Datetime = date == "" ? DateTime.Now : DateTime.Parse(date, CultureInfo.InvariantCulture);
                list.Add(item);
            }
            processReplies("0", "", list);
        }

        public virtual void CheckSMSBalance(out double balance, out string errorCode, out string errorMessage)
        {
            string res = PostForm(configDetails.SMS_Credit_Check_URL, new Dictionary<string, string>
            {
                { "USER_NAME", configDetails.SMS_UserName },
                { "PASSWORD", configDetails.SMS_Password },
                { "ACTION", "balance" }
            });
            balance = 0;
            if (res.Contains("<balance"))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(res);
                balance = double.Parse(xd.DocumentElement.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture);
                errorCode = "0";
                errorMessage = "";
            }
            else if (res.Contains("<error"))
                ExtractErrorDetails(res, "", out errorCode, out errorMessage);
            else
            {
                // A reply that is neither a balance nor an error is reported with code 111.
                errorCode = "111";
                errorMessage = res;
            }
        }

        /// <summary>
        /// Posts the fields URL-encoded and returns the reply text. Uri.EscapeDataString rather
        /// than HttpUtility: under Mono, System.Web's start in a second AppDomain (the test runner's)
        /// drops the appSettings the data layer reads.
        /// </summary>
        protected static string PostForm(string url, IDictionary<string, string> fields)
        {
            string postData = string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? "")));
            byte[] data = Encoding.UTF8.GetBytes(postData);
            System.Net.WebRequest request = System.Net.WebRequest.Create(url);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            request.Method = "POST";
            using (System.IO.Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (System.Net.WebResponse response = request.GetResponse())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Splits an error reply into code and text: an error element gives its errorcode and
        /// errormessage, "2 Invalid number" gives ("2", "Invalid number"), and text without
        /// digits gives (noDigitsCode, text).
        /// </summary>
        private static void ExtractErrorDetails(string res, string noDigitsCode, out string errorCode, out string errorMessage)
        {
            if (res.Contains("<error"))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(res);
                errorCode = ChildText(xd.DocumentElement, "errorcode");
                if (errorCode == "")
                    errorCode = "101";
                errorMessage = ChildText(xd.DocumentElement, "errormessage");
                return;
            }
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(res, @"\d+");
            if (match.Success)
            {
                errorCode = match.Value;
                errorMessage = res.Substring(match.Index + match.Length).Trim();
            }
            else
            {
                errorCode = noDigitsCode;
                errorMessage = res.Trim();
            }
        }

        private static string ChildText(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? "" : child.InnerText.Trim();
        }
    }
}
