/*
 * Runs one scheduled IHI batch search: the subclass supplies settings, a last-run stamp, the
 * patients to search and the per-patient update, and this class drives them. BatchSearchIHIProcess
 * reads the setting, asks RunNow whether the schedule is due, then splits BatchSize into chunks of
 * up to 100. Each chunk fetches patients, validates them and sends one batch request to the HI
 * Service, collecting results keyed by patient ID. ProcessPatient then writes an audit trail row
 * per patient and either records the call-level failure or hands the patient's entry to
 * UpdatePatientIHIDetails. Afterwards the last run is stamped and notifications are sent.
 */
namespace PelraLin
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Renmera.Exceptions;
    using Renmera.Common;
    using Renmera.Office.DataTransferObjects;
    using Renmera.Office.Data;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using global::Nehta.VendorLibrary.Common;
    using nehta.mcaR3.ConsumerSearchIHIBatchSync;
    using global::Nehta.VendorLibrary.HI;
    using System.Security.Cryptography.X509Certificates;
    using global::Nehta.VendorLibrary.HI.Common;
    using System.Collections.Specialized;
    using System.Xml;
    using System.Xml.Serialization;

    public abstract class BatchSearchIHI
    {
        #region Properties

        // get the userId from the database  - configuration table

        protected virtual string UserID
        {
            // Read from configuration on every access; BatchRun reads it once for the service call
            // and again for each patient.
            get { return Renmera.Office.Data.Configuration.GetResponsibleOfficer(); }
        }

        #endregion

        /// <summary>
        /// Filled by the subclass's ReadSettings at the start of each BatchSearchIHIProcess and
        /// read by RunNow, the chunk loop and SendMail.
        /// </summary>
        protected IHIBatchSetting batchSetting;


        protected abstract void ReadSettings();
        protected abstract void UpdateLastRun();
        /// <summary>
        /// Called once per chunk with the chunk size; an empty list ends that chunk without a
        /// service call.
        /// </summary>
        protected abstract List<PatientHILite> GetPatientListToProcess(int numRecords);
        /// <summary>
        /// Called only for patients that have an entry in the response list.
        /// </summary>
        protected abstract void UpdatePatientIHIDetails(DateTime requestDate, string userID, string transactionID, PatientHILite patient, BatchSearchIHIPatientResponse patientResponse);

        /// <summary>
        /// The order ReadSettings, RunNow, chunk loop, UpdateLastRun, SendMail matters because
        /// RunNow and the loop need the freshly read setting.
        /// </summary>
        public void BatchSearchIHIProcess()
        {
            ReadSettings();

            if (RunNow())
            {
                ZedLog.Log(LogCategory.Info, "Start Batch Run (" + batchSetting.BatchSize.ToString() + ") " + ToString());

                // Example: BatchSize 250 gives chunks of 100, 100 and 50. A BatchSize of zero or
                // less skips the loop but still updates the last run and sends mail.
                int toProcess = batchSetting.BatchSize;
                while (toProcess > 0)
                {
                    int processNextTime = 100;
                    if (toProcess < processNextTime) 
                        processNextTime = toProcess;
                    toProcess -= processNextTime;

                    // A failing chunk is logged and the loop continues, so one bad chunk stops
                    // neither the remaining chunks nor the last-run update.
                    try
                    {
                        BatchRun(processNextTime);
                    }
                    catch (Exception ex)
                    {
                        ZedLog.LogError(ex, "BatchSearchIHIProcess");
                    }
                }

                UpdateLastRun();

                ZedLog.Log(LogCategory.Info, "End Batch Run " + ToString());

                SendMail();

            }
        }
        
        private void SendMail()
        {
            StringBuilder mailText = new StringBuilder();
            mailText.Append("A batch search of the HI Service has been performed. A report of any exceptions encountered and a report showing any updates made to patient records are available in the Utilities tab, under HI Service Logs: 'HI Batch Reports'.");

            // send IntraMail
            string[] intraMaillist = batchSetting.IntraMailReportTo.Split(';');
            if (intraMaillist != null && intraMaillist.Length > 0)
            {
                IntraMail.SendIntraMail("ZEDSUP", intraMaillist, "Batch Search completed notification", mailText.ToString());
            }

            // send email
            string[] emaillist = batchSetting.EmailReportTo.Split(';');
            if (emaillist != null && emaillist.Length > 0)
            {
                // The sender address is built from the first recipient: its text from the '@'
                // onward gets a noreply prefix, and with no '@' the first entry is used unchanged.
                // The whole semicolon-separated setting is passed as the recipient list.
                string fromEmail = emaillist[0];
                int atPos = emaillist[0].IndexOf('@');
                if (atPos >= 0)
                    fromEmail = "noreply" + fromEmail.Substring(atPos);
                HIUtils.SendEmail(fromEmail, batchSetting.EmailReportTo, "Batch Search completed notification", mailText.ToString());
            }
        }

        /// <summary>
        /// Returns true only for an enabled setting, today on or after StartDate, the current
        /// minute strictly after StartTime, a last run before today and a due frequency.
        /// </summary>
        protected virtual bool RunNow()
        {
            bool ret = false;

            DateTime now = DateTime.Now;

            // check at least there is a batch setting
            if (batchSetting != null && batchSetting.Enabled &&
                //check whether the date is after startdate
                now.Date >= batchSetting.StartDate.Date &&
                //and time is after batch start time
                (now.Hour * 60 + now.Minute) > (batchSetting.StartTime.Hour * 60 + batchSetting.StartTime.Minute))
            {
                // Example: StartTime 02:30 gives 150 minutes, so 02:30 itself is rejected and
                // 02:31 (151) passes. A null LastRunDate means no run yet, so the first check that
                // meets these conditions runs.
                if (batchSetting.LastRunDate != null)
                {
                    // check also the last run date
                    if (batchSetting.LastRunDate.Value.Date < now.Date)
                    {
                        //daily or weekly or monthly
                        switch (batchSetting.Frequency)
                        {
                            case BatchFrequency.Daily:
                                // The enclosing check already requires the last run to be before
                                // today, so this is always true here.
                                ret = now.Date > batchSetting.LastRunDate.Value.Date;
                                break;
                            case BatchFrequency.Weekly:
                                {
                                    // Within 7 days of the last run the batch waits for
                                    // StartDate's weekday; after that it runs on any day. Example:
                                    // last run Monday the 1st, today Monday the 8th: 1+7 >= 8 and
                                    // the weekday matches, so true; on Tuesday the 9th, 8 < 9, so
                                    // true as well.
                                    int batchDay = ((int)batchSetting.StartDate.DayOfWeek) % 7;
                                    if (batchSetting.LastRunDate.Value.Date.AddDays(7) >= now.Date)
                                        ret = batchDay == ((int)DateTime.Now.DayOfWeek);//today is the day
                                    else
                                        ret = true;//it is after exact 7 days
                                }
                                break;
                            case BatchFrequency.Monthly:
                                // Example with StartDate on the 15th: last run 15 March and today
                                // 10 April gives false; from 15 April it gives true. A last run in
                                // a previous year always gives true.
                                if (batchSetting.LastRunDate.Value.Year < now.Year)
                                { //previous year
                                    ret = true;
                                }
                                else if (batchSetting.LastRunDate.Value.Year == now.Year &&
                                    batchSetting.LastRunDate.Value.Month < now.Month
                                    && now.Date.Day >= batchSetting.StartDate.Day)
                                {//same year before
                                    ret = true;
                                }
                                break;
                        }

                    }
                }
                else
                    ret = true;
            }

            return ret;
        }

        #region HIService

        /// <summary>
        /// Result of one service call: per-patient entries keyed by PatientID as a string, plus
        /// call-level fields that ProcessPatient uses for any patient with no entry.
        /// </summary>
        protected class BatchSearchIHIResponse
        {
            public string TransactionID = "";
            public string ErrorCode = "";
            public string ErrorMessage = "";
            public string HIServiceOperation = "";
            public string HIServiceVersion = "";
            public Dictionary<string, BatchSearchIHIPatientResponse> PatientResponseList = new Dictionary<string, BatchSearchIHIPatientResponse>();
        }

        /// <summary>
        /// One patient's outcome: either a validation error created before the call or the
        /// service's result for that patient.
        /// </summary>
        protected class BatchSearchIHIPatientResponse
        {
            public int PatientID = 0;
            public string TransactionID = null;
            public string Ihi = null;
            public string IhiRecordStatus = null;
            public string IhiNumberStatus = null;
            public string ErrorCode = null;
            public string ErrorMessage = null;
        }

        private void BatchRun(int numRecords)
        {
            List<PatientHILite> patientList = GetPatientListToProcess(numRecords);
            if (patientList.Count > 0)
            {
                // Taken once so every patient in the chunk shares the same request date in the
                // audit rows.
                DateTime requestDate = DateTime.Now;
                BatchSearchIHIResponse batchSearchResponse = HIBatchSearchSync(UserID, patientList);

                foreach (PatientHILite patientHI in patientList)
                {
                    // Patients are handled in list order, after the whole chunk's service call has
                    // returned.
                    ProcessPatient(requestDate, UserID, patientHI, batchSearchResponse);
                }
            }
        }

        private void ProcessPatient(DateTime requestDate, string userID, PatientHILite patient, BatchSearchIHIResponse batchSearchResponse)
        {
            BatchSearchIHIPatientResponse foundPatientResponse = null;
            if (batchSearchResponse.PatientResponseList.ContainsKey(patient.PatientID.ToString()))
                foundPatientResponse = batchSearchResponse.PatientResponseList[patient.PatientID.ToString()];

            // A patient without an entry was sent but not matched in the response, or the call
            // itself failed; the call-level ErrorCode and ErrorMessage are audited, and they are
            // empty strings when the call succeeded. Patients rejected during validation do have
            // an entry and go to UpdatePatientIHIDetails with their error code.
            if (foundPatientResponse == null)
            {
                // Transaction Failed - Add to AuditError
                Renmera.Office.Data.HI.AddAuditError(batchSearchResponse.TransactionID, requestDate, batchSearchResponse.ErrorCode, batchSearchResponse.ErrorMessage, "", patient.PatientID, patient.FamilyName, patient.GivenName, patient.DateOfBirth);

                // update AuditTrail
                Renmera.Office.Data.HI.AddAuditTrail(requestDate, batchSearchResponse.TransactionID, "", patient.PatientID, userID, "", batchSearchResponse.HIServiceOperation, batchSearchResponse.HIServiceVersion);

                // update patient lastSearched
                Renmera.Office.Data.Patient.UpdatePatientLastSearched(patient.PatientID);
            }
            else
            {
                // update AuditTrail
                Renmera.Office.Data.HI.AddAuditTrail(requestDate, batchSearchResponse.TransactionID, foundPatientResponse.Ihi, patient.PatientID, userID, "", batchSearchResponse.HIServiceOperation, batchSearchResponse.HIServiceVersion);

                // populate patients' IHI numbers
                UpdatePatientIHIDetails(requestDate, userID, batchSearchResponse.TransactionID, patient, foundPatientResponse);
            }
        }

        /// <summary>
        /// Builds one batch request for the chunk, calls the service once and returns the results
        /// keyed by patient ID. A validation failure keeps that patient out of the call, and call
        /// failures become call-level error fields rather than exceptions.
        /// </summary>
        private BatchSearchIHIResponse HIBatchSearchSync(string userID, List<PatientHILite> patientList)
        {
            // Maps each request's transaction ID to the patient ID so results can be matched back
            // by request identifier; StringDictionary keys are case-insensitive.
            StringDictionary batchList = new StringDictionary();

            BatchSearchIHIResponse ret = new BatchSearchIHIResponse();

            ProductType msgProductType = new ProductType();            
            msgProductType.platform = "Windows";            
            msgProductType.productName = "RenmeraHIService";            
            msgProductType.productVersion = "V25";            
            msgProductType.vendor = new QualifiedId();            
            msgProductType.vendor.id = "VENDOR_ID";            
            msgProductType.vendor.qualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";            
            QualifiedId msgProductUserInfo = new QualifiedId();            
            msgProductUserInfo.qualifier = "http://www.renmera.example/id/hiclientname/userid/1.0";          
            msgProductUserInfo.id = userID;

            // get the certificate
            string certificate = "";
            string url = "";
            // Both values are filled by reference from configuration; the certificate value is the
            // lookup key in the LocalMachine TrustedPeople store.
            Configuration.GetHIServiceDetails(ref certificate, ref url);

            string errorMessage;
            X509Certificate2 cert = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.TrustedPeople, StoreLocation.LocalMachine, certificate.Trim(), true, out errorMessage);    
            // The same certificate is passed for both certificate arguments of the client.
            X509Certificate2 issuerCert = cert;

            List<CommonSearchIHIRequestType> request = new List<CommonSearchIHIRequestType>();
            CommonSearchIHI searchIHI;            
            foreach (PatientHILite patient in patientList)
            {
                // Only OfficeHIException is caught per patient; any other exception here, such as
                // from Enum.Parse or an Add call, leaves the method and ends the chunk in the
                // caller's catch.
                try
                {
                    // Search for IHI using basic patient demographic information

                    searchIHI = new CommonSearchIHI();
                    // Spaces are removed before validation, so a card number entered with spaces
                    // is sent without them.
                    string medicareNo = (patient.MedicareNumber ?? "").Replace(" ", "");

                    if (!DataHelper.ValidHIServiceString(patient.GivenName))
                    {
                        throw new OfficeHIException("IHI0002", "Error: The Given Name is invalid");
                    }
                    else if (!DataHelper.ValidHIServiceString(patient.FamilyName))
                    {
                        throw new OfficeHIException("IHI0003", "Error: The Family Name is invalid");
                    }

                    searchIHI.givenName = patient.GivenName;
                    searchIHI.familyName = patient.FamilyName;
                    searchIHI.dateOfBirth = patient.DateOfBirth;
                    // The mapped gender text is parsed case-insensitively as SexType and then cast
                    // to CommonSexType.
                    searchIHI.sex = (CommonSexType)Enum.Parse(typeof(SexType), DataHelper.RenmeraSexTypeToHISexType(patient.Gender), true);

                    // Identifier priority is an existing IHI, then a Medicare number, then a DVA
                    // file number; the same order picks the request type below, so the two chains
                    // must stay in step.
                    if (!String.IsNullOrEmpty(patient.EHealthID))
                    {
                        if (DataHelper.ValidIHI(patient.EHealthID))
                            searchIHI.ihiNumber = "http://ns.electronichealth.net.au/id/hi/ihi/1.0/" + patient.EHealthID;
                        else
                            throw new OfficeHIException("IHI0024", "Error: The IHI Number is invalid");
                    }
                    else if (medicareNo.Length > 0)
                    {
                        if (DataHelper.ValidMedicareNumber(medicareNo))
                        {
                            // An 11-character number is split into a 10-character card number and
                            // a 1-character IRN; other valid lengths are sent whole as the card
                            // number.
                            if (medicareNo.Length == 11)
                            {
                                searchIHI.medicareCardNumber = medicareNo.Substring(0, medicareNo.Length - 1);
                                searchIHI.medicareIRN = medicareNo.Substring(medicareNo.Length - 1);
                            }
                            else
                            {
                                searchIHI.medicareCardNumber = medicareNo;
                            }
                        }
                        else
                        {
                            throw new OfficeHIException("IHI0016", "Error: The MedicareNo provided is invalid");
                        }
                    }
                    else if ((patient.VeteranAffairsNumber ?? "").Length > 0)
                    {
                        searchIHI.dvaFileNumber = patient.VeteranAffairsNumber;
                    }
                    else
                    {
                        throw new OfficeHIException("IHI0007", "Error: Not enough information provided to perform an IHI Search");
                    }

                    // A fresh transaction ID per patient becomes the request identifier that
                    // results are matched on.
                    string transactionId = DataHelper.GetHITransactionID("");

                    if (!String.IsNullOrEmpty(patient.EHealthID))
                    {
                        request.AddBasicSearch(transactionId, searchIHI);
                    }
                    else if (medicareNo.Length > 0)
                    {
                        request.AddBasicMedicareSearch(transactionId, searchIHI);    
                    }
                    else if ((patient.VeteranAffairsNumber ?? "").Length > 0)
                    {
                        request.AddBasicDvaSearch(transactionId, searchIHI);
                    }
                    batchList.Add(transactionId, patient.PatientID.ToString());
                }
                catch (OfficeHIException ex)
                {
                    // The patient gets an error entry with its own transaction ID and is left out
                    // of the request, so ProcessPatient later passes this code to
                    // UpdatePatientIHIDetails.
                    BatchSearchIHIPatientResponse patientResponse = new BatchSearchIHIPatientResponse();                    
                    patientResponse.PatientID = patient.PatientID;

                    patientResponse.TransactionID = DataHelper.GetHITransactionID("");
                    patientResponse.ErrorCode = ex.Code;
                    patientResponse.ErrorMessage = ex.Message;

                    ret.PatientResponseList.Add(patient.PatientID.ToString(), patientResponse);
                }
            }

            // Until a call is made the transaction ID is a new one; the call's response message ID
            // replaces it.
            ConsumerSearchIHIBatchSyncClient search = new ConsumerSearchIHIBatchSyncClient(new Uri(url), msgProductType, msgProductUserInfo, null, cert, issuerCert);

            ret.HIServiceOperation = "ConsumerSearchIHIBatchSync";
            ret.HIServiceVersion = "3.0";
            ret.TransactionID = DataHelper.GetHITransactionID(search.SoapMessages.SoapResponseMessageId);

            try
            {
                // Detail the search request to be sent to HI Services
                // using 'CommonSearchIHI' for common patient search properties
                // plus additional HI Service search specific properties not available in HL7

                if (request.Count > 0)
                {
                    // Reached only when at least one patient passed validation; otherwise the
                    // call-level fields stay empty apart from the transaction ID.
                    searchIHIBatchResponse response = search.SearchIHIBatchSync(request);
                    ret.TransactionID = DataHelper.GetHITransactionID(search.SoapMessages.SoapResponseMessageId);

                    ZedLog.Log(LogCategory.Trace, "LastSoapRequest: " + search.SoapMessages.SoapRequest);
                    ZedLog.Log(LogCategory.Trace, "LastSoapResponse: " + search.SoapMessages.SoapResponse);

                    if (response.searchIHIBatchResult != null)
                    {
                        foreach (SearchIHIResultType foundIhiResponse in response.searchIHIBatchResult)
                        {
                            // Results with no searchIHIResult or with an unknown request
                            // identifier are skipped, so their patients get no entry and take the
                            // failure path in ProcessPatient.
                            if (foundIhiResponse.searchIHIResult != null && batchList.ContainsKey(foundIhiResponse.requestIdentifier))
                            {
                                int patientId;
                                if (Int32.TryParse(batchList[foundIhiResponse.requestIdentifier], out patientId))
                                {
                                    BatchSearchIHIPatientResponse patientResponse = new BatchSearchIHIPatientResponse();
                                    patientResponse.PatientID = patientId;
                                    patientResponse.TransactionID = foundIhiResponse.requestIdentifier;

                                    // A null IHI is treated as empty, and an empty IHI is
                                    // accepted, so a result without an IHI still records its
                                    // statuses and messages.
                                    string IHINumber = DataHelper.GetIHINumber(foundIhiResponse.searchIHIResult.ihiNumber ?? "");
                                    if (String.IsNullOrEmpty(IHINumber) || DataHelper.ValidIHI(IHINumber))
                                    {
                                        patientResponse.Ihi = IHINumber;                                        
                                        // Statuses are set only when the service marks them as
                                        // specified, else to empty strings, which the status
                                        // checks in UpdatePatientIHIDetails ignore.
                                        patientResponse.IhiRecordStatus = foundIhiResponse.searchIHIResult.ihiRecordStatusSpecified ? foundIhiResponse.searchIHIResult.ihiRecordStatus.ToString() : "";                                        
                                        patientResponse.IhiNumberStatus = foundIhiResponse.searchIHIResult.ihiStatusSpecified ? foundIhiResponse.searchIHIResult.ihiStatus.ToString() : "";

                                        if (foundIhiResponse.searchIHIResult.serviceMessages != null && foundIhiResponse.searchIHIResult.serviceMessages.serviceMessage.Length > 0)
                                        {
                                            // Only the first service message is kept.
                                            patientResponse.ErrorCode = foundIhiResponse.searchIHIResult.serviceMessages.serviceMessage[0].code;
                                            patientResponse.ErrorMessage = foundIhiResponse.searchIHIResult.serviceMessages.serviceMessage[0].reason;
                                        }
                                        else
                                        {
                                            patientResponse.ErrorCode = "";
                                            patientResponse.ErrorMessage = "";
                                        }
                                    }
                                    else
                                    {
                                        // An IHI that fails validation is not stored: Ihi stays
                                        // null and the entry carries IHI0025.
                                        patientResponse.ErrorCode = "IHI0025";
                                        patientResponse.ErrorMessage = "Error: The IHI Number returned from the HI Service is invalid";
                                    }
                                    ret.PatientResponseList.Add(patientId.ToString(), patientResponse);
                                }                                
                            }
                        }
                    }

                }
            }
            catch (FaultException ex)
            {
               ZedLog.Log(LogCategory.Error, "FaultException response in BatchSearchIHI " + ex.Message);

                ret.TransactionID = DataHelper.GetHITransactionID(search.SoapMessages.SoapResponseMessageId);
                // Every patient sent gets the fault as its error: the service message when the
                // fault has one, else the fault's reason.
                ret.ErrorCode = "IHI0001";
                ret.ErrorMessage = ex.Message;

                // Fault details are read as XML and deserialized into ServiceMessagesType; without
                // detail, the IHI0001 code and fault message set above remain.
                MessageFault fault = ex.CreateMessageFault();

                if (fault.HasDetail)
                {
                    XmlElement element = fault.GetDetail<XmlElement>();

                    ServiceMessagesType details = DeserializeServiceMessageType(element);

                    if (details.serviceMessage.Length > 0)
                    {
                        ZedLog.Log(LogCategory.Trace, "Error: Code " + details.serviceMessage[0].code + " Message " + details.serviceMessage[0].reason + " performing BatchSearchIHI");
                        ret.ErrorCode = details.serviceMessage[0].code;
                        ret.ErrorMessage = details.serviceMessage[0].reason;
                    }
                }
            }
            catch (OfficeHIException ex)
            {
                ZedLog.Log(LogCategory.Trace, "Error: Code " + ex.Code + " Message " + ex.Message + " performing BatchSearchIHI");
                
                // An OfficeHIException raised during the call replaces the call-level fields with
                // its code and message.
                ret.ErrorCode = ex.Code;
                ret.ErrorMessage = ex.Message;
            }
            catch (Exception e)
            {    
                // Any other failure still returns ret, so entries added before the failure stay
                // and the remaining patients take the failure path with IHI0001.
                ret.ErrorCode = "IHI0001";
                ret.ErrorMessage = "Error Unexpected : [" + e.Message + "] in searchIHI";

                ZedLog.LogError(e, "BatchSearchIHI");
            }

            return ret;
        }

        private ServiceMessagesType DeserializeServiceMessageType(XmlElement element)
        {
            // Delegates to HIUtils.Deserialize for the service-messages fault detail.
            return HIUtils.Deserialize<ServiceMessagesType>(element);
        }

        #endregion

    }
}
