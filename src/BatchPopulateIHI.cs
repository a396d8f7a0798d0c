/*
 * Fills in patients' IHI numbers from the HI Service batch search as the populate variant of
 * BatchSearchIHI, reading its own batch setting and last-run stamp and taking patients from
 * Patient.GetPatientHiByMedicareVeteranAffirs. For each patient entry, UpdatePatientIHIDetails
 * reports any service error, writes a verified IHI unless another patient with different core
 * demographics already holds it, and reports non-Active number statuses and non-Verified record
 * statuses. It then writes one audit error and updates last searched as needed. The checks run in
 * a fixed order and share the patientResponse error fields, which later checks overwrite.
 */
namespace PelraLin
{
    using System;
    using System.Collections.Generic;
    using Renmera.Common;
    using Renmera.Office.DataTransferObjects;
    using Renmera.Office.Data;
    using nehta.mcaR3.ConsumerSearchIHIBatchSync;

    public class BatchPopulateIHI : BatchSearchIHI
    {
        protected override void ReadSettings()
        {
            // batchSetting is read here first; the base RunNow and the chunk loop in
            // BatchSearchIHIProcess depend on it, and a null setting makes RunNow return false.
            batchSetting = Configuration.GetIHIBatchSearchSetting();
        }

        protected override void UpdateLastRun()
        {
            // Called by the base process only after every chunk has been attempted, so a run with
            // failed chunks still counts as a run for the frequency checks in RunNow.
            Configuration.SetIHIBatchSearchSettingLastRunDate();
        }

        /// <summary>
        /// Called once per patient that has an entry in the batch response, after the base class
        /// has written that patient's audit trail row. Any exception is logged and swallowed so the
        /// remaining patients of the chunk still run.
        /// </summary>
        protected override void UpdatePatientIHIDetails(DateTime requestDate, string userID, string transactionID,
                                                PatientHILite patient, BatchSearchIHIPatientResponse patientResponse)
        {
            try
            {
                // update Patient's IHI Details
                BatchSearchExceptionReportExceptionType exceptionCode;

                // Set by any later check that rewrites ErrorCode and ErrorMessage; one
                // AddAuditError at the end then records whichever code was set last.
                bool addAuditError = false;

                // Stays true unless a verified IHI is recorded below, in which case
                // UpdatePatientIhiLastSearched takes the place of UpdatePatientLastSearched.
                bool updatePatientLastSearched = true;

                if (!String.IsNullOrEmpty(patientResponse.ErrorCode))
                {
                    // Service codes not listed in the switch are reported with the Default
                    // exception type; the raw code and message still go into both audit records.
                    exceptionCode = BatchSearchExceptionReportExceptionType.Default;
                    switch (patientResponse.ErrorCode.ToUpper())
                    {
                        case "01527":
                            exceptionCode = BatchSearchExceptionReportExceptionType.KeyNotMatch;
                            break;
                        // key is not unique
                        case HIServiceConstants.IHISearchNoMatchErrorCode:
                            exceptionCode = BatchSearchExceptionReportExceptionType.KeyNotUnique;
                            break;
                    }
                    // This service error is audited at once; if a later check sets addAuditError,
                    // a second audit error is written with the rewritten code.
                    Renmera.Office.Data.HI.AddAuditBatchSearchReport(requestDate, transactionID, exceptionCode, patient, null, null, null, null, patientResponse.ErrorCode, patientResponse.ErrorMessage);

                    Renmera.Office.Data.HI.AddAuditError(transactionID, requestDate, patientResponse.ErrorCode, patientResponse.ErrorMessage, patientResponse.Ihi, patient.PatientID, patient.FamilyName, patient.GivenName, patient.DateOfBirth);
                }

                // Update the patient with IHI, and Last Searched
                // Check that the returned IHI is not already used by anyone else

                // Change for Version 2.0 - Update IHI numbers from HI Service
                // even when no IHI was used in the search
                // as long as the IHI number is 'VERIFIED'                    
                if (!String.IsNullOrEmpty(patientResponse.Ihi) && String.Compare(patientResponse.IhiRecordStatus, "Verified", true) == 0)
                {
                    // check if returned IHI already exist in database
                    PatientHILite exists = Renmera.Office.Data.Patient.GetPatientHibyIhi(patientResponse.Ihi);

                    // the IHI may be recorded only when no other patient holds it
                    // or that patient has the same core demographic details
                    bool ihiMatch = exists == null ||
                        (String.Compare(patient.GivenName.Trim(), exists.GivenName.Trim(), true) == 0 &&
                         String.Compare(patient.FamilyName.Trim(), exists.FamilyName.Trim(), true) == 0 &&
                         String.Compare(patient.Gender.Trim(), exists.Gender.Trim(), true) == 0 &&
                         patient.DateOfBirth == exists.DateOfBirth);
                    // Example: the IHI is held by a patient with the same trimmed given name,
                    // family name and gender (case ignored) and the same birth date, so ihiMatch
                    // is true; a different birth date alone makes it false and the IHI is not
                    // written.
                    if (ihiMatch)
                    {
                        // Just update the IHI details
                        updatePatientLastSearched = false;

                        // The IHI is written even when another patient already holds it with
                        // matching demographics; that case is then flagged as a duplicate just
                        // below.
                        Renmera.Office.Data.Patient.UpdatePatientIhiLastSearched(false, patient.PatientID, patientResponse.Ihi, DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus));

                        Renmera.Office.Data.HI.AddAuditBatchUpdateReport((int)HIUpdateBatchType.BatchPopulate, transactionID, requestDate, patient, patientResponse.Ihi, DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus));

                        if (exists != null)
                        {
                            patientResponse.ErrorCode = "IHI0025";
                            patientResponse.ErrorMessage = "This IHI number is already recorded for another patient in the database with the same core demographic details and is probably a Duplicate.";
                            addAuditError = true;

                            Renmera.Office.Data.HI.AddAuditBatchSearchReport(requestDate, transactionID, BatchSearchExceptionReportExceptionType.DuplicatedIHI, patient, null, null, null, exists, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                        }
                    }
                    else
                    {
                        // Conflicting demographics: this patient's record is left unchanged and
                        // only the replica exception report and audit error are written.
                        patientResponse.ErrorCode = "IHI0019";
                        patientResponse.ErrorMessage = "This IHI number is already recorded for another patient in the database and is hence a Replica. Please notify the HI Service.";
                        addAuditError = true;

                        Renmera.Office.Data.HI.AddAuditBatchSearchReport(requestDate, transactionID, BatchSearchExceptionReportExceptionType.ReplicaIHI, patient, null, null, null, exists, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                    }
                }

                // add IHINumberStatus of "Deceased", "Expired" 'Retired' or  'Active'
                if (!String.IsNullOrEmpty(patientResponse.IhiNumberStatus) && String.Compare(patientResponse.IhiNumberStatus, "Active", true) != 0)
                {
                    // Any non-empty number status other than Active, compared case-insensitively,
                    // gets an exception report; a missing IHI is passed as an empty string. The
                    // ErrorCode passed is whatever is set at this point, possibly IHI0025 or
                    // IHI0019 from above.
                    Renmera.Office.Data.HI.AddAuditBatchSearchReport(requestDate, transactionID, BatchSearchExceptionReportExceptionType.IHINumberStatus, patient, patientResponse.Ihi ?? "", DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus), DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), null, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                }

                if (!String.IsNullOrEmpty(patientResponse.IhiRecordStatus) && String.Compare(patientResponse.IhiRecordStatus, "Verified", true) != 0)
                {
                    // Same pattern for record status: any non-empty status other than Verified is
                    // reported. Such a response skipped the update block above, so the patient's
                    // stored IHI is not changed.
                    Renmera.Office.Data.HI.AddAuditBatchSearchReport(requestDate, transactionID, BatchSearchExceptionReportExceptionType.IHIRecordStatus, patient, patientResponse.Ihi ?? "", DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus), DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), null, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                }

                // checking for HI number status
                if (!String.IsNullOrEmpty(patientResponse.IhiNumberStatus))
                {
                    // These assignments overwrite any earlier code; for example a recorded
                    // duplicate IHI (IHI0025) whose number status is Deceased ends with IHI0018 in
                    // the final audit error. Other statuses such as Active leave the code
                    // unchanged.
                    switch (patientResponse.IhiNumberStatus.ToUpper())
                    {
                        case "DECEASED":
                            patientResponse.ErrorCode = "IHI0018";
                            patientResponse.ErrorMessage = "The HI Service believes the patient is deceased.";
                            addAuditError = true;
                            break;
                        case "EXPIRED":
                            patientResponse.ErrorCode = "IHI0020";
                            patientResponse.ErrorMessage = "The IHI is expired. No IHI has been returned from the HI service.";
                            addAuditError = true;
                            break;
                        case "RETIRED":
                            patientResponse.ErrorCode = "IHI0021";
                            patientResponse.ErrorMessage = "The IHI is retired.  No IHI has been returned from the HI service.";
                            addAuditError = true;
                            break;
                    }
                }

                // Checked after the number status, so a non-verified record status wins over
                // Deceased, Expired or Retired in the final audit error.
                if (!String.IsNullOrEmpty(patientResponse.IhiRecordStatus) && String.Compare(patientResponse.IhiRecordStatus, "VERIFIED", true) != 0)
                {
                    patientResponse.ErrorCode = "IHI0022"; // Patient details have not been successfully verified with Medicare
                    patientResponse.ErrorMessage = "The IHI returned from the HI Service is " + patientResponse.IhiRecordStatus + " and hence will not be recorded for the patient. The patient may choose to verify their IHI number with Medicare.";
                    addAuditError = true;
                }

                // Patient is only Last Searched when a full check has been carried out
                // it will not update for PDO or IHI updates
                if (updatePatientLastSearched)
                    Renmera.Office.Data.Patient.UpdatePatientLastSearched(patient.PatientID);

                // when there is an error should add a auditError record
                if (addAuditError)
                {
                    Renmera.Office.Data.HI.AddAuditError(transactionID, requestDate, patientResponse.ErrorCode, patientResponse.ErrorMessage, patientResponse.Ihi, patient.PatientID, patient.FamilyName, patient.GivenName, patient.DateOfBirth);
                }

            }
            catch (Exception ex)
            {
                
                // Only logged: steps already done for this patient, such as the IHI update or
                // earlier audit rows, are not undone.
                ZedLog.LogError(ex, "BatchPopulateIHI.UpdatePatientIHIDetails");
            }        
        }

        protected override List<PatientHILite> GetPatientListToProcess(int numRecords)
        {
            // numRecords is the base loop's chunk size, at most 100.
            return Patient.GetPatientHiByMedicareVeteranAffirs(numRecords);
        }






    }
}
