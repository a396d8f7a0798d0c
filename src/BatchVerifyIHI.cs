using System;
using System.Collections.Generic;
using System.Linq;

using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Renmera.Exceptions;

using Nehta.VendorLibrary.HI;

namespace PelraLin
{
    /// <summary>
    /// Re-verifies IHIs already on file; the base class drives the batch and calls these overrides
    /// for settings, patient selection and per-patient updates.
    /// </summary>
    public class BatchVerifyIHI : BatchSearchIHI
    {
        protected override void ReadSettings()
        {
            batchSetting = Renmera.Office.Data.Configuration.GetIHIBatchVerifySetting();
        }

        protected override void UpdateLastRun()
        {
            Renmera.Office.Data.Configuration.SetIHIBatchVerifySettingLastRunDate();
        }

        protected override List<PatientHILite> GetPatientListToProcess(int numRecords)
        {
            // Re-check interval in days, defaulting to 30 when the frequency is none of the listed
            // units. Months count as 30 days and years as 365, so 2 Months gives 60 and 1 Years
            // gives 365.
            int days = 30;

            switch (batchSetting.TriggerFrequency)
            {
                case BatchFrequency.Days: days = batchSetting.TriggerNumber; break;
                case BatchFrequency.Weeks: days = batchSetting.TriggerNumber * 7; break;
                case BatchFrequency.Months: days = batchSetting.TriggerNumber * 30; break;
                case BatchFrequency.Years: days = batchSetting.TriggerNumber * 365; break;
            }

            return Patient.GetPatientHibyIhiDaysLastSearched(numRecords, days);
        }

        /// <summary>
        /// Compares one service response with the stored IHI and records the change, duplicate or
        /// error to the audit tables. Exceptions are logged and swallowed so one bad patient does
        /// not stop the batch.
        /// </summary>
        protected override void UpdatePatientIHIDetails(DateTime requestDate, string userID, string transactionID, PatientHILite patient, BatchSearchIHIPatientResponse patientResponse)
        {
            try
            {
                bool auditError = false;
                // Any branch that records an outcome clears this, so only an unchanged result
                // falls through to the plain last-searched update.
                bool demographicsMatch = true;      //assume they match, and then set to false as soon as we find a discrepancy

                if (!string.IsNullOrEmpty(patientResponse.ErrorCode))
                {
                    // Error 01439 means no IHI was found; the patient is stamped as searched with
                    // no IHI and reported as ItemHasNoIhi rather than as a general error.
                    if (patientResponse.ErrorCode.ToUpper() == HIServiceConstants.IHISearchNoMatchErrorCode)
                    {
                        Patient.UpdatePatientIhiLastSearched(true, patient.PatientID, null, null, null);
                        Renmera.Office.Data.HI.AddAuditBatchUpdateReport((int)HIUpdateBatchType.BatchSearch, transactionID, requestDate, patient, null, null, null, patient.EHealthID, patient.EHealthIDRecordStatus, patient.EHealthIDNumberStatus);
                        HI.AddAuditBatchVerifyReport(requestDate, transactionID, BatchVerifyExceptionReportExceptionType.ItemHasNoIhi, patient, null, null, null, null, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                        demographicsMatch = false;
                    }
                    else
                        HI.AddAuditBatchVerifyReport(requestDate, transactionID, BatchVerifyExceptionReportExceptionType.Error, patient, null, null, null, null, patientResponse.ErrorCode, patientResponse.ErrorMessage);

                    // Every service error is written to the audit error log here, before the
                    // closed and deceased codes below may turn the response into a status change.
                    HI.AddAuditError(transactionID, requestDate, patientResponse.ErrorCode, patientResponse.ErrorMessage, patientResponse.Ihi, patient.PatientID, patient.FamilyName, patient.GivenName, patient.DateOfBirth);
                }

                // Closed and deceased responses carry no IHI, so the stored IHI is copied in with
                // a Retired or Expired number status. This makes the status comparison below
                // detect a change. The stored record status must be non-null, or the cast throws.
                if (string.Compare(patientResponse.ErrorCode, HIServiceConstants.IHISearchIHIRetiredErrorCode, true) == 0)
                {
                    //IHI has been Closed
                    patientResponse.Ihi = patient.EHealthID;
                    patientResponse.IhiNumberStatus = IHINumberStatus.Retired.ToString();
                    patientResponse.IhiRecordStatus = ((IHIRecordStatus)patient.EHealthIDRecordStatus).ToString();
                }

                if (string.Compare(patientResponse.ErrorCode, HIServiceConstants.IHISearchIHIExpiredErrorCode, true) == 0)
                {
                    //IHI has been Deceased
                    patientResponse.Ihi = patient.EHealthID;
                    patientResponse.IhiNumberStatus = IHINumberStatus.Expired.ToString();
                    patientResponse.IhiRecordStatus = ((IHIRecordStatus)patient.EHealthIDRecordStatus).ToString();
                }

                if (!String.IsNullOrEmpty(patientResponse.Ihi))
                {

                    // Any of number, number status or record status differing counts as a change.
                    // The stored statuses are read with .Value, so a null status throws and is
                    // caught below.
                    if (patientResponse.Ihi != patient.EHealthID || DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus) != patient.EHealthIDNumberStatus.Value || DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus) != patient.EHealthIDRecordStatus.Value)
                    {
                        //we found a new or different IHI
                        if (string.Compare(patientResponse.IhiRecordStatus, "Verified", true) == 0)
                        {
                            //check if we already have this IHI in the database
                            PatientHILite exists = Patient.GetPatientHibyIhiAndNotPatientId(patientResponse.Ihi, patient.PatientID);
                            // When exists is null no other patient holds this IHI. A match on trimmed,
                            // case-insensitive given name, family name and gender plus an equal
                            // date of birth is treated as the same person. Null names or gender on
                            // either record throw.
                            if (exists == null || (
                                    string.Compare(patient.GivenName.Trim(), exists.GivenName.Trim(), true) == 0 &&
                                    string.Compare(patient.FamilyName.Trim(), exists.FamilyName.Trim(), true) == 0 &&
                                    string.Compare(patient.Gender.Trim(), exists.Gender.Trim(), true) == 0 &&
                                    patient.DateOfBirth == exists.DateOfBirth))
                            {
                                //We found a new IHI for this patient.  
                                //We check to make sure that we don't already have the IHI for another patient
                                //if we dont record the IHI otherwise we log a replica/Possible Duplicate User Exception
                                if (exists != null)
                                {
                                    //Possible Duplicate
                                    patientResponse.ErrorCode = "IHI0025";
                                    // The IHI is still saved in this case; the code only marks the
                                    // change report as a probable duplicate.
                                    patientResponse.ErrorMessage = "This IHI number is already recorded for another patient in the database with the same core demographic details and is probably a Duplicate.";
                                }
                                // Saves the new IHI and statuses. The update report then receives
                                // the old values from patient, which has not been reloaded.
                                Patient.UpdatePatientIhiLastSearched(true, patient.PatientID, patientResponse.Ihi, DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus));
                                Renmera.Office.Data.HI.AddAuditBatchUpdateReport((int)HIUpdateBatchType.BatchSearch, transactionID, requestDate, patient, patientResponse.Ihi, DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus), patient.EHealthID, patient.EHealthIDRecordStatus, patient.EHealthIDNumberStatus);
                                Renmera.Office.Data.HI.AddAuditBatchVerifyReport(requestDate, transactionID, BatchVerifyExceptionReportExceptionType.IhiChange, patient, exists, patientResponse.Ihi, DataHelper.GetIHIRecordStatus(patientResponse.IhiRecordStatus), DataHelper.GetIHINumberStatus(patientResponse.IhiNumberStatus), patientResponse.ErrorCode, patientResponse.ErrorMessage);
                                demographicsMatch = false;
                            }
                            else
                            {
                                //We dont update the IHI because we are wary of duplicates or Mismatches in the Patients demographics
                                //Just log Possible duplicate/Replica IHI
                                patientResponse.ErrorCode = "IHI0019";
                                // Same IHI but different demographics: the stored IHI is left
                                // unchanged and only the replica is reported.
                                patientResponse.ErrorMessage = "This IHI number is already recorded for another patient in the database and is hence a Replica. Please notify the HI Service.";
                                Renmera.Office.Data.HI.AddAuditBatchVerifyReport(requestDate, transactionID, BatchVerifyExceptionReportExceptionType.IhiChange, patient, exists, null, null, null, patientResponse.ErrorCode, patientResponse.ErrorMessage);

                                //since we did find an IHI, record the details of this batch update for the optional batchupdate exceptionreport
                                Renmera.Office.Data.HI.AddAuditBatchUpdateReport((int)HIUpdateBatchType.BatchSearch, transactionID, requestDate, patient, null, null, null, patient.EHealthID, patient.EHealthIDRecordStatus, patient.EHealthIDNumberStatus);
                                Patient.UpdatePatientIhiLastSearched(true, patient.PatientID, null, null, null);
                                demographicsMatch = false;
                                // Makes the later AddAuditError call log the IHI0019 code set
                                // above.
                                auditError = true;
                            }
                        }
                        else
                        {
                            //dont replace the old IHI with an unverified IHI  
                            patientResponse.ErrorCode = "IHI0022";
                            // Only a Verified record status may replace the stored IHI. Any other
                            // status is reported and the patient is stamped as searched without an
                            // IHI update.
                            patientResponse.ErrorMessage = "The IHI returned from the HI Service is " + patientResponse.IhiRecordStatus + " and hence will not be recorded for the patient. The patient may choose to verify their IHI number with Medicare.";
                            Renmera.Office.Data.HI.AddAuditBatchVerifyReport(requestDate, transactionID, BatchVerifyExceptionReportExceptionType.Error, patient, null, null, null, null, patientResponse.ErrorCode, patientResponse.ErrorMessage);
                            Patient.UpdatePatientIhiLastSearched(true, patient.PatientID, null, null, null);

                            //since we did find an IHI, record the details of this batch update for the optional batchupdate exceptionreport
                            Renmera.Office.Data.HI.AddAuditBatchUpdateReport((int)HIUpdateBatchType.BatchSearch, transactionID, requestDate, patient, null, null, null, patient.EHealthID, patient.EHealthIDRecordStatus, patient.EHealthIDNumberStatus);
                            demographicsMatch = false;
                            auditError = true;
                        }
                       
                    }
                }

                //record last demographic search
                if (demographicsMatch) 
                {
                    //nothing changed, so just log the last demographic search
                    Renmera.Office.Data.Patient.UpdatePatientLastSearched(patient.PatientID);
                }

                //log any errors
                if (auditError)
                {
                    // Only the replica and unverified branches reach here, with the codes they
                    // set. Service errors were already logged above.
                    HI.AddAuditError(transactionID, requestDate, patientResponse.ErrorCode, patientResponse.ErrorMessage, patientResponse.Ihi, patient.PatientID, patient.FamilyName, patient.GivenName, patient.DateOfBirth);
                }
            }
            catch (Exception ex)
            {
                ZedLog.Log(LogCategory.Error, "Error: " + ex.Message + " BatchVerify updating PatientID " + patient.PatientID.ToString());
            }
        }
    }
}
