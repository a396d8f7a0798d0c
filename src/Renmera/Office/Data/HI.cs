using System;
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// The HI Service audit (requests, their response identifiers, errors), the batch reports and
    /// the reference data lists in the current Office database.
    /// </summary>
    public class HI
    {
        /// <summary>
        /// Records one HI Service request; returns its audit trail id.
        /// </summary>
        public static int AddAuditTrail(DateTime requestDate, string transactionId, string identifier, int? patientId,
                                        string userId, string branchCode, string operation, string version)
        {
            return Convert.ToInt32(Scalar("insert into HI_Audit_Trail (Audit_Trail_ID, Request_Date, Transaction_ID, Identifier, Patient_ID, User_ID, Branch, " +
                "HI_Service_Operation, HI_Service_Version) values (gen_id(GEN_HI_AUDIT_TRAIL_ID, 1), @RequestDate, @TransactionID, @Identifier, " +
                "@PatientID, @UserID, @Branch, @Operation, @Version) returning Audit_Trail_ID",
                "RequestDate", requestDate, "TransactionID", transactionId, "Identifier", identifier, "PatientID", patientId,
                "UserID", userId, "Branch", branchCode, "Operation", operation, "Version", version));
        }

        /// <summary>
        /// Records an identifier that the response of audit trail row auditTrailId returned.
        /// </summary>
        public static void AddAuditTrailResponseId(int auditTrailId, string identifier)
        {
            Execute("insert into HI_Audit_Trail_Response (Audit_Trail_ID, Identifier) values (@AuditTrailID, @Identifier)",
                "AuditTrailID", auditTrailId, "Identifier", identifier);
        }

        /// <summary>
        /// Records an error of a request: the HI Service's message code or the program's own IHIxxxx.
        /// </summary>
        public static void AddAuditError(string transactionId, DateTime requestDate, string errorCode, string errorMessage, string identifier,
                                         int? patientId = null, string familyName = null, string givenName = null, DateTime? dateOfBirth = null)
        {
            Execute("insert into HI_Audit_Error (Audit_Error_ID, Transaction_ID, Request_Date, Error_Code, Error_Message, Identifier, Patient_ID, " +
                "Family_Name, Given_Name, Date_Of_Birth) values (gen_id(GEN_HI_AUDIT_ERROR_ID, 1), @TransactionID, @RequestDate, @ErrorCode, " +
                "@ErrorMessage, @Identifier, @PatientID, @FamilyName, @GivenName, @DateOfBirth)",
                "TransactionID", transactionId, "RequestDate", requestDate, "ErrorCode", errorCode, "ErrorMessage", Cut(errorMessage, 2000),
                "Identifier", identifier, "PatientID", patientId, "FamilyName", familyName, "GivenName", givenName,
                "DateOfBirth", dateOfBirth.HasValue ? (object)dateOfBirth.Value.Date : null);
        }

        /// <summary>
        /// Date of the last request about the IHI, DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime getLastRequestDate(string ihi)
        {
            return LastDate("select max(Request_Date) from HI_Audit_Trail where Identifier = @IHI", ihi);
        }

        /// <summary>
        /// Date of the last error about the IHI, DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime getLastErrorDate(string ihi)
        {
            return LastDate("select max(Request_Date) from HI_Audit_Error where Identifier = @IHI", ihi);
        }

        /// <summary>
        /// Replaces the stored list of listType with elements.
        /// </summary>
        public static void UpdateReferenceData(ReferenceDataListType listType, Dictionary<string, ReferenceElement> elements)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbTransaction transaction = conn.BeginTransaction())
                {
                    using (DbCommand cmd = Command("delete from HI_Reference_Data where List_Type = @ListType", conn, "ListType", (int)listType))
                    {
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                    foreach (ReferenceElement element in elements.Values)
                    {
                        using (DbCommand cmd = Command("insert into HI_Reference_Data (List_Type, Code, Description) values (@ListType, @Code, @Description)",
                            conn, "ListType", (int)listType, "Code", element.Code, "Description", Cut(element.Description, 255)))
                        {
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// A row of the populate batch's exception report; existing is the patient already holding
        /// the IHI (duplicate or replica).
        /// </summary>
        public static void AddAuditBatchSearchReport(DateTime requestDate, string transactionId, BatchSearchExceptionReportExceptionType exceptionType,
                                                     PatientHILite patient, string ihi, int? ihiNumberStatus, int? ihiRecordStatus,
                                                     PatientHILite existing, string errorCode, string errorMessage)
        {
            Execute("insert into HI_Batch_Search_Report (Report_ID, Request_Date, Transaction_ID, Exception_Type, Patient_ID, Family_Name, Given_Name, " +
                "Date_Of_Birth, IHI, IHI_Number_Status, IHI_Record_Status, Other_Patient_ID, Error_Code, Error_Message) values (gen_id(GEN_HI_BATCH_REPORT_ID, 1), " +
                "@RequestDate, @TransactionID, @ExceptionType, @PatientID, @FamilyName, @GivenName, @DateOfBirth, @IHI, @NumberStatus, @RecordStatus, " +
                "@OtherPatientID, @ErrorCode, @ErrorMessage)",
                "RequestDate", requestDate, "TransactionID", transactionId, "ExceptionType", (int)exceptionType, "PatientID", patient.PatientID,
                "FamilyName", patient.FamilyName, "GivenName", patient.GivenName, "DateOfBirth", patient.DateOfBirth.Date, "IHI", ihi,
                "NumberStatus", ihiNumberStatus, "RecordStatus", ihiRecordStatus, "OtherPatientID", existing == null ? (int?)null : existing.PatientID,
                "ErrorCode", errorCode, "ErrorMessage", Cut(errorMessage, 2000));
        }

        /// <summary>
        /// A row of the verify batch's exception report; other is the patient already holding the
        /// new IHI, ihi and its statuses what the HI Service returned.
        /// </summary>
        public static void AddAuditBatchVerifyReport(DateTime requestDate, string transactionId, BatchVerifyExceptionReportExceptionType exceptionType,
                                                     PatientHILite patient, PatientHILite other, string ihi, int? ihiRecordStatus, int? ihiNumberStatus,
                                                     string errorCode, string errorMessage)
        {
            Execute("insert into HI_Batch_Verify_Report (Report_ID, Request_Date, Transaction_ID, Exception_Type, Patient_ID, Family_Name, Given_Name, " +
                "Date_Of_Birth, Old_IHI, IHI, IHI_Record_Status, IHI_Number_Status, Other_Patient_ID, Error_Code, Error_Message) values " +
                "(gen_id(GEN_HI_BATCH_REPORT_ID, 1), @RequestDate, @TransactionID, @ExceptionType, @PatientID, @FamilyName, @GivenName, @DateOfBirth, " +
                "@OldIHI, @IHI, @RecordStatus, @NumberStatus, @OtherPatientID, @ErrorCode, @ErrorMessage)",
                "RequestDate", requestDate, "TransactionID", transactionId, "ExceptionType", (int)exceptionType, "PatientID", patient.PatientID,
                "FamilyName", patient.FamilyName, "GivenName", patient.GivenName, "DateOfBirth", patient.DateOfBirth.Date, "OldIHI", patient.EHealthID,
                "IHI", ihi, "RecordStatus", ihiRecordStatus, "NumberStatus", ihiNumberStatus, "OtherPatientID", other == null ? (int?)null : other.PatientID,
                "ErrorCode", errorCode, "ErrorMessage", Cut(errorMessage, 2000));
        }

        /// <summary>
        /// A row of the batch update report: the IHI details a batch wrote (or found) for the
        /// patient, with the ones it held before.
        /// </summary>
        public static void AddAuditBatchUpdateReport(int batchType, string transactionId, DateTime requestDate, PatientHILite patient,
                                                     string ihi, int? ihiRecordStatus, int? ihiNumberStatus,
                                                     string oldIhi = null, int? oldIhiRecordStatus = null, int? oldIhiNumberStatus = null)
        {
            Execute("insert into HI_Batch_Update_Report (Report_ID, Batch_Type, Transaction_ID, Request_Date, Patient_ID, Family_Name, Given_Name, IHI, " +
                "IHI_Record_Status, IHI_Number_Status, Old_IHI, Old_IHI_Record_Status, Old_IHI_Number_Status) values (gen_id(GEN_HI_BATCH_REPORT_ID, 1), " +
                "@BatchType, @TransactionID, @RequestDate, @PatientID, @FamilyName, @GivenName, @IHI, @RecordStatus, @NumberStatus, @OldIHI, " +
                "@OldRecordStatus, @OldNumberStatus)",
                "BatchType", batchType, "TransactionID", transactionId, "RequestDate", requestDate, "PatientID", patient.PatientID,
                "FamilyName", patient.FamilyName, "GivenName", patient.GivenName, "IHI", ihi, "RecordStatus", ihiRecordStatus,
                "NumberStatus", ihiNumberStatus, "OldIHI", oldIhi, "OldRecordStatus", oldIhiRecordStatus, "OldNumberStatus", oldIhiNumberStatus);
        }

        private static DateTime LastDate(string sql, string ihi)
        {
            object value = Scalar(sql, "IHI", ihi);
            return value == null || value is DBNull ? DateTime.MinValue : Convert.ToDateTime(value);
        }

        private static string Cut(string text, int length)
        {
            return text != null && text.Length > length ? text.Substring(0, length) : text;
        }

        #region Commands of the HI data layer

        /// <summary>
        /// Runs sql on a new connection with the parameters given as name, value pairs; returns
        /// the rows affected.
        /// </summary>
        internal static int Execute(string sql, params object[] parameters)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = Command(sql, conn, parameters))
                    return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// As Execute, returning the first column of the first row (or of "returning").
        /// </summary>
        internal static object Scalar(string sql, params object[] parameters)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = Command(sql, conn, parameters))
                    return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// As Execute, reading each row with read.
        /// </summary>
        internal static List<T> Query<T>(string sql, Func<DbDataReader, T> read, params object[] parameters)
        {
            List<T> rows = new List<T>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = Command(sql, conn, parameters))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(read(reader));
                }
            }
            return rows;
        }

        private static DbCommand Command(string sql, DbConnection conn, params object[] parameters)
        {
            DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn);
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                DbUtils.AddParameter(cmd, (string)parameters[i], parameters[i + 1]);
            return cmd;
        }

        #endregion
    }
}
