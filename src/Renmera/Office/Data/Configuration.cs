using System;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// The HI Service settings, the IHI batch settings and the SMTP server of the current Office
    /// database.
    /// </summary>
    public partial class Configuration
    {
        private const int PopulateBatch = 1;
        private const int VerifyBatch = 2;

        /// <summary>
        /// The client certificate (serial number or thumbprint) and the HI Service address; both
        /// are left as they are when no settings row exists.
        /// </summary>
        public static void GetHIServiceDetails(ref string certificate, ref string url)
        {
            string[] details = HIConfiguration("HI_Certificate", "HI_Service_URL");
            if (details != null)
            {
                certificate = details[0];
                url = details[1];
            }
        }

        /// <summary>
        /// True when the practice has the HI Service switched on.
        /// </summary>
        public static bool HIEnabled()
        {
            string[] details = HIConfiguration("HI_Enabled");
            return details != null && details[0].Trim().ToUpper() == "Y";
        }

        /// <summary>
        /// The HI user id the batches send their requests as.
        /// </summary>
        public static string GetResponsibleOfficer()
        {
            string[] details = HIConfiguration("Responsible_Officer");
            return details == null ? "" : details[0];
        }

        /// <summary>
        /// The SMTP server of the batch notification e-mails; false when no host is set. The port
        /// is kept when none is set.
        /// </summary>
        public static bool GetSMTPServer(ref string host, ref int port)
        {
            string[] details = HIConfiguration("SMTP_Host", "SMTP_Port");
            if (details == null || details[0].Trim().Length == 0)
                return false;
            host = details[0].Trim();
            int setPort;
            if (int.TryParse(details[1], out setPort) && setPort > 0)
                port = setPort;
            return true;
        }

        /// <summary>
        /// Settings of the populate batch (IHI batch search); null when there are none.
        /// </summary>
        public static IHIBatchSetting GetIHIBatchSearchSetting()
        {
            return GetIHIBatchSetting(PopulateBatch);
        }

        /// <summary>
        /// Settings of the verify batch; null when there are none.
        /// </summary>
        public static IHIBatchSetting GetIHIBatchVerifySetting()
        {
            return GetIHIBatchSetting(VerifyBatch);
        }

        public static void SetIHIBatchSearchSettingLastRunDate()
        {
            SetIHIBatchSettingLastRunDate(PopulateBatch);
        }

        public static void SetIHIBatchVerifySettingLastRunDate()
        {
            SetIHIBatchSettingLastRunDate(VerifyBatch);
        }

        private static IHIBatchSetting GetIHIBatchSetting(int batchType)
        {
            var settings = HI.Query("select Enabled, Batch_Size, Start_Date, Start_Time, Last_Run_Date, Frequency, Trigger_Frequency, Trigger_Number, " +
                "IntraMail_Report_To, Email_Report_To from HI_Batch_Settings where Batch_Type = @BatchType",
                r => new IHIBatchSetting
                {
                    Enabled = r.GetString(0).Trim().ToUpper() == "Y",
                    BatchSize = r.GetInt32(1),
                    StartDate = r.GetDateTime(2),
                    StartTime = DateTime.Today.Add((TimeSpan)r.GetValue(3)),
                    LastRunDate = r.IsDBNull(4) ? (DateTime?)null : r.GetDateTime(4),
                    Frequency = (BatchFrequency)r.GetInt32(5),
                    TriggerFrequency = (BatchFrequency)r.GetInt32(6),
                    TriggerNumber = r.GetInt32(7),
                    IntraMailReportTo = r.IsDBNull(8) ? "" : r.GetString(8),
                    EmailReportTo = r.IsDBNull(9) ? "" : r.GetString(9)
                }, "BatchType", batchType);
            return settings.Count > 0 ? settings[0] : null;
        }

        private static void SetIHIBatchSettingLastRunDate(int batchType)
        {
            HI.Execute("update HI_Batch_Settings set Last_Run_Date = @LastRunDate where Batch_Type = @BatchType",
                "LastRunDate", DateTime.Now, "BatchType", batchType);
        }

        /// <summary>
        /// The named columns of the HI settings row as text (null as ""); null when there is no row.
        /// </summary>
        private static string[] HIConfiguration(params string[] columns)
        {
            var rows = HI.Query("select first 1 " + string.Join(", ", columns) + " from HI_Configuration",
                r =>
                {
                    string[] values = new string[columns.Length];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i));
                    return values;
                });
            return rows.Count > 0 ? rows[0] : null;
        }
    }
}
