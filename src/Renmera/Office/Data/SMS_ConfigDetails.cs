namespace Renmera.Office.Data
{
    /// <summary>
    /// One clinic's SMS gateway settings (a row of SMS_Config).
    /// </summary>
    public class SMS_ConfigDetails
    {
        public string Clinic_Code { get; set; }
        /// <summary>
        /// "0" SMS Central, "1" (and unknown ids) the default WebSMS gateway, "2" SMSEveryone,
        /// "3" MessageMedia.
        /// </summary>
        public string SMS_Provider_ID { get; set; }
        public string SMS_URL { get; set; }
        public string SMS_Replies_URL { get; set; }
        public string SMS_Credit_Check_URL { get; set; }
        public string SMS_Purchase_Credit_URL { get; set; }
        public string SMS_UserName { get; set; }
        public string SMS_Password { get; set; }
        public string SMS_Sender { get; set; }
        public string SMS_ReplyPath { get; set; }
        public string SMS_ReplyType { get; set; }
        public bool SMS_Two_Way_Enabled { get; set; }
    }
}
