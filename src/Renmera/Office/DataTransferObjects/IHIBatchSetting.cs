using System;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// When and how one IHI batch (populate or verify) runs, and who hears of its reports.
    /// </summary>
    public class IHIBatchSetting
    {
        public bool Enabled { get; set; }
        /// <summary>Patients searched per run.</summary>
        public int BatchSize { get; set; }
        public DateTime StartDate { get; set; }
        /// <summary>Only the time of day counts.</summary>
        public DateTime StartTime { get; set; }
        public DateTime? LastRunDate { get; set; }
        /// <summary>Daily, Weekly or Monthly.</summary>
        public BatchFrequency Frequency { get; set; }
        /// <summary>Unit of the verify re-search interval: Days, Weeks, Months or Years.</summary>
        public BatchFrequency TriggerFrequency { get; set; }
        public int TriggerNumber { get; set; }
        /// <summary>IntraMail user names, separated by ';'.</summary>
        public string IntraMailReportTo { get; set; }
        /// <summary>E-mail addresses, separated by ';'.</summary>
        public string EmailReportTo { get; set; }
    }

    /// <summary>
    /// How often a batch runs (Daily, Weekly, Monthly) and the units of the verify trigger.
    /// </summary>
    public enum BatchFrequency
    {
        Daily,
        Weekly,
        Monthly,
        Days,
        Weeks,
        Months,
        Years
    }
}
