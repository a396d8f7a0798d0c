using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Renmera.Common;
using Renmera.Office.Data;

namespace QuasaTia
{
    /// <summary>
    /// SMS gateway client for MessageMedia's REST messages API: JSON over HTTPS with HTTP Basic
    /// authentication (API key as SMS_UserName, secret as SMS_Password). Errors come back as HTTP
    /// status codes, which are reported as the error code with the body's message.
    /// </summary>
    class WebSMSMessageMedia : WebSMS
    {
        /// <summary>
        /// Replaces the gateway URLs on the shared config object before any call is made; replies
        /// are confirmed at SMS_Replies_URL + "/confirmed".
        /// </summary>
        public WebSMSMessageMedia(SMS_ConfigDetails configDetails) : base(configDetails)
        {
            configDetails.SMS_URL = "https://api.messagemedia.com/v1/messages";
            ZedLog.Log(LogCategory.Debug, "MessageMedia.SMS_URL = " + configDetails.SMS_URL);
            configDetails.SMS_Replies_URL = "https://api.messagemedia.com/v1/replies";
            ZedLog.Log(LogCategory.Debug, "MessageMedia.SMS_Replies_URL = " + configDetails.SMS_Replies_URL);
            configDetails.SMS_Credit_Check_URL = "";
            configDetails.SMS_Purchase_Credit_URL = "https://hub.messagemedia.com";
            ZedLog.Log(LogCategory.Debug, "MessageMedia.SMS_Purchase_Credit_URL = " + configDetails.SMS_Purchase_Credit_URL);
        }

        /// <summary>
        /// Status 202 (accepted) is success, reported as ("0", "0").
        /// </summary>
        public override void Send(Recipient recipient, string message, string replyPath, string replyType, ProcessResponse processResponse)
        {
            var sms = new Dictionary<string, object>
            {
                { "content", message },
                { "destination_number", "+" + InternationalPhoneNumber(recipient.Mobile_Number) },
                { "format", "SMS" }
            };
            if (!string.IsNullOrEmpty(configDetails.SMS_Sender))
                sms["source_number"] = configDetails.SMS_Sender;
            string body = new JavaScriptSerializer().Serialize(new { messages = new[] { sms } });

            int status;
            string res = Call("POST", configDetails.SMS_URL, body, out status);
            if (processResponse == null)
                return;
            if (status == 202)
                processResponse("0", "0");
            else
                processResponse(status.ToString(), ErrorText(res));
        }

        /// <summary>
        /// Reads the pending replies, then confirms them so the gateway does not hand them out
        /// again.
        /// </summary>
        public override void Receive(ProcessReplies processReplies)
        {
            if (processReplies == null)
                return;

            int status;
            string res = Call("GET", configDetails.SMS_Replies_URL, null, out status);
            if (status != 200)
            {
                processReplies(status.ToString(), ErrorText(res), null);
                return;
            }

            var json = new JavaScriptSerializer().DeserializeObject(res) as Dictionary<string, object>;
            IList<Message_Reply> list = new List<Message_Reply>();
            List<string> replyIds = new List<string>();
            object replies;
            if (json != null && json.TryGetValue("replies", out replies) && replies is IEnumerable)
            {
                foreach (Dictionary<string, object> reply in ((IEnumerable)replies).OfType<Dictionary<string, object>>())
                {
                    Message_Reply item = new Message_Reply();
                    item.Mobile_Number = InternationalPhoneNumber(Field(reply, "source_number"));
                    item.SMS_Sender = InternationalPhoneNumber(Field(reply, "destination_number"));
                    item.Message_Text = Field(reply, "content");
                    string date = Field(reply, "date_received");
                    item.Received_Datetime = date == "" ? DateTime.Now : DateTime.Parse(date, CultureInfo.InvariantCulture);
                    list.Add(item);
                    replyIds.Add(Field(reply, "reply_id"));
                }
            }

            if (replyIds.Count > 0)
            {
                string confirm = new JavaScriptSerializer().Serialize(new { reply_ids = replyIds });
                res = Call("POST", configDetails.SMS_Replies_URL.TrimEnd('/') + "/confirmed", confirm, out status);
                if (status >= 300)
                    ZedLog.Log(LogCategory.Error, "MessageMedia replies not confirmed: " + status + " " + ErrorText(res));
            }
            processReplies("0", "", list);
        }

        /// <summary>
        /// MessageMedia's messages API has no balance query, so this reports that as an error, as
        /// the other clients report a reply they can't read (code 111).
        /// </summary>
        public override void CheckSMSBalance(out double balance, out string errorCode, out string errorMessage)
        {
            balance = 0;
            errorCode = "111";
            errorMessage = "MessageMedia does not provide a balance query; see " + configDetails.SMS_Purchase_Credit_URL;
        }

        /// <summary>
        /// Makes the request and returns the body; an HTTP error status is returned, not thrown.
        /// </summary>
        private string Call(string method, string url, string json, out int status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(configDetails.SMS_UserName + ":" + configDetails.SMS_Password));
            if (json != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (System.IO.Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                    throw;
            }
            using (response)
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The "message" of a JSON error body, or the body itself.
        /// </summary>
        private static string ErrorText(string body)
        {
            try
            {
                var json = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                if (json != null && json.ContainsKey("message"))
                    return Field(json, "message");
            }
            catch (ArgumentException)
            {
            }
            return body;
        }

        private static string Field(Dictionary<string, object> json, string name)
        {
            object value;
            return json.TryGetValue(name, out value) && value != null ? value.ToString() : "";
        }
    }
}
