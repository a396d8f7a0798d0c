using System;
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Patients' HI details (IHI, its statuses, when it was last searched) for the IHI batches.
    /// </summary>
    public partial class Patient
    {
        private const string HIColumns = "select Patient_ID, Given_Name, Family_Name, Gender, Date_Of_Birth, Medicare_Number || coalesce(Medicare_IRN, ''), " +
                                         "DVA_Number, IHI, IHI_Record_Status, IHI_Number_Status from Patients ";

        /// <summary>
        /// Up to numRecords patients without an IHI who have a Medicare or DVA number, the least
        /// recently searched first.
        /// </summary>
        public static List<PatientHILite> GetPatientHiByMedicareVeteranAffirs(int numRecords)
        {
            return HI.Query(HIColumns + "where coalesce(IHI, '') = '' and (coalesce(Medicare_Number, '') <> '' or coalesce(DVA_Number, '') <> '') " +
                "order by IHI_Last_Searched nulls first, Patient_ID rows @Rows", ReadPatientHI, "Rows", numRecords);
        }

        /// <summary>
        /// The first patient holding the IHI, or null.
        /// </summary>
        public static PatientHILite GetPatientHibyIhi(string ihi)
        {
            return GetPatientHibyIhiAndNotPatientId(ihi, 0);
        }

        /// <summary>
        /// The first patient other than patientId holding the IHI, or null.
        /// </summary>
        public static PatientHILite GetPatientHibyIhiAndNotPatientId(string ihi, int patientId)
        {
            var patients = HI.Query(HIColumns + "where IHI = @IHI and Patient_ID <> @PatientID order by Patient_ID rows 1", ReadPatientHI,
                "IHI", ihi, "PatientID", patientId);
            return patients.Count > 0 ? patients[0] : null;
        }

        /// <summary>
        /// Up to numRecords patients with an IHI never searched or last searched more than days
        /// days ago, the least recently searched first.
        /// </summary>
        public static List<PatientHILite> GetPatientHibyIhiDaysLastSearched(int numRecords, int days)
        {
            return HI.Query(HIColumns + "where coalesce(IHI, '') <> '' and (IHI_Last_Searched is null or IHI_Last_Searched < @Before) " +
                "order by IHI_Last_Searched nulls first, Patient_ID rows @Rows", ReadPatientHI,
                "Before", DateTime.Now.AddDays(-days), "Rows", numRecords);
        }

        /// <summary>
        /// Stamps the patient as searched on the HI Service now.
        /// </summary>
        public static void UpdatePatientLastSearched(int patientId)
        {
            UpdatePatientIhiLastSearched(true, patientId, null, null, null);
        }

        /// <summary>
        /// Writes the IHI and its statuses when ihi is given (null keeps the stored ones), and
        /// stamps the patient as searched now when lastSearched.
        /// </summary>
        public static void UpdatePatientIhiLastSearched(bool lastSearched, int patientId, string ihi, int? recordStatus, int? numberStatus)
        {
            var set = new List<string>();
            if (ihi != null)
                set.Add("IHI = @IHI, IHI_Record_Status = @RecordStatus, IHI_Number_Status = @NumberStatus");
            if (lastSearched)
                set.Add("IHI_Last_Searched = @Now");
            if (set.Count > 0)
                HI.Execute("update Patients set " + string.Join(", ", set) + " where Patient_ID = @PatientID",
                    "IHI", ihi, "RecordStatus", recordStatus, "NumberStatus", numberStatus, "Now", DateTime.Now, "PatientID", patientId);
        }

        private static PatientHILite ReadPatientHI(DbDataReader r)
        {
            return new PatientHILite
            {
                PatientID = r.GetInt32(0),
                GivenName = r.IsDBNull(1) ? "" : r.GetString(1),
                FamilyName = r.IsDBNull(2) ? "" : r.GetString(2),
                Gender = r.IsDBNull(3) ? "" : r.GetString(3),
                DateOfBirth = r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4),
                MedicareNumber = r.IsDBNull(5) ? "" : r.GetString(5),
                VeteranAffairsNumber = r.IsDBNull(6) ? "" : r.GetString(6),
                EHealthID = r.IsDBNull(7) ? "" : r.GetString(7),
                EHealthIDRecordStatus = r.IsDBNull(8) ? (int?)null : r.GetInt16(8),
                EHealthIDNumberStatus = r.IsDBNull(9) ? (int?)null : r.GetInt16(9)
            };
        }
    }
}
