/*
 * Reads every row of SMS_Config, ordered by clinic code, into a list of settings objects on one
 * short-lived connection. Each column is read through SMSText, which turns null into empty text
 * and trims the rest, and the two-way flag is derived from that text.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace Renmera.Office.Data
{
    public partial class Configuration
    {
        /// <summary>
        /// The SMS settings of every clinic in the current Office database
        /// (OfficeDBConnection.OfficeDBConnectionString).
        /// </summary>
        public static IList<SMS_ConfigDetails> getSMSConfigsDetailsList()
        {
            IList<SMS_ConfigDetails> list = new List<SMS_ConfigDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Clinic_Code, SMS_Provider_ID, SMS_URL, SMS_Replies_URL, SMS_Credit_Check_URL, SMS_Purchase_Credit_URL, " +
                    "SMS_UserName, SMS_Password, SMS_Sender, SMS_ReplyPath, SMS_ReplyType, SMS_Two_Way_Enabled " +
                    "from SMS_Config order by Clinic_Code", conn))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Ordinals 0 to 11 follow the select list, so a column added or moved in
                        // the query must be matched here. The two-way flag is true only for 'Y'
                        // after trimming and upper-casing: ' y ' gives true, while null or 'N'
                        // gives false.
                        list.Add(new SMS_ConfigDetails
                        {
                            Clinic_Code = SMSText(reader, 0),
                            SMS_Provider_ID = SMSText(reader, 1),
                            SMS_URL = SMSText(reader, 2),
                            SMS_Replies_URL = SMSText(reader, 3),
                            SMS_Credit_Check_URL = SMSText(reader, 4),
                            SMS_Purchase_Credit_URL = SMSText(reader, 5),
                            SMS_UserName = SMSText(reader, 6),
                            SMS_Password = SMSText(reader, 7),
                            SMS_Sender = SMSText(reader, 8),
                            SMS_ReplyPath = SMSText(reader, 9),
                            SMS_ReplyType = SMSText(reader, 10),
                            SMS_Two_Way_Enabled = SMSText(reader, 11).ToUpper() == "Y"
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// GetString expects a text column; a null column yields empty text, so none of these
        /// fields is ever null.
        /// </summary>
        private static string SMSText(DbDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? "" : reader.GetString(i).Trim();
        }
    }
}
