using System;

namespace Renmera.Office.Data
{
    /// <summary>
    /// The practice's internal mail between staff (IntraMail).
    /// </summary>
    public class IntraMail
    {
        /// <summary>
        /// Sends the message from the user to each named user: one row per recipient, unread;
        /// blank names are skipped.
        /// </summary>
        public static void SendIntraMail(string from, string[] to, string subject, string body)
        {
            DateTime now = DateTime.Now;
            foreach (string recipient in to)
            {
                if (recipient.Trim().Length == 0)
                    continue;
                HI.Execute("insert into IntraMail (IntraMail_ID, From_User, To_User, Subject, Body, Sent_Datetime) " +
                    "values (gen_id(GEN_INTRAMAIL_ID, 1), @FromUser, @ToUser, @Subject, @Body, @SentDatetime)",
                    "FromUser", from, "ToUser", recipient.Trim(), "Subject", subject, "Body", body, "SentDatetime", now);
            }
        }
    }
}
