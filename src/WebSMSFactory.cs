/*
 * Picks an SMS sender from the configured provider id. The category constants are the
 * Lookup_Values category numbers that MessageRecorder uses in its SQL.
 */
using QuasaTia;

namespace PelraLin
{
    class WebSMSFactory
    {
        public const string CatID_MessageStatus = "11";
        public const string CatID_MessageCategory = "12";
        public const string CatID_ResponseStatus = "13";
        public const string CatID_ActionStatus = "14";

        public static IWebSMS CreateWebSMS(Renmera.Office.Data.SMS_ConfigDetails configDetails)
        {

            // A null configuration still gets the base WebSMS, with null passed to its
            // constructor.
            if (configDetails == null) return new WebSMS(configDetails);

            // Provider ids "0", "2" and "3" select their own sender classes. Any other id,
            // including "1" or an empty string, falls back to WebSMS.
            if (configDetails.SMS_Provider_ID == "0")
            {
                return new WebSMSCentral(configDetails);
            }
            else if (configDetails.SMS_Provider_ID == "2")
            {
                return new WebSMSEveryone(configDetails);
            }
            else if (configDetails.SMS_Provider_ID == "3")
            {
                return new WebSMSMessageMedia(configDetails);
            }
            else
            {
                return new WebSMS(configDetails);
            }

        }
    }
}
